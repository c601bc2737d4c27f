/*
 * Checks the first visit to the site: "/" redirects to the login page with a ReturnUrl, a French
 * browser gets the page in fr-FR with euro currency, and a browser asking only for "de" falls back
 * to en-US.
 */
using Xunit;

namespace Tests.Site
{
	public class StartTests
	{
		[Fact]
		public void The_home_page_sends_to_the_login_page_which_renders_in_the_browser_language()
		{
			Browser browser = new Browser { AcceptLanguage = "fr-FR,fr;q=0.9,en;q=0.5" };
			Response home = browser.Get("/");
			Assert.True(home.Status == 302, home.Status + home.Body);
			// "%2f" is the encoded "/", the page asked for, given as ReturnUrl.
			Assert.Equal("/Gateway/Login?ReturnUrl=%2f", home.Header("Location"));

			Response login = browser.Get(home.Header("Location"));
			Assert.Equal(200, login.Status);
			Assert.Contains("name=\"UserName\"", login.Body);
			Assert.Contains("<html lang=\"fr-FR\">", login.Body);
			Assert.Contains("data-currency-symbol=\"€\" data-currency-decimals=\"2\"", login.Body);
			// This class marks an empty validation summary, so the first view of the page shows no
			// errors.
			Assert.Contains("class=\"validation-summary-valid\"", login.Body);

			// a browser language without a region that the portal does not offer: the default language, that language's currency
			Response german = new Browser { AcceptLanguage = "de" }.Get("/Gateway/Login");
			Assert.Equal(200, german.Status);
			Assert.Contains("<html lang=\"en-US\">", german.Body);
			Assert.Contains("data-currency-symbol=\"€\" data-currency-decimals=\"2\"", german.Body);
		}
	}
}
