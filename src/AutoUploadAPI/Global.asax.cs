/*
 * Registers the Web API routes once, when the application starts.
 */
using System.Web;
using System.Web.Http;

namespace AutoUploadAPI
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
