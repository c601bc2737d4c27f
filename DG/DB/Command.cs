/*
 * Collects a procedure name and named parameter literals, then renders them as a PostgreSQL
 * function call that Connection runs. Each Add call turns its value into a SQL literal at once
 * through TSql. Connection.ExecuteCommand calls GetSQLString, then ReadOutput when HasOutput is
 * true. Only after that do the Parameter getters see output values.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DG.DB
{
	/// <summary>
	/// A stored procedure call with named parameters. It is sent as
	/// SELECT * FROM proc("name" => value, ...) (the name quoted, as it may be a keyword such as Exists); output parameters are INOUT arguments of the
	/// function and are read back from the row it returns.
	/// </summary>
	public class Command
	{
		/// <summary>
		/// Every alias has the value 1, so any of them compares equal to Output in HasOutput and
		/// ReadOutput.
		/// </summary>
		public enum ParameterDirection
		{
			Input = 0,
			Output = 1,
			OUTPUT = Output,
			Out = Output,
			paramOutput = Output
		}

		private class Parameter
		{
			public string Name;
			public string Literal;
			public ParameterDirection Direction;
			/// <summary>
			/// Set only by ReadOutput for output parameters; for inputs it stays null, which Output
			/// reports as DBNull.
			/// </summary>
			public object Value;
		}

		private string _procedure = "";
		private readonly List<Parameter> _parameters = new List<Parameter>();

		public void SetProcedure(string sProcName)
		{
			_procedure = sProcName;
		}

		public void SetProcedure(string sProcName, int iParameterCount)
		{
			SetProcedure(sProcName);
		}

		public void ClearParameters()
		{
			_parameters.Clear();
		}

		private void Add(string sName, string sLiteral, ParameterDirection direction)
		{
			// A leading @ is stripped and any parameter with the same name, ignoring case, is
			// removed first. Adding "@Id" after "id" therefore replaces it and moves it to the
			// end, so no duplicate argument is sent.
			string sKey = sName.TrimStart('@');
			_parameters.RemoveAll(p => string.Equals(p.Name, sKey, StringComparison.OrdinalIgnoreCase));
			_parameters.Add(new Parameter { Name = sKey, Literal = sLiteral, Direction = direction });
		}

		public void AddString(string sName, string sValue) { Add(sName, TSql.Str(sValue), ParameterDirection.Input); }
		public void AddString(string sName, string sValue, int iSize) { AddString(sName, sValue, iSize, ParameterDirection.Input); }
		public void AddString(string sName, string sValue, int iSize, ParameterDirection direction)
		{
			// An iSize of zero or less means no truncation; "ABCDE" with iSize 3 is sent as 'ABC'.
			if (sValue != null && iSize > 0 && sValue.Length > iSize)
				sValue = sValue.Substring(0, iSize);
			Add(sName, TSql.Str(sValue), direction);
		}
		public void AddZNString(string sName, string sValue) { Add(sName, string.IsNullOrEmpty(sValue) ? TSql.Null : TSql.Str(sValue), ParameterDirection.Input); }
		public void AddInt(string sName, int iValue) { AddInt(sName, iValue, ParameterDirection.Input); }
		public void AddInt(string sName, int iValue, ParameterDirection direction) { Add(sName, TSql.Int(iValue), direction); }
		public void AddZNInt(string sName, int iValue) { Add(sName, iValue == 0 ? TSql.Null : TSql.Int(iValue), ParameterDirection.Input); }
		/// <summary>
		/// The Utils.Basic.IDNull sentinel is sent as NULL; every other value is sent as a number.
		/// </summary>
		public void AddID(string sName, int iValue) { Add(sName, iValue == Utils.Basic.IDNull ? TSql.Null : TSql.Int(iValue), ParameterDirection.Input); }
		public void AddBool(string sName, bool bValue) { AddBool(sName, bValue, ParameterDirection.Input); }
		public void AddBool(string sName, bool bValue, ParameterDirection direction) { Add(sName, TSql.Bool(bValue), direction); }
		public void AddDouble(string sName, double dValue) { Add(sName, TSql.Double(dValue), ParameterDirection.Input); }
		public void AddZNDouble(string sName, double dValue) { Add(sName, dValue == 0 ? TSql.Null : TSql.Double(dValue), ParameterDirection.Input); }
		public void AddDecimal(string sName, decimal dValue) { Add(sName, TSql.Decimal(dValue), ParameterDirection.Input); }
		public void AddDecimal(string sName, decimal dValue, int iPrecision, int iScale) { AddDecimal(sName, dValue, iPrecision, iScale, ParameterDirection.Input); }
		/// <summary>
		/// The value is rounded to iScale digits before rendering with Math.Round's default to-even
		/// rule: 1.2345 at scale 2 gives 1.23, and 1.245 gives 1.24.
		/// </summary>
		public void AddDecimal(string sName, decimal dValue, int iPrecision, int iScale, ParameterDirection direction) { Add(sName, TSql.Decimal(Math.Round(dValue, iScale)), direction); }
		public void AddCurrency(string sName, currency cValue, ParameterDirection direction) { Add(sName, TSql.Decimal((decimal)(double)cValue), direction); }
		public void AddDate(string sName, DateTime dtValue) { AddDate(sName, dtValue, ParameterDirection.Input); }
		public void AddDate(string sName, DateTime dtValue, ParameterDirection direction) { Add(sName, TSql.Date(dtValue), direction); }
		public void AddDateTime(string sName, DateTime dtValue) { Add(sName, TSql.DateTime(dtValue), ParameterDirection.Input); }

		internal string GetSQLString()
		{
			StringBuilder o = new StringBuilder("SELECT * FROM ");
			// The procedure name goes through the dialect step, which drops dbo parts. Parameters
			// @Id=5 and @Name="x" give SELECT * FROM proc("id" => 5, "name" => 'x').
			o.Append(TSql.Translate(_procedure)).Append('(');
			for (int i = 0; i < _parameters.Count; i++)
			{
				if (i > 0)
					o.Append(", ");
				// PostgreSQL keeps the case of quoted identifiers, so lowercasing makes "Id" and
				// "id" reach the same argument name.
				o.Append('"').Append(_parameters[i].Name.ToLowerInvariant()).Append("\" => ").Append(_parameters[i].Literal);
			}
			return o.Append(')').ToString();
		}

		internal bool HasOutput
		{
			get { return _parameters.Exists(p => p.Direction == ParameterDirection.Output); }
		}

		/// <summary>Takes the output values from the row the procedure returned.</summary>
		internal void ReadOutput(Results rs)
		{
			foreach (Parameter p in _parameters)
			{
				if (p.Direction == ParameterDirection.Output)
					p.Value = rs.HasMoreRecords() ? rs.FieldValue(p.Name) : DBNull.Value;
			}
		}

		private object Output(string sName)
		{
			string sKey = sName.TrimStart('@');
			Parameter p = _parameters.Find(x => string.Equals(x.Name, sKey, StringComparison.OrdinalIgnoreCase));
			// An unknown name throws instead of returning null, so a misspelt output name is not
			// read as NULL.
			if (p == null)
				throw new IndexOutOfRangeException("Parameter '" + sName + "' is not in the command.");
			return p.Value ?? DBNull.Value;
		}

		public int ParameterInt(string sName) { return Value.ToInt(Output(sName)); }
		public int ParameterID(string sName) { return Value.ToID(Output(sName)); }
		public bool ParameterBool(string sName) { return Value.ToBool(Output(sName)); }
		public string ParameterString(string sName) { return Value.ToStr(Output(sName)); }
		public decimal ParameterDecimal(string sName) { return Value.ToDecimal(Output(sName)); }
		public currency ParameterCurrency(string sName) { return (currency)Value.ToDouble(Output(sName)); }
		/// <summary>
		/// The NZ getters turn DBNull into 0, "" or DateTime.MinValue before converting. The plain
		/// getters pass DBNull straight to the conversions.
		/// </summary>
		public int NZParameterInt(string sName) { return Value.ToInt(Value.NZ(Output(sName), 0)); }
		public string NZParameterString(string sName) { return Value.ToStr(Value.NZ(Output(sName), "")); }
		public DateTime NZParameterDateTime(string sName) { return Value.ToDateTime(Value.NZ(Output(sName), DateTime.MinValue)); }
	}
}
