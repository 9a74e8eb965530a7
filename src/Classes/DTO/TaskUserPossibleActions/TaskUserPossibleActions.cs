/*
 * Lists the TaskUserAction entries available for one object, which is identified by ObjectGUID.
 */
using Melnotro.DxpAppServer.TasksService.Classes.DTO.PossibleActions;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.TaskUserPossibleActions
{
	public class TaskUserPossibleActions
	{
		public string ObjectGUID { get; set; }

		public TaskUserAction[] Actions { get; set; }
	}
}
