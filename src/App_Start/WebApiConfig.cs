namespace Melnotro.DxpAppServer.TasksService.App_Start
{
    using System.Web.Http;

    /// <summary>
    /// The web API configuration class that is used to register routes for web services.
    /// </summary>
    public sealed class WebApiConfig
    {
        /// <summary>
        /// Register routes for web services.
        /// </summary>
        /// <param name="config">The http-specific configuration information.</param>
        public static void Register(HttpConfiguration config)
        {
            // The template has no defaults or optional segments, so only URLs giving both
            // controller and action match; shorter paths such as api/tasks find no route.
            config.Routes.MapHttpRoute(
                name: "Base route",
                routeTemplate: "api/{controller}/{action}");
        }
    }
}
