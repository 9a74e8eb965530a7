/*
 * Adds a transition Guid to the TaskBase fields.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO
{
	public class TaskLifecycleRequest : TaskBase
	{
		public string TransitionGuid { get; set; }
	}
}
