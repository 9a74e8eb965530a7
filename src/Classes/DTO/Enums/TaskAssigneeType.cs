/*
 * Lists the kinds of assignee a task can have: user, role or rule.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums
{
    public enum TaskAssigneeType
    {
        User,
        Role,
        Rule
    }
}
