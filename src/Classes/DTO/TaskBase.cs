/*
 * Task fields shared by TaskBaseExt and TaskLifecycleRequest: identity, type, state, the related
 * object, and the user, group and rule-group assignees plus the completing user. Every identifier
 * is held as a string, not as System.Guid.
 */
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO
{
	public class TaskBase
	{
		public string Guid { get; set; }

		public string Hrid { get; set; }

		public TaskType TaskType { get; set; }

		public string Description { get; set; }

		public string ObjectGuid { get; set; }

		public TaskStateType TaskState { get; set; }

		public string AssigneeUserGuid { get; set; }

		public string AssigneeGroupGuid { get; set; }

		public string AssigneeRuleGroupGuid { get; set; }

		public string CompletedByGuid { get; set; }
	}
}
