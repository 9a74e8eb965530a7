/*
 * Lists the two task kinds: lifecycle change requests and part requests.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums
{
    public enum TaskType
    {
        LyfeCycleChangeRequest,
        PartRequest
    }
}
