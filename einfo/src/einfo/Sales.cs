/*
 * Reads the session customer's sales settings for purchase orders. Both methods are gated by
 * SimpleAccessCheck with FEATURE_SALES. When access is denied or the procedure call reports
 * failure, they fall back to an empty string and false.
 */
using DG.DB;
using Globals;
using System;
using System.Web;
using Environment = Globals.Environment;

namespace einfo
{
    public class Sales
    {
        public static string GetBlanketPO()
        {
            string sBlanketPO = string.Empty;
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;
            if (einfo.Customer.SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_SALES, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Sales_GetBlanketPO [@CustomerID]");
                sql.addInt("@CustomerID", iCustomerID);

                // The field is read from the current row right after a successful execute. The
                // value comes from the first row the procedure returns.
                if (Connection.ExecuteSQLStringWithRs(sql, out Results rs))
                {
                    sBlanketPO = rs.FieldValueString("BlanketPO");
                }
            }
            return sBlanketPO;
        }

        public static bool GetRequirePONum()
        {
            bool bRequired = false;
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;
            if (einfo.Customer.SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_SALES, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Sales_GetRequirePONum [@CustomerID]");
                sql.addInt("@CustomerID", iCustomerID);

                if (Connection.ExecuteSQLStringWithRs(sql, out Results rs))
                {
                    bRequired = rs.FieldValueBool("RequirePONum");
                }
            }
            return bRequired;
        }
    }
}
