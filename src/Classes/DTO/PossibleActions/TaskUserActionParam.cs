/*
 * One name and string value pair carried by a TaskUserAction.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.PossibleActions
{
	public class TaskUserActionParam
	{
		public string Name { get; set; }

		public string Value { get; set; }
	}
}
