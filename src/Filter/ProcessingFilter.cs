/*
 * Decides, per table in the source database, which copy actions to apply by matching table names
 * against an ordered list of rules. Rules are added as a regex, an exact name or a catch-all
 * default, and PrecomputeFilter tests each table from the loaded metadata against them in
 * insertion order, taking the first match. The matched detail is cloned and given that table's row
 * count and non-clustered index count; tables no rule matches get DenyAll. PrecomputeFilter must
 * run before GetTableFilter, which looks up the stored result by unquoted schema and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TblCopy.Metadata;

namespace TblCopy.Filter
{
	public class ProcessingFilter : IFilter
	{
		/// <summary>
		/// Set only by PrecomputeFilter, and keyed by the table names the metadata loader returns.
		/// </summary>
		private Dictionary<string, TableFilterDetail> tableFilterDetails;

		private TypeFilter typeFilter = new TypeFilter();

		/// <summary>
		/// One rule: a regex, an exact name, or a catch-all when it is not a regex and Expression
		/// is null.
		/// </summary>
		private class HybridExpression
		{
			public bool IsRegex;
			public string Expression;
			public Regex Regex;
			public TableFilterDetail Filter;
			public override string ToString()
			{
				return Expression + " " + (IsRegex ? "(RegEx)" : "") + ": " + this.Filter?.ToString();
			}
		}

		/// <summary>
		/// Insertion order is priority because the first matching rule wins, so a default added
		/// early hides every rule added after it.
		/// </summary>
		private List<HybridExpression> expressions = new List<HybridExpression>();

		public bool AddRegexExpression(string expression, TableFilterDetail filter)
		{
			if (string.IsNullOrEmpty(expression))
				return false;

			HybridExpression h = new HybridExpression()
			{
				IsRegex = true,
				Expression = expression,
				Regex = new Regex(expression, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline),
				Filter = filter
			};
			this.expressions.Add(h);
			return true;
		}

		public bool AddWholeWordExpression(string expression, TableFilterDetail filter)
		{
			if (string.IsNullOrEmpty(expression))
				return false;

			HybridExpression h = new HybridExpression()
			{
				IsRegex = false,
				Expression = expression,
				Filter = filter
			};
			this.expressions.Add(h);
			return true;
		}

		public bool AddDefaultExpression(TableFilterDetail filter)
		{
			HybridExpression h = new HybridExpression()
			{
				IsRegex = false,
				Expression = null,
				Filter = filter
			};
			this.expressions.Add(h);
			return true;
		}

		public void PrecomputeFilter(string sourceConnectionString)
		{
			Dictionary<string, TableFilterDetail> filterDetails = new Dictionary<string, TableFilterDetail>();

			Dictionary<string, TableMetadata> tableMetadata = MetadataProvider.LoadTableMetadata(sourceConnectionString);
			PreloadedScripts preloaded = PreloadedScripts.GetInstance(sourceConnectionString);

			int exprCnt = this.expressions.Count();
			foreach (var tbl in tableMetadata)
			{
				TableFilterDetail matchingFilter = null;
				for (int i = 0; i < exprCnt; i++)
				{
					var expr = this.expressions[i];
					if (expr.IsRegex)
					{
						if (expr.Regex.IsMatch(tbl.Key))
						{
							matchingFilter = expr.Filter;
							break;
						}
					}
					else
					{
						if (expr.Expression == null)
						{
							matchingFilter = expr.Filter;
							break;
						}
						else
						{
							// Ordinal, case-sensitive comparison with the whole key, so
							// "dbo.orders" does not match "dbo.Orders".
							if (expr.Expression == tbl.Key)
							{
								matchingFilter = expr.Filter;
								break;
							}
						}

					}
				}

				if (matchingFilter == null)
				{
					filterDetails.Add(tbl.Key, TableFilterDetail.DenyAll);
				}
				else
				{
					// The clone keeps this table's Rows and index count from overwriting the
					// rule's detail, which other tables share.
					TableFilterDetail newOne = matchingFilter.Clone();
					newOne.Rows = tbl.Value.RowCount;
					newOne.NonClusteredIndexes = preloaded.ScriptCreateNonClusteredIndexesFromPackage(tbl.Value, false).Length;

					filterDetails.Add(tbl.Key, newOne);
				}
			}

			foreach (var f in filterDetails)
				Logger.WriteLine(f.Key.PadRight(40) + ": " + f.Value?.ToString());

			this.tableFilterDetails = filterDetails;
		}

		public TableFilterDetail GetTableFilter(string schema, string name)
		{
			// Stripping the quotes turns "[dbo]" and "[Orders]" into "dbo.Orders". A lookup only
			// succeeds if the metadata keys use the same form, and a miss yields DenyAll.
			string tableName = MetadataProvider.RemoveQuote(schema) + "." + MetadataProvider.RemoveQuote(name);
			TableFilterDetail filter;
			if (!tableFilterDetails.TryGetValue(tableName, out filter))
				return TableFilterDetail.DenyAll;
			return filter;
		}

		public TypeFilter DatabaseLevelFilter => this.typeFilter;
	}
}
