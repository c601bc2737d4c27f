/*
 * Runs the portal inside a second app domain and drives it with HTTP requests built in memory. A
 * test's Browser turns Get and Post into header lines and a form body and passes them to
 * SiteHost.Request. The SiteHost instance in the site's domain, created on first use, wraps them
 * in a WorkerRequest and runs it through HttpRuntime.ProcessRequest. It waits for the request to
 * end and copies status, headers and written body into a serializable Response that crosses back.
 * The Browser then takes cookies from the Set-Cookie headers for its next request, and
 * SiteHost.Call runs static methods of this assembly in that same domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Tests.Einfo;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Tests.Site.SiteLast", "Tests")]

namespace Tests.Site
{
	/// <summary>
	/// Runs the site's tests after all others. On Mono, once the site's app domain has served requests, the data
	/// layer of the tests' own domain was seen to lose its open connection; the site's tests therefore keep their
	/// database work inside the site's domain (SiteData), and come last.
	/// </summary>
	public class SiteLast : ITestCollectionOrderer
	{
		public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
		{
			// The key is 1 for collections of this namespace and 0 for the rest. OrderBy is
			// stable, so each group keeps its incoming order: "Tests.Site.UserTests" contains
			// "Tests.Site." and sorts after, for example, "Tests.Einfo.X". The trailing "." keeps
			// a namespace such as "Tests.SiteOther" out of the last group.
			return collections.OrderBy(c => c.DisplayName.Contains(typeof(SiteLast).Namespace + ".") ? 1 : 0);
		}
	}

	/// <summary>An HTTP response of the site: status, headers ("Name: value") and body.</summary>
	[Serializable]
	public class Response
	{
		public int Status;
		public string[] Headers;
		public string Body;

		public string Header(string sName)
		{
			// The name must be followed directly by a colon, compared without case, so "location"
			// finds "Location: /Gateway/Login" and gives "/Gateway/Login", while "Location-X:"
			// does not match. The first match wins, and the result is null when none matches.
			return Headers.Where(h => h.StartsWith(sName + ":", StringComparison.OrdinalIgnoreCase)).Select(h => h.Substring(sName.Length + 1).Trim()).FirstOrDefault();
		}
	}

	/// <summary>
	/// The portal run in-process through ASP.NET's hosting: an app domain on the site folder (Web.config, bin/,
	/// Views/) set up as ApplicationHost sets one up, requests handed to HttpRuntime.ProcessRequest (routing,
	/// filters, controller, Razor view). One site for all tests; code of this assembly can run inside it (Call).
	/// </summary>
	public class SiteHost : MarshalByRefObject
	{
		/// <summary>
		/// Created once per tests' domain and then reused, so every test shares one site domain
		/// with its caches, application state and settings.
		/// </summary>
		private static SiteHost _site;

		private static SiteHost Site
		{
			// The object returned by Create is a proxy to the instance living in the site's
			// domain, so every call made through Site runs there.
			get { return _site ?? (_site = (SiteHost)Create()); }
		}

		/// <summary>Runs a public static method of this assembly inside the site's domain.</summary>
		public static object Call(Type type, string sMethod, params object[] args)
		{
			// Only the type's full name crosses the domain boundary and Invoke looks it up again
			// on the far side. The arguments and the result must be serializable or
			// MarshalByRefObject to cross back.
			return Site.Invoke(type.FullName, sMethod, args);
		}

		public static Response Request(string sMethod, string sUrl, string[] headers, string sBody, string sRemoteAddress)
		{
			return Site.Process(sMethod, sUrl, headers, sBody, sRemoteAddress);
		}

		private static object Create()
		{
			// The trailing separator is needed because later paths are built with "+", for example
			// sSite + "Web.config" and sSite + "bin".
			string sSite = Path.Combine(Portal.Root, "DaltaVik.CustomerUI") + Path.DirectorySeparatorChar;
			// The folder name is new on each run and receives the site's compiled output
			// (DynamicBase and CachePath), so runs never share build files.
			string sTemp = Path.Combine(Path.GetTempPath(), "einfo-site-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sTemp);
			// PrivateBinPathProbe set to any non-null value leaves the application folder itself
			// out of assembly probing, so the site's assemblies are found only under bin.
			AppDomain domain = AppDomain.CreateDomain("einfo-site", null, new AppDomainSetup
			{
				ApplicationBase = sSite, ConfigurationFile = sSite + "Web.config", PrivateBinPath = sSite + "bin", PrivateBinPathProbe = "*",
				ApplicationName = "einfo-site", DynamicBase = sTemp, CachePath = sTemp
			});
			// Values that HttpRuntime reads from the domain to learn the application's physical
			// and virtual path and its id. DataDirectory is what |DataDirectory| in a connection
			// string expands to.
			foreach (var data in new Dictionary<string, string> {
				{ ".appDomain", "*" }, { ".appPath", sSite }, { ".appVPath", "/" }, { ".appId", "einfo-site" }, { ".domainId", "einfo-site" },
				{ ".hostingVirtualPath", "/" }, { ".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location) },
				{ "DataDirectory", sSite + "App_Data" }, { ".:!MonoAspNetHostedApp!:.", "yes" } })
				domain.SetData(data.Key, data.Value);
			// The folder is deleted when the tests' domain unloads, since the site domain is never
			// unloaded here.
			AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(sTemp, true);
			// Loads this assembly by its file path into the new domain and runs the SiteHost
			// constructor there. That instance is a MarshalByRefObject, so the caller gets back a
			// proxy.
			return domain.CreateInstanceFromAndUnwrap(typeof(SiteHost).Assembly.Location, typeof(SiteHost).FullName);
		}

		/// <summary>Runs in the site's domain: this assembly, loaded there by path, answers for its name.</summary>
		public SiteHost()
		{
			// Inside the site domain this assembly came in by path. The resolver hands the loaded
			// copy back whenever its name is asked for, for example when a type name or a
			// serialized Response is resolved.
			Assembly tests = typeof(SiteHost).Assembly;
			AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
			{
				// Other names are looked up as "<name>.dll" next to this assembly. When no such
				// file exists, null lets the load fail as it would have.
				string sName = new AssemblyName(e.Name).Name, sFile = Path.Combine(Path.GetDirectoryName(tests.Location), sName + ".dll");
				return sName == tests.GetName().Name ? tests : File.Exists(sFile) ? Assembly.LoadFrom(sFile) : null;
			};
			// HostingEnvironment.IsHosted is set to true through reflection, so code that checks
			// it treats the site as hosted.
			typeof(HostingEnvironment).GetProperty("IsHosted").SetValue(null, true);
			// DynamicDirectory lies under DynamicBase, the temporary folder, and is created before
			// any request needs to compile into it.
			Directory.CreateDirectory(AppDomain.CurrentDomain.DynamicDirectory);
		}

		public override object InitializeLifetimeService()
		{
			// A null lease means the proxy never expires. Without it, a remoting lease could run
			// out between tests and the next call would fail.
			return null;
		}

		public object Invoke(string sType, string sMethod, object[] args)
		{
			// Only static methods can be called, since the target is null. The lookup is by name
			// alone, so an overloaded name cannot be called. An exception thrown by the method
			// arrives wrapped in TargetInvocationException.
			return typeof(SiteHost).Assembly.GetType(sType).GetMethod(sMethod).Invoke(null, args);
		}

		/// <summary>A text of one of the site's resource classes (ResStrings, ResErrors), read inside the site's domain.</summary>
		public static string Text(string sClass, string sName)
		{
			// Runs ReadText inside the site's domain, where the portal's assembly is loaded.
			// ReadText must stay public and static because Invoke looks it up as such.
			return (string)Call(typeof(SiteHost), "ReadText", sClass, sName);
		}

		public static string ReadText(string sClass, string sName)
		{
			// The type name is assembly-qualified and resolved in the site domain. sName is a
			// static string property of that resource class.
			return (string)Type.GetType("DaltaVik.CustomerUI.Resources." + sClass + ", DaltaVik.CustomerUI").GetProperty(sName).GetValue(null);
		}

		public Response Process(string sMethod, string sUrl, string[] headers, string sBody, string sRemoteAddress)
		{
			// Only the first '?' splits the URL: "/Gateway/Login?ReturnUrl=%2f" gives page
			// "Gateway/Login" and query "ReturnUrl=%2f". Url keeps the whole string for GetRawUrl.
			int q = sUrl.IndexOf('?');
			StringWriter output = new StringWriter();
			WorkerRequest wr = new WorkerRequest((q < 0 ? sUrl : sUrl.Substring(0, q)).TrimStart('/'), q < 0 ? "" : sUrl.Substring(q + 1), output)
			{
				// A null body, as sent for GET, becomes an empty array, so the body length is 0.
				// Each header is split at its first colon. A line without a colon, or a name given
				// twice, throws here.
				Method = sMethod, Url = sUrl, RemoteAddress = sRemoteAddress, Body = Encoding.UTF8.GetBytes(sBody ?? ""),
				RequestHeaders = headers.ToDictionary(h => h.Substring(0, h.IndexOf(':')), h => h.Substring(h.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase)
			};
			// ProcessRequest can return before the pipeline has finished, so the call waits on
			// Done, which is set by the final flush or by EndOfRequest.
			HttpRuntime.ProcessRequest(wr);
			if (!wr.Done.Wait(TimeSpan.FromSeconds(120)))
				throw new TimeoutException(sMethod + " " + sUrl);
			// The StringWriter holds all that the response wrote. Its text and the captured
			// headers are copied into a plain Response that can cross the domain boundary.
			return new Response { Status = wr.Status, Headers = wr.ResponseHeaders.ToArray(), Body = output.ToString() };
		}

		/// <summary>
		/// Gives HttpRuntime the method, raw URL, client address, headers and a fully preloaded
		/// body, and records the status and headers it sends back.
		/// </summary>
		private class WorkerRequest : SimpleWorkerRequest
		{
			public string Method, Url, RemoteAddress;
			public byte[] Body;
			public Dictionary<string, string> RequestHeaders;
			/// <summary>
			/// Stays 200 unless the runtime calls SendStatus.
			/// </summary>
			public int Status = 200;
			public List<string> ResponseHeaders = new List<string>();
			public ManualResetEventSlim Done = new ManualResetEventSlim();

			public WorkerRequest(string sPage, string sQuery, TextWriter output) : base(sPage, sQuery, output) { }

			public override string GetHttpVerbName() { return Method; }
			public override string GetRawUrl() { return Url; }
			public override string GetRemoteAddress() { return RemoteAddress; }
			/// <summary>
			/// A known header is found by its standard name in the same dictionary, so "Cookie" or
			/// "Host" from the header lines are found here.
			/// </summary>
			public override string GetKnownRequestHeader(int index) { return GetUnknownRequestHeader(GetKnownRequestHeaderName(index)); }
			public override string GetUnknownRequestHeader(string sName) { return RequestHeaders.TryGetValue(sName, out string v) ? v : null; }
			public override string[][] GetUnknownRequestHeaders()
			{
				// Headers that have a known index are left out, so none is reported both as known
				// and as unknown.
				return RequestHeaders.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
			}
			public override byte[] GetPreloadedEntityBody() { return Body; }
			/// <summary>
			/// The whole body is preloaded, so the runtime has nothing more to read from the
			/// request.
			/// </summary>
			public override bool IsEntireEntityBodyIsPreloaded() { return true; }
			public override int GetTotalEntityBodyLength() { return Body.Length; }
			public override void SendStatus(int iStatus, string sDescription) { Status = iStatus; }
			public override void SendKnownResponseHeader(int index, string sValue) { ResponseHeaders.Add(GetKnownResponseHeaderName(index) + ": " + sValue); }
			public override void SendUnknownResponseHeader(string sName, string sValue) { ResponseHeaders.Add(sName + ": " + sValue); }
			/// <summary>
			/// Done may be set by both this method and EndOfRequest. Setting it twice is harmless,
			/// and whichever comes first releases Process.
			/// </summary>
			public override void FlushResponse(bool bFinal) { if (bFinal) Done.Set(); }
			public override void EndOfRequest() { Done.Set(); }
		}
	}

	/// <summary>A browser of the site: keeps the cookies it is given and sends them back.</summary>
	public class Browser
	{
		/// <summary>
		/// Maps a cookie name to its value only. Path, domain and other attributes are dropped, so
		/// every cookie goes back with every request.
		/// </summary>
		public readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();
		public string AcceptLanguage = "en-US,en;q=0.9";
		public string RemoteAddress = "127.0.0.1";

		public Response Get(string sUrl)
		{
			return Send("GET", sUrl, null);
		}

		public Response Post(string sUrl, params string[] form)
		{
			// Items come as name, value pairs and are URL-encoded. An odd last item is dropped:
			// five items give 5 / 2 = 2 pairs. No items give an empty body, which is still sent as
			// a form with Content-Length 0.
			return Send("POST", sUrl, string.Join("&", Enumerable.Range(0, form.Length / 2).Select(i => HttpUtility.UrlEncode(form[2 * i]) + "=" + HttpUtility.UrlEncode(form[2 * i + 1]))));
		}

		private Response Send(string sMethod, string sUrl, string sBody)
		{
			var headers = new List<string> { "Host: localhost", "Accept-Language: " + AcceptLanguage };
			if (Cookies.Count > 0)
				headers.Add("Cookie: " + string.Join("; ", Cookies.Select(c => c.Key + "=" + c.Value)));
			if (sBody != null)
				headers.AddRange(new[] { "Content-Type: application/x-www-form-urlencoded", "Content-Length: " + Encoding.UTF8.GetByteCount(sBody) });
			Response r = SiteHost.Request(sMethod, sUrl, headers.ToArray(), sBody, RemoteAddress);
			// 11 is the length of "Set-Cookie:".
			foreach (string sCookie in r.Headers.Where(h => h.StartsWith("Set-Cookie:", StringComparison.OrdinalIgnoreCase)).Select(h => h.Substring(11).Trim()))
			{
				string sPair = sCookie.Split(';')[0];
				// The value is split at its first '=' only, so a value that itself contains '='
				// stays whole.
				string sName = sPair.Substring(0, sPair.IndexOf('=')), sValue = sPair.Substring(sPair.IndexOf('=') + 1);
				// A cookie set with an empty value or a past expiry is removed rather than kept,
				// which is how the site drops a cookie.
				if (sValue.Length == 0 || Expired(sCookie))
					Cookies.Remove(sName);
				else
					Cookies[sName] = sValue;
			}
			return r;
		}

		private static bool Expired(string sCookie)
		{
			string sExpires = sCookie.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("expires=", StringComparison.OrdinalIgnoreCase));
			// "expires=" is 8 characters long. A date that DateTime.TryParse cannot read counts as
			// not expired, and the date is compared with local time.
			return sExpires != null && DateTime.TryParse(sExpires.Substring(8), out DateTime dt) && dt < DateTime.Now;
		}
	}
}
