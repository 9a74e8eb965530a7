/*
 * Declares the contract for a pluggable task strategy. An implementation is given a session id,
 * user and data context through Init. It then serves task lookup, creation, completion and
 * possible-action queries. It also pushes events when a task is created, reassigned, completed,
 * rejected or cancelled.
 */
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Data;
using Melnotro.Sdk.DxpAppServer;

namespace Melnotro.DxpAppServer.TasksService.Classes.CustomStrategies
{
    public interface ICustomStrategy
    {
        void Init(string sessionId, IDSUser user, DataContext context);
        /// <summary>
        /// searchParams is passed by ref, so an implementation may write changes back into the
        /// caller's search parameters.
        /// </summary>
        TaskBase[] GetTasks(ref TaskSearchParams searchParams);
        TaskBase GetTaskByGuid(string guid);
        TaskBase AddTask(TaskBase task);
        void SetCompleteState(string taskGuid);
        DTO.TaskUserPossibleActions.TaskUserPossibleActions[] GetPossibleActionsList(string guids, TaskType taskType);

        void PushEdsEventCreate(TblTask task, string message);
        void PushEdsEventAssigneeChange(TblTask task, string message);
        void PushEdsEventComplete(TblTask task, string message);
        void PushEdsEventReject(TblTask task, string message);
        void PushEdsEventCancel(TblTask task, string message);
    }
}
