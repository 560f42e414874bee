/*
 * Builds bracket-quoted names and staging names from schema and table names. The methods are
 * independent and share only the character list used for staging names.
 */
using System;
using System.Globalization;
using System.Collections.Concurrent;

namespace TblCopy.Providers
{
	public static class StringHelper
	{
		private static readonly char[] _invalidCharacters = new char[] { '.' };

		/// <summary>
		/// Strips every bracket and doubles single quotes, so "[O'Brien]" becomes "O''Brien", ready
		/// to sit inside a quoted text literal.
		/// </summary>
		public static string FormatNameForTextQuery(string name)
		{
			return name.Replace("[", "").Replace("]", "").Replace("'", "''");
		}

		public static string GetFullFormattedName(string schema, string table)
		{
			string fullName = string.Empty;

			// A part counts as already quoted only when it both starts with "[" and ends with "]";
			// schema "dbo" with table "[Orders]" gives "[dbo].[Orders]".
			if (!schema.StartsWith("[") || !schema.EndsWith("]"))
			{
				fullName = string.Format(CultureInfo.InvariantCulture, "[{0}]", schema);
			}
			else
			{
				fullName = schema;
			}

			if (!table.StartsWith("[") || !table.EndsWith("]"))
			{
				fullName = string.Format(CultureInfo.InvariantCulture, "{0}.[{1}]", fullName, table);
			}
			else
			{
				fullName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", fullName, table);
			}


			return fullName;
		}




		public static string GetFullFormattedName(string name)
		{
			string fullName = string.Empty;

			if ((!name.StartsWith("[") || !name.EndsWith("]")))
			{
				fullName = "[" + name + "]";
			}
			else
			{
				fullName = name;
			}

			return fullName;
		}


		public static string GetStagingName(string originalTableName)
		{
			string stagingName = originalTableName;

			foreach (char c in _invalidCharacters)
			{
				// Each period becomes two underscores, so "dbo.Orders" gives "dbo__Orders".
				stagingName = stagingName.Replace(c.ToString(), "__");
			}

			return stagingName;
		}
	}
}
