using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Net.Mail;
using System.IO;
using DaltaVik.CustomerUI.Models;
using DaltaVik.CustomerUI.Resources;
using DaltaVik.CustomerUI.Domain;
using DG.DB;
using DG.CCP.W;
using Globals;

namespace DaltaVik.CustomerUI.Controllers
{
    /// <summary>
    /// The controller declares no fields. Anything that must survive between requests travels
    /// through Session ("CCInfo", "UrlReferrer"), TempData ("FromUrl") or query strings. ViewBag
    /// only carries values from an action to its view.
    /// </summary>
    public class AccountController : DGBaseController
    {
        /*
        *   Payment Actions
        */
        #region Payments

        public ActionResult InvoiceSearch(string Text)
        {
            // The model is built before the try, so an early null return still has nothing to
            // render and a redirect discards it.
            InvoiceItemList model = new InvoiceItemList();
            model.SearchText = Text;
            // The search result reuses the "Invoices" view, so the list title is what tells it
            // apart from the 30-day and all-invoice lists.
            model.ListTitle = ResStrings.INVOICES;

            try
            {
                InitLegacyEInfoState();

                int iCustomerID = 0;
                int iMasterCustomerID = 0;
                int iFeatures = 0;

                // The access check fills iCustomerID, which every query below uses. On refusal the
                // action returns null, which MVC renders as an empty response, and the finally
                // still clears the legacy state.
                if ( !DGUtils.SimpleAccessCheck( Globals.Environment.Constants.enmRightsFeatures.PENDINGORDERSTATUS, out iCustomerID, out iMasterCustomerID, out iFeatures ) )
                {
                    return null;
                }

                SQLString sqlStr = new SQLString();
                // The raw text is wrapped in percent signs before it is sent. For example, "123"
                // becomes "%123%", and a null Text becomes "%%" because string.Format writes null
                // as empty.
                Text = string.Format("%{0}%", Text);
                sqlStr.Append("EXEC einfo_Account_GetInvoiceList_Find [@CustomerID], [@SearchText]");
                sqlStr.addInt("@CustomerID", iCustomerID);
                // The 255-character trim is applied after wrapping, so the two percent signs count
                // toward the limit.
                sqlStr.addString("@SearchText", Globals.Environment.TrimStringToLength(Text, 255));

                Results rsResults;
                // If execution fails, no rows are added and the view still renders an empty list
                // with the search title.
                if (Connection.ExecuteSQLStringWithRs(sqlStr, out rsResults))
                {
                    while (rsResults.HasMoreRecords())
                    {
                        InvoiceItem invoice = new InvoiceItem();
                        invoice.InvoiceID = rsResults.NZFieldValueID("InvoiceID");
                        invoice.InvoiceNumber = rsResults.NZFieldValueString("InvoiceNumber");
                        invoice.InvoiceType = rsResults.NZFieldValueString("TransactionType");
                        invoice.DocQInvoiceType = rsResults.NZFieldValueInt("DocQInvoiceType");
                        invoice.PONumber = rsResults.NZFieldValueString("PONumber");
                        invoice.InvoiceDate = rsResults.NZFieldValueDateTime("InvoiceDate");
                        invoice.InvoiceDueDate = rsResults.NZFieldValueDateTime("DueDate");
                        invoice.InvoiceTotal = rsResults.NZFieldValueDouble("InvoiceTotal");
                        invoice.InvoiceDue = rsResults.NZFieldValueDouble("Due");
                        // Scheduled is true only when the column holds exactly 1; any other
                        // number, or a null read as 0, counts as not scheduled.
                        invoice.Scheduled = rsResults.NZFieldValueInt("Scheduled") == 1 ? true : false;
                        invoice.PaymentDate = rsResults.NZFieldValueDateTime("PaymentDate");
                        invoice.PaymentID = rsResults.NZFieldValueID("PaymentID");

                        // Status rules, checked in order, with Due compared exactly to 0.0. No
                        // payment and an amount due gives Unpaid. A scheduled payment with an
                        // amount due gives "Scheduled - date" and is the only editable case.
                        // Nothing due gives Paid, even when PaymentID is 0. Otherwise a payment
                        // exists but is not scheduled and something is still due, which shows
                        // "Scheduled - date" without editing. For example, PaymentID 7, Scheduled
                        // 1, Due 50 gives an editable row.
                        if (invoice.PaymentID <= 0 && invoice.InvoiceDue != 0.0)
                        {
                            invoice.InvoiceStatus = ResStrings.UNPAID;
                        }
                        else if (invoice.Scheduled && invoice.InvoiceDue != 0.0)
                        {
                            invoice.Editable = true;
                            invoice.InvoiceStatus = ResStrings.SCHEDULED + " - " + DGUtils.FormatValue(invoice.PaymentDate, false);
                        }
                        else if (invoice.InvoiceDue == 0.0)
                        {
                            invoice.InvoiceStatus = ResStrings.PAID;
                        }
                        else
                        {
                            invoice.InvoiceStatus = ResStrings.SCHEDULED + " - " + DGUtils.FormatValue(invoice.PaymentDate, false);
                        }

                        model.Invoices.Add(invoice);
                        rsResults.MoveNext();
                    }
                }
                // The currency id comes from ARCustomers for the session's CustomerID only when
                // Session["MultiCurrencyEnabled"] is true; otherwise 0 is passed. The cast
                // requires that session entry to be a bool. A missing entry throws an exception
                // other than ApplicationException, so it is not turned into a redirect.
                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            // These session reads sit after the try, so a missing or wrongly typed currency entry
            // throws here rather than redirecting. The view receives the symbol and minor-unit
            // count to format amounts.
            ViewBag.InitialSymbol = (string)System.Web.HttpContext.Current.Session["CurrentCurrencySymbol"];
            ViewBag.InitialMinorUnits = (int)System.Web.HttpContext.Current.Session["CurrentCurrencyMinorUnits"];

            return View("Invoices", model);
        }

        public ActionResult Invoices(int Mode)
        {
            InvoiceItemList model = new InvoiceItemList();
            int Type = 0;

            // Only Last30Days is checked explicitly. Any other Mode value, including unknown
            // numbers, falls through to the full list.
            if (Mode == InvoiceListMode.Last30Days)
            {
                model.ListTitle = ResStrings.WITHIN_LAST_30_DAYS;
                Type = InvoiceListMode.Last30Days;
            }
            else
            {
                model.ListTitle = ResStrings.ALL_INVOICES;
                Type = InvoiceListMode.All;
            }

            try
            {
                InitLegacyEInfoState();

                int iCustomerID = 0;
                int iMasterCustomerID = 0;
                int iFeatures = 0;

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.PENDINGORDERSTATUS, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return null;
                }

                SQLString sqlStr = new SQLString();
                sqlStr.Append("EXEC einfo_Account_GetInvoiceList [@CustomerID], [@AllInvoices]");
                sqlStr.addInt("@CustomerID", iCustomerID);
                // The procedure's single switch is true only for the All mode; Last30Days passes
                // false.
                sqlStr.addBool("@AllInvoices", (Type == InvoiceListMode.All));

                Results rsResults;
                if (Connection.ExecuteSQLStringWithRs(sqlStr, out rsResults))
                {
                    while (rsResults.HasMoreRecords())
                    {
                        InvoiceItem invoice = new InvoiceItem();
                        invoice.InvoiceID = rsResults.NZFieldValueID("InvoiceID");
                        invoice.InvoiceNumber = rsResults.NZFieldValueString("InvoiceNumber");
                        invoice.InvoiceType = rsResults.NZFieldValueString("TransactionType");
                        invoice.DocQInvoiceType = rsResults.NZFieldValueInt("DocQInvoiceType");
                        invoice.PONumber = rsResults.NZFieldValueString("PONumber");
                        invoice.InvoiceDate = rsResults.NZFieldValueDateTime("InvoiceDate");
                        invoice.InvoiceDueDate = rsResults.NZFieldValueDateTime("DueDate");
                        invoice.InvoiceTotal = rsResults.NZFieldValueDouble("InvoiceTotal");
                        invoice.InvoiceDue = rsResults.NZFieldValueDouble("Due");
                        // The Scheduled flag, PaymentID and Due feed the same three-test status
                        // chain used by the search and by Purchases.
                        invoice.Scheduled = rsResults.NZFieldValueInt("Scheduled") == 1 ? true : false;
                        invoice.PaymentDate = rsResults.NZFieldValueDateTime("PaymentDate");
                        invoice.PaymentID = rsResults.NZFieldValueID("PaymentID");

                        if (invoice.PaymentID <= 0 && invoice.InvoiceDue != 0.0)
                        {
                            invoice.InvoiceStatus = ResStrings.UNPAID;
                        }
                        else if ( invoice.Scheduled && invoice.InvoiceDue != 0.0 )
                        {
                            invoice.Editable = true;
                            invoice.InvoiceStatus = ResStrings.SCHEDULED + " - " + DGUtils.FormatValue(invoice.PaymentDate, false);
                        }
                        else if (invoice.InvoiceDue == 0.0)
                        {
                            invoice.InvoiceStatus = ResStrings.PAID;
                        }
                        else
                        {
                            invoice.InvoiceStatus = ResStrings.SCHEDULED + " - " + DGUtils.FormatValue(invoice.PaymentDate, false);
                        }

                        model.Invoices.Add(invoice);
                        rsResults.MoveNext();
                    }
                }
                // Same currency step as the search: customer currency when multi-currency is on,
                // otherwise 0.
                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            ViewBag.InitialSymbol = (string)System.Web.HttpContext.Current.Session["CurrentCurrencySymbol"];
            ViewBag.InitialMinorUnits = (int)System.Web.HttpContext.Current.Session["CurrentCurrencyMinorUnits"];

            return View(model);
        }

        public ActionResult PaymentEditRecentInvoices(int id)
        {
            // Each PaymentEdit entry point sets only the Back link for the list it came from, then
            // shares the private editor. Mode is passed as a route value, so the link reopens the
            // same list.
            ViewBag.BackURL = Url.Action("Invoices", "Account", new { Mode = InvoiceListMode.Last30Days });
            return PaymentEdit(id);
        }

        public ActionResult PaymentEditAllInvoices(int id)
        {
            ViewBag.BackURL = Url.Action("Invoices", "Account", new { Mode = InvoiceListMode.All });
            return PaymentEdit(id);
        }

        public ActionResult PaymentEditAging(int id)
        {
            // The aging screen has no mode, so its Back link is the plain AccountAging action.
            ViewBag.BackURL = Url.Action("AccountAging", "Account");
            return PaymentEdit(id);
        }

        private ActionResult PaymentEdit(int id)
        {
            // Loads an already scheduled payment into the form used for new payments
            // ("PaymentAdd") and works out how many days ahead it may be moved.
            Payment model = new Payment();

            try
            {
                InitLegacyEInfoState();
                // LoadScheduled fills model.Invoices, which the date scan below reads. It must run
                // first or the scan sees an empty list.
                model.LoadScheduled(id);

                // The earliest-due-date scan starts from DateTime.MaxValue as a short date string
                // and parses it back on each comparison. This relies on ToShortDateString and
                // DateTime.Parse using the same current culture. An empty invoice list leaves the
                // sentinel in place, which yields a very large day count below.
                String Date = DateTime.MaxValue.ToShortDateString();

                foreach (PaymentInvoice invoice in model.Invoices)
                {
                    // Keeps the smallest due date, clamped to today. For example, with today June
                    // 1 and invoices due June 10 then June 5, Date becomes June 10 and then June
                    // 5. Any invoice due on or before today sets Date to today, and later invoices
                    // cannot move it lower.
                    if (invoice.DueDate < DateTime.Parse(Date))
                    {
                        if (invoice.DueDate > DateTime.Today)
                        {
                            Date = invoice.DueDate.ToShortDateString();
                        }
                        else
                        {
                            Date = DateTime.Today.ToShortDateString();
                        }
                    }
                }

                // The allowed window is the whole days from today to the earliest due date: June 5
                // gives 4, and today or earlier gives 0.
                if (DateTime.Parse(Date) > DateTime.Today)
                {
                    ViewBag.MaxDaysForPayment = (DateTime.Parse(Date) - DateTime.Today).Days;
                }
                else
                {
                    ViewBag.MaxDaysForPayment = 0;
                }

                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View("PaymentAdd", model);
        }

        /// <summary>
        /// Landing page after a one-time card payment made in MethodCCAddComplete. It shows the new
        /// payment with a success flag and a Back link to the gateway.
        /// </summary>
        public ActionResult PaymentAddSucess(int id)
        {
            ViewBag.BackURL = Url.Action("Index", "Gateway");
            ViewBag.AddSuccess = true;
            return PaymentEdit(id);
        }

        /// <summary>
        /// Returns a bool, which MVC writes to the response as the text "True" or "False". "False"
        /// means an ApplicationException was raised while cancelling.
        /// </summary>
        public bool PaymentCancel(int id)
        {
            Payment model = new Payment();

            try
            {
                InitLegacyEInfoState();
                model.CancelScheduled(id);
                // The currency adjustment runs after a successful cancel only; the response body
                // is still just the bool.
                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return false;
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return true;
        }

        /***
        *   Payment - Actually schedules payment
        ***/
        public int PaymentSchedule(Payment payment)
        {
            // Stays 0 unless scheduling succeeds, so callers read 0 as access refused or failure.
            int paymentId = 0;

            try
            {
                InitLegacyEInfoState();

                int iCustomerID = 0;
                int iMasterCustomerID = 0;
                int iFeatures = 0;

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.PENDINGORDERSTATUS, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return 0;
                }

                // Any payment already scheduled under payment.PaymentID is cancelled first, so
                // saving an edit replaces the old schedule with a new one. If SchedulePayment then
                // throws, the cancellation has already happened and 0 is returned.
                payment.CancelScheduled(payment.PaymentID);
                // The new payment covers the posted method, invoice id string and date, and its id
                // is returned to the caller as the response text.
                paymentId = einfo.Customer.SchedulePayment(payment.PaymentMethodID, payment.InvoiceIDs, payment.PaymentDate);
            }
            catch (System.ApplicationException)
            {
                return 0;
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return paymentId;
        }

        /*
        ***  Payment - Payement editor
        */
        private ActionResult Payment(string ids, int accID = 0)
        {
            // Builds a new payment form for the invoice ids in "ids". It totals what they owe,
            // proposes a date within the due-date window, preselects the last method used and
            // renders "PaymentAdd".
            Payment model = new Payment();

            try
            {
                InitLegacyEInfoState();

                int iCustomerID = 0;
                int iMasterCustomerID = 0;
                int iFeatures = 0;

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.PENDINGORDERSTATUS, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    // Unlike the list actions, a refused access check renders the empty payment
                    // form instead of returning null.
                    return View("PaymentAdd", model);
                }

                // InvoiceDetails receives the same id string that is later stored in
                // model.InvoiceIDs, so the posted form schedules exactly the invoices shown.
                List<einfo.Customer.CustomerInvoiceData> invoices = einfo.Customer.InvoiceDetails(ids);
                // PaymentTotal is reset and then summed from each invoice's DueAmount. For
                // example, invoices owing 40 and 60 give 100.
                model.PaymentTotal = 0;

                foreach (einfo.Customer.CustomerInvoiceData invoice in invoices)
                {
                    PaymentInvoice inv = new PaymentInvoice();
                    inv.DueDate = invoice.DueDate;
                    inv.DueAmount = invoice.DueAmount;
                    inv.InvoiceID = invoice.InvoiceID;
                    inv.InvoiceNumber = invoice.InvoiceNumber;
                    model.PaymentTotal += invoice.DueAmount;
                    model.Invoices.Add(inv);
                }

                // Same earliest-due-date scan as PaymentEdit, clamped to today and parsed through
                // the current culture.
                String Date = DateTime.MaxValue.ToShortDateString();

                foreach ( PaymentInvoice invoice in model.Invoices )
                {
                    if ( invoice.DueDate < DateTime.Parse( Date ) )
                    {
                        if ( invoice.DueDate > DateTime.Today )
                        {
                            Date = invoice.DueDate.ToShortDateString();   
                        }
                        else
                        {
                            Date = DateTime.Today.ToShortDateString();
                        }
                    }
                }

                // When the earliest due date is after today, the proposed date is tomorrow and the
                // window runs up to that due date. With today June 1 and a due date of June 5,
                // PaymentDate is June 2 and MaxDaysForPayment is 4. Otherwise the payment is
                // proposed for today with a window of 0.
                if (DateTime.Parse(Date) > DateTime.Today)
                {
                    model.PaymentDate = DateTime.Today.AddDays(1);
                    ViewBag.MaxDaysForPayment = (DateTime.Parse(Date) - DateTime.Today).Days;
                }
                else
                {
                    model.PaymentDate = DateTime.Today;
                    ViewBag.MaxDaysForPayment = 0;
                }

                // Preselects whichever method the customer last used.
                model.PaymentMethodID = einfo.Customer.GetLastPaymentMethodUsed();
                model.InvoiceIDs = ids;
                // accID lets the view preselect a payment method just added. MethodCCAddComplete
                // appends it as "accID" to the referring URL.
                ViewBag.AccountID = accID;

                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View("PaymentAdd", model);
        }
        public ActionResult AgingPayment(string ids, int accID = 0)
        {
            // The three public entry points differ only in the Back link they set before
            // delegating to the private editor.
            ViewBag.BackURL = Url.Action("AccountAging", "Account");
            return Payment(ids, accID);
        }
        public ActionResult AllInvoicesPayment(string ids, int accID = 0)
        {
            ViewBag.BackURL = Url.Action("Invoices", "Account", new { mode = InvoiceListMode.All });
            return Payment(ids, accID);
        }
        public ActionResult RecentInvoicesPayment(string ids, int accID = 0)
        {
            ViewBag.BackURL = Url.Action("Invoices", "Account", new { mode = InvoiceListMode.Last30Days });
            return Payment(ids, accID);
        }
        public ActionResult PaymentAll(int accID = 0)
        {
            // Collects every invoice id, removes those already scheduled, and opens the payment
            // form for the rest.
            String ids = "";
            ViewBag.BackURL = Url.Action("Index", "Gateway");

            try
            {
                InitLegacyEInfoState();
                // Scheduled ids are fetched before the full list and used only to remove matching
                // entries from the joined string.
                List<int> schids = einfo.Customer.ScheduledInvoiceIDs();

                foreach (int id in einfo.Customer.InvoiceIDs())
                {
                    ids += id.ToString() + ",";
                }

                if (ids.Length > 0)
                {
                    ids = ids.Substring(0, ids.Length - 1);
                }

                // Wrapping the list in commas lets each id be matched as a whole entry, so
                // removing 7 does not touch 17 or 70. For example, ids 5,7,9 become ",5,7,9,".
                ids = "," + ids + ",";

                for (int i = 0; i < schids.Count; i++)
                {
                    // Each scheduled id is replaced by an empty slot. With 7 scheduled, ",5,7,9,"
                    // becomes ",5,,9,".
                    ids = ids.Replace("," + schids[i].ToString() + ",", ",,");
                }

                // Repeats until no double commas remain, so several neighbouring removals collapse
                // to single separators. ",5,,9," becomes ",5,9,".
                while (ids.IndexOf(",,") != -1)
                {
                    ids = ids.Replace(",,", ",");
                }

                // When every invoice was scheduled, or there were none, only "," remains and the
                // list becomes empty. Otherwise the outer commas are stripped, giving "5,9".
                if (ids == ",") { ids = ""; }
                else if (ids.Length > 0)
                {
                    ids = ids.Substring(1, ids.Length - 2);
                }

                ViewBag.AccountID = accID;
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            // The editor runs after the finally has cleared the legacy state; it sets up and
            // clears that state again itself.
            return Payment(ids, accID);
        }
        
        #endregion

        /*
        *   Account Actions
        */
        #region Account

        /*
        *   Account History
        */
        public ActionResult AccountHistory()
        {
            // Month-by-month purchases and payments for the customer.
            AccountHistoryList model = new AccountHistoryList();

            try
            {
                InitLegacyEInfoState();

                int iCustomerID = 0;
                int iMasterCustomerID = 0;
                int iFeatures = 0;

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.PENDINGORDERSTATUS, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return null;
                }


                // Uses the Command procedure API rather than an EXEC text string, with the
                // customer id from the access check.
                Command cmd = new Command();
                cmd.SetProcedure("Web_AccountHistory");
                cmd.AddInt("@CustomerID", iCustomerID);

                Results rsResults;
                // The success result is not checked; rows are read directly from rsResults.
                Connection.ExecuteCommandWithRs(cmd, out rsResults);

                while (rsResults.HasMoreRecords())
                {
                    AccountHistoryItem item = new AccountHistoryItem();
                    item.Month = rsResults.NZFieldValueInt("Month");
                    item.Year = rsResults.NZFieldValueInt("Year");
                    item.Purchases = rsResults.NZFieldValueDouble("Purchases");
                    item.Payments = rsResults.NZFieldValueDouble("Payments");
                    // The month number from the row is turned into a display name for the view.
                    item.MonthName = DGUtils.GetMonthString(item.Month);

                    model.AccountHistoryRow.Add(item);
                    rsResults.MoveNext();
                }
                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(model);
        }

        /*
        *   Account Aging
        */
        public ActionResult AccountAging()
        {
            // Aging reads two result sets from Web_ARAging: a single summary row of bucket totals,
            // then one row per open document.
            AccountAgingList model = new AccountAgingList();

            try
            {
                InitLegacyEInfoState();

                int iCustomerID = 0;
                int iMasterCustomerID = 0;
                int iFeatures = 0;

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.PENDINGORDERSTATUS, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return null;
                }

                Command cmd = new Command();
                cmd.SetProcedure("Web_ARAging");
                cmd.AddInt("@CustomerID", iCustomerID);

                Results rsResults;
                Connection.ExecuteCommandWithRs(cmd, out rsResults);
                if (rsResults.HasMoreRecords())
                {
                    model.Current = rsResults.NZFieldValueDouble("AgeCurrent");
                    model.PD_1_30 = rsResults.NZFieldValueDouble("Age1to30");
                    model.PD_31_60 = rsResults.NZFieldValueDouble("Age31to60");
                    model.PD_61_90 = rsResults.NZFieldValueDouble("Age61to90");
                    model.PD_91 = rsResults.NZFieldValueDouble("AgeOver90");
                    // The grand total is summed here from the five summary buckets rather than
                    // read from the database.
                    model.AgingTotal = model.Current + model.PD_1_30 + model.PD_31_60 + model.PD_61_90 + model.PD_91;
                }
                // Moves to the second result set before the detail rows are counted and read.
                rsResults.NextResults();

                // A repeated summary at the top is requested only when there are more than 20
                // detail rows.
                model.IncludeTopSummary = (rsResults.RecordCount() > 20);
                while (rsResults.HasMoreRecords())
                {
                    AccountAgingItem item = new AccountAgingItem();
                    item.InvoiceID = rsResults.NZFieldValueID("InvoiceID");
                    item.DocQInvoiceType = rsResults.NZFieldValueInt("DocQInvoiceType");
                    item.Number = rsResults.NZFieldValueString("DocNo");
                    String InvoiceType = rsResults.NZFieldValueString("Type");
                    // The document type is chosen by the first letter of the Type column: "R"
                    // means payment, "I" means invoice, and anything else is other. The check is
                    // case-sensitive.
                    if (InvoiceType.StartsWith("R"))
                    {
                        item.Type = ResStrings.PAYMENT;
                    }
                    else if (InvoiceType.StartsWith("I"))
                    {
                        item.Type = ResStrings.INVOICE;
                    }
                    else
                    {
                        item.Type = ResStrings.OTHER;
                    }
                    item.Date = rsResults.NZFieldValueDateTime("DocDate");
                    item.DueDate = rsResults.NZFieldValueDateTime("DocDueDate");
                    item.PONumber = rsResults.NZFieldValueString("ExtRef");
                    int Age = rsResults.NZFieldValueInt("Age");
                    // The balance goes into exactly one bucket by Age in days: below 1 is current
                    // (negatives included), 1–30, 31–60, 61–90, then 91 and above. For example,
                    // Age 30 lands in 1–30 and Age 91 in over 90.
                    if (Age < 1)
                    {
                        item.Current = rsResults.NZFieldValueDouble("DocBalance");
                    }
                    else if (Age < 31)
                    {
                        item.PD_1_30 = rsResults.NZFieldValueDouble("DocBalance");
                    }
                    else if (Age < 61)
                    {
                        item.PD_31_60 = rsResults.NZFieldValueDouble("DocBalance");
                    }
                    else if (Age < 91)
                    {
                        item.PD_61_90 = rsResults.NZFieldValueDouble("DocBalance");
                    }
                    else
                    {
                        item.PD_91 = rsResults.NZFieldValueDouble("DocBalance");
                    }
                    // TotalDue always holds the full balance, whichever bucket was filled.
                    item.TotalDue = rsResults.NZFieldValueDouble("DocBalance");
                    item.PaymentID = rsResults.NZFieldValueID("PaymentID");
                    bool Scheduled = (rsResults.NZFieldValueInt("Scheduled") == 1);
                    DateTime PaymentDate = rsResults.NZFieldValueDateTime("PaymentDate");

                    // Unlike the invoice lists, "R" rows are always unapplied and there is no Paid
                    // status. Any row with a PaymentID is shown as scheduled, and only Scheduled =
                    // 1 makes it editable.
                    if (InvoiceType.StartsWith("R"))
                    {
                        item.Status = ResStrings.UNAPPLIED;
                    }
                    else if (item.PaymentID <= 0)
                    {
                        item.Status = ResStrings.UNPAID;
                    }
                    else if( Scheduled )
                    {
                        item.Status = ResStrings.SCHEDULED + " - " + DGUtils.FormatValue(PaymentDate, false);
                        item.Editable = true;
                    }
                    else
                    {
                        item.Status = ResStrings.SCHEDULED + " - " + DGUtils.FormatValue(PaymentDate, false);
                    }

                    model.AccountAgingRow.Add(item);
                    rsResults.MoveNext();
                }
                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            ViewBag.InitialSymbol = (string)System.Web.HttpContext.Current.Session["CurrentCurrencySymbol"];
            ViewBag.InitialMinorUnits = (int)System.Web.HttpContext.Current.Session["CurrentCurrencyMinorUnits"];

            return View(model);
        }

        public ActionResult Purchases(int month, int year)
        {
            // Lists invoices for one month of the history screen, with the same status rules as
            // the invoice lists.
            InvoiceItemList model = new InvoiceItemList();

            try
            {
                InitLegacyEInfoState();

                int iCustomerID = 0;
                int iMasterCustomerID = 0;
                int iFeatures = 0;

                // Computes the following month for the procedure's upper bound. Month 3 of a year
                // gives month 4 of the same year, and month 12 gives month 1 of year + 1.
                int myMonth = month % 12 + 1;
                int myYear = year;

                if (month == 12)
                {
                    myYear = year + 1;
                }

            
                SQLString sqlStr = new SQLString();

                // The access check runs before any parameter uses iCustomerID; the SQLString
                // created above stays empty until then.
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.PENDINGORDERSTATUS, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return null;
                }

               sqlStr.Append("EXEC einfo_Account_GetAccountHistoryListPurchase " +
                            " [@CustomerID], [@Year], [@Month], [@NextYear], " +
                            "[@NextMonth]");
               sqlStr.addInt("@CustomerID", iCustomerID);
               sqlStr.addInt("@Year", year);
               sqlStr.addInt("@Month", month);
               sqlStr.addInt("@NextYear", myYear);
               sqlStr.addInt("@NextMonth", myMonth);

                Results rsResults;
                // The success result is ignored, and rows are read straight from rsResults.
                Connection.ExecuteSQLStringWithRs(sqlStr, out rsResults);

                while (rsResults.HasMoreRecords())
                {
                    InvoiceItem invoice = new InvoiceItem();
                    invoice.InvoiceID = rsResults.NZFieldValueID("InvoiceID");
                    invoice.InvoiceNumber = rsResults.NZFieldValueString("InvoiceNumber");
                    invoice.InvoiceType = rsResults.NZFieldValueString("TransactionType");
                    invoice.InvoiceDate = rsResults.NZFieldValueDateTime("InvoiceDate");
                    invoice.InvoiceDueDate = rsResults.NZFieldValueDateTime("DueDate");
                    invoice.DocQInvoiceType = rsResults.NZFieldValueInt("DocQInvoiceType");
                    invoice.PONumber = rsResults.NZFieldValueString("PONumber");
                    invoice.InvoiceTotal = rsResults.NZFieldValueDouble("InvoiceTotal");
                    invoice.InvoiceDue = rsResults.NZFieldValueDouble("Due");
                    invoice.PaymentID = rsResults.NZFieldValueID("PaymentID");
                    invoice.Scheduled = (rsResults.NZFieldValueInt("Scheduled") == 1 ? true : false);
                    invoice.PaymentDate = rsResults.NZFieldValueDateTime("PaymentDate");

                    if (invoice.PaymentID <= 0 && invoice.InvoiceDue != 0.0)
                    {
                        invoice.InvoiceStatus = ResStrings.UNPAID;
                    }
                    else if (invoice.Scheduled && invoice.InvoiceDue != 0.0)
                    {
                        invoice.Editable = true;
                        invoice.InvoiceStatus = ResStrings.SCHEDULED + " - " + DGUtils.FormatValue(invoice.PaymentDate, false);
                    }
                    else if (invoice.InvoiceDue == 0.0)
                    {
                        invoice.InvoiceStatus = ResStrings.PAID;
                    }
                    else
                    {
                        invoice.InvoiceStatus = ResStrings.SCHEDULED + " - " + DGUtils.FormatValue(invoice.PaymentDate, false);
                    }

                    model.Invoices.Add(invoice);
                    rsResults.MoveNext();
                }
                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);

                // Display label for the month, such as the month name followed by the year.
                ViewBag.PurchaseListMonth = DGUtils.GetMonthString(month) + " " + year.ToString();
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(model);
        }

        public ActionResult Payments(int month, int year)
        {
            Payments model = new Payments();
    
            try
            {
                InitLegacyEInfoState();
                // Payments.Load receives month and year and does its own querying. This action
                // adds no access check of its own.
                model.Load(month, year);
                ViewBag.PaymentListMonth = DGUtils.GetMonthString(month) + " " + year.ToString();
                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(model);
        }

        public ActionResult PaymentView(int id)
        {
            Payment model = new Payment();

            try
            {
                InitLegacyEInfoState();
                // Shows a single payment in the "Payment" view. No currency adjustment is made
                // here.
                model.Load(id);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }
      
            return View("Payment", model);
        }

        /*
        *   Invoice Viewer
        */
        public ActionResult Invoice(int id = 0)
        {
            Invoice model = new Invoice();

            try
            {
                InitLegacyEInfoState();
                // id defaults to 0 when the route carries none; Load decides what that yields.
                model.Load(id);
                DGUtils.AdjustCurrency((bool)Session["MultiCurrencyEnabled"] ? Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + Globals.Environment.Session.CustomerID) : 0);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }
      
            return View(model);
        }

        /*
        *   Payment Method Settings
        */
        public ActionResult MethodsManage()
        {
            PaymentMethods model = new PaymentMethods();
            
            try
            {
                InitLegacyEInfoState();

                //  Add to tempdata to carry temporarily across the next post action
                //  Usefull when user is passed through as part of the check-out process and we need to return to checkout on exit
                if (Request.QueryString["from"] != null)
                {
                    // FromUrl is read later by MethodCCAddComplete and sent back here as "from" on
                    // each of its redirects, so a checkout return address survives the round trip
                    // through the card vault.
                    TempData["FromUrl"] = Request.QueryString["from"].ToString();
                    TempData.Keep("FromUrl");
                }

                // Loads the customer's stored payment methods for the manage page.
                model.Load();
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(model);
        }

        public ActionResult PaymentMethod(int id)
        {
            PaymentMethod model = new PaymentMethod();

            try
            {
                InitLegacyEInfoState();
                model.Load(id);
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            // Returned as JSON for script callers. AllowGet is needed because MVC refuses JSON on
            // GET requests by default.
            return Json(model, JsonRequestBehavior.AllowGet);
        }

        public bool MethodDelete(int id)
        {
            PaymentMethod model = new PaymentMethod();

            try
            {
                InitLegacyEInfoState();
                // As with PaymentCancel, the bool reaches the client as "True" or "False".
                model.Delete(id);
            }
            catch (System.ApplicationException)
            {
                return false;
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return true;
        }

        public string MethodUpdate(PaymentMethod method)
        {
            try
            {
                InitLegacyEInfoState();
                // Expiry is moved to the last day of the given month: any day in March becomes
                // March 31, and February gives its 28th or 29th. Adding a month to the 1st and
                // stepping back a day handles month lengths and leap years.
                method.ExpiresOn = new DateTime(method.ExpiresOn.Year, method.ExpiresOn.Month, 1).AddMonths(1).AddDays(-1);
                // A Save that reports false and a caught exception both give the text "False";
                // only success gives "True".
                if (!method.Save())
                {
                    return false.ToString();
                }
            }
            catch (System.ApplicationException)
            {
                return false.ToString();
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return true.ToString();
        }

        public int MethodAdd(PaymentMethod method)
        {
            try
            {
                InitLegacyEInfoState();
                // Keeps FromUrl so that adding a method from checkout still leaves the return
                // address for a later read.
                TempData.Keep("FromUrl");
                method.Create();
            }
            catch (System.ApplicationException)
            {
                return 0;
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            // AccountID is read after Create, so the caller gets the new method's id, or 0 on an
            // ApplicationException.
            return method.AccountID;
        }

        /*
        *   Payment Method Add - (CC Custom Form End)
        */
        [HttpPost]
        public string MethodCCAdd(PaymentMethod method)
        {
            // Posts the card form. It stashes the details in session, builds the callback URL for
            // MethodCCAddComplete and hands off to the configured vault; the result text is "True"
            // or "False".
            bool bAddMethod = true;

            try
            {
                InitLegacyEInfoState();
                
                TempData.Keep("FromUrl");
                    
                bAddMethod = true;
                // A missing SaveMethod field means the card is stored. Only the exact value "1"
                // keeps storing on, and any other value makes it a one-time payment.
                if (Request.Form["SaveMethod"] != null)
                {
                    bAddMethod = Request.Form["SaveMethod"] == "1";
                }

                CCObject ccInfo = new CCObject();
                ccInfo.Nickname = method.Nickname;
                ccInfo.CustomerName = einfo.Customer.CustomerName;
                ccInfo.NameOnAccount = method.NameOnAccount;
                ccInfo.Address = method.Address;
                ccInfo.City = method.City;
                ccInfo.State = method.State;
                // Zip and phone keep only digits before going to the vault.
                ccInfo.Zip = DGUtils.StripNonNumeric(method.Zip);
                ccInfo.Phone = DGUtils.StripNonNumeric(method.Phone);

                // Bank account types are rejected before anything is put in session.
                if (method.AccountTypeID == (int)enmChargeAccountType.CHECKING || method.AccountTypeID == (int)enmChargeAccountType.SAVINGS)
                {
                    //Not Supported Via Web Payments
                    return false.ToString();
                }

                // "CCInfo" is the hand-off to MethodCCAddComplete, which reads the object and
                // removes it. Fields set on ccInfo after this line, such as Amount, are set on the
                // same object reference the session holds.
                Session.Add("CCInfo", ccInfo);

                // The configured vault provider id is cast to the processor's enum. The completion
                // step checks that this same id is enabled.
                int vaultId = Globals.Configuration.Settings.CCVaultProviderID;
                Processor ccProcessor = new Processor(ccInfo, (Processor.enmVaultSystems)vaultId, Globals.Environment.Company);

                if (!bAddMethod && Request.Form["OneTimePaymentAmount"] != null)
                {
                    // The amount is taken only for one-time payments. A value that is not a number
                    // makes Double.Parse throw a FormatException, which is not caught here.
                    ccInfo.Amount = Double.Parse(Request.Form["OneTimePaymentAmount"]);
                }

                // The referring page is remembered so the completion step can return there with
                // the new accID.
                Session["UrlReferrer"] = Request.UrlReferrer == null ? null : Request.UrlReferrer.PathAndQuery;
                
                string InvoiceIds = "";
                if (Request.Form["PaymentInvoiceIDs"] != null)
                {
                    InvoiceIds = Request.Form["PaymentInvoiceIDs"];
                }
                
                // A missing or empty date leaves DateTime's default value.
                DateTime PaymentDate = new DateTime();
                if (Request.Form["PaymentDate"] != null && Request.Form["PaymentDate"].Length > 0)
                {
                    PaymentDate = DateTime.Parse(Request.Form["PaymentDate"]);
                }

                string urlRedirect = Request.Url.ToString();
                // Swaps the last path segment of the current URL for the completion action. For
                // example, ".../Account/MethodCCAdd" becomes ".../Account/MethodCCAddComplete".
                urlRedirect = urlRedirect.Substring(0, urlRedirect.LastIndexOf('/') + 1) + "MethodCCAddComplete";
                // The date is written with DateTime's default ToString and read back by
                // DateTime.Parse in MethodCCAddComplete, so both requests depend on the same
                // culture settings.
                urlRedirect += "?inv=" + InvoiceIds + "&date=" + PaymentDate;
                
                if( bAddMethod )
                {
                    // save=1 or save=0 tells the completion step whether to store the card or make
                    // a one-time payment.
                    urlRedirect += "&save=1";
                }
                else
                {
                    urlRedirect += "&save=0";
                }

                // The callback URL and the save flag go to the vault processor; the action itself
                // still returns "True".
                ccProcessor.RedirectToVault( urlRedirect, bAddMethod);
            }
            catch (System.ApplicationException)
            {
                return false.ToString();
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return true.ToString();
        }
        
        public ActionResult MethodCCAddComplete()
        {
            // Remains 0 unless a card is saved, and is appended as accID when returning to the
            // referrer.
            int iAccountId = 0;
            string fromURL = string.Empty;
            
            try
            {
                InitLegacyEInfoState();

                // Reading FromUrl here consumes it, and every exit below that goes to
                // MethodsManage passes it on as "from".
                if (TempData["FromUrl"] != null)
                {
                    fromURL = TempData["FromUrl"].ToString();
                }

                bool saveMethod = false;
                string invoiceIds = "";
                int vaultId = Globals.Configuration.Settings.CCVaultProviderID;
                
                // If the configured vault provider is not enabled, nothing from the callback is
                // processed.
                if( !Globals.Configuration.Settings.CCVaultProviderIsEnabled( vaultId ) )
                {
                    return RedirectToAction("MethodsManage", "Account", new { from = fromURL });
                }

                if (Request.QueryString["save"] != null) 
                {
                    // save must be an integer: above 0 stores the card, 0 or below makes a
                    // one-time payment. A value that is not a number throws a FormatException,
                    // which is not caught.
                    saveMethod = int.Parse(Request.QueryString["save"]) > 0;
                }

                if (Request.QueryString["inv"] != null) 
                {
                    invoiceIds = Request.QueryString["inv"];
                }

                // Defaults to today when the callback carries no date.
                DateTime paymentDate = DateTime.Today;
                if (Request.QueryString["date"] != null)
                {
                    paymentDate = DateTime.Parse(Request.QueryString["date"]);
                }

                // The object is removed from session right after reading, so a repeated callback
                // finds null and returns to MethodsManage.
                CCObject ccInfo = (CCObject)Session["CCInfo"];
                Session.Remove("CCInfo");

                if( ccInfo != null )
                {
                    Processor ccProcessor = new Processor(ccInfo, (Processor.enmVaultSystems)vaultId, Globals.Environment.Company);
                    // The argument is true for a one-time payment. A false result abandons the
                    // flow and returns to MethodsManage.
                    if ( !ccProcessor.ProcessVaultResponse( !saveMethod ) )
                    {
                        return RedirectToAction("MethodsManage", "Account", new { from = fromURL });
                    }

                    // Normalises the masked number to its visible digits plus a fixed prefix of
                    // twelve X characters. For example, "xxxx-xxxx-xxxx-1234" becomes "1234" and
                    // then "XXXXXXXXXXXX1234".
                    ccInfo.MaskedCardNumber = ccInfo.MaskedCardNumber.Replace("-", "").Replace("x", "").Replace("X", "");
                    ccInfo.MaskedCardNumber = "XXXXXXXXXXXX" + ccInfo.MaskedCardNumber;

                    if( saveMethod )
                    {
                        // Stores the card with the vault's account id and provider. The new id
                        // goes into iAccountId for the redirect below.
                        iAccountId = einfo.Customer.AddCreditCard(ccInfo.ChargeAccountTypeID,
                            ccInfo.NameOnAccount, ccInfo.Address, ccInfo.City, ccInfo.State,
                            ccInfo.Zip, ccInfo.Phone, ccInfo.MaskedCardNumber, ccInfo.ExpDate,
                            ccInfo.Nickname, ccInfo.PaymentAccountID, vaultId);
                    }
                    else 
                    {
                        // Records a payment authorised by the vault for the posted amount, invoice
                        // ids and date, then shows it through PaymentAddSucess.
                        int newPaymentID = einfo.Customer.AddAuthorizedPayment(ccInfo.ChargeAccountTypeID,
                            ccInfo.NameOnAccount, ccInfo.Address, ccInfo.City, ccInfo.State,
                            ccInfo.Zip, ccInfo.Phone, ccInfo.MaskedCardNumber, ccInfo.ExpDate,
                            ccInfo.Nickname, ccInfo.PaymentAccountID, ccInfo.TransactionNumber, 
                            ccInfo.Amount, invoiceIds, paymentDate);

                        return RedirectToAction("PaymentAddSucess", "Account", new { id = newPaymentID });
                    }
                }
                else
                {
                    return RedirectToAction("MethodsManage", "Account", new { from = fromURL });
                }
            }
            catch (System.ApplicationException)
            {
                return RedirectToAction("MethodsManage", "Account", new { from = fromURL });
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            // Reached only after a card was saved; every other path has already returned.
            if (Session["UrlReferrer"] != null)
            {
                string redirectUrl = (string)Session["UrlReferrer"];
                Session.Remove("UrlReferrer");
                // Adds the new account id as a query parameter, with "?" or "&" depending on
                // whether the URL has one. For example, "/Account/AgingPayment?ids=5,9" gets
                // "&accID=42", which the payment editor puts into ViewBag.AccountID.
                if (redirectUrl.IndexOf("?") == -1)
                {
                    redirectUrl = redirectUrl + "?accID=" + iAccountId.ToString();
                }
                else
                {
                    redirectUrl = redirectUrl + "&accID=" + iAccountId.ToString();
                }

                // Only a local path is followed. Response.Redirect with endResponse true ends the
                // request, and any other referrer falls through to MethodsManage.
                if (Url.IsLocalUrl(redirectUrl))
                    Response.Redirect(redirectUrl, true);
            }

            return RedirectToAction("MethodsManage", "Account", new { from = fromURL });
        }

        public string SendInvoice(int invoiceID, string invoiceNumber, int docType, string emailAddress)
        {
            // Declared outside the try because both access checks below write into them.
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            try
            {
                InitLegacyEInfoState();

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.PENDINGORDERSTATUS, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return false.ToString();
                }

                // A second check for transaction viewing runs through einfo.Customer, and its out
                // values replace those from the first check before the id is used.
                if (!einfo.Customer.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.VIEWTRANSACTION, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return false.ToString();
                }

                SQLString sqlStr = new SQLString();
                sqlStr.Append("EXEC einfo_Account_InvoiceSendEmail " +
                                   "[@DocQInvoiceTypeID], [@InvoiceID], [@CustomerID], [@InvoiceNumber], " +
                                   "[@EmailAddress]");
                sqlStr.addInt("@DocQInvoiceTypeID", docType);
                sqlStr.addInt("@InvoiceID", invoiceID);
                sqlStr.addInt("@CustomerID", iCustomerID);
                // Invoice number and address are cut to the TEXT field length before being sent.
                sqlStr.addString("@InvoiceNumber", Globals.Environment.TrimStringToLength(invoiceNumber, enmDBFieldLength.TEXT));
                sqlStr.addString("@EmailAddress", Globals.Environment.TrimStringToLength(emailAddress, enmDBFieldLength.TEXT));

                // The procedure returns no rows, so "True" only means that no ApplicationException
                // was raised.
                Connection.ExecuteSQLString(sqlStr);
            }
            catch (System.ApplicationException)
            {
                return false.ToString();
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return true.ToString();
        }

        #endregion
    }
}
