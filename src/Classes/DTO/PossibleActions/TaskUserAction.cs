/*
 * Pairs a TaskUserActionType with its list of named string parameters, as held in
 * TaskUserPossibleActions.Actions.
 */
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using System.Collections.Generic;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.PossibleActions
{
	public class TaskUserAction
	{
		public TaskUserActionType Type { get; set; }

		public List<TaskUserActionParam> Parameters { get; set; }
	}
}
