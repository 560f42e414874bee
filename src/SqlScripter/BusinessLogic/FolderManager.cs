using System;
using System.IO;
using System.Linq;

namespace SqlScripter.BusinessLogic
{
    /// <summary>
    /// Names and finds saved script files. Object names become file names with the characters
    /// that a file name cannot hold replaced by '_', and a table's "schema.table" part is cut to
    /// MaxParentNameLength characters. Paths may be given with '\'.
    /// </summary>
    public static class FolderManager
    {
        public const int MaxParentNameLength = 100;

        private static readonly char[] invalidCharacters =
            Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).Distinct().ToArray();

        public static string EscapeName(string name)
        {
            foreach (char c in invalidCharacters)
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        public static string EscapeName(string schema, string name)
        {
            return EscapeName(schema, name, MaxParentNameLength);
        }

        /// <summary>
        /// A null maxLength gives the whole name.
        /// </summary>
        public static string EscapeName(string schema, string name, int? maxLength)
        {
            string escaped = EscapeName(schema) + "." + EscapeName(name);
            return maxLength.HasValue && escaped.Length > maxLength.Value ? escaped.Substring(0, maxLength.Value) : escaped;
        }

        public static bool CouldBeTruncatedParentEscapeName(string schema, string name)
        {
            return EscapeName(schema, name, null).Length > MaxParentNameLength;
        }

        /// <summary>
        /// A folder that does not exist holds no files.
        /// </summary>
        public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            path = ToLocalPath(path);
            return Directory.Exists(path) ? Directory.GetFiles(path, searchPattern, searchOption) : new string[0];
        }

        /// <summary>
        /// A missing file gives an empty text unless throwIfMissing is set.
        /// </summary>
        public static string ReadAllText(string path, bool throwIfMissing)
        {
            path = ToLocalPath(path);
            return throwIfMissing || File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private static string ToLocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
