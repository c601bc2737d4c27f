/*
 * Sets up the MVC site at startup: controller errors go through HandleErrorAttribute, and requests
 * route to controllers, with Gateway/Index as the default.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace DaltaVik.CustomerUI
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalFilters.Filters.Add(new HandleErrorAttribute());

            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // A bare "/" maps to Gateway/Index, and id may be left out, so "/Gateway/Index" alone
            // also matches.
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Gateway", action = "Index", id = UrlParameter.Optional });
        }
    }
}
