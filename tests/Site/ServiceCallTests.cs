/*
 * Exercises the customer service-call pages (lists by mode, search, detail, add and edit) through
 * a signed-in browser. The calls, technicians, codes and contracts they show are inserted by each
 * test. Call makes a call together with its work order, and Option writes site-wide settings that
 * change list contents and detail sections. SQL runs through EquipmentTests' helpers, which also
 * build items, equipment and contracts. Posts to ServiceCallAdd create a call when CallID is 0 and
 * edit that call otherwise. They are checked by the redirect they answer and by the rows they
 * write.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using DG.DB;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>Service calls (lists, search, detail, create and edit) through the site, on rows each test inserts.</summary>
	public class ServiceCallTests
	{
		/// <summary>
		/// Delegates to EquipmentTests so both classes run statements the same way.
		/// </summary>
		private static string Sql(string sSQL)
		{
			return EquipmentTests.Sql(sSQL);
		}

		private static int Id(string sSQL)
		{
			return EquipmentTests.Id(sSQL);
		}

		/// <summary>A call at the location with the status, on the equipment (0: none), with its work order; gives its id.</summary>
		internal static int Call(int iLocationID, string sStatus, int iEquipmentID, string sDescription, out string sNumber)
		{
			// A unique number lets lists and searches be checked with Contains and DoesNotContain
			// while other tests share the database.
			sNumber = Portal.Unique("SC");
			// An equipment id of 0 is written as NULL. The caller text joins a name, a phone and
			// an email with " -- ", and the call is dated three hours back.
			int iCallID = Id("INSERT INTO SCCalls (CallNumber, Description, Status, LocationID, EquipmentID, Caller, Date) VALUES ('" + sNumber + "', '"
				+ sDescription + "', '" + sStatus + "', " + iLocationID + ", " + (iEquipmentID == 0 ? "NULL" : iEquipmentID.ToString())
				+ ", 'Sam Office -- 5550100 -- sam@example.com', now() - interval '3 hours') RETURNING CallID");
			// One statement inserts the work order and writes its id back onto the call through a
			// CTE.
			Sql("WITH o AS (INSERT INTO SCWorkOrders (CallID) VALUES (" + iCallID + ") RETURNING WorkOrderID) UPDATE SCCalls SET WorkOrderID = (SELECT WorkOrderID FROM o) WHERE CallID = " + iCallID);
			return iCallID;
		}


		/// <summary>
		/// Writes a site-wide option inside the site's domain; it stays in force until it is set
		/// again.
		/// </summary>
		internal static void Option(string sName, string sValue)
		{
			SiteHost.Call(typeof(SiteData), "Option", sName, sValue);
		}

		/// <summary>Puts into the browser's ASP.NET session what a passed DeskTech licence check leaves (tests only).</summary>
		public static bool DeskTechLicensed(string sSessionID)
		{
			// Reads HttpRuntime's non-public InternalCache by reflection. In-process session state
			// is kept there under "@@@InProc@" plus the session id.
			Cache cache = (Cache)typeof(HttpRuntime).GetProperty("InternalCache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			object item = cache["@@@InProc@" + sSessionID];
			((ISessionStateItemCollection)item.GetType().GetField("items").GetValue(item))["DeskTechIsLicensed"] = true;
			return true;
		}

		internal static void DeskTechLicensed(SignedIn user)
		{
			// Runs the static overload inside the site's domain, where the session lives, passing
			// the browser's ASP.NET_SessionId cookie.
			SiteHost.Call(typeof(ServiceCallTests), "DeskTechLicensed", user.Browser.Cookies["ASP.NET_SessionId"]);
		}

		[Fact]
		public void The_lists_search_and_detail_show_the_customers_calls_with_the_sections_the_settings_show()
		{
			SignedIn user = new SignedIn();
			string sItem = EquipmentTests.Item(out int iItemID);
			string sEquipment = Portal.Unique("EQ");
			int iEquipmentID = EquipmentTests.Equipment(user.CustomerID, sEquipment, iItemID);
			// A call in status "P" on the equipment, and one in status "S" with no equipment but
			// the equipment number in its description. A third call belongs to another customer.
			int iPending = Call(user.CustomerID, "P", iEquipmentID, "Paper jam in tray 2", out string sPending);
			int iScheduled = Call(user.CustomerID, "S", 0, "Toner smears " + sEquipment, out string sScheduled);
			int iOther = Call(Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID"), "P", 0, "Not yours", out string sOther);
			int iTech = Id("INSERT INTO SCTechnicians (PrefFullName) VALUES ('Terry Tech') RETURNING TechnicianID");
			// Technician, labor, materials, problem and repair rows on the first call feed the
			// detail page's sections.
			Sql("UPDATE SCCalls SET TechnicianID = " + iTech + " WHERE CallID = " + iPending);
			Sql("INSERT INTO SCWorkOrderLabor (CallID, TechnicianID, Activity, ArrivalDate, DepartureDate, Remarks) VALUES (" + iPending + ", " + iTech
				+ ", 'Repair', now() - interval '1 hour', now(), 'Replaced the roller')");
			Sql("INSERT INTO SCWorkOrderItems (CallID, ItemID, Quantity) VALUES (" + iPending + ", " + iItemID + ", 2)");
			Sql("INSERT INTO SCCallProblems (CallID, ProblemCodeID) VALUES (" + iPending + ", " + Id("INSERT INTO SCProblemCodes (Code, Description) VALUES ('JAM', 'Paper jams') RETURNING ProblemCodeID") + ")");
			Sql("INSERT INTO SCCallRepairs (CallID, RepairCodeID) VALUES (" + iPending + ", " + Id("INSERT INTO SCRepairCodes (Code, Description) VALUES ('ROL', 'Roller swapped') RETURNING RepairCodeID") + ")");

			// Mode 1 lists the "P" call with view and edit links. It leaves out the "S" call and
			// the other customer's call.
			string sList = user.Browser.Get("/Service/ServiceCalls?Mode=1").Body;
			Assert.Contains("/Service/ServiceCall/" + iPending + "\"", sList);
			Assert.Contains("/Service/ServiceCallEdit/" + iPending + "\"", sList);
			Assert.Contains("Paper jam in tray 2", sList);
			Assert.Contains(sEquipment, sList);
			Assert.DoesNotContain(sScheduled, sList);
			Assert.DoesNotContain(sOther, sList);
			// A request from a different session comes in between; the user's following detail
			// page and mode-2 list must still show the user's own calls.
			new SignedIn().Browser.Get("/Service/ServiceCalls?Mode=2");
			Assert.Contains("Paper jam in tray 2", user.Browser.Get("/Service/ServiceCall/" + iPending).Body);
			Assert.Contains(sScheduled, user.Browser.Get("/Service/ServiceCalls?Mode=2").Body);

			// The search matches the equipment number through the first call's equipment and
			// through the second call's description.
			string sFound = user.Browser.Get("/Service/ServiceCallSearch?Text=" + sEquipment).Body;
			Assert.Contains(sPending, sFound);
			Assert.Contains(sScheduled, sFound);
			Assert.DoesNotContain(sOther, user.Browser.Get("/Service/ServiceCallSearch?Text=yours").Body);

			// Turns labor, materials, problem and response-hours sections on, and repairs and
			// labor remarks off. The detail then shows the former and lacks the repair code and
			// the labor remarks.
			foreach (string sOption in new[] { "SC_CallsLaborShow", "SC_CallsMaterialsShow", "SC_CallsProblemShow", "SC_CallsResponseHoursShow" })
				Option(sOption, "1");
			Option("SC_CallsRepairShow", "0");
			Option("SC_CallsRemarksOnLaborShow", "0");
			string sDetail = user.Browser.Get("/Service/ServiceCall/" + iPending).Body;
			Assert.Contains("Terry Tech", sDetail);
			Assert.Contains("Sam Office", sDetail);
			Assert.Contains("sam@example.com", sDetail);
			Assert.Contains("Paper jams", sDetail);
			Assert.Contains("SN-" + sEquipment, sDetail);
			Assert.Contains("<td>" + sItem + "</td>", sDetail);
			Assert.Contains(SiteHost.Text("ResStrings", "RESPONSE_HOURS"), sDetail);
			Assert.DoesNotContain("Roller swapped", sDetail);
			Assert.DoesNotContain("Replaced the roller", sDetail);
			// Reversing these shows the repair code and remarks and hides the response-hours
			// heading.
			Option("SC_CallsRepairShow", "1");
			Option("SC_CallsRemarksOnLaborShow", "1");
			Option("SC_CallsResponseHoursShow", "0");
			sDetail = user.Browser.Get("/Service/ServiceCall/" + iPending).Body;
			Assert.Contains("Roller swapped", sDetail);
			Assert.Contains("Replaced the roller", sDetail);
			Assert.DoesNotContain(SiteHost.Text("ResStrings", "RESPONSE_HOURS"), sDetail);

			// Another customer's call redirects to a call list instead of opening.
			Response other = user.Browser.Get("/Service/ServiceCall/" + iOther);
			Assert.Equal(302, other.Status);
			Assert.StartsWith("/Service/ServiceCalls?Mode=", other.Header("Location"));
		}

		[Fact]
		public void A_new_call_is_saved_and_mailed_to_the_notify_address_and_a_pending_call_can_be_edited()
		{
			SignedIn user = new SignedIn();
			EquipmentTests.Item(out int iItemID);
			string sEquipment = Portal.Unique("EQ");
			int iEquipmentID = EquipmentTests.Equipment(user.CustomerID, sEquipment, iItemID);
			try
			{
				// With eqID the add form shows the equipment and is prefilled with the contact and
				// a required PO number.
				string sForm = user.Browser.Get("/Service/ServiceCallAdd?eqID=" + iEquipmentID).Body;
				Assert.Contains(sEquipment, sForm);
				Assert.Contains("value=\"Pat Lee\"", sForm);
				Assert.Contains("name=\"PONumber\" value=\"PO-77\" required", sForm);

				using (SmtpSink sink = new SmtpSink())
				{
					Option("EMailServerName", "127.0.0.1");
					Option("EMailServerPort", sink.Port.ToString());
					Option("ServiceCallNotifyEmail", "dispatch@dealer.example");
					// CallID 0 creates a call. EquipModeType 1 with an EquipmentID picks equipment
					// on file, and the user field goes in as a label and value pair.
					Response saved = user.Browser.Post("/Service/ServiceCallAdd", "CallID", "0", "Caller", "Pat Lee", "Phone", "555-0100",
						"Email", user.Login, "CallerContactID", user.ContactID.ToString(), "Description", "Streaks on every page", "PONumber", "PO-9",
						"EquipmentID", iEquipmentID.ToString(), "EquipModeType", "1", "UserField1Label", "Cost center", "UserField1Value", "CC-12");
					// Success redirects to the mode-7 list and mails the notify address.
					Assert.Equal("/Service/ServiceCalls?Mode=7", saved.Header("Location"));
					Assert.Contains("RCPT TO:<dispatch@dealer.example>", sink.Received);
					Assert.Contains("Streaks on every page", sink.Received);
				}
				int iCallID = Id("SELECT CallID FROM SCCalls WHERE Description = 'Streaks on every page' AND LocationID = " + user.CustomerID);
				// The new row has status "P" and caller, phone and email joined by " -- ". Its
				// user field value sits in SCCallUserFields.
				Assert.Equal("P|PO-9|" + iEquipmentID + "|Pat Lee -- 555-0100 -- " + user.Login + "|CC-12", Sql("SELECT c.Status || '|' || c.PONumber || '|' || c.EquipmentID || '|' || c.Caller || '|' || u.UserField1Value "
					+ "FROM SCCalls c JOIN SCCallUserFields u ON u.CallID = c.CallID WHERE c.CallID = " + iCallID));
				Assert.Contains("CC-12", user.Browser.Get("/Service/ServiceCalls?Mode=1").Body);
				// a call the database refuses (a PO number longer than a call's) is not reported as saved
				Response refused = user.Browser.Post("/Service/ServiceCallAdd", "CallID", "0", "Caller", "Pat Lee", "Description", "PO too long",
					"PONumber", new string('7', 40), "EquipmentID", iEquipmentID.ToString(), "EquipModeType", "1");
				Assert.NotEqual("/Service/ServiceCalls?Mode=7", refused.Header("Location"));

				string sEdit = user.Browser.Get("/Service/ServiceCallEdit/" + iCallID).Body;
				Assert.Contains("Streaks on every page", sEdit);
				Assert.Contains("name=\"CallID\" type=\"hidden\" value=\"" + iCallID + "\"", sEdit);
				// A posted CallID other than 0 updates that same row.
				user.Browser.Post("/Service/ServiceCallAdd", "CallID", iCallID.ToString(), "Caller", "Pat Lee", "Phone", "555-0100", "Email", user.Login,
					"CallerContactID", user.ContactID.ToString(), "Description", "Streaks, and a noise", "PONumber", "PO-9",
					"EquipmentID", iEquipmentID.ToString(), "EquipModeType", "1");
				// The description is replaced, and DesiredResponseTime reads 4.
				Assert.Equal("Streaks, and a noise|4", Sql("SELECT Description || '|' || DesiredResponseTime FROM SCCalls WHERE CallID = " + iCallID));

				Sql("UPDATE SCCalls SET Status = 'S' WHERE CallID = " + iCallID);
				// Once the status is "S", the edit page redirects to a list instead of opening.
				Assert.StartsWith("/Service/ServiceCalls?Mode=", user.Browser.Get("/Service/ServiceCallEdit/" + iCallID).Header("Location"));
			}
			finally
			{
				// Clears the notify address even when an assertion fails.
				Option("ServiceCallNotifyEmail", "");
			}
		}

		[Fact]
		public void Calls_on_equipment_not_on_file_keep_its_model_calls_on_a_serviceable_item_its_next_serial_number_and_one_without_a_description_is_saved_too()
		{
			SignedIn user = new SignedIn();
			// EquipModeType 2 with EquipmentID 0 describes equipment that is not on file. Empty
			// description and PO still save, answering with a redirect.
			Response saved = user.Browser.Post("/Service/ServiceCallAdd", "CallID", "0", "Caller", "Pat Lee", "Description", "", "PONumber", "",
				"EquipmentID", "0", "EquipModeType", "2", "EquipmentDescription", "Fax machine", "EquipmentModel", "FX-1", "EquipmentSerialNumber", "F123");
			Assert.Equal(302, saved.Status);
			string sList = user.Browser.Get("/Service/ServiceCalls?Mode=1").Body;
			// The list joins description, model and serial with spaces, while the column stores
			// "description (model)".
			Assert.Contains("Fax machine FX-1 F123", sList);
			Assert.Equal("Fax machine (FX-1)", Sql("SELECT EquipDescription FROM SCCalls WHERE LocationID = " + user.CustomerID));

			string sItem = EquipmentTests.Item(out int iItemID);
			Sql("UPDATE ICItems SET NextSerialNumber = 'NS-1' WHERE ItemID = " + iItemID);
			// A negative EquipmentID carries an item id. The call gets that ItemID, the item's
			// NextSerialNumber as its serial, and a description starting "Copier ".
			user.Browser.Post("/Service/ServiceCallAdd", "CallID", "0", "Caller", "Pat Lee", "Description", "Install check", "EquipmentID", (-iItemID).ToString(), "EquipModeType", "1");
			Assert.Equal(iItemID + "|NS-1|Copier " + sItem, Sql("SELECT ItemID || '|' || EquipSerialNumber || '|' || EquipDescription FROM SCCalls WHERE Description = 'Install check' AND LocationID = " + user.CustomerID));
			Assert.Contains(sItem + " ", user.Browser.Get("/Service/ServiceCalls?Mode=1").Body);
		}

		[Fact]
		public void A_new_call_from_an_items_page_keeps_the_item_and_item_calls_and_calls_on_equipment_not_on_file_are_edited()
		{
			SignedIn user = new SignedIn();
			EquipmentTests.Item(out int iItemID);
			// the item is also on two other customers' contracts, one entered before mine and one after it
			int iOther = Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID");
			EquipmentTests.Contract(iOther, 0, iItemID);
			int iContractID = EquipmentTests.Contract(user.CustomerID, 0, iItemID);
			EquipmentTests.Contract(iOther, 0, iItemID);
			// The item's page links the add form with eqID as minus the item id, and the form
			// keeps that value as its hidden EquipmentID.
			Assert.Contains("/Service/ServiceCallAdd?eqID=-" + iItemID + "\"", user.Browser.Get("/Service/EquipmentViewByItemID/" + iItemID).Body);
			Assert.Contains("name=\"EquipmentID\" type=\"hidden\" value=\"-" + iItemID + "\"", user.Browser.Get("/Service/ServiceCallAdd?eqID=-" + iItemID).Body);
			user.Browser.Post("/Service/ServiceCallAdd", "CallID", "0", "Caller", "Pat Lee", "Description", "Item from its page", "EquipmentID", (-iItemID).ToString(), "EquipModeType", "1", "PONumber", "");
			int iItemCall = Id("SELECT CallID FROM SCCalls WHERE ItemID = " + iItemID + " AND LocationID = " + user.CustomerID);
			// The call takes this customer's contract for the item, not either contract of the
			// other customer entered before and after it.
			Assert.Equal(iContractID.ToString(), Sql("SELECT ContractID FROM SCCalls WHERE CallID = " + iItemCall));

			// Editing keeps the negative id in the form, and after saving ItemID and ContractID
			// are unchanged.
			Assert.Contains("name=\"EquipmentID\" type=\"hidden\" value=\"-" + iItemID + "\"", user.Browser.Get("/Service/ServiceCallEdit/" + iItemCall).Body);
			user.Browser.Post("/Service/ServiceCallAdd", "CallID", iItemCall.ToString(), "Caller", "Pat Lee", "Description", "Item call, edited", "EquipmentID", (-iItemID).ToString(), "EquipModeType", "1", "PONumber", "");
			Assert.Equal("Item call, edited|" + iItemID + "|" + iContractID, Sql("SELECT Description || '|' || ItemID || '|' || ContractID FROM SCCalls WHERE CallID = " + iItemCall));

			user.Browser.Post("/Service/ServiceCallAdd", "CallID", "0", "Caller", "Pat Lee", "Description", "Fax jams", "EquipmentID", "0", "EquipModeType", "2",
				"EquipmentDescription", "Fax machine", "EquipmentModel", "FX-1", "EquipmentSerialNumber", "F123");
			int iFaxCall = Id("SELECT CallID FROM SCCalls WHERE Description = 'Fax jams' AND LocationID = " + user.CustomerID);
			string sEdit = user.Browser.Get("/Service/ServiceCallEdit/" + iFaxCall).Body;
			// Editing the free-text call selects mode 2 and fills in the model.
			Assert.Contains("value=\"2\" checked=\"checked\"", sEdit);
			Assert.Contains("name=\"EquipmentModel\" type=\"text\" value=\"FX-1\"", sEdit);
			user.Browser.Post("/Service/ServiceCallAdd", "CallID", iFaxCall.ToString(), "Caller", "Pat Lee", "Description", "Fax jams, edited", "EquipmentID", "0", "EquipModeType", "2",
				"EquipmentDescription", "Fax machine", "EquipmentModel", "FX-1", "EquipmentSerialNumber", "F123");
			// After the edit the description column is still "Fax machine (FX-1)" and the serial
			// is F123.
			Assert.Equal("Fax jams, edited|Fax machine (FX-1)|F123", Sql("SELECT Description || '|' || EquipDescription || '|' || EquipSerialNumber FROM SCCalls WHERE CallID = " + iFaxCall));
		}

		[Fact]
		public void On_hold_cleared_and_invoiced_calls_are_listed_only_as_the_settings_say_and_only_the_hold_codes_shown()
		{
			SignedIn user = new SignedIn();
			int iShownCode = Id("INSERT INTO SCOnHoldCodes (Name) VALUES ('Waiting for parts') RETURNING OnHoldCodeID");
			int iHiddenCode = Id("INSERT INTO SCOnHoldCodes (Name) VALUES ('Credit hold') RETURNING OnHoldCodeID");
			// Two calls in status "H" with different hold codes, then one each in "CMP", "I" and
			// "D".
			int iParts = Call(user.CustomerID, "H", 0, "Held for parts", out string sParts);
			int iCredit = Call(user.CustomerID, "H", 0, "Held for credit", out string sCredit);
			Sql("UPDATE SCCalls SET OnHoldCodeID = " + iShownCode + " WHERE CallID = " + iParts);
			Sql("UPDATE SCCalls SET OnHoldCodeID = " + iHiddenCode + " WHERE CallID = " + iCredit);
			Call(user.CustomerID, "CMP", 0, "Done", out string sCleared);
			Call(user.CustomerID, "I", 0, "Billed", out string sInvoiced);
			Call(user.CustomerID, "D", 0, "On the way", out string sDispatched);
			try
			{
				// Hides held and cleared calls and shows invoiced ones.
				Option("SC_CallsOnHoldShow", "0");
				Option("SC_CallsClearedShow", "0");
				Option("SC_CallsInvoicedShow", "1");
				string sDispatchedList = user.Browser.Get("/Service/ServiceCalls?Mode=3").Body;
				Assert.Contains(sDispatched, sDispatchedList);
				// With held calls hidden, mode 4 lists the "D" call and not the held one.
				string sHeld = user.Browser.Get("/Service/ServiceCalls?Mode=4").Body;
				Assert.Contains(sDispatched, sHeld);
				Assert.DoesNotContain(sParts, sHeld);
				Assert.DoesNotContain(sCleared, user.Browser.Get("/Service/ServiceCalls?Mode=5").Body);
				Assert.Contains(sInvoiced, user.Browser.Get("/Service/ServiceCalls?Mode=6").Body);
				// Mode 7 lists the "D" and "I" calls but neither the held nor the cleared one.
				string sHistory = user.Browser.Get("/Service/ServiceCalls?Mode=7").Body;
				Assert.Contains(sDispatched, sHistory);
				Assert.Contains(sInvoiced, sHistory);
				Assert.DoesNotContain(sParts, sHistory);
				Assert.DoesNotContain(sCleared, sHistory);

				Option("SC_CallsOnHoldShow", "1");
				Option("SC_CallsClearedShow", "1");
				// Co_SetRegValue stores OnHoldCodeShown as the shown code's id. Mode 4 then lists
				// only the held call with that code, and no longer the "D" call.
				Sql("SELECT Co_SetRegValue('admin', 0, 'Config\\e-info', 'OnHoldCodeShown', 'S', '" + iShownCode + "')");
				sHeld = user.Browser.Get("/Service/ServiceCalls?Mode=4").Body;
				Assert.Contains(sParts, sHeld);
				Assert.DoesNotContain(sCredit, sHeld);
				Assert.DoesNotContain(sDispatched, sHeld);
				Assert.Contains(sCleared, user.Browser.Get("/Service/ServiceCalls?Mode=5").Body);
				// With the value removed, mode 4 lists the call with the other hold code as well.
				Sql("DELETE FROM CoRegValues WHERE Name = 'OnHoldCodeShown'");
				Assert.Contains(sCredit, user.Browser.Get("/Service/ServiceCalls?Mode=4").Body);
			}
			finally
			{
				// Removes the hold-code filter and turns all three list settings back off, even
				// when an assertion fails.
				Sql("DELETE FROM CoRegValues WHERE Name = 'OnHoldCodeShown'");
				Option("SC_CallsOnHoldShow", "0");
				Option("SC_CallsClearedShow", "0");
				Option("SC_CallsInvoicedShow", "0");
			}
		}
	}
}
