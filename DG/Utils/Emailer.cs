/*
 * Sends one message through an SmtpClient built from the server and port properties, with port 25
 * unless changed, and disposes both message and client once Send returns or throws.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace DG.Utils
{
	/// <summary>Sends one e-mail through the SMTP server it is given (System.Net.Mail).</summary>
	public class Emailer
	{
		/// <summary>How the mail goes out; both kinds are sent with System.Net.Mail's SMTP client.</summary>
		public enum enmEmailerType
		{
			SMTP,
			ASPNET
		}

		public Emailer(enmEmailerType type)
		{
			EmailerType = type;
			SMTPPort = 25;
		}

		public enmEmailerType EmailerType { get; set; }
		public string SMTPSever { get; set; }
		public int SMTPPort { get; set; }
		public bool UseSSL { get; set; }
		public bool UseSMTPAuth { get; set; }
		public bool UseSPA { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string SenderAddress { get; set; }
		public string ToAddress { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public bool IsHTML { get; set; }

		public void SendEmail()
		{
			using (MailMessage msg = new MailMessage())
			using (SmtpClient client = new SmtpClient(SMTPSever, SMTPPort))
			{
				msg.From = new MailAddress(SenderAddress);
				// Semicolons become commas so that a semicolon-separated list adds several
				// recipients; a null ToAddress becomes an empty string, which makes Add throw.
				msg.To.Add((ToAddress ?? "").Replace(';', ','));
				msg.Subject = Subject ?? "";
				msg.Body = Body ?? "";
				msg.IsBodyHtml = IsHTML;

				client.EnableSsl = UseSSL;
				// SMTP authentication takes precedence over UseSPA; UseSPA sends the credentials
				// of the account the process runs under, and with neither set the client sends
				// none.
				if (UseSMTPAuth)
					client.Credentials = new NetworkCredential(UserName, Password);
				else if (UseSPA)
					client.UseDefaultCredentials = true;
				client.Send(msg);
			}
		}
	}
}
