/*
 * One attribute name and value pair listed in TaskAssignmentRule.Appliences.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules
{
	public class TaskAssignmentRuleApplience
	{
		public string AttrName { get; set; }

		public string AttrValue { get; set; }
	}
}
