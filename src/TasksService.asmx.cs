/*
 * Exposes the task service as an ASMX SOAP web service. Every web method takes a session id,
 * builds a new TaskManager for that session and forwards the remaining arguments. The service
 * holds no state between calls, and all task, assignment-rule, possible-action and stream logic
 * lives in TaskManager. Results go straight back to the SOAP serializer, except in
 * GetPossibleActions, which flattens the grouped result first.
 */
using Melnotro.DxpAppServer.TasksService.Classes;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.PossibleActions;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.TaskUserPossibleActions;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using System.Xml.Serialization;

namespace Melnotro.DxpAppServer.TasksService {
	/// <summary>
	/// The XmlInclude and SoapInclude attributes name the derived task types so the serializer can
	/// write and read them wherever a TaskBase is declared. A further subtype sent through these
	/// methods would need its own pair of attributes.
	/// </summary>
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
    [XmlInclude(typeof(TaskBaseExt))]
    [XmlInclude(typeof(TaskLifecycleRequestExt))]
    [XmlInclude(typeof(TaskLifecycleRequest))]
    [SoapInclude(typeof(TaskBaseExt))]
    [SoapInclude(typeof(TaskLifecycleRequestExt))]
    [SoapInclude(typeof(TaskLifecycleRequest))]
	public class TasksService : WebService {

		/// <summary>
		/// searchParams is a ref parameter, so any change TaskManager makes to it is serialised
		/// back to the client along with the returned tasks.
		/// </summary>
		[WebMethod]
		public TaskBase[] GetTasks(string sessionId, ref TaskSearchParams searchParams) {

			TaskManager taskManager = new TaskManager(sessionId);
			TaskBase[] result = taskManager.GetTasks(ref searchParams);

			return result;
		}

        [WebMethod]
        public TaskBase GetTaskByGuid(string sessionId, string guid) {

            TaskManager taskManager = new TaskManager(sessionId);
            TaskBase task = taskManager.GetTaskByGuid(guid);
            return task;
        }

        /// <summary>
        /// The caller gets back the task TaskManager returns, not the instance that was sent in.
        /// </summary>
        [WebMethod]
        public TaskBase AddTask(string sessionId, TaskBase task) {

            TaskManager taskManager = new TaskManager(sessionId);
            TaskBase result = taskManager.AddTask(task);
            return result;
        }

        [WebMethod]
        public void DeleteTask(string sessionId, string taskGuid) {

            TaskManager taskManager = new TaskManager(sessionId);
            taskManager.DeleteTask(taskGuid);
        }

        /// <summary>
        /// The SOAP parameter order is message then taskGuid, while TaskManager takes taskGuid
        /// first. ApproveTask and RejectTask swap them the same way, so both orders must be kept in
        /// step when editing.
        /// </summary>
        [WebMethod]
        public void CancelTask(string sessionId, string message, string taskGuid)
        {

            TaskManager taskManager = new TaskManager(sessionId);
            taskManager.CancelTask(taskGuid, message);
        }

        [WebMethod]
        public void ApproveTask(string sessionId, string message, string taskGuid)
        {

            TaskManager taskManager = new TaskManager(sessionId);
            taskManager.ApproveTask(taskGuid, message);
        }

        [WebMethod]
        public void RejectTask(string sessionId, string message, string taskGuid)
        {

            TaskManager taskManager = new TaskManager(sessionId);
            taskManager.RejectTask(taskGuid, message);
        }

        /// <summary>
        /// Returns the rule as TaskManager hands it back, which may differ from the one the client
        /// sent.
        /// </summary>
        [WebMethod]
        public TaskAssignmentRule AddAssignmentRule(string sessionId, TaskAssignmentRule rule) {

            TaskManager taskManager = new TaskManager(sessionId);
            TaskAssignmentRule result = taskManager.AddAssignmentRule(rule);

            return result;
        }

        [WebMethod]
        public TaskAssignmentRule[] AddAssignmentRules(string sessionId, TaskAssignmentRule[] rules) {

            TaskManager taskManager = new TaskManager(sessionId);
            TaskAssignmentRule[] result = taskManager.AddAssignmentRules(rules);

            return result;
        }

        [WebMethod]
        public void UpdateAssignmentRule(string sessionId, TaskAssignmentRule rule) {

            TaskManager taskManager = new TaskManager(sessionId);
            taskManager.UpdateAssignmentRule(rule);
        }

        [WebMethod]
        public void UpdateAssignmentRules(string sessionId, TaskAssignmentRule[] rules) {

            TaskManager taskManager = new TaskManager(sessionId);
            taskManager.UpdateAssignmentRules(rules);
        }

        [WebMethod]
        public void DeleteAssignmentRule(string sessionId, string guid) {

            TaskManager taskManager = new TaskManager(sessionId);
            taskManager.DeleteAssignmentRule(guid);
        }

        /// <summary>
        /// All guids arrive in one string, unlike DeleteAssignmentRule; splitting it is left to
        /// TaskManager.
        /// </summary>
        [WebMethod]
        public void DeleteAssignmentRules(string sessionId, string guids) {

            TaskManager taskManager = new TaskManager(sessionId);
            taskManager.DeleteAssignmentRules(guids);
        }

        /// <summary>
        /// The appliences array is passed through unchanged; any matching against it happens in
        /// TaskManager.
        /// </summary>
        [WebMethod]
        public TaskAssignmentRule[] GetAssignmentRules(string sessionId, TaskAssignmentRuleSearchApplience[] appliences) {

            TaskManager taskManager = new TaskManager(sessionId);
            TaskAssignmentRule[] result = taskManager.GetAssignmentRules(appliences);

            return result;
        }

        [WebMethod]
        public TaskAssignmentRule GetAssignmentRuleByGuid(string sessionId, string guid) {

            TaskManager taskManager = new TaskManager(sessionId);
            TaskAssignmentRule result = taskManager.GetAssignmentRuleByGuid(guid);
            return result;
        }

        /// <summary>
        /// Passes objectGuid in the guids slot of GetPossibleActionsList, then concatenates every
        /// group's Actions in order and drops the grouping. For example, groups holding 2 and 3
        /// actions give one array of 5.
        /// </summary>
        [WebMethod]
        public TaskUserAction[] GetPossibleActions(string sessionId, string objectGuid, TaskType taskType) {

            TaskManager taskManager = new TaskManager(sessionId);
            TaskUserPossibleActions[] result = taskManager.GetPossibleActionsList(objectGuid, taskType);

            return result.SelectMany(m => m.Actions).ToArray();
        }
        
        /// <summary>
        /// Returns the TaskUserPossibleActions groups exactly as TaskManager builds them from the
        /// guids string, keeping the grouping that GetPossibleActions discards.
        /// </summary>
        [WebMethod]
        public TaskUserPossibleActions[] GetPossibleActionsList(string sessionId, string guids, TaskType taskType) {

            TaskManager taskManager = new TaskManager(sessionId);
            TaskUserPossibleActions[] result = taskManager.GetPossibleActionsList(guids, taskType);

            return result;
        }

        /// <summary>
        /// Returns the stream items for one task exactly as TaskManager assembles them.
        /// </summary>
        [WebMethod]
        public TaskStreamItem[] GetStream(string sessionId, string taskGuid) {

            var taskManager = new TaskManager(sessionId);
            var result = taskManager.GetStream(taskGuid);

            return result;
        }

    }
}
