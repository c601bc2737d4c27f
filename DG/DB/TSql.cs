/*
 * Scans SQL text once from left to right, copying it into a builder while rewriting SQL Server
 * forms, and renders .NET values as SQL literals with invariant formatting. Quoted strings are
 * copied whole before any other rule sees them, so text inside them is never rewritten. An EXEC
 * opens a function call that closes at the first semicolon, at a line break not preceded by a
 * comma, or at the end of the text.
 */
using System;
using System.Globalization;
using System.Text;

namespace DG.DB
{
	/// <summary>
	/// The T-SQL dialect step: turns the SQL Server forms that recur across callers into PostgreSQL
	/// (EXEC name args, db..obj, db.dbo.obj, dbo.obj, [Name], LIKE, 0x binary literals), and renders SQL literals.
	/// Quoted literals and [@Name] placeholders pass through untouched.
	/// </summary>
	internal static class TSql
	{
		public static string Translate(string sSQL)
		{
			if (string.IsNullOrEmpty(sSQL))
				return sSQL;

			StringBuilder o = new StringBuilder(sSQL.Length + 32);
			bool bInExec = false;
			int n = sSQL.Length;
			int i = 0;

			while (i < n)
			{
				char c = sSQL[i];

				if (c == '\'')
				{
					// Doubled quotes stay inside the literal, so 'it''s' is copied as one literal;
					// an unclosed quote copies the rest of the text.
					int j = i + 1;
					while (j < n)
					{
						if (sSQL[j] == '\'')
						{
							if (j + 1 < n && sSQL[j + 1] == '\'')
								j += 2;
							else
								break;
						}
						else
							j++;
					}
					j = Math.Min(j + 1, n);
					o.Append(sSQL, i, j - i);
					i = j;
				}
				else if (c == '[')
				{
					int j = sSQL.IndexOf(']', i);
					if (j < 0)
						j = n - 1;
					// [@Name] placeholders keep their brackets for SQLString, while other brackets
					// are dropped, so [Order] becomes Order. With no closing bracket, the last
					// character is treated as the bracket.
					if (i + 1 < n && sSQL[i + 1] == '@')
						o.Append(sSQL, i, j - i + 1);
					else
						o.Append(sSQL, i + 1, j - i - 1);
					i = j + 1;
				}
				else if (bInExec && (c == ';' || (c == '\n' && !LastIsComma(o))))
				{
					TrimEnd(o);
					o.Append(')');
					bInExec = false;
				}
				else if (c == '0' && i + 2 < n && (sSQL[i + 1] == 'x' || sSQL[i + 1] == 'X') && IsHex(sSQL[i + 2]) && (i == 0 || !IsWordChar(sSQL[i - 1])))
				{
					// 0x1A2B becomes '\x1A2B'::bytea. At least one hex digit must follow the x,
					// and a 0 right after a word character, as in col0x1, is left alone.
					int j = i + 2;
					while (j < n && IsHex(sSQL[j]))
						j++;
					o.Append("'\\x").Append(sSQL, i + 2, j - i - 2).Append("'::bytea");
					i = j;
				}
				else if (IsWordStart(c) && (i == 0 || !IsWordChar(sSQL[i - 1])))
				{
					int j = i;
					// A word also takes in dots and bracketed parts that follow a dot, so
					// CoSystem..[Tab] and dbo.Orders are each read as one name.
					while (j < n && (IsWordChar(sSQL[j]) || sSQL[j] == '.' || (sSQL[j] == '[' && sSQL[j - 1] == '.')))
					{
						if (sSQL[j] == '[')
						{
							int k = sSQL.IndexOf(']', j);
							j = k < 0 ? n : k + 1;
						}
						else
							j++;
					}
					string sWord = sSQL.Substring(i, j - i);
					string sUpper = sWord.ToUpperInvariant();

					if ((sUpper == "EXEC" || sUpper == "EXECUTE") && !bInExec)
					{
						while (j < n && char.IsWhiteSpace(sSQL[j]))
							j++;
						int k = j;
						while (k < n && (IsWordChar(sSQL[k]) || sSQL[k] == '.' || sSQL[k] == '[' || sSQL[k] == ']'))
							k++;
						// The procedure name may contain dots and brackets; MapName removes the
						// brackets and the dbo part.
						o.Append("SELECT * FROM ").Append(MapName(sSQL.Substring(j, k - j))).Append('(');
						while (k < n && (sSQL[k] == ' ' || sSQL[k] == '\t'))
							k++;
						bInExec = true;
						j = k;
					}
					else if (sUpper == "LIKE")
						o.Append("ILIKE");
					else if (sWord.IndexOf('.') >= 0 || sWord.IndexOf('[') >= 0)
						o.Append(MapName(sWord));
					else
						o.Append(sWord);
					i = j;
				}
				else
				{
					o.Append(c);
					i++;
				}
			}

			if (bInExec)
			{
				TrimEnd(o);
				o.Append(')');
			}

			return o.ToString();
		}

		/// <summary>catalog..object, catalog.dbo.object and dbo.object become catalog.object / object (a catalog is a schema).</summary>
		private static string MapName(string sName)
		{
			StringBuilder o = new StringBuilder();
			foreach (string sPart in sName.Split('.'))
			{
				string s = sPart.Trim('[', ']');
				// Catalog..Orders and Catalog.dbo.Orders both give Catalog.Orders, and
				// [dbo].[Orders] gives Orders.
				if (s.Length == 0 || string.Equals(s, "dbo", StringComparison.OrdinalIgnoreCase))
					continue;
				if (o.Length > 0)
					o.Append('.');
				o.Append(s);
			}
			// A trailing dot is kept: "CoSystem.dbo." gives "CoSystem.".
			if (sName.EndsWith("."))
				o.Append('.');
			return o.ToString();
		}

		private static bool LastIsComma(StringBuilder o)
		{
			for (int i = o.Length - 1; i >= 0; i--)
			{
				if (!char.IsWhiteSpace(o[i]))
					return o[i] == ',' || o[i] == '(';
			}
			return false;
		}

		private static void TrimEnd(StringBuilder o)
		{
			while (o.Length > 0 && char.IsWhiteSpace(o[o.Length - 1]))
				o.Length--;
		}

		private static bool IsWordStart(char c)
		{
			// Because # starts a word, names such as #tmp are read whole.
			return char.IsLetter(c) || c == '_' || c == '#';
		}

		private static bool IsWordChar(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$';
		}

		private static bool IsHex(char c)
		{
			return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
		}

		#region Literals
		public const string Null = "NULL";

		public static string Str(string sValue)
		{
			if (sValue == null)
				return Null;
			return "'" + sValue.Replace("'", "''") + "'";
		}

		public static string Int(long iValue)
		{
			return iValue.ToString(CultureInfo.InvariantCulture);
		}

		public static string Bool(bool bValue)
		{
			// Booleans render as 1 and 0, not TRUE or FALSE.
			return bValue ? "1" : "0";
		}

		public static string Double(double dValue)
		{
			// The "R" format keeps enough digits to round-trip the value, so 0.1 renders as 0.1.
			return dValue.ToString("R", CultureInfo.InvariantCulture);
		}

		public static string Decimal(decimal dValue)
		{
			return dValue.ToString(CultureInfo.InvariantCulture);
		}

		public static string Date(DateTime dtValue)
		{
			return "'" + dtValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
		}

		public static string DateTime(DateTime dtValue)
		{
			// The 24-hour clock, milliseconds and invariant culture keep this text the same
			// whatever the thread's culture, and no time zone is written.
			return "'" + dtValue.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
		}
		#endregion
	}
}
