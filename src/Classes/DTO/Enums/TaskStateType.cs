/*
 * Enumerates the states a task can be in, each tagged with a Description attribute holding its
 * display text.
 */
using System.ComponentModel;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums
{
    public enum TaskStateType
    {
        [Description("Awaiting")]
        Awaiting,
        [Description("Approved")]
        Approved,
        [Description("Rejected")]
        Rejected,
        [Description("Cancelled")]
        Cancelled
    }
}
