/*
 * Extends TaskBase with display data: object Hrid, creator and last editor, timestamps, state
 * Hrid, an assignee object and the available actions. UserActions holds only TaskUserActionType
 * values, without the parameter lists a TaskUserAction carries.
 */
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using System;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO
{
	public class TaskBaseExt : TaskBase
	{
		public string ObjectHrid { get; set; }

		public string CreatedByGuid { get; set; }

		public string CreatedByName { get; set; }

		public string LastModifiedByGuid { get; set; }
		
		public string LastModifiedByName { get; set; }

		public DateTime CreatedAt { get; set; }

		public DateTime LastModifiedAt { get; set; }

		public string TaskStateHrid { get; set; }

		public bool CurrentUserIsAssignee { get; set; }

		public TaskAssignee Assignee { get; set; }

		public TaskUserActionType[] UserActions { get; set; }
	}
}
