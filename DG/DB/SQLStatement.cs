/*
 * Collects column literals for one table and renders them as an INSERT or an UPDATE;
 * Connection.ExecuteStatement sends the text through the dialect step. Setting a column twice
 * keeps only the last value, which moves to the end of the column list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DG.DB
{
	/// <summary>A single-table INSERT or UPDATE built from column values; Where holds the UPDATE's criteria.</summary>
	public class SQLStatement
	{
		public enum StatementType
		{
			Insert,
			Update
		}

		private readonly string _table;
		private readonly List<KeyValuePair<string, string>> _columns = new List<KeyValuePair<string, string>>();
		private readonly SQLString _where = new SQLString();

		public SQLStatement(string sTable)
		{
			_table = sTable;
		}

		public SQLString Where
		{
			get { return _where; }
		}

		private void Set(string sColumn, string sLiteral)
		{
			_columns.RemoveAll(c => string.Equals(c.Key, sColumn, StringComparison.OrdinalIgnoreCase));
			_columns.Add(new KeyValuePair<string, string>(sColumn, sLiteral));
		}

		public void addInt(string sColumn, int iValue) { Set(sColumn, TSql.Int(iValue)); }
		public void addZNInt(string sColumn, int iValue) { Set(sColumn, iValue == 0 ? TSql.Null : TSql.Int(iValue)); }
		public void addString(string sColumn, string sValue) { Set(sColumn, TSql.Str(sValue)); }
		public void addZNString(string sColumn, string sValue) { Set(sColumn, string.IsNullOrEmpty(sValue) ? TSql.Null : TSql.Str(sValue)); }
		public void addDateTime(string sColumn, DateTime dtValue) { Set(sColumn, TSql.DateTime(dtValue)); }

		public void addString(string sColumn, string sValue, int iMaxLength)
		{
			// "ABCDEF" with iMaxLength 4 is stored as 'ABCD'; a negative length makes Substring
			// throw.
			if (sValue != null && sValue.Length > iMaxLength)
				sValue = sValue.Substring(0, iMaxLength);
			addString(sColumn, sValue);
		}

		internal string GetSQLString(StatementType type)
		{
			StringBuilder o = new StringBuilder();
			if (type == StatementType.Insert)
			{
				// Id 5 and Name "x" give INSERT INTO T (Id, Name) VALUES (5, 'x'). Names and
				// values come from the same list, so they always line up.
				o.Append("INSERT INTO ").Append(_table).Append(" (");
				o.Append(string.Join(", ", _columns.ConvertAll(c => c.Key))).Append(") VALUES (");
				o.Append(string.Join(", ", _columns.ConvertAll(c => c.Value))).Append(')');
			}
			else
			{
				o.Append("UPDATE ").Append(_table).Append(" SET ");
				o.Append(string.Join(", ", _columns.ConvertAll(c => c.Key + " = " + c.Value)));
				// An empty Where leaves the UPDATE without criteria, so it changes every row of
				// the table.
				if (!_where.IsEmpty)
					o.Append(" WHERE ").Append(_where.getSQLString());
			}
			return o.ToString();
		}
	}
}
