/*
 * Checks the equipment side of the signed-in customer's service pages against rows each test
 * inserts directly through SQL. Item, Equipment and Contract build the fixtures, each taking the
 * new row's id from a RETURNING clause. Contract covers either an equipment row or, when given
 * only an item, a serviceable item with no equipment. Each test signs in a fresh user, builds rows
 * for that customer and often for a second customer, then reads pages through the user's browser.
 * Its asserts check which rows appear, so lists and actions are shown to stay within the user's
 * own customer. DecryptKey is called inside the site's domain so a printed QR key can be decrypted
 * there.
 */
using System;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>Equipment, contracts, meters, move orders and QR labels (Service controller, equipment side), on rows each test inserts.</summary>
	public class EquipmentTests
	{
		internal static string Sql(string sSQL)
		{
			// Relays the statement to the site through SiteHost and returns its result as a
			// string.
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		internal static int Id(string sSQL)
		{
			// Suits only statements that give back a single integer, such as INSERT ... RETURNING;
			// any other result makes int.Parse throw.
			return int.Parse(Sql(sSQL));
		}

		/// <summary>An item (model) of its own; gives its number.</summary>
		internal static string Item(out int iItemID)
		{
			// The unique item number is written into the description as "Copier <number>", which
			// the search and mix tests match on.
			string sItem = Portal.Unique("IT");
			iItemID = Id("INSERT INTO ICItems (Item, Description) VALUES ('" + sItem + "', 'Copier " + sItem + "') RETURNING ItemID");
			return sItem;
		}

		internal static int Equipment(int iCustomerID, string sNumber, int iItemID)
		{
			// A new model row is inserted on every call, so no two equipment rows share a model.
			int iModelID = Id("INSERT INTO ICModels (Make, Model, MeterInstructions) VALUES ('Acme', 'X200', 'Read the counter under the tray') RETURNING ModelID");
			return Id("INSERT INTO SCEquipments (EquipmentNumber, SerialNumber, ItemID, ModelID, CustomerID, LocationRemarks, InstallDate) VALUES ('"
				+ sNumber + "', 'SN-" + sNumber + "', " + iItemID + ", " + iModelID + ", " + iCustomerID + ", 'Second floor', '2024-03-01') RETURNING EquipmentID");
		}

		/// <summary>A contract of the customer in force today, covering the equipment (or, with an item, a serviceable item).</summary>
		internal static int Contract(int iCustomerID, int iEquipmentID, int iItemID = 0)
		{
			// A new bill code is inserted on every call; pages are checked for its description,
			// Full service.
			int iBillCodeID = Id("INSERT INTO SCBillCodes (BillCode, Description) VALUES ('FS', 'Full service') RETURNING BillCodeID");
			// The dates sit one year either side of now(), so the contract is in force whenever
			// the test runs.
			int iContractID = Id("INSERT INTO SCContracts (ContractNumber, CustomerID, BillCodeID, StartDate, ExpDate, Contact, Phone) VALUES ('"
				+ Portal.Unique("K") + "', " + iCustomerID + ", " + iBillCodeID + ", now() - interval '1 year', now() + interval '1 year', 'Dana Service', '555-0100') RETURNING ContractID");
			// Zero means no equipment or no item and is written as NULL. Every detail gets serial
			// ISN-1, which the item page test looks for.
			Sql("INSERT INTO SCContractDetails (ContractID, EquipmentID, ItemID, SerialNumber) VALUES (" + iContractID + ", "
				+ (iEquipmentID == 0 ? "NULL" : iEquipmentID.ToString()) + ", " + (iItemID == 0 ? "NULL" : iItemID.ToString()) + ", 'ISN-1')");
			return iContractID;
		}

		[Fact]
		public void The_equipment_lists_show_all_on_and_off_contract_equipment_and_the_search_finds_with_or_without_items()
		{
			SignedIn user = new SignedIn();
			Item(out int iItemID);
			// The rows cover equipment on contract, equipment off contract, a serviceable item on
			// a live contract and one on a lapsed contract, plus equipment of another customer.
			int iOn = Equipment(user.CustomerID, Portal.Unique("EQON"), iItemID);
			int iOff = Equipment(user.CustomerID, Portal.Unique("EQOFF"), iItemID);
			Contract(user.CustomerID, iOn);
			string sServiceable = Item(out int iServiceableID);
			Contract(user.CustomerID, 0, iServiceableID);
			string sLapsed = Item(out int iLapsedID);
			// Contract runs while the UPDATE text is built, so its id is known before the
			// statement is sent; moving ExpDate to yesterday lapses that contract.
			Sql("UPDATE SCContracts SET ExpDate = now() - interval '1 day' WHERE ContractID = " + Contract(user.CustomerID, 0, iLapsedID));
			int iOther = Equipment(Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID"), Portal.Unique("EQX"), iItemID);

			// Mode 0 lists everything of the user's. Item-only entries link by item id, the lapsed
			// one included, and the other customer's equipment is absent.
			string sAll = user.Browser.Get("/Service/Equipments?Mode=0").Body;
			Assert.Contains("/Service/EquipmentViewByItemID/" + iLapsedID + "\"", sAll);
			Assert.Contains("/Service/EquipmentView/" + iOn + "\"", sAll);
			Assert.Contains("/Service/EquipmentView/" + iOff + "\"", sAll);
			Assert.Contains("/Service/EquipmentViewByItemID/" + iServiceableID + "\"", sAll);
			Assert.DoesNotContain("/Service/EquipmentView/" + iOther + "\"", sAll);

			// Mode 1 keeps what a contract in force covers: the covered equipment and the live
			// serviceable item, not the off-contract equipment or the lapsed item.
			string sOn = user.Browser.Get("/Service/Equipments?Mode=1").Body;
			Assert.Contains("/Service/EquipmentView/" + iOn + "\"", sOn);
			Assert.DoesNotContain("/Service/EquipmentView/" + iOff + "\"", sOn);
			Assert.Contains(sServiceable, sOn);
			Assert.DoesNotContain(sLapsed, sOn);

			// Mode 2 keeps only equipment without a contract; the serviceable item is not listed
			// there.
			string sOff = user.Browser.Get("/Service/Equipments?Mode=2").Body;
			Assert.Contains("/Service/EquipmentView/" + iOff + "\"", sOff);
			Assert.DoesNotContain("/Service/EquipmentView/" + iOn + "\"", sOff);
			Assert.DoesNotContain(sServiceable, sOff);

			// Copier matches the description written by Item.
			Assert.Contains(sServiceable, user.Browser.Get("/Service/EquipmentSearch?Text=Copier&IncludeItems=true").Body);
			string sItemPage = user.Browser.Get("/Service/EquipmentViewByItemID/" + iServiceableID).Body;
			Assert.Contains("ISN-1", sItemPage);
			Assert.Contains("Full service", sItemPage);
			// IncludeItems=false leaves item-only entries out of the list.
			string sNoItems = user.Browser.Get("/Service/EquipmentList?Mode=0&IncludeItems=false").Body;
			Assert.Contains("/Service/EquipmentView/" + iOn + "\"", sNoItems);
			Assert.DoesNotContain(sServiceable, sNoItems);
		}

		[Fact]
		public void The_equipment_page_shows_the_contract_the_meter_and_service_history_and_saves_the_primary_note_where_shown()
		{
			SignedIn user = new SignedIn();
			string sItem = Item(out int iItemID);
			string sNumber = Portal.Unique("EQ");
			int iEquipmentID = Equipment(user.CustomerID, sNumber, iItemID);
			int iContractID = Contract(user.CustomerID, iEquipmentID);
			int iMeterID = Id("INSERT INTO MTMeters (EquipmentID, MeterType, Description) VALUES (" + iEquipmentID + ", 'BW', 'Black and white') RETURNING MeterID");
			// Builds thirteen meter readings a month apart, valued 5000 - i (4999 down to 4987),
			// and thirteen calls a day apart, newest first. The page shows only a recent part of
			// each history, so reading 4987 and call 13 are missing, while the counts give 13 and
			// the full-history requests include both.
			for (int i = 1; i <= 13; i++)
			{
				int iGroupID = Id("INSERT INTO MTMeterReadingGroups (EquipmentID, ReadingDate) VALUES (" + iEquipmentID + ", now() - interval '" + i + " month') RETURNING MeterReadingGroupID");
				Sql("INSERT INTO MTMeterReadings (MeterReadingGroupID, MeterID, Display, Actual) VALUES (" + iGroupID + ", " + iMeterID + ", " + (5000 - i) + ", " + (5000 - i) + ")");
				Sql("INSERT INTO SCCalls (CallNumber, Date, Description, CallType, EquipmentID) VALUES ('SC" + sNumber + "-" + i + "', now() - interval '" + i + " day', 'Paper jam " + i + "', 'Repair', " + iEquipmentID + ")");
			}

			string sPage = user.Browser.Get("/Service/EquipmentView/" + iEquipmentID).Body;
			Assert.Contains(sNumber, sPage);
			Assert.Contains(sItem, sPage);
			Assert.Contains(Sql("SELECT ContractNumber FROM SCContracts WHERE ContractID = " + iContractID), sPage);
			Assert.Contains("Full service", sPage);
			// Active reflects the contract in force built above.
			Assert.Contains("<dd>Active</dd>", sPage);
			Assert.Contains("4,999", sPage);
			Assert.DoesNotContain("4,987", sPage);
			Assert.Contains("Paper jam 12", sPage);
			Assert.DoesNotContain("Paper jam 13", sPage);
			// The primary note box is hidden by default.
			Assert.DoesNotContain("id=\"primaryNote\"", sPage);
			Assert.Equal("\"13\"", user.Browser.Get("/Service/MeterHistoryCount?EquipmentID=" + iEquipmentID).Body);
			Assert.Contains("4987", user.Browser.Get("/Service/MeterHistory?EquipmentID=" + iEquipmentID + "&GetFullHistory=true").Body);
			Assert.Equal("\"13\"", user.Browser.Get("/Service/ServiceHistoryCount?EquipmentID=" + iEquipmentID).Body);
			Assert.Contains("Paper jam 13", user.Browser.Get("/Service/ServiceHistory?EquipmentID=" + iEquipmentID + "&GetFullHistory=true").Body);

			// Both a company customer and ShowPrimaryNote set for this page path precede the check
			// that the note box appears.
			Sql("UPDATE ARCustomers SET CompanyCustomer = 1 WHERE CustomerID = " + user.CustomerID);
			// SetAppSetting returns the previous value, which the finally puts back even if the
			// assert fails.
			string sOld = (string)SiteHost.Call(typeof(SiteData), "SetAppSetting", "/Service/EquipmentView/" + iEquipmentID, "ShowPrimaryNote", "yes");
			try
			{
				Assert.Contains("id=\"primaryNote\"", user.Browser.Get("/Service/EquipmentView/" + iEquipmentID).Body);
			}
			finally
			{
				SiteHost.Call(typeof(SiteData), "SetAppSetting", "/Service/EquipmentView/" + iEquipmentID, "ShowPrimaryNote", sOld);
			}
			// The note is saved after the display setting has been restored, so saving does not
			// depend on the box being shown.
			Response saved = user.Browser.Post("/Service/SavePrimaryNote", "equipmentNumber", sNumber, "note", "Key at the front desk");
			Assert.Equal(200, saved.Status);
			Assert.Contains(SiteHost.Text("ResStrings", "EQUIPMENT_PRIMARY_NOTE_SAVE_MSG"), saved.Body);
			Assert.Equal("Key at the front desk", Sql("SELECT Note FROM SCEquipmentNotes WHERE EquipmentID = " + iEquipmentID));
			int iOther = Equipment(Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID"), Portal.Unique("EQX"), iItemID);
			// Another customer's equipment number gives a 500, and no note row is written for it.
			Assert.Equal(500, user.Browser.Post("/Service/SavePrimaryNote", "equipmentNumber", Sql("SELECT EquipmentNumber FROM SCEquipments WHERE EquipmentID = " + iOther), "note", "Mine").Status);
			Assert.Equal("0", Sql("SELECT count(*) FROM SCEquipmentNotes WHERE EquipmentID = " + iOther));
		}

		[Fact]
		public void Another_customers_equipment_sends_back_to_the_list()
		{
			SignedIn user = new SignedIn();
			Item(out int iItemID);
			int iOther = Equipment(Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID"), Portal.Unique("EQX"), iItemID);
			// Another customer's equipment is not shown; the user is redirected to the full
			// equipment list.
			Response page = user.Browser.Get("/Service/EquipmentView/" + iOther);
			Assert.Equal(302, page.Status);
			Assert.Equal("/Service/Equipments?Mode=0", page.Header("Location"));
		}

		[Fact]
		public void The_equipment_mix_counts_equipment_and_serviceable_items_per_model_and_opens_the_equipment_of_one()
		{
			SignedIn user = new SignedIn();
			string sItem = Item(out int iItemID);
			string sOtherItem = Item(out int iOtherItemID);
			string sServiceable = Item(out int iServiceableID);
			string[] numbers = { Portal.Unique("EQA"), Portal.Unique("EQB"), Portal.Unique("EQC") };
			// Two equipment of one item, one of another and one serviceable item make four
			// entries, so 2 shows as 50 % and 1 as 25 %.
			Equipment(user.CustomerID, numbers[0], iItemID);
			Equipment(user.CustomerID, numbers[1], iItemID);
			Equipment(user.CustomerID, numbers[2], iOtherItemID);
			Contract(user.CustomerID, 0, iServiceableID);

			string sMix = user.Browser.Get("/Service/EquipmentMix").Body;
			// Line endings are normalised to CRLF first, so the multi-line expected markup matches
			// the page.
			Assert.Contains("Text=" + sItem + "\">" + sItem + "</a></td>\r\n                <td>Copier " + sItem + "</td>\r\n                <td>2</td>\r\n                <td>50 %</td>", sMix.Replace("\r\n", "\n").Replace("\n", "\r\n"));
			Assert.Contains("<td>1</td>\r\n                <td>25 %</td>", sMix.Replace("\r\n", "\n").Replace("\n", "\r\n"));
			Assert.Contains(sServiceable, sMix);

			// Opening one model's entry lists only that item's equipment.
			string sItems = user.Browser.Get("/Service/EquipmentMixItems?Text=" + sItem).Body;
			Assert.Contains(numbers[0], sItems);
			Assert.Contains(numbers[1], sItems);
			Assert.DoesNotContain(numbers[2], sItems);
		}

		/// <summary>Inside the site's domain: the QR key as Mobile's key check decrypts it.</summary>
		public static string DecryptKey(string sKey)
		{
			// URL decoding turns a '+' in the key into a space, so spaces are put back to '+'
			// before decrypting.
			return new DaltaVik.CustomerUI.Domain.DGUtils().Decrypt(System.Web.HttpUtility.UrlDecode(sKey).Replace(" ", "+"), "QRCodeAccess");
		}

		[Fact]
		public void The_ticked_equipment_print_as_QR_codes_of_mobile_links_with_the_encrypted_access_key()
		{
			SignedIn user = new SignedIn();
			// AllowQRCodePrinting is set through the registry function so the list renders the
			// print checkboxes.
			Sql("SELECT Co_SetRegValue('admin', 0, 'Config\\e-info', 'AllowQRCodePrinting', 'S', '1')");
			Item(out int iItemID);
			string sFirst = Portal.Unique("EQ1"), sSecond = Portal.Unique("EQ2");
			int iFirst = Equipment(user.CustomerID, sFirst, iItemID), iSecond = Equipment(user.CustomerID, sSecond, iItemID);
			Assert.Contains("name=\"Equipments[0].PrintQRCode\"", user.Browser.Get("/Service/Equipments?Mode=0").Body);

			// The first row sends PrintQRCode true then false, as a ticked MVC checkbox posts with
			// its hidden field, and the second only false, so only the first equipment should
			// print.
			Response print = user.Browser.Post("/Service/Equipments",
				"Equipments[0].EquipmentID", iFirst.ToString(), "Equipments[0].PrintQRCode", "true", "Equipments[0].PrintQRCode", "false",
				"Equipments[0].CalcLocationID", user.CustomerID.ToString(), "Equipments[0].EquipmentNumber", sFirst,
				"Equipments[1].EquipmentID", iSecond.ToString(), "Equipments[1].PrintQRCode", "false",
				"Equipments[1].CalcLocationID", user.CustomerID.ToString(), "Equipments[1].EquipmentNumber", sSecond);
			Assert.Equal(200, print.Status);
			Assert.Contains(sFirst, print.Body);
			Assert.DoesNotContain(sSecond, print.Body);
			Assert.Contains("/Mobile/Equipment/" + iFirst + "?key=", print.Body);
			Assert.Contains("src=\"data:image/png;base64,", print.Body);
			// Cuts the key from just after the first ?key= (5 characters) up to the closing quote,
			// then HTML-decodes it because it sits inside an attribute.
			string sKey = print.Body.Substring(print.Body.IndexOf("?key=") + 5);
			sKey = System.Net.WebUtility.HtmlDecode(sKey.Substring(0, sKey.IndexOf('"')));
			// The decrypted key carries the customer id after a fixed prefix.
			Assert.Equal("einfo-mobile:" + user.CustomerID, SiteHost.Call(typeof(EquipmentTests), "DecryptKey", sKey));
			int iOther = Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID");
			// The same equipment posted with another customer's location id prints no mobile link.
			Assert.DoesNotContain("/Mobile/Equipment/", user.Browser.Post("/Service/Equipments", "Equipments[0].EquipmentID", iFirst.ToString(), "Equipments[0].PrintQRCode", "true",
				"Equipments[0].CalcLocationID", iOther.ToString(), "Equipments[0].EquipmentNumber", sFirst).Body);
		}
	
		[Fact]
		public void A_move_order_is_saved_for_a_location_of_the_customer_and_listed_while_open_then_only_among_all()
		{
			SignedIn user = new SignedIn();
			Item(out int iItemID);
			string sNumber = Portal.Unique("EQM");
			int iEquipmentID = Equipment(user.CustomerID, sNumber, iItemID);
			string sBranch = Portal.Unique("Branch");
			// The branch is a customer row whose LocationID is the user's customer, and it is
			// offered below as a target location.
			int iBranchID = Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName, City, LocationID) VALUES ('" + Portal.Unique("C") + "', '" + sBranch + "', 'Shelbyville', " + user.CustomerID + ") RETURNING CustomerID");

			string sForm = user.Browser.Get("/Service/EquipmentMoveOrder").Body;
			Assert.Contains("<option value=\"" + iEquipmentID + "\">" + sNumber, sForm);
			Assert.Contains("<option value=\"" + iBranchID + "\">" + sBranch + ", Shelbyville</option>", sForm);
			// The requestor name is filled from the signed-in user and is read-only.
			Assert.Contains("name=\"RequestorName\" value=\"Pat Lee\" readonly", sForm);

			// The date is posted as M/d/yyyy and read back from the database as yyyy-MM-dd.
			Response saved = user.Browser.Post("/Service/EquipmentMoveOrder", "EquipmentID", iEquipmentID.ToString(), "LocationID", iBranchID.ToString(),
				"LocationRemarks", "Room 4", "RequestorName", "Pat Lee", "RequestDate.Date", DateTime.Today.ToString("M/d/yyyy"), "RequestNote", "Before Friday");
			Assert.Equal("/Service/EquipmentMoveHistory?Mode=1", saved.Header("Location"));
			Assert.Equal("Room 4|Before Friday|" + DateTime.Today.ToString("yyyy-MM-dd"),
				Sql("SELECT TargetRemarks || '|' || MoveNotes || '|' || to_char(MoveDate, 'YYYY-MM-DD') FROM SHChangeOrders WHERE EquipmentID = " + iEquipmentID));
			// a move order without its date is not saved, and the user is not sent on as if it were
			Response undated = user.Browser.Post("/Service/EquipmentMoveOrder", "EquipmentID", iEquipmentID.ToString(), "LocationID", iBranchID.ToString(),
				"LocationRemarks", "Room 5", "RequestorName", "Pat Lee");
			Assert.NotEqual("/Service/EquipmentMoveHistory?Mode=1", undated.Header("Location"));
			// Still one row: the undated post added none.
			Assert.Equal("1", Sql("SELECT count(*) FROM SHChangeOrders WHERE EquipmentID = " + iEquipmentID));

			string sOpen = user.Browser.Get("/Service/EquipmentMoveHistory?Mode=1").Body;
			Assert.Contains("<td>" + sNumber + "</td><td>Pat Lee</td>", sOpen);
			Assert.Contains("<td>" + sBranch + "</td><td>Open</td>", sOpen);

			// Completing the order drops it from Mode 1, which lists open orders only, while Mode
			// 0 still shows it with its new status.
			Sql("UPDATE SHChangeOrders SET Status = 'Completed' WHERE EquipmentID = " + iEquipmentID);
			Assert.DoesNotContain(sNumber, user.Browser.Get("/Service/EquipmentMoveHistory?Mode=1").Body);
			Assert.Contains("<td>" + sBranch + "</td><td>Completed</td>", user.Browser.Get("/Service/EquipmentMoveHistory?Mode=0").Body);
		}
	}
}
