using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DG.DB
{
	/// <summary>
	/// SQL text with [@Name] placeholders; each add* call gives a placeholder its SQL literal.
	/// The literals go in after the dialect step, in the order the text places them.
	/// </summary>
	public class SQLString
	{
		private static readonly Regex _placeholder = new Regex(@"\[@(\w+)\]", RegexOptions.Compiled);

		private readonly StringBuilder _text = new StringBuilder();
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, string> _prepared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public SQLString()
		{
		}

		public SQLString(string sSQL)
		{
			Append(sSQL);
		}

		public void Append(string s)
		{
			_text.Append(s);
		}

		public void Reset()
		{
			_text.Length = 0;
			ResetParams();
		}

		public void ResetParams()
		{
			_values.Clear();
			_prepared.Clear();
		}

		public void addString(string sName, string sValue) { Set(sName, TSql.Str(sValue)); }
		public void addInt(string sName, int iValue) { Set(sName, TSql.Int(iValue)); }
		public void addZNInt(string sName, int iValue) { Set(sName, iValue == 0 ? TSql.Null : TSql.Int(iValue)); }
		public void addID(string sName, int iValue) { Set(sName, iValue == Utils.Basic.IDNull ? TSql.Null : TSql.Int(iValue)); }
		public void addBool(string sName, bool bValue) { Set(sName, TSql.Bool(bValue)); }
		public void addDouble(string sName, double dValue) { Set(sName, TSql.Double(dValue)); }
		public void addDate(string sName, DateTime dtValue) { Set(sName, TSql.Date(dtValue)); }
		public void addDateTime(string sName, DateTime dtValue) { Set(sName, TSql.DateTime(dtValue)); }

		/// <summary>Raw SQL text, pasted in without quotes (it goes through the dialect step with the text).</summary>
		public void addPreparedString(string sName, string sValue)
		{
			_prepared[sName.TrimStart('@')] = sValue ?? "";
		}

		private void Set(string sName, string sLiteral)
		{
			_values[sName.TrimStart('@')] = sLiteral;
		}

		internal bool IsEmpty
		{
			get { return _text.Length == 0; }
		}

		/// <summary>The statement as sent to the server.</summary>
		public string getSQLString()
		{
			string s = _placeholder.Replace(_text.ToString(), m => _prepared.TryGetValue(m.Groups[1].Value, out string v) ? v : m.Value);
			s = TSql.Translate(s);
			return _placeholder.Replace(s, m => _values.TryGetValue(m.Groups[1].Value, out string v) ? v : m.Value);
		}

		public override string ToString()
		{
			return getSQLString();
		}
	}
}
