/*
 * Loads the address and phone of one contact, found by id in CMContacts, into properties that
 * start as empty strings and change only through Load.
 */
using DG.DB;

namespace DG.EA.BL
{
	/// <summary>An e-automate contact (CMContacts): address and phone.</summary>
	public class CoCMContact
	{
		public string Address { get; private set; } = string.Empty;
		public string City { get; private set; } = string.Empty;
		public string State { get; private set; } = string.Empty;
		public string Zip { get; private set; } = string.Empty;
		public string Phone1 { get; private set; } = string.Empty;

		public void Load(int iContactID)
		{
			SQLString sql = new SQLString();
			sql.Append("SELECT Address, City, State, Zip, Phone1 FROM CMContacts WHERE ContactID = [@ContactID]");
			sql.addInt("@ContactID", iContactID);
			Results rs;
			// When the query call returns false nothing is assigned, so a fresh object stays empty
			// and a reloaded one keeps its earlier values.
			if (Connection.ExecuteSQLStringWithRs(sql, out rs))
			{
				Address = rs.NZFieldValueString("Address");
				City = rs.NZFieldValueString("City");
				State = rs.NZFieldValueString("State");
				Zip = rs.NZFieldValueString("Zip");
				Phone1 = rs.NZFieldValueString("Phone1");
			}
		}
	}
}
