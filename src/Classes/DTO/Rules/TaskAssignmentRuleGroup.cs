/*
 * Group within a TaskAssignmentRule, with its own Guid, Hrid, integer Sorting value and data
 * entries.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules
{
	public class TaskAssignmentRuleGroup
	{
		public string Guid { get; set; }

		public string Hrid { get; set; }

		public int Sorting { get; set; }

		public TaskAssignmentRuleGroupData[] Data { get; set; }
	}
}
