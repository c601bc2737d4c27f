/*
 * Covers calls that no page makes yet: the US state list, the database script revision check,
 * table counters, the invoice e-mail option and the customer's purchase-order settings. All tests
 * share one company database and run one at a time, so tests that change shared rows restore them
 * in finally blocks.
 */
using System.Collections;
using einfo;
using einfo.DB;
using Globals;
using Xunit;

namespace Tests.Einfo
{
	/// <summary>003's calls that no portal page makes yet.</summary>
	public class OtherCallTests : PortalTest
	{
		[Fact]
		public void The_US_states_are_listed_by_id()
		{
			Portal.Begin();
			// The list is keyed by ID starting at 1, so key 1 holds the first state.
			SortedList states = States.USList();
			Assert.Equal(51, states.Count);
			Assert.Equal("AL", states[1]);
			Assert.True(states.ContainsValue("TX"));
		}

		[Fact]
		public void The_database_revision_is_checked_against_the_embedded_script()
		{
			Portal.Begin();
			Assert.True(Tools.DBRevisionIsCurrent);
			// An empty status means the revision matches.
			Assert.Equal("", Tools.DBRevisionStatus());

			string sRevision = (string)Portal.Sql("SELECT Revision FROM CoSQLScriptLog WHERE ScriptName = 'einfoSync'");
			try
			{
				// Setting the logged revision to 0 makes the check fail and the status text name
				// both the expected and found revisions; the finally block puts the original value
				// back.
				Portal.Sql("UPDATE CoSQLScriptLog SET Revision = '0' WHERE ScriptName = 'einfoSync'");
				Assert.False(Tools.DBRevisionIsCurrent);
				string sStatus = Tools.DBRevisionStatus();
				Assert.Contains("Expected database revision:  " + sRevision, sStatus);
				Assert.Contains("Found CoDEMO at revision:  0", sStatus);
			}
			finally
			{
				Portal.Sql("UPDATE CoSQLScriptLog SET Revision = '" + sRevision + "' WHERE ScriptName = 'einfoSync'");
			}
		}

		[Fact]
		public void Counters_give_the_next_number_of_their_table_and_column()
		{
			Portal.Begin();
			string sTable = Portal.Unique("T");
			// A new table name starts at 1. The call through the core utilities then gives 2, so
			// both calls share one counter, and each column counts on its own.
			Assert.Equal(1, Utils.GetCounter(sTable, "ID"));
			Assert.Equal(2, Environment.CoreDBUtils.GetCounter(sTable, "ID"));
			Assert.Equal(1, Utils.GetCounter(sTable, "OtherID"));
		}

		[Fact]
		public void Invoices_are_offered_by_e_mail_only_while_the_task_is_enabled()
		{
			Portal.Begin();
			try
			{
				Assert.False(Configuration.Settings.OfferToEmailInvoicesIsTrue);
				// A disabled task row is not enough; only Enabled = 1 turns the offer on.
				Portal.Sql("INSERT INTO CoTasks (TaskClass, Enabled) VALUES ('AutoTask.clsSendeInfoRequestedInvoices', 0)");
				Assert.False(Configuration.Settings.OfferToEmailInvoicesIsTrue);
				Portal.Sql("UPDATE CoTasks SET Enabled = 1 WHERE TaskClass = 'AutoTask.clsSendeInfoRequestedInvoices'");
				Assert.True(Configuration.Settings.OfferToEmailInvoicesIsTrue);
			}
			finally
			{
				Portal.Sql("DELETE FROM CoTasks WHERE TaskClass = 'AutoTask.clsSendeInfoRequestedInvoices'");
			}
		}

		[Fact]
		public void The_blanket_PO_and_required_PO_need_the_sales_right()
		{
			Portal.Begin();
			int iCustomerID = Portal.Customer("Sales Co");
			// Portal.Customer rows carry BlanketPO 'PO-77' and RequirePONum 1. A contact with
			// right 2 sees them, while one with only right 16 gets an empty string and false.
			Portal.LoggedIn(Portal.ContactWithLogin(iCustomerID, 2, Portal.Unique("so") + "@example.com", "pw"), iCustomerID);
			Assert.Equal("PO-77", Sales.GetBlanketPO());
			Assert.True(Sales.GetRequirePONum());

			Portal.LoggedIn(Portal.ContactWithLogin(iCustomerID, 16, Portal.Unique("ar") + "@example.com", "pw"), iCustomerID);
			Assert.Equal("", Sales.GetBlanketPO());
			Assert.False(Sales.GetRequirePONum());
		}
	}
}
