/*
 * Sort order values, ascending or descending, for task lists.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums
{
    public enum TaskSortDirection
    {
        Asc,
        Desc,
    }
}
