/*
 * Enumerates the actions a user may be offered on a task, with NoActions for when none apply.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums
{
    public enum TaskUserActionType
    {
        DirectChangeTransition,
        CreateTask,
        ApproveRejectTask,
        CancelTask,
        DeleteTask,
        NoActions,
        Remind
    }
}
