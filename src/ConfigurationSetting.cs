/*
 * Defines the XML shape of a migration configuration file and the typed values read from it. The
 * XmlSerializer maps a DynamicMigration root element onto ConfigurationSetting. Its Expressions
 * hold numbered groups of table-name patterns, and its Configuration holds named steps. A step
 * points at a group through its ExpressionGroupID attribute. Program reads the file, picks steps
 * by name, and turns each step and its group into a filter kept in the step's Filter property
 * before copying. Attributes stay raw strings that XmlIgnore properties convert, so a malformed
 * value does not fail deserialization: most fall back to defaults, while ExpressionGroupID and
 * SourceCommandTimeout throw when read.
 */
using TblCopy.Filter;

namespace TblCopy
{
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// Root object of the file. Expressions is written as an Expressions element holding Group
    /// children, and Configuration as a Configuration element holding Step children.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false, ElementName="DynamicMigration")]
    public class ConfigurationSetting {
        
        private ExpressionGroup[] expressionsField;
        
        private MigrationStep[] configurationField;
        
        /// <summary>
        /// Group elements are matched to steps by their ID attribute; see
        /// MigrationStep.ExpressionGroupID.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Group", IsNullable=false)]
        public ExpressionGroup[] Expressions {
            get {
                return this.expressionsField;
            }
            set {
                this.expressionsField = value;
            }
        }
        
        /// <summary>
        /// Step elements, kept in document order. When no step name is requested, Program runs the
        /// first one.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Step", IsNullable=false)]
        public MigrationStep[] Configuration {
            get {
                return this.configurationField;
            }
            set {
                this.configurationField = value;
            }
        }
    }
    
    /// <summary>
    /// One numbered set of patterns. Because Items uses XmlElement rather than XmlArrayItem, its
    /// Expression children sit directly under the Group element with no wrapper.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class ExpressionGroup {
        
        private ExpressionItem[] expressionField;
        
        private int idField;
        
        [System.Xml.Serialization.XmlElementAttribute("Expression")]
        public ExpressionItem[] Items {
            get {
                return this.expressionField;
            }
            set {
                this.expressionField = value;
            }
        }
        
        /// <summary>
        /// A Group without an ID attribute reads as 0, the default value of an int field.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int ID {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
    }
    
    /// <summary>
    /// One table-name pattern. The element text is the pattern, and the attributes tune how
    /// matching tables are handled.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class ExpressionItem {

        private string valueField;
        
        private string whereField;

        private string selectField;

        /// <summary>
        /// Defaults to true, so an Expression without an Include attribute selects tables.
        /// Include="false" makes Program deny every matching table.
        /// </summary>
        private bool includeField = true;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Include
        {
            get
            {
                return includeField;
            }
            set
            {
                includeField = value;
            }
        }

        /// <summary>
        /// Where and Select are passed unchanged into the table filter detail that Program builds
        /// for included items.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Where
        {
            get
            {
                return whereField;
            }
            set
            {
                whereField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Select
        {
            get
            {
                return selectField;
            }
            set
            {
                selectField = value;
            }
        }

        /// <summary>
        /// KeepNulls and KeepIdentity stay strings so that a missing value can be told apart.
        /// Program treats a missing value as true and otherwise calls bool.Parse, which throws on
        /// anything but true or false.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string KeepNulls { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string KeepIdentity { get; set; }

        /// <summary>
        /// The element text, used by Program as the regular expression that selects table names.
        /// </summary>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return valueField;
            }
            set
            {
                valueField = value;
            }
        }

        
    }
    
    /// <summary>
    /// One named unit of work: which expression group to use, whether to create schema and copy
    /// data, and tuning values. The XmlIgnore properties below interpret its raw string attributes.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class MigrationStep {
        
        private string nameField;
        
        /// <summary>
        /// Held as text; ExpressionGroupID converts it on every read.
        /// </summary>
        private string expressionGroupIdField;
        
        /// <summary>
        /// Schema defaults to true and Data to false, so a bare Step element creates schema without
        /// copying rows.
        /// </summary>
        private bool schemaField = true;
        
        private bool dataField;
        
        private string threadsField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("ExpressionGroupID")]
        public string ExpressionGroupIDString {
            get {
                return this.expressionGroupIdField;
            }
            set {
                this.expressionGroupIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Schema {
            get {
                return this.schemaField;
            }
            set {
                this.schemaField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Data {
            get {
                return this.dataField;
            }
            set {
                this.dataField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Threads {
            get {
                return this.threadsField;
            }
            set {
                this.threadsField = value;
            }
        }

        /// <summary>
        /// Trigger, ClusteredIndex, Index and ForeignKey are read as optional flags by the Allow
        /// properties. CommandTimeout, BatchCount and BlobBatchCount are read as optional numbers.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Trigger { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ClusteredIndex { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Index { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ForeignKey { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string CommandTimeout { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string BatchCount { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string BlobBatchCount { get; set; }

        /// <summary>
        /// Number of threads to use when copying; defaults to 5 and is at least 1.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int ThreadCount
        {
            get
            {
                if (string.IsNullOrEmpty(Threads))
                {
                    return 5; // default value
                }

                int nThreads;
                // Examples: "8" gives 8, "0" or "-3" gives 1, and "eight" gives the default of 5.
                if (int.TryParse(Threads, out nThreads))
                {
                    return nThreads <= 0 ? 1 : nThreads;
                }

                return 5; // default value
            }
        }

        /// <summary>
        /// Not read from XML. Program's BuildFilterFromStep fills it and the copy loop reads it
        /// afterwards, so it stays null until that call.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public IFilter Filter { get; set; }


        /// <summary>
        /// Example: "12" gives 12, and an empty or missing attribute gives null. Convert.ToInt32
        /// throws FormatException for non-numeric text, so a bad value fails when the step is
        /// processed, not when the file loads.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? ExpressionGroupID
        {
            get
            {
                if (!string.IsNullOrEmpty(expressionGroupIdField))
                {
                    return System.Convert.ToInt32(this.expressionGroupIdField, System.Globalization.CultureInfo.InvariantCulture);
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the same conversion and failure rule as ExpressionGroupID, applied to
        /// CommandTimeout. Program copies the result onto the copier for each step, null included.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? SourceCommandTimeout
        {
            get
            {
                if (!string.IsNullOrEmpty(CommandTimeout))
                {
                    return System.Convert.ToInt32(CommandTimeout, System.Globalization.CultureInfo.InvariantCulture);
                }

                return null;
            }
        }

        /// <summary>
        /// The four Allow flags return null when their attribute is missing or not a boolean.
        /// Program then falls back to the step's Schema or Data value.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool? AllowTrigger {
            get {
                return Parse(Trigger);
            }
        }


        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool? AllowIndex {
            get {
                return Parse(Index);
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool? AllowClusteredIndex
        {
            get
            {
                return Parse(ClusteredIndex);
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool? AllowForeignKey {
            get {
                return Parse(ForeignKey);
            }
        }

        /// <summary>
        /// Example: a missing or non-numeric BatchCount gives 100000. Unlike ThreadCount, any
        /// parsed integer is returned as it is, including 0 or a negative number.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int RegularTableBatchCount
        {
            get
            {
                return Parse(BatchCount, 100000);
            }
        }

        /// <summary>
        /// BlobBatchCount follows the same rule, with a default of 1000.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int BLOBTableBatchCount
        {
            get
            {
                return Parse(BlobBatchCount, 1000);
            }
        }

        /// <summary>
        /// Shared by both batch counts. An empty string and null both take the default before
        /// parsing is tried.
        /// </summary>
        private static int Parse(string value, int defaultValue)
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            int returnValue;
            return int.TryParse(value, out returnValue) ? returnValue : defaultValue;
        }

        /// <summary>
        /// bool.TryParse accepts True or False in any letter case, so "TRUE" gives true, while
        /// "yes" or "1" gives null, the same as an absent attribute.
        /// </summary>
        private static bool? Parse(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            bool returnValue;
            return bool.TryParse(value, out returnValue) ? (bool?) returnValue : null;
        }

    }
}
