/*
 * Drives the customer sales pages and item pickers through a signed-in browser, using rows each
 * test writes straight into the database with Sql and Id. Both of those run inside the site's
 * domain through SiteHost.Call. Item and Order build the catalogue and order rows the pages read.
 * Site-wide values set with Option change what the pages show, and some tests reset them
 * afterwards. A new order is checked on both sides: the JSON the site answers and the quote rows
 * it writes. YieldLeavesConnection is itself called by name inside the site to inspect its
 * connection after a controller call.
 */
using System;
using System.Web;
using DG.DB;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>Sales orders, quotes, order lines, shipments and new orders (SalesController, ItemsController).</summary>
	public class SalesTests
	{
		/// <summary>
		/// Runs the statement in the site's domain and returns its result as text; a RETURNING
		/// clause hands back the new key this way.
		/// </summary>
		private static string Sql(string sSQL)
		{
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		/// <summary>
		/// Parses that text as an int, so the statement must yield one integer, such as a RETURNING
		/// id or a SELECT of one key.
		/// </summary>
		private static int Id(string sSQL)
		{
			return int.Parse(Sql(sSQL));
		}

		/// <summary>
		/// Writes a site-wide option, not one scoped to a customer, so it stays in force for every
		/// later request until it is set again.
		/// </summary>
		private static void Option(string sName, string sValue)
		{
			SiteHost.Call(typeof(SiteData), "Option", sName, sValue);
		}

		/// <summary>An item (in a new category, with a list price) that the customer may order; gives its id.</summary>
		private static int Item(string sItem, decimal dPrice, int iTaxFlag = 1)
		{
			// Each item gets its own category so that listing by category finds just this item.
			// TaxFlagID is the flag times 7, so the default flag 1 gives 7, the value the
			// new-order test posts and reads back. YieldDays is fixed at 60, the window the
			// yield-warning test counts against.
			int iCategoryID = Id("INSERT INTO ICItemCategories (Description) VALUES ('Cat " + sItem + "') RETURNING CategoryID");
			return Id("INSERT INTO ICItems (Item, Description, CategoryID, Price, TaxFlag, TaxFlagID, YieldDays) VALUES ('" + sItem + "', '" + sItem
				+ " toner', " + iCategoryID + ", " + dPrice + ", " + iTaxFlag + ", " + (iTaxFlag * 7) + ", 60) RETURNING ItemID");
		}

		/// <summary>An order of the customer: one line per item id, each line's state given as (picked, shipped, back-ordered, canceled).</summary>
		private static int Order(int iCustomerID, string sNumber, int iOrderTypeID, params int[] itemIDs)
		{
			// Freight 5 and tax 2 are fixed, and the customer is also the bill-to and ship-to. The
			// PO number is "PO-" plus the order number, which the order search looks for.
			int iOrderID = Id("INSERT INTO SOOrders (SONumber, CustomerID, BillToID, ShipToID, OrderTypeID, PONumber, Terms, Freight, Tax, SalesRep) VALUES ('"
				+ sNumber + "', " + iCustomerID + ", " + iCustomerID + ", " + iCustomerID + ", " + iOrderTypeID + ", 'PO-" + sNumber + "', 'Net 30', 5, 2, 'Sam Rep') RETURNING SOID");
			// Every line is quantity 4 at 12.5, so 50 a line. DetailID and LineNumber both count
			// from 1, so later updates address the nth item by DetailID = n.
			for (int i = 0; i < itemIDs.Length; i++)
				Sql("INSERT INTO SOOrderDetails (SOID, DetailID, LineNumber, ItemID, Quantity, Price) VALUES (" + iOrderID + ", " + (i + 1) + ", '" + (i + 1) + "', " + itemIDs[i] + ", 4, 12.5)");
			return iOrderID;
		}

		/// <summary>The dealer lets customers see both order types.</summary>
		private static void Allowed(SignedIn s)
		{
			// Lists the two order types these tests create; the value applies to the whole site,
			// whichever user is passed in.
			Option("SaleOrdersAllowedShow", "1,2");
		}

		[Fact]
		public void Orders_quotes_order_lines_and_shipments_show_the_customers_rows()
		{
			SignedIn s = new SignedIn(2 | 16);
			Allowed(s);
			string sNumber = Portal.Unique("SO");
			int iPaper = Item(Portal.Unique("PAPER"), 3), iToner = Item(Portal.Unique("TONER"), 80), iDrum = Item(Portal.Unique("DRUM"), 150);
			int iOrderID = Order(s.CustomerID, sNumber, 1, iPaper, iToner, iDrum);
			// Gives each detail a different state so the SalesOrderItems modes below can be told
			// apart: detail 1 picked, detail 2 shipped 3 with 1 back-ordered, detail 3 canceled.
			Sql("UPDATE SOOrderDetails SET Picked = 4 WHERE SOID = " + iOrderID + " AND DetailID = 1");
			Sql("UPDATE SOOrderDetails SET Shipped = 3, BackOrdered = 1, LastShipDate = now() WHERE SOID = " + iOrderID + " AND DetailID = 2");
			Sql("UPDATE SOOrderDetails SET Canceled = 4, CanceledDate = now() WHERE SOID = " + iOrderID + " AND DetailID = 3");
			// One shipment with a toner detail and one package with a tracking URL, and then an
			// invoice tied to the order by SOID, so the order page has both to link.
			int iShipmentID = Id("INSERT INTO SOShipments (ShipmentNumber, SOID, Description, ShipMethod, Freight, Weight) VALUES ('SH-" + sNumber + "', " + iOrderID + ", 'First box', 'Ground', 5, 7) RETURNING ShipmentID");
			Sql("INSERT INTO SOShipmentDetails (ShipmentID, ItemID, SerialNumber, Price, ShippedCount, FulfilledCount) VALUES (" + iShipmentID + ", " + iToner + ", 'SN-991', 12.5, 3, 3)");
			Sql("INSERT INTO SOShipmentPackages (ShipmentID, PackageNumber, TrackingNumber, ShipmentURL, PackageDate, Weight) VALUES (" + iShipmentID + ", 'PK1', '1Z999', 'https://track.example/1Z999', now(), 7)");
			Sql("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, InvoiceDate, DueDate, PONumber, InvoiceTotal, Balance, SOID) VALUES (" + s.CustomerID + ", 'IN-" + sNumber + "', current_date, current_date + 30, 'PO-" + sNumber + "', 44.5, 44.5, " + iOrderID + ")");
			// A quote line of 10 at 3, which the quote page should total to 30.
			int iQuoteID = Id("INSERT INTO SOQuotes (QuoteNumber, CustomerID, BillToID, ShipToID, PONumber) VALUES ('Q-" + sNumber + "', " + s.CustomerID + ", " + s.CustomerID + ", " + s.CustomerID + ", 'PO-Q') RETURNING QuoteID");
			Sql("INSERT INTO SOQuoteDetails (QuoteID, DetailID, LineNumber, ItemID, Quantity, Price) VALUES (" + iQuoteID + ", 1, '1', " + iPaper + ", 10, 3)");

			string sAll = s.Browser.Get("/Sales/SalesOrders?Mode=3").Body;
			Assert.Contains("/Sales/SalesOrder/" + iOrderID + "\">" + sNumber + "</a>", sAll);
			// The total 157 is three lines of 4 × 12.5 = 150, plus freight 5 and tax 2.
			Assert.Contains("<td>157</td>", sAll);
			Assert.Contains("/Sales/SalesOrder/" + iOrderID + "\"", s.Browser.Get("/Sales/SalesOrders?Mode=2").Body);
			Assert.Contains(sNumber, s.Browser.Get("/Sales/SalesOrderSearch?Text=PO-" + sNumber).Body);
			// Text that matches nothing must not list the order, so the search does narrow the
			// rows.
			Assert.DoesNotContain(sNumber + "<", s.Browser.Get("/Sales/SalesOrderSearch?Text=nothing-like-it").Body);
			// Mode 1 lists quotes, and their links carry ?mode=1.
			Assert.Contains("/Sales/SalesQuote/" + iQuoteID + "?mode=1\">Q-" + sNumber, s.Browser.Get("/Sales/SalesOrders?Mode=1").Body);

			string sOrder = s.Browser.Get("/Sales/SalesOrder/" + iOrderID).Body;
			Assert.Contains("Sam Rep", sOrder);
			Assert.Contains("TONER", sOrder);
			Assert.Contains("/Sales/Shipment/" + iShipmentID + "\">SH-" + sNumber, sOrder);
			Assert.Contains("1Z999", sOrder);
			Assert.Contains("/Account/Invoice/", sOrder);
			Assert.Contains("IN-" + sNumber, sOrder);
			// The order page shows the same 157 total as the list.
			Assert.Contains("157</strong>", sOrder);

			string sQuote = s.Browser.Get("/Sales/SalesQuote/" + iQuoteID + "?mode=1").Body;
			Assert.Contains("Q-" + sNumber, sQuote);
			Assert.Contains("PAPER", sQuote);
			Assert.Contains("30</strong>", sQuote);

			// The modes follow the detail states set above: 2 lists the picked paper, 3 the
			// shipped toner, 4 the back-ordered toner and 5 the canceled drum. Mode 1 must not
			// list the toner.
			Assert.Contains("PAPER", s.Browser.Get("/Sales/SalesOrderItems?Mode=2").Body);
			Assert.Contains("TONER", s.Browser.Get("/Sales/SalesOrderItems?Mode=3").Body);
			Assert.Contains("TONER", s.Browser.Get("/Sales/SalesOrderItems?Mode=4").Body);
			Assert.Contains("DRUM", s.Browser.Get("/Sales/SalesOrderItems?Mode=5").Body);
			Assert.DoesNotContain("TONER", s.Browser.Get("/Sales/SalesOrderItems?Mode=1").Body);

			string sShipment = s.Browser.Get("/Sales/Shipment/" + iShipmentID).Body;
			Assert.Contains("First box", sShipment);
			Assert.Contains("SN-991", sShipment);
			// The package's tracking URL is rendered as a link.
			Assert.Contains("<a href=\"https://track.example/1Z999\"", sShipment);
		}

		[Fact]
		public void Another_customers_order_or_a_type_not_shown_sends_back_to_the_list()
		{
			// Two customers, each with its own session.
			SignedIn s = new SignedIn(2), other = new SignedIn(2);
			Allowed(s);
			int iItem = Item(Portal.Unique("PAPER"), 3);
			int iOthers = Order(other.CustomerID, Portal.Unique("SO"), 1, iItem);
			string sSupplyOrder = Portal.Unique("SO");
			int iSupplyOrder = Order(s.CustomerID, sSupplyOrder, 2, iItem);
			// While both types are allowed, the customer's own type-2 order opens with 200.
			Assert.Equal(200, s.Browser.Get("/Sales/SalesOrder/" + iSupplyOrder).Status);

			// The list visited last is where a refused order request sends the browser; both
			// redirects below point back at this mode-3 list.
			s.Browser.Get("/Sales/SalesOrders?Mode=3");
			// An order of another customer is refused even though its type is allowed.
			Assert.Equal("/Sales/SalesOrders?Mode=3", s.Browser.Get("/Sales/SalesOrder/" + iOthers).Header("Location"));
			// Narrowing the allowed types to "1" hides the type-2 order from both the detail page
			// and the list.
			Option("SaleOrdersAllowedShow", "1");
			Assert.Equal("/Sales/SalesOrders?Mode=3", s.Browser.Get("/Sales/SalesOrder/" + iSupplyOrder).Header("Location"));
			Assert.DoesNotContain(sSupplyOrder, s.Browser.Get("/Sales/SalesOrders?Mode=3").Body);
		}

		[Fact]
		public void A_new_order_picks_items_and_is_saved_as_a_quote_mailed_to_the_dealer_then_confirmed()
		{
			SignedIn s = new SignedIn(2 | 64);
			Allowed(s);
			string sToner = Portal.Unique("TONER");
			int iToner = Item(sToner, 80);
			// Reads back the category Item created, for listing items by category.
			int iCategoryID = Id("SELECT CategoryID FROM ICItems WHERE ItemID = " + iToner);

			// Id 0 opens the new-order form, prefilled from the signed-in customer, including its
			// PO number and the flag marking a PO as required.
			string sPage = s.Browser.Get("/Sales/SalesOrder/0").Body;
			Assert.Contains("Acme Copiers", sPage);
			Assert.Contains("value=\"PO-77\"", sPage);
			Assert.Contains("data-po-required=\"1\"", sPage);
			Assert.Contains("id=\"category\"", sPage);
			Assert.Contains("id=\"ShipToAttn\" value=\"Pat Lee\"", sPage);
			Assert.Contains("\"Email\":\"" + s.Login + "\"", s.Browser.Get("/Sales/BuildContactsList?CustomerID=" + s.CustomerID).Body);

			// The pickers: categories, items in a category, and a text search that carries the
			// item's list price of 80.
			Assert.Contains("\"Description\":\"Cat " + sToner + "\"", s.Browser.Get("/Sales/SalesOrderCategories").Body);
			Assert.Contains("\"ItemNumber\":\"" + sToner + "\"", s.Browser.Get("/Items/SalesOrderItems?categoryID=" + iCategoryID).Body);
			string sFound = s.Browser.Get("/Items/SalesOrderItems?text=" + sToner).Body;
			Assert.Contains("\"ItemID\":" + iToner + ",\"ItemNumber\":\"" + sToner + "\"", sFound);
			Assert.Contains("\"Price\":80", sFound);

			// SmtpSink receives mail locally; the options point the site's mail server at its
			// port, so the notify mail can be read from Received.
			using (SmtpSink sink = new SmtpSink())
			{
				Option("EMailServerName", "127.0.0.1");
				Option("EMailServerPort", sink.Port.ToString());
				Option("ReturnAddressEmail", "portal@dealer.example");
				Option("SalesOrderNotifyEmail", "orders@dealer.example");
				// Posts one ship-to with one toner line of quantity 2, using the indexed
				// allOrders[i].Items[j] field names the form binds.
				string sSaved = s.Browser.Post("/Sales/SalesOrderSaveMultiple", "allOrders[0].ShipToID", s.CustomerID.ToString(), "allOrders[0].ShipToName", "Acme Copiers",
					"allOrders[0].ShipToCustomerNumber", "C1", "allOrders[0].PONumber", "PO-77", "allOrders[0].Description", "Leave at the door",
					"allOrders[0].ShipToAttn", "Pat Lee", "allOrders[0].OrderedByEmail", s.Login, "allOrders[0].Items[0].ItemID", iToner.ToString(),
					"allOrders[0].Items[0].Quantity", "2", "allOrders[0].Items[0].TaxFlag", "1", "allOrders[0].Items[0].TaxFlagID", "7",
					"allOrders[0].Items[0].ItemNumber", sToner, "allOrders[0].Items[0].ItemDescription", "toner").Body;
				// The save writes a quote rather than an order, and its number is read back to
				// match the JSON answer and the mail.
				string sQuoteNumber = Sql("SELECT QuoteNumber FROM SOQuotes WHERE CustomerID = " + s.CustomerID);
				Assert.Contains("\"OrderNumber\":\"" + sQuoteNumber + "\",\"ShipToName\":\"Acme Copiers\",\"ShipToNumber\":\"C1\",\"IsSuccess\":true", sSaved);
				// Reads one joined value: quantity 2, price 80.0000 from the list price, tax flag
				// 1, TaxFlagID 7 and Posted 1.
				Assert.Equal("2|80.0000|1|7|1", Sql("SELECT d.Quantity || '|' || d.Price || '|' || d.TaxFlag || '|' || d.TaxFlagID || '|' || q.Posted FROM SOQuoteDetails d JOIN SOQuotes q ON q.QuoteID = d.QuoteID WHERE q.CustomerID = " + s.CustomerID));

				string sMail = sink.Received;
				// The mail goes to SalesOrderNotifyEmail and carries the quote number and the
				// order's description.
				Assert.Contains("RCPT TO:<orders@dealer.example>", sMail);
				Assert.Contains(sQuoteNumber, sMail);
				Assert.Contains("Leave at the door", sMail);

				// The msgs parameter packs the quote number, ship-to name and ship-to number
				// separated by "|||". The list turns these into the thank-you text followed by
				// "name (number)".
				string sList = s.Browser.Get("/Sales/SalesOrders?Mode=1&ShowMsg=true&msgs=" + HttpUtility.UrlEncode(sQuoteNumber + "|||Acme Copiers|||C1")).Body;
				Assert.Contains(SiteHost.Text("ResStrings", "THANK_YOU_YOUR_ORDER_HAS_BEEN_SUBMITTED_AND_WILL_BE_PROCESSED") + "<br /><b>" + sQuoteNumber + "</b><br />Acme Copiers (C1)", sList);
				Assert.Contains("?mode=1\">" + sQuoteNumber + "</a>", sList);
			}
			// Clears the notify address so later saves do not try to send mail.
			Option("SalesOrderNotifyEmail", "");
		}

		[Fact]
		public void The_pickers_find_items_by_equipment_and_by_previous_quote_and_show_the_bill_to_each_time()
		{
			SignedIn s = new SignedIn(2 | 1);
			int iBillToID = Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName, Address, City, State, Zip) VALUES ('B-1', 'Acme Billing', '9 Bank Road', 'Capital', 'IL', '60000') RETURNING CustomerID");
			string sToner = Portal.Unique("TONER"), sEquipment = Portal.Unique("EQ");
			int iModel = Item(Portal.Unique("MODEL"), 2000), iToner = Item(sToner, 80);
			// ICRelatedItems links the model to the toner. Equipment built on the model then makes
			// its item picker list the toner, but not the model itself.
			Sql("INSERT INTO ICRelatedItems (ItemID, RelatedItemID) VALUES (" + iModel + ", " + iToner + ")");
			int iEquipmentID = Id("INSERT INTO SCEquipments (EquipmentNumber, ItemID, CustomerID, BillToID) VALUES ('" + sEquipment + "', " + iModel + ", " + s.CustomerID + ", " + iBillToID + ") RETURNING EquipmentID");

			Assert.Contains("\"EquipmentNumber\":\"" + sEquipment + "\"", s.Browser.Get("/Sales/SalesOrderEquipment?text=" + sEquipment).Body);
			string sItems = s.Browser.Get("/Items/SalesOrderItems?equipmentID=" + iEquipmentID).Body;
			Assert.Contains("\"ItemNumber\":\"" + sToner + "\"", sItems);
			Assert.Contains("\"EquipmentID\":" + iEquipmentID, sItems);
			// The items carry the equipment's own bill-to, marked as matching, together with the
			// customer's ship-to.
			Assert.Contains("\"BillToID\":" + iBillToID + ",\"MatchCurrentBillToID\":true,\"BillToName\":\"Acme Billing\"", sItems);
			Assert.Contains("\"ShipToID\":" + s.CustomerID + ",\"ShipToName\":\"Acme Copiers\"", sItems);
			Assert.DoesNotContain("MODEL", sItems);
			// Asked twice, the bill-to look-up must give the same answer both times.
			for (int i = 0; i < 2; i++)
				Assert.Contains("\"BillCustomerNumber\":\"B-1\",\"Name\":\"Acme Billing\"", s.Browser.Get("/Sales/SalesBillTo?BillToID=" + iBillToID).Body);

			string sQuote = Portal.Unique("Q");
			int iQuoteID = Id("INSERT INTO SOQuotes (QuoteNumber, CustomerID, BillToID, ShipToID, PONumber) VALUES ('" + sQuote + "', " + s.CustomerID + ", " + s.CustomerID + ", " + s.CustomerID + ", 'PO-Q') RETURNING QuoteID");
			Sql("INSERT INTO SOQuoteDetails (QuoteID, DetailID, LineNumber, ItemID, Quantity, Price) VALUES (" + iQuoteID + ", 1, '1', " + iToner + ", 10, 70)");
			// The previous-orders picker finds quotes by number, and also among the last 30 days.
			Assert.Contains("\"SalesOrderID\":" + iQuoteID + ",\"SalesOrderNumber\":\"" + sQuote + "\"", s.Browser.Get("/Sales/SalesOrderPreviousOrders?text=" + sQuote).Body);
			Assert.Contains(sQuote, s.Browser.Get("/Sales/SalesOrderPreviousOrdersLast30").Body);
			// Items taken from a previous quote keep the quote's quantity of 10 but come at the
			// current list price of 80, not the quote's 70, with no contract or equipment.
			Assert.Contains("\"Price\":80,\"ContractID\":0,\"EquipmentID\":0,\"EquipmentNumber\":\"\",\"Quantity\":10", s.Browser.Get("/Items/SalesOrderItems?salesOrderID=" + iQuoteID).Body);
		}

		/// <summary>Inside the site's domain: whether the yield look-up leaves its page connection open behind it.</summary>
		public static bool YieldLeavesConnection(int iCustomerID, int iItemID, int iEquipmentID)
		{
			// Runs in the site's domain via SiteHost.Call and calls the controller action
			// directly. The finally block clears HttpContext.Current and closes the connection, so
			// the domain's next call starts without either.
			Portal.Begin();
			try
			{
				new DaltaVik.CustomerUI.Controllers.ItemsController().GetYieldDetails(iCustomerID, iItemID, iEquipmentID, iCustomerID);
				// Read before the finally block closes the connection; true means the action left
				// its connection open.
				return Connection.IsOpen();
			}
			finally
			{
				HttpContext.Current = null;
				Connection.CloseConnection();
			}
		}

		[Fact]
		public void A_yield_warning_shows_when_warnings_are_on_and_the_item_was_invoiced_within_its_yield()
		{
			SignedIn s = new SignedIn(2);
			Allowed(s);
			int iToner = Item(Portal.Unique("TONER"), 80);
			// Equipment with only a number and the customer, and the order line is then tied to
			// it.
			int iEquipmentID = Id("INSERT INTO SCEquipments (EquipmentNumber, CustomerID) VALUES ('" + Portal.Unique("EQ") + "', " + s.CustomerID + ") RETURNING EquipmentID");
			int iOrderID = Order(s.CustomerID, Portal.Unique("SO"), 1, iToner);
			Sql("UPDATE SOOrderDetails SET EquipmentID = " + iEquipmentID + " WHERE SOID = " + iOrderID);
			// The yield check counts from this invoice's date, 10 days back, against the item's
			// YieldDays of 60.
			int iInvoiceID = Id("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, InvoiceDate, DueDate, InvoiceTotal, Balance, SOID) VALUES (" + s.CustomerID + ", 'IN-Y', current_date - 10, current_date, 50, 0, " + iOrderID + ") RETURNING InvoiceID");
			Func<string> yield = () => s.Browser.Post("/Items/GetYieldDetails", "customerID", s.CustomerID.ToString(), "itemID", iToner.ToString(), "equipmentID", iEquipmentID.ToString(), "shipToID", s.CustomerID.ToString()).Body;

			Option("SaleOrdersAllowWarnings", "1");
			// 10 days is within 60, so the warning shows.
			Assert.Equal("{\"Show\":true}", yield());
			Sql("UPDATE ARInvoices SET InvoiceDate = current_date - 90 WHERE InvoiceID = " + iInvoiceID);
			// 90 days is past the 60-day yield, so it does not.
			Assert.Equal("{\"Show\":false}", yield());
			Sql("UPDATE ARInvoices SET InvoiceDate = current_date - 10 WHERE InvoiceID = " + iInvoiceID);
			Option("SaleOrdersAllowWarnings", "0");
			// With the invoice back inside the window, turning warnings off alone hides the
			// warning.
			Assert.Equal("{\"Show\":false}", yield());
			Assert.False((bool)SiteHost.Call(typeof(SalesTests), "YieldLeavesConnection", s.CustomerID, iToner, iEquipmentID));
		}

		[Fact]
		public void A_price_break_or_the_customers_own_price_reprices_a_line()
		{
			SignedIn s = new SignedIn(2);
			int iPaper = Item(Portal.Unique("PAPER"), 10);
			// A price break: from quantity 10 the price is 8 instead of the list price 10.
			Sql("INSERT INTO ICPrices (ItemID, MinQuantity, Price) VALUES (" + iPaper + ", 10, 8)");
			// Idx, PriceID and ExtPriceID are echoed back in the answer, as the assertions on
			// sBreak show.
			Func<int, string> recalc = q => s.Browser.Get("/Sales/RecalcPrice?ItemID=" + iPaper + "&Quantity=" + q + "&Idx=3&PriceID=p3&ExtPriceID=e3").Body;

			// Quantity 1 is below the break, so the list price 10 applies.
			Assert.Contains("\"DisplayPrice\":10,", recalc(1));
			string sBreak = recalc(12);
			Assert.Contains("\"DisplayPrice\":8,", sBreak);
			Assert.Contains("\"Quantity\":12,", sBreak);
			Assert.Contains("\"Index\":3,\"PriceID\":\"p3\",\"ExtPriceID\":\"e3\"", sBreak);
			// A price for this customer from quantity 1 at 9. At quantity 12 it gives 9 rather
			// than the break's 8, so the customer's own price wins even though it is higher.
			Sql("INSERT INTO ICPrices (ItemID, CustomerID, MinQuantity, Price) VALUES (" + iPaper + ", " + s.CustomerID + ", 1, 9)");
			Assert.Contains("\"DisplayPrice\":9,", recalc(12));
		}

		[Fact]
		public void Two_ship_tos_give_two_quotes_and_one_without_items_does_no_harm()
		{
			SignedIn s = new SignedIn(2);
			Option("SalesOrderNotifyEmail", "");
			// A second location billed to the customer, used as the second ship-to.
			int iLocationID = Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName, BillToID) VALUES ('L-2', 'Acme Warehouse', " + s.CustomerID + ") RETURNING CustomerID");
			int iPaper = Item(Portal.Unique("PAPER"), 10);
			// The first ship-to posts a DisplayPrice of 0.01, and the second ship-to has no items
			// at all.
			string sSaved = s.Browser.Post("/Sales/SalesOrderSaveMultiple", "allOrders[0].ShipToID", s.CustomerID.ToString(), "allOrders[0].ShipToName", "Acme Copiers",
				"allOrders[0].Items[0].ItemID", iPaper.ToString(), "allOrders[0].Items[0].Quantity", "3", "allOrders[0].Items[0].DisplayPrice", "0.01",
				"allOrders[1].ShipToID", iLocationID.ToString(), "allOrders[1].ShipToName", "Acme Warehouse", "allOrders[1].ShipToCustomerNumber", "L-2").Body;
			Assert.Contains("\"Index\":1,", sSaved);
			Assert.Contains("\"ShipToName\":\"Acme Warehouse\",\"ShipToNumber\":\"L-2\",\"IsSuccess\":true", sSaved);
			// The two quotes in QuoteID order. The ship-to has one line at 3 × 10 = 30.0000, so
			// the posted 0.01 is ignored. The location has no lines and a sum of 0 through
			// COALESCE.
			Assert.Equal(s.CustomerID + ":1:30.0000," + iLocationID + ":0:0", Sql("SELECT string_agg(q.ShipToID || ':' || (SELECT count(*) FROM SOQuoteDetails d WHERE d.QuoteID = q.QuoteID) || ':' || "
				+ "(SELECT COALESCE(sum(d.Quantity * d.Price), 0) FROM SOQuoteDetails d WHERE d.QuoteID = q.QuoteID), ',' ORDER BY q.QuoteID) FROM SOQuotes q WHERE q.CustomerID = " + s.CustomerID));
			Assert.Contains("Acme Warehouse", s.Browser.Get("/Sales/SalesOrders?Mode=1").Body);
		}

		[Fact]
		public void In_master_mode_the_locations_orders_show_unless_hidden_and_a_new_order_needs_the_dealers_setting()
		{
			SignedIn s = new SignedIn(2);
			Allowed(s);
			// A location both billed to and located under the signed-in customer.
			int iLocationID = Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName, BillToID, LocationID) VALUES ('L-3', 'Acme Annex', " + s.CustomerID + ", " + s.CustomerID + ") RETURNING CustomerID");
			string sAnnexOrder = Portal.Unique("SO");
			// The order belongs to the location but is billed to the customer, and outside master
			// mode the customer's list does not show it.
			Sql("UPDATE SOOrders SET BillToID = " + s.CustomerID + " WHERE SOID = " + Order(iLocationID, sAnnexOrder, 1, Item(Portal.Unique("PAPER"), 3)));
			Assert.DoesNotContain(sAnnexOrder, s.Browser.Get("/Sales/SalesOrders?Mode=3").Body);
			// Master mode is a WebSessionData row keyed by the browser's EINFOSESSIONID cookie;
			// the upsert sets it whether or not the row exists.
			Sql("INSERT INTO WebSessionData (SessionID, Name, Value) VALUES ('" + s.Browser.Cookies["EINFOSESSIONID"] + "', 'MasterMode', '1') ON CONFLICT (SessionID, Name) DO UPDATE SET Value = '1'");
			try
			{
				Option("AllowMasterModeSalesOrderCreation", "0");
				// While the dealer setting is off, opening a new order in master mode redirects to
				// the site root.
				Assert.Equal("/", s.Browser.Get("/Sales/SalesOrder/0").Header("Location"));
				Option("AllowMasterModeSalesOrderCreation", "1");
				string sPage = s.Browser.Get("/Sales/SalesOrder/0").Body;
				// With the setting on, the form takes a ship-to per item and lists the location.
				Assert.Contains("data-ship-to-on-item=\"1\"", sPage);
				Assert.Contains("Acme Annex (L-3)", sPage);
				Assert.Contains(sAnnexOrder, s.Browser.Get("/Sales/SalesOrders?Mode=3").Body);
				// HideBillToOrdersEinfo on the bill-to customer hides the location's order again.
				Sql("UPDATE ARCustomers SET HideBillToOrdersEinfo = 1 WHERE CustomerID = " + s.CustomerID);
				Assert.DoesNotContain(sAnnexOrder, s.Browser.Get("/Sales/SalesOrders?Mode=3").Body);
			}
			finally
			{
				Option("AllowMasterModeSalesOrderCreation", "");
			}
		}

		[Fact]
		public void A_customer_billed_in_another_currency_orders_in_it()
		{
			// Currency 2 at rate 0.5; ON CONFLICT leaves any existing row with that id as it is.
			Sql("INSERT INTO CoCurrencies (CurrencyID, Currency, Symbol, ExchangeRate) VALUES (2, 'EUR', 'EU', 0.5) ON CONFLICT DO NOTHING");
			try
			{
				SignedIn s = new SignedIn(2);
				Sql("UPDATE ARCustomers SET CurrencyID = 2 WHERE CustomerID = " + s.CustomerID);
				string sPaper = Portal.Unique("PAPER");
				int iPaper = Item(sPaper, 10);

				string sPage = s.Browser.Get("/Sales/SalesOrder/0").Body;
				Assert.Contains("data-currency-id=\"2\" data-symbol=\"EU\"", sPage);
				Assert.Contains(SiteHost.Text("ResStrings", "EXCHANGE_RATE_DISCLAIM"), sPage);
				// The list price 10 at rate 0.5 gives 5.
				Assert.Contains("\"Price\":5,", s.Browser.Get("/Items/SalesOrderItems?text=" + sPaper).Body);
				Assert.Contains("\"CurrencyID\":2,\"Symbol\":\"EU\"", s.Browser.Get("/Items/SalesOrderItems?text=" + sPaper).Body);
				s.Browser.Post("/Sales/SalesOrderSaveMultiple", "allOrders[0].ShipToID", s.CustomerID.ToString(), "allOrders[0].Items[0].ItemID", iPaper.ToString(), "allOrders[0].Items[0].Quantity", "2");
				// The quote saved for this customer carries currency 2.
				Assert.Equal("2", Sql("SELECT CurrencyID FROM SOQuotes WHERE CustomerID = " + s.CustomerID));
			}
			finally
			{
				Sql("DELETE FROM CoCurrencies WHERE CurrencyID = 2");
			}
		}
	}
}
