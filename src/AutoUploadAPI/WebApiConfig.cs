/*
 * Enables attribute routes and the convention route api/{controller}/{id}, so api/LeadPush reaches
 * the lead controller and its POST and GET actions.
 */
using System.Web.Http;

namespace AutoUploadAPI
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
