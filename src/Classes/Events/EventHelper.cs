/*
 * Publishes task events to the EDS service. PostEvent serializes one EventData to JSON and posts
 * it on TasksChannel, using the session ID given to the constructor.
 */
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnotro.DxpAppServer.TasksService.Classes.Events
{
	public class EventHelper : IEventHelper
	{
		public const string ChannelName = "TasksChannel";
		
		protected string SessionId = string.Empty;

		public EventHelper(string SessionID)
		{
			this.SessionId = SessionID;
		}

		public virtual void PostEvent(EventData Data)
		{
			try
			{
				// A new client is built on every call, and it reads the service URL from
				// configuration each time.
				EDSClient client = new EDSClient(AppsServerConfigWrapper.Instance.EdsServiceUrl);
				client.SessionID = this.SessionId;
				client.PostEvents(EventHelper.ChannelName, new List<string>()
				{
					JsonConvert.SerializeObject(Data)
				}, 0);
			}
			catch (System.Exception ex)
			{
				// The exception is logged and not rethrown, so a failed post does not reach the
				// caller.
				NLogHelper.Error(ex);
				return;
			}
		}
	}
}
