/*
 * Pairs a rule group's Guid and Hrid strings with arrays of user and group TaskAssigneeItem
 * entries.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes
{
    public class TaskAssignee
    {
        public string RuleGroupGuid { get; set; }

        public string RuleGroupHrid { get; set; }

        public TaskAssigneeItem[] Users { get; set; }

        public TaskAssigneeItem[] Groups { get; set; }
    }
}
