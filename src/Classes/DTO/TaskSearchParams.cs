/*
 * Task filter and paging values. Because this is a struct, it is copied on assignment and when
 * passed by value, so a callee that sets TotalRecords changes only its own copy.
 */
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO
{
	public struct TaskSearchParams
	{
		public TaskType TaskType { get; set; }

		public TaskStateType[] TaskStates { get; set; }

		public string AssigneeUserGuid { get; set; }

		public string CreatorGuid { get; set; }

		public bool GetTasksForCurrentUser { get; set; }

		public string ObjectGuid { get; set; }

		public string SearchValue { get; set; }

		public int PageIndex { get; set; }

		public int ItemsPerPage { get; set; }

		public int TotalRecords { get; set; }
	}
}
