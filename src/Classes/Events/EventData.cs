/*
 * Task event payload that EventHelper.PostEvent serializes to JSON with Newtonsoft.Json and posts
 * on TasksChannel. TargetUserGuids and TargetRoleGuids are each a single string, not a list. The
 * two LifeCycleState Hrid fields record the state before and after a transition.
 */
using System;

namespace Melnotro.DxpAppServer.TasksService.Classes.Events
{
	public class EventData
	{
		public string Action { get; set; }

		public string TaskGuid { get; set; }

		public DateTime CreatedAt { get; set; }

		public string CreatedByGuid { get; set; }

		public string CreatedByName { get; set; }

		public string TargetUserGuids { get; set; }

		public string TargetRoleGuids { get; set; }

		public string TargetApprovalGroupGuid { get; set; }

		public string TargetApprovalGroupName { get; set; }

		public string ObjectGuid { get; set; }

		public string ObjectHrid { get; set; }

		public string CreatorNote { get; set; }

		public string TransitionGuid { get; set; }

		public string LifeCycleStateBeforeHrid { get; set; }

		public string LifeCycleStateAfterHrid { get; set; }
	}
}
