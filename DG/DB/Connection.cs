/*
 * Keeps one PostgreSQL connection and at most one transaction per thread, and runs every statement
 * the DB helpers build on them. OpenConnection stores the connection string so later calls can
 * reopen the connection after CloseConnection. Nested BeginTrans calls become savepoints named
 * after the caller's transaction names. Queries are buffered whole into Results before they
 * return. Outside a transaction each query runs in a short transaction of its own, so refcursors
 * it returns can still be fetched.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Npgsql;

namespace DG.DB
{
	/// <summary>
	/// The connection of the current thread to the e-automate database server, here PostgreSQL:
	/// one database holds every SQL Server catalog as a schema (CoSystem -> cosystem, the company catalog -> its own),
	/// and opening a catalog sets the search path to its schema. Server is "host,port" (or "host:port").
	/// </summary>
	public static class Connection
	{
		/// <summary>The PostgreSQL database that stands for the SQL Server instance.</summary>
		private const string ServerDatabase = "eautomate";

		/// <summary>
		/// Each thread has its own copy of these four fields, so threads never share a connection
		/// or transaction; a new thread starts with all four null.
		/// </summary>
		[ThreadStatic] private static NpgsqlConnection _conn;
		[ThreadStatic] private static NpgsqlTransaction _tran;
		[ThreadStatic] private static List<string> _transNames;
		[ThreadStatic] private static string _lastConnectionString;

		#region Open and close
		public static void OpenConnection(string sServer, string sDatabase, string sUserID, string sPassword, string sAppName)
		{
			// Closing first rolls back any transaction still open on the previous connection.
			CloseConnection();

			// CloseConnection keeps this string, so RequireOpen can later reopen the same catalog
			// with the same login.
			_lastConnectionString = ConnectionString(sServer, sDatabase, sUserID, sPassword, sAppName);
			Reopen();
		}

		private static void Reopen()
		{
			NpgsqlConnection conn = new NpgsqlConnection(_lastConnectionString);
			conn.Open();
			_conn = conn;
			// The stack of transaction names starts empty for the new connection.
			_transNames = new List<string>();
		}

		/// <summary>The Npgsql connection string for a catalog of the server (its schema first on the search path).</summary>
		internal static string ConnectionString(string sServer, string sDatabase, string sUserID, string sPassword, string sAppName)
		{
			// "db1,5433" or "db1:5433" gives host db1 and port 5433. With no separator the
			// builder's default port stays, and a non-numeric port makes int.Parse throw.
			string[] parts = (sServer ?? "").Split(',', ':');
			NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder();
			csb.Host = parts[0].Trim();
			if (parts.Length > 1)
				csb.Port = int.Parse(parts[1].Trim());
			// Every catalog uses the same database and only the search path differs; sDatabase
			// "CoSystem" gives the search path "cosystem", public.
			csb.Database = ServerDatabase;
			csb.Username = sUserID;
			csb.Password = sPassword;
			csb.ApplicationName = sAppName;
			csb.SearchPath = SchemaOf(sDatabase);
			return csb.ConnectionString;
		}

		public static void CloseConnection()
		{
			if (_tran != null)
			{
				// A failed rollback is ignored so the connection is still disposed.
				try { _tran.Rollback(); } catch (Exception) { }
				_tran = null;
			}
			if (_conn != null)
			{
				_conn.Dispose();
				_conn = null;
			}
			_transNames = null;
		}

		public static bool IsOpen()
		{
			return _conn != null && _conn.State == System.Data.ConnectionState.Open;
		}

		public static void ChangeDatabase(string sDatabase)
		{
			Execute("SET search_path TO " + SchemaOf(sDatabase));
		}

		private static string SchemaOf(string sDatabase)
		{
			// The name is lowercased and its double quotes are removed, so it cannot end the
			// quoted identifier early. public comes second, so its objects are still found.
			return "\"" + sDatabase.ToLowerInvariant().Replace("\"", "") + "\", public";
		}
		#endregion

		#region Transactions
		public static void BeginTrans(string sName)
		{
			RequireOpen();
			// The first BeginTrans starts the real transaction and each later one sets a
			// savepoint. BeginTrans("A") then BeginTrans("B") leaves the names [A, B] and the
			// savepoint sp_B.
			if (_tran == null)
				_tran = _conn.BeginTransaction();
			else
				Execute("SAVEPOINT " + Savepoint(sName));
			_transNames.Add(sName);
		}

		public static void BeginTrans(string sName, ref bool bStarted)
		{
			RequireOpen();
			// bStarted tells the caller whether it opened the outermost transaction. Only then do
			// the flagged CommitTrans and RollbackTrans overloads act.
			bStarted = _tran == null;
			if (bStarted)
				BeginTrans(sName);
		}

		public static void CommitTrans(string sName)
		{
			EndTrans(sName, true);
		}

		public static void CommitTrans(string sName, ref bool bStarted)
		{
			if (bStarted)
				CommitTrans(sName);
			// Cleared so a second commit call with the same flag does nothing.
			bStarted = false;
		}

		public static void RollbackTrans(string sName)
		{
			EndTrans(sName, false);
		}

		public static void RollbackTrans(string sName, bool bStarted)
		{
			if (bStarted && _tran != null)
				RollbackTrans(sName);
		}

		private static void EndTrans(string sName, bool bCommit)
		{
			if (_tran == null)
				throw new InvalidOperationException("No transaction '" + sName + "' is open.");
			// The last level with this name ends, together with every level opened after it, and
			// an unknown name ends the innermost level. With [A, B, C], ending B releases or rolls
			// back to sp_B and leaves [A], while ending A commits or rolls back the whole
			// transaction.
			int iLevel = _transNames.LastIndexOf(sName);
			if (iLevel < 0)
				iLevel = _transNames.Count - 1;

			if (iLevel == 0)
			{
				try
				{
					if (bCommit)
						_tran.Commit();
					else
						_tran.Rollback();
				}
				finally
				{
					// Disposal and clearing run even when Commit or Rollback throws, so the thread
					// is not left holding a finished transaction.
					_tran.Dispose();
					_tran = null;
					_transNames.Clear();
				}
			}
			else
			{
				string sSavepoint = Savepoint(_transNames[iLevel]);
				Execute(bCommit ? "RELEASE SAVEPOINT " + sSavepoint : "ROLLBACK TO SAVEPOINT " + sSavepoint);
				_transNames.RemoveRange(iLevel, _transNames.Count - iLevel);
			}
		}

		private static string Savepoint(string sName)
		{
			StringBuilder o = new StringBuilder("sp_");
			// Every character that is not a letter or digit becomes _, so the savepoint is a bare
			// identifier: "Save Order" gives sp_Save_Order.
			foreach (char c in sName)
				o.Append(char.IsLetterOrDigit(c) ? c : '_');
			return o.ToString();
		}
		#endregion

		#region Execute
		public static void ExecuteSQLString(SQLString sql)
		{
			// SQLString has already applied the dialect step, so its text runs as it is.
			Execute(sql.getSQLString());
		}

		public static bool ExecuteSQLStringWithRs(SQLString sql, out Results rs)
		{
			rs = Query(sql.getSQLString());
			return rs.HasMoreRecords();
		}

		public static void ExecuteCommand(Command cmd)
		{
			// Command text is already in PostgreSQL form, so it is not translated again; output
			// values come from the first row.
			Results rs = Query(cmd.GetSQLString());
			if (cmd.HasOutput)
				cmd.ReadOutput(rs);
		}

		public static bool ExecuteCommandWithRs(Command cmd, out Results rs)
		{
			rs = Query(cmd.GetSQLString());
			if (cmd.HasOutput)
				cmd.ReadOutput(rs);
			return rs.HasMoreRecords();
		}

		public static void ExecuteStatement(SQLStatement statement, SQLStatement.StatementType type)
		{
			// SQLStatement does not translate its own text, so the dialect step runs here.
			Execute(TSql.Translate(statement.GetSQLString(type)));
		}

		public static void ExecuteStatement(SQLStatement statement, SQLStatement.StatementType type, bool bFlag)
		{
			ExecuteStatement(statement, type);
		}

		public static void CloseResults(Results rs)
		{
			if (rs != null)
				rs.Dispose();
		}
		#endregion

		#region Single values
		private static object SingleValue(string sSQL)
		{
			// The result is the first column of the first row of the first result set, or DBNull
			// when there is no row or no column.
			Results rs = Query(TSql.Translate(sSQL));
			if (!rs.HasMoreRecords() || rs.ColumnCount() == 0)
				return DBNull.Value;
			return rs.FieldValue(rs.FieldName(0));
		}

		private static object SingleValue(string sField, string sTable, string sCriteria)
		{
			string sSQL = "SELECT " + sField + " FROM " + sTable;
			if (!string.IsNullOrWhiteSpace(sCriteria))
				sSQL += " WHERE " + sCriteria;
			return SingleValue(sSQL);
		}

		public static string GetSingleDBValueString(string sSQL) { return Value.ToStr(SingleValue(sSQL)); }
		public static string GetSingleDBValueString(string sField, string sTable, string sCriteria) { return Value.ToStr(SingleValue(sField, sTable, sCriteria)); }
		public static int GetSingleDBValueInt(string sField, string sTable, string sCriteria) { return Value.ToInt(SingleValue(sField, sTable, sCriteria)); }
		public static string GetSingleDBValueNZString(string sSQL) { return Value.ToStr(Value.NZ(SingleValue(sSQL), "")); }
		public static string GetSingleDBValueNZString(string sField, string sTable, string sCriteria) { return Value.ToStr(Value.NZ(SingleValue(sField, sTable, sCriteria), "")); }
		public static int GetSingleDBValueNZInt(string sField, string sTable, string sCriteria) { return Value.ToInt(Value.NZ(SingleValue(sField, sTable, sCriteria), 0)); }
		public static bool GetSingleDBValueNZBool(string sSQL) { return Value.ToBool(Value.NZ(SingleValue(sSQL), false)); }

		/// <summary>The binary value the statement selects, as SQL Server shows it (0x...), or "" for NULL.</summary>
		public static string LoadBinaryToHex(string sSQL)
		{
			byte[] data = SingleValue(sSQL) as byte[];
			if (data == null)
				return "";
			// Bytes 0A FF give "0x0AFF"; a value that is not binary also gives "".
			return "0x" + BitConverter.ToString(data).Replace("-", "");
		}
		#endregion

		#region Server round trips
		/// <summary>
		/// A statement after the page connection was closed (the portal reads session values, settings and currencies
		/// after its ClearLegacyEInfoState) reopens the thread's last connection.
		/// </summary>
		private static void RequireOpen()
		{
			// The connection is reopened only when OpenConnection ran earlier on this thread;
			// otherwise the call throws.
			if (!IsOpen() && _lastConnectionString != null)
				Reopen();
			if (!IsOpen())
				throw new InvalidOperationException("The database connection is not open.");
		}

		private static void Execute(string sSQL)
		{
			RequireOpen();
			using (NpgsqlCommand cmd = new NpgsqlCommand(sSQL, _conn, _tran))
				cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Runs the statement and buffers every result set; a set made of refcursors (a procedure
		/// that returns several result sets) is replaced by the rows of each cursor, in order.
		/// </summary>
		private static Results Query(string sSQL)
		{
			RequireOpen();
			// Without a caller transaction, the query gets its own, committed on success and
			// rolled back on error. Refcursors returned by a function live only until their
			// transaction ends, so they must be fetched inside it.
			bool bOwnTran = _tran == null;
			NpgsqlTransaction tran = bOwnTran ? _conn.BeginTransaction() : _tran;
			try
			{
				Results rs = new Results();
				List<string> cursors = new List<string>();
				Read(sSQL, tran, rs, cursors);
				foreach (string sCursor in cursors)
					Read("FETCH ALL FROM \"" + sCursor.Replace("\"", "\"\"") + "\"", tran, rs, null);
				if (bOwnTran)
					tran.Commit();
				return rs;
			}
			catch
			{
				if (bOwnTran)
					tran.Rollback();
				throw;
			}
			finally
			{
				if (bOwnTran)
					tran.Dispose();
			}
		}

		private static void Read(string sSQL, NpgsqlTransaction tran, Results rs, List<string> cursors)
		{
			using (NpgsqlCommand cmd = new NpgsqlCommand(sSQL, _conn, tran))
			using (NpgsqlDataReader reader = cmd.ExecuteReader())
			{
				do
				{
					// A result with no columns adds no set; continue jumps to the NextResult test,
					// not back to the top of the loop.
					if (reader.FieldCount == 0)
						continue;

					// A set counts as cursors only when its first column is a refcursor and only
					// for the main statement. cursors is null for FETCH, so fetched rows are
					// always kept as data.
					bool bCursors = cursors != null && reader.GetDataTypeName(0) == "refcursor";
					Results.ResultSet set = new Results.ResultSet();
					for (int i = 0; i < reader.FieldCount; i++)
						set.AddColumn(reader.GetName(i));

					while (reader.Read())
					{
						object[] row = new object[reader.FieldCount];
						for (int i = 0; i < row.Length; i++)
							row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
						if (bCursors)
							cursors.Add((string)row[0]);
						else
							set.Rows.Add(row);
					}

					if (!bCursors)
						rs.AddSet(set);
				}
				while (reader.NextResult());
			}
		}
		#endregion
	}
}
