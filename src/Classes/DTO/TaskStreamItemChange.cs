namespace Melnotro.DxpAppServer.TasksService.Classes.DTO
{
    /// <summary>
    /// One changed field of a task: its name and the values before and after the change.
    /// </summary>
    public class TaskStreamItemChange
    {
        public string Name { get; set; }

        public string DataBefore { get; set; }

        public string DataAfter { get; set; }
    }
}
