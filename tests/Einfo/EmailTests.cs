/*
 * Checks that portal mail goes over SMTP to the server and port held in the options, from the
 * stored return address, and that a mailed temporary password changes how the contact can log in.
 * Each test starts a request with Portal.Begin, points the mail options at an SmtpSink's port, and
 * then searches the sink's Received text for the SMTP envelope commands and the message contents.
 */
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Globals;
using einfo;
using Xunit;

namespace Tests.Einfo
{
	public class EmailTests : PortalTest
	{
		/// <summary>
		/// Points the mail options at the loopback address and the given port; the false passed to
		/// SetOption stores each value unencrypted, as the settings tests show.
		/// </summary>
		private static void MailSettings(int iPort, string sReturnAddress)
		{
			Configuration.SetOption("EMailServerName", "127.0.0.1", false);
			Configuration.SetOption("EMailServerPort", iPort.ToString(), false);
			Configuration.SetOption("ReturnAddressEmail", sReturnAddress, false);
		}

		[Fact]
		public void An_einfo_email_goes_to_the_settings_server_from_the_settings_sender()
		{
			Portal.Begin();
			using (SmtpSink sink = new SmtpSink())
			{
				MailSettings(sink.Port, "portal@dealer.example");
				WebUtils.SendEInfoEmail("Service call 42", "Your call was received.", "customer@example.com");

				string sReceived = sink.Received;
				Assert.Contains("MAIL FROM:<portal@dealer.example>", sReceived);
				Assert.Contains("RCPT TO:<customer@example.com>", sReceived);
				Assert.Contains("Subject: Service call 42", sReceived);
				Assert.Contains("Your call was received.", sReceived);
			}
		}

		[Fact]
		public void A_failed_send_is_swallowed_unless_it_is_a_test_mail()
		{
			Portal.Begin();
			// Binding to port 0 lets the system choose a free port, and stopping the listener at
			// once leaves a port that nothing accepts on, so every send to it fails to connect.
			TcpListener closed = new TcpListener(System.Net.IPAddress.Loopback, 0);
			closed.Start();
			int iPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			MailSettings(iPort, "");

			// An ordinary send to the closed port returns without throwing, while the same call
			// with the trailing true lets the SmtpException out.
			WebUtils.SendEInfoEmail("Lost", "Nobody listens.", "customer@example.com");
			Assert.Throws<SmtpException>(() => WebUtils.SendEInfoEmail("Test", "Nobody listens.", "customer@example.com", true));
		}

		[Fact]
		public void A_temporary_password_is_mailed_and_must_be_changed_at_the_next_login()
		{
			Portal.Begin();
			string sEmail = Portal.Unique("tmp") + "@example.com";
			Portal.ContactWithLogin(Portal.Customer("Temp Co"), 16, sEmail, "forgotten");
			using (SmtpSink sink = new SmtpSink())
			{
				MailSettings(sink.Port, "portal@dealer.example");
				Assert.True(Contact.GenerateTemporaryPasswordAndSendEmail(sEmail, "Here is a temporary password.", "Change it after you log in.", "Password:", "Reset"));
				// The new password is read from the mail body, where it follows the "Password:"
				// label passed as the fourth argument.
				string sPassword = Regex.Match(sink.Received, "Password: (\\S+)").Groups[1].Value;
				Assert.Equal(Contact.LoginResult.UserForceToChangePassword, Contact.ValidateLoginCredential(sEmail, sPassword, false));
				// Once the temporary password is issued, the old password no longer works.
				Assert.Equal(Contact.LoginResult.Failed, Contact.ValidateLoginCredential(sEmail, "forgotten", false));
			}
			// An address with no login gives false.
			Assert.False(Contact.GenerateTemporaryPasswordAndSendEmail("nobody@example.com", "", "", "", "Reset"));
		}
	}
}
