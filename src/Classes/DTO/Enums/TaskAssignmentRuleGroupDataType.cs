/*
 * Names the two kinds of member an assignment rule group holds: users or roles.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums
{
    public enum TaskAssignmentRuleGroupDataType
    {
        User,
        Role
    }
}
