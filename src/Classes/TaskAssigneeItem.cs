/*
 * Carries the Guid and Hrid strings of one TaskAssignee user or group entry.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes
{
    public class TaskAssigneeItem
    {
        public string Guid { get; set; }

        public string Hrid { get; set; }
    }
}
