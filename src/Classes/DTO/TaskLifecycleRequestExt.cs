/*
 * Extended counterpart of TaskLifecycleRequest: built on TaskBaseExt, it adds the transition Hrid
 * beside its Guid, plus item and folder Guid and Hrid pairs.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO
{
	public class TaskLifecycleRequestExt : TaskBaseExt
	{
		public string TransitionGuid { get; set; }

		public string TransitionHrid { get; set; }

		public string ItemGuid { get; set; }

		public string ItemHrid { get; set; }

		public string FolderGuid { get; set; }

		public string FolderHrid { get; set; }
	}
}
