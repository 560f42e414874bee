/*
 * Exception that records where a schema transfer failed: the database, schema, object name and
 * type, and the script involved. Its Message is rebuilt on each read from those properties and the
 * inner exception, and ToString returns the same text. The five properties survive binary
 * serialization through GetObjectData and the protected constructor, which use the same key names.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using System.Configuration;
using System.Linq;

namespace TblCopy.Data.Transfer
{
    [Serializable]
    public class SchemaTransferException : Exception
    {
        #region Constructors

        /// <summary>
        /// Stores only the type's Name, e.g. typeof(Table) gives Table. A null instanceType throws
        /// NullReferenceException.
        /// </summary>
        public SchemaTransferException(string databaseName, string schemaName, string instanceName, Type instanceType, string script, Exception innerException)
            : base("", innerException)
        {
            DatabaseName = databaseName;
            SchemaName = schemaName;
            InstanceName = instanceName;
            InstanceType = instanceType.Name;
            Script = script;
        }

        /// <summary>
        /// Takes the type name as text, which may be null; in that case Message leaves out the
        /// InstanceType line.
        /// </summary>
        public SchemaTransferException(string databaseName, string schemaName, string instanceName, string instanceType, string script, Exception innerException)
            : base("", innerException)
        {
            DatabaseName = databaseName;
            SchemaName = schemaName;
            InstanceName = instanceName;
            InstanceType = instanceType;
            Script = script;
        }

        /// <summary>
        /// The constructors from here down set none of the five properties. Message does not read
        /// base.Message, so any text passed to them appears in neither Message nor ToString, which
        /// then show only the header, empty fields and any inner exception.
        /// </summary>
        public SchemaTransferException()
        {
        }

        public SchemaTransferException(string message)
            : base(message)
        {
        }

        public SchemaTransferException(string message, Exception ex)
            : base(message, ex)
        {
        }

        /// <summary>
        /// Reads back the custom properties that GetObjectData writes.
        /// </summary>
        protected SchemaTransferException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
            DatabaseName = info.GetString("DatabaseName");
            SchemaName = info.GetString("SchemaName");
            InstanceName = info.GetString("InstanceName");
            InstanceType = info.GetString("InstanceType");
            Script = info.GetString("Script");
        }
        #endregion

        #region Properties

        /// <summary>
        /// Only DatabaseName has a public setter; the constructors fix the other properties.
        /// </summary>
        public string DatabaseName { get; set; }
        public string SchemaName { get; private set; }
        public string InstanceName { get; private set; }
        public string InstanceType { get; private set; }
        public string Script { get; private set; }

        /// <summary>
        /// Overrides Exception.Message, so code that holds the object as Exception gets this text
        /// too; ToString returns it as well.
        /// </summary>
        public override string Message
        {
            get
            {

                var strMessage = new StringBuilder();
                strMessage.AppendLine("SCHEMA ERROR");
                // Null properties concatenate as empty text, so the Database, Schema and
                // InstanceName lines always appear, even when empty.
                strMessage.AppendLine("Database: " + DatabaseName);
                strMessage.AppendLine("Schema: " + SchemaName);
                strMessage.AppendLine("InstanceName: " + InstanceName);
                if (InstanceType != null)
                {
                    strMessage.AppendLine("InstanceType: " + InstanceType);
                }
                if (!string.IsNullOrEmpty(Script))
                {
                    strMessage.AppendLine("Script: " + Script);
                }

                if (InnerException != null)
                {
                    strMessage.AppendLine("INNER EXCEPTION");

                    // Full inner exception details, including stack, are the default. A
                    // VerboseErrorLogging value that does not parse also sets verboseErrorLogging to
                    // false, which gives the short form.
                    var verboseErrorLogging = true;
                    if (ConfigurationManager.AppSettings.AllKeys.Contains("VerboseErrorLogging"))
                    {
                        bool.TryParse(ConfigurationManager.AppSettings["VerboseErrorLogging"], out verboseErrorLogging);
                    }
                    if (verboseErrorLogging)
                    {
                        strMessage.AppendLine(InnerException.ToString());
                    }
                    else
                    {
                        strMessage.AppendLine(InnerException.Message);
                    }
                }
                strMessage.AppendLine("END SCHEMA ERROR");
                return strMessage.ToString();
            }
        }

        #endregion

        #region Overriden members

        /// <summary>
        /// The LinkDemand limits direct callers to code that holds the SerializationFormatter
        /// permission.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(
          SerializationInfo info,
          StreamingContext context)
        {
            // These keys are read back by the serialization constructor above.
            info.AddValue("DatabaseName", DatabaseName);
            info.AddValue("SchemaName", SchemaName);
            info.AddValue("InstanceName", InstanceName);
            info.AddValue("InstanceType", InstanceType);
            info.AddValue("Script", Script);

            // The base call stores the standard Exception fields, such as the inner exception and
            // stack trace, alongside the custom values.
            base.GetObjectData(info, context);
        }

        public override string ToString()
        {
            return Message;
        }

        #endregion

    }
}
