/*
 * Loads the US state list into a SortedList keyed by the integer StateID. Entries therefore
 * enumerate in ID order, not name order.
 */
using DG.DB;
using System.Collections;
using System.Web;

namespace einfo
{
	public class States
	{
		public static SortedList USList()
		{
            SortedList states = new SortedList();

                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Get_US_StatesList");
                Connection.ExecuteSQLStringWithRs(sql, out Results rs);

                while (rs.HasMoreRecords())
                {
                    int iStateID = rs.FieldValueID("StateID");
                    string sState = rs.FieldValueString("State");

                    // SortedList.Add throws ArgumentException on a duplicate key, so the procedure
                    // must return each StateID once.
                    states.Add(iStateID, sState);

                    rs.MoveNext();
                }
                Connection.CloseResults(rs);

            return states;
		}
    }
}
