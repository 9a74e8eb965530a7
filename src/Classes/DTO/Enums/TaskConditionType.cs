/*
 * Names the two ways, And and Or, of combining task conditions.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums
{
    public enum TaskConditionType
    {
        And,
        Or
    }
}
