/*
 * Entry of a TaskAssignmentRuleGroup, identified by Guid and Hrid and tagged with a
 * TaskAssignmentRuleGroupDataType value.
 */
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules
{
	public class TaskAssignmentRuleGroupData
	{
		public string Guid { get; set; }

		public string Hrid { get; set; }

		public TaskAssignmentRuleGroupDataType ObjectType { get; set; }
	}
}
