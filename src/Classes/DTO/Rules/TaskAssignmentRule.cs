/*
 * Rule identified by Guid, holding its groups and its attribute name and value pairs.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules
{
	public class TaskAssignmentRule
	{
		public string Guid { get; set; }

		public TaskAssignmentRuleGroup[] Groups { get; set; }

		public TaskAssignmentRuleApplience[] Appliences { get; set; }
	}
}
