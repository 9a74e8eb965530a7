namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums
{
    /// <summary>
    /// The kind of a workflow state (TblTaskState.StateType): not yet started or finished.
    /// </summary>
    public enum TaskStateBaseType
    {
        New = 0,
        Finished
    }
}
