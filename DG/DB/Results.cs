/*
 * Holds rows already read from the server, grouped into result sets, and walks them with a set
 * index and a row index instead of an open reader. Callers test HasMoreRecords, read fields of the
 * current row and call MoveNext, then call NextResults to move to the next set. Value converts the
 * boxed column values into the requested .NET types for both Results and Command's output
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DG.DB
{
	/// <summary>
	/// The rows a statement returned, buffered, in one or more result sets.
	/// Columns are found case-insensitively; the NZ accessors turn NULL into 0, "", false or DateTime.MinValue.
	/// </summary>
	public class Results : IDisposable
	{
		internal class ResultSet
		{
			public readonly List<string> Columns = new List<string>();
			/// <summary>
			/// A repeated column name keeps its first ordinal, so FieldValue returns the first of
			/// the duplicates while Columns still lists both.
			/// </summary>
			public readonly Dictionary<string, int> Ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			public readonly List<object[]> Rows = new List<object[]>();

			public void AddColumn(string sName)
			{
				if (!Ordinals.ContainsKey(sName))
					Ordinals.Add(sName, Columns.Count);
				Columns.Add(sName);
			}
		}

		private readonly List<ResultSet> _sets = new List<ResultSet>();
		private int _set;
		private int _row;

		internal Results()
		{
		}

		internal void AddSet(ResultSet set)
		{
			_sets.Add(set);
		}

		private ResultSet Current
		{
			// Null once NextResults has moved past the last set, which makes the counts 0 and
			// HasMoreRecords false.
			get { return _set < _sets.Count ? _sets[_set] : null; }
		}

		public bool HasMoreRecords()
		{
			ResultSet set = Current;
			return set != null && _row < set.Rows.Count;
		}

		public void MoveNext()
		{
			// There is no bounds check; moving past the last row only makes HasMoreRecords false.
			_row++;
		}

		public bool NextResults()
		{
			// _set stops one past the last set, so repeated calls keep returning false. With two
			// sets the first call returns true and the second false.
			if (_set >= _sets.Count)
				return false;
			_set++;
			_row = 0;
			return _set < _sets.Count;
		}

		public int RecordCount()
		{
			ResultSet set = Current;
			return set == null ? 0 : set.Rows.Count;
		}

		public int ColumnCount()
		{
			ResultSet set = Current;
			return set == null ? 0 : set.Columns.Count;
		}

		public string FieldName(int iIndex)
		{
			// Throws when there is no current set or the index is out of range.
			return Current.Columns[iIndex];
		}

		public object FieldValue(string sField)
		{
			ResultSet set = Current;
			if (set == null || _row >= set.Rows.Count)
				throw new InvalidOperationException("No current record.");
			if (!set.Ordinals.TryGetValue(sField, out int iOrdinal))
				throw new IndexOutOfRangeException("Column '" + sField + "' is not in the results.");
			// A stored null is reported as DBNull, so callers have only one null form to test.
			return set.Rows[_row][iOrdinal] ?? DBNull.Value;
		}

		public bool FieldValueIsNull(string sField) { return FieldValue(sField) is DBNull; }

		public string FieldValueString(string sField) { return Value.ToStr(FieldValue(sField)); }
		public int FieldValueInt(string sField) { return Value.ToInt(FieldValue(sField)); }
		public int FieldValueID(string sField) { return Value.ToID(FieldValue(sField)); }
		public bool FieldValueBool(string sField) { return Value.ToBool(FieldValue(sField)); }
		public double FieldValueDouble(string sField) { return Value.ToDouble(FieldValue(sField)); }
		public DateTime FieldValueDateTime(string sField) { return Value.ToDateTime(FieldValue(sField)); }

		public string NZFieldValueString(string sField) { return Value.ToStr(Value.NZ(FieldValue(sField), "")); }
		public int NZFieldValueInt(string sField) { return Value.ToInt(Value.NZ(FieldValue(sField), 0)); }
		/// <summary>
		/// Unlike FieldValueID, a NULL here gives 0, not Utils.Basic.IDNull.
		/// </summary>
		public int NZFieldValueID(string sField) { return Value.ToInt(Value.NZ(FieldValue(sField), 0)); }
		public bool NZFieldValueBool(string sField) { return Value.ToBool(Value.NZ(FieldValue(sField), false)); }
		public double NZFieldValueDouble(string sField) { return Value.ToDouble(Value.NZ(FieldValue(sField), 0.0)); }
		public DateTime NZFieldValueDateTime(string sField) { return Value.ToDateTime(Value.NZ(FieldValue(sField), DateTime.MinValue)); }

		public void Dispose()
		{
			_sets.Clear();
		}
	}

	/// <summary>Conversions shared by Results and Command's output parameters.</summary>
	internal static class Value
	{
		public static object NZ(object o, object oDefault)
		{
			return (o == null || o is DBNull) ? oDefault : o;
		}

		public static string ToStr(object o)
		{
			if (o is DateTime)
				return ((DateTime)o).ToString(CultureInfo.CurrentCulture);
			return Convert.ToString(o, CultureInfo.CurrentCulture);
		}

		public static int ToInt(object o)
		{
			// Strings parse with the invariant culture: "12" gives 12 and "12.5" throws.
			if (o is string)
				return int.Parse((string)o, CultureInfo.InvariantCulture);
			return Convert.ToInt32(o, CultureInfo.InvariantCulture);
		}

		public static int ToID(object o)
		{
			return (o == null || o is DBNull) ? Utils.Basic.IDNull : ToInt(o);
		}

		public static bool ToBool(object o)
		{
			if (o is string)
			{
				string s = ((string)o).Trim();
				// After trimming, only "1" or "true" in any case is true; "yes" or "0" gives
				// false.
				return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
			}
			return Convert.ToBoolean(o, CultureInfo.InvariantCulture);
		}

		public static double ToDouble(object o)
		{
			return Convert.ToDouble(o, CultureInfo.InvariantCulture);
		}

		public static decimal ToDecimal(object o)
		{
			return Convert.ToDecimal(o, CultureInfo.InvariantCulture);
		}

		public static DateTime ToDateTime(object o)
		{
			// A timestamp with an offset is returned in local time.
			if (o is DateTimeOffset)
				return ((DateTimeOffset)o).LocalDateTime;
			if (o is string)
				return DateTime.Parse((string)o, CultureInfo.InvariantCulture);
			return Convert.ToDateTime(o, CultureInfo.InvariantCulture);
		}
	}
}
