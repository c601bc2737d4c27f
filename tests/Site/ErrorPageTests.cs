/*
 * Requests the gateway error page with numeric error and severity codes and expects a 200 page
 * whose paragraph and heading hold the resource texts for those codes.
 */
using Xunit;

namespace Tests.Site
{
	public class ErrorPageTests
	{
		[Fact]
		public void The_error_page_shows_the_text_and_severity_of_the_code_it_is_given()
		{
			Response r = new Browser().Get("/Gateway/Error?errorCode=9&severityCode=3");
			Assert.Equal(200, r.Status);
			Assert.Contains("<p>" + SiteHost.Text("ResErrors", "EQUIPMENT_REQUEST_NOT_FOUND") + "</p>", r.Body);
			Assert.Contains("<h1>" + SiteHost.Text("ResStrings", "CRITICAL") + "</h1>", r.Body);
		}
	}
}
