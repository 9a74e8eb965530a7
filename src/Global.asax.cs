/*
 * Hooks the ASP.NET application lifetime. On start it configures NLog under the TasksService name,
 * then registers the Web API configuration through WebApiConfig, and only then logs that the
 * service started. On end it logs that the service stopped.
 */
using System;
using System.Web;
using System.Web.Http;
using Melnotro.DxpAppServer.TasksService.App_Start;
using System.Xml.Serialization;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules;
using Melnotro.NetConfiguration.Classes;

namespace Melnotro.DxpAppServer.TasksService {
	public class Global : HttpApplication {
		
		protected void Application_Start() {
			NLogHelper.ConfigurateLogger("TasksService");
			GlobalConfiguration.Configure(WebApiConfig.Register);
			NLogHelper.Info("Service started");
		}

		protected void Application_End(object sender, EventArgs e) {

			NLogHelper.Info("Service stopped");
		}
	}
}
