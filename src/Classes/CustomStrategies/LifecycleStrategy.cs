/*
 * Implements the task-service strategy for lifecycle change requests, which are approval tasks
 * that move a vault item revision from one lifecycle state to another. Init must run first: it
 * creates the vault client and a lazily loaded transition list, which GetTasks,
 * GetPossibleActionsList and the notification helpers all read. AddTask picks an approval group
 * from a single matching assignment rule and stores the transition GUID as a system task
 * parameter. SetCompleteState reads that parameter back to apply the transition in the vault.
 * GetPossibleActionsList tells the caller, for each object GUID, either what it may do with its
 * open request or which transitions it may apply directly or must request.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.PossibleActions;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules;
using Melnotro.DxpAppServer.TasksService.Classes.Events;
using Melnotro.DxpAppServer.TasksService.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;

namespace Melnotro.DxpAppServer.TasksService.Classes.CustomStrategies
{
	public class LifecycleStrategy : BaseStrategy
	{
		/// <summary>
		/// Transition list loaded at most once per strategy instance, on first use.
		/// ParseTransitionMenuTextFormat, FillTransitionNames and GetPossibleActionsList search it
		/// in memory, while SetCompleteState queries the vault by GUID instead.
		/// </summary>
		private Lazy<VaultLifeCycleStateTransitionList> transitionList;

		private VaultClient VaultClient { get; set; }

		public override TaskType GetCurrentTaskType()
		{
			return TaskType.LyfeCycleChangeRequest;
		}

		public override void Init(string sessionId, IDSUser user, DataContext context)
		{
			base.Init(sessionId, user, context);
			// Each instance gets its own vault client with its own session, and the lazy
			// transition list uses it on first access. Init must therefore run before any vault
			// call.
			VaultClient = new VaultClient(AppsServerConfigWrapper.Instance.VaultServiceUrl)
			{
				SessionID = sessionId
			};
			transitionList = new Lazy<VaultLifeCycleStateTransitionList>(
				() => VaultClient.GetLifeCycleStateTransitions(string.Empty));
		}

		public override void SetCompleteState(string taskGuid)
		{
			// Parameters are included because the transition GUID that drives the state change is
			// stored as a task parameter.
			var task = Context.TblTasks.Include(m => m.Parameters).FirstOrDefault(m => m.Guid == taskGuid);

			if (task == null)
			{
				throw new Exception("Task Not found");
			}

			// The GUID is put into a quoted filter literal, so any single quote in it is doubled
			// first; only the first match is used.
			var lifeCycleTransition = VaultClient.GetLifeCycleStateTransitions($"GUID='{GetTransitionGuid(task.Parameters.ToList()).Replace("'", "''")}'")
				.FirstOrDefault();

			if(lifeCycleTransition == null)
				throw new Exception("Transition not found");

			// The target state comes from the transition record, not from the task, so the
			// revision ends in whatever state the vault defines as the transition's after-state.
			VaultClient.AddLifeCycleStateChange(new VaultLifeCycleStateChange
			{
				ItemRevisionGUID = task.ObjectGuid,
				LifeCycleStateTransitionGUID = lifeCycleTransition.GUID,
				LifeCycleStateAfterGUID = lifeCycleTransition.LifeCycleStateAfterGUID
			});

			NLogHelper.Info($"Task GUID='{task.Guid}': life cycle state has been changed (RevisionGuid = '{task.ObjectGuid}', LifeCycleStateTransitionGUID = '{lifeCycleTransition.GUID}', LifeCycleStateAfterGUID = '{lifeCycleTransition.LifeCycleStateAfterGUID}') ");
		}

		public override TaskBase[] GetTasks(ref TaskSearchParams searchParams, String taskGuid)
		{
			// The search result is materialized first, so the left join below runs in memory
			// against the revisions set, whose Item and Folder are included for the Get* helpers.
			var query = SearchTasks(ref searchParams, taskGuid).ToList();

			// DefaultIfEmpty makes this a left join: a task whose object has no local revision
			// gets a null revision, which the helpers below turn into placeholder text or empty
			// GUIDs.
			var finalQuery = (from task in query
							  join revision in Context.TblAluItemRevisions.Include(m => m.Item.Folder) on task.ObjectGuid equals revision.Guid into temp
							  from t in temp.DefaultIfEmpty()
							  select new { task, revision = t }).ToList();

			var resQuery = (from finalQueryItem in finalQuery
							select new TaskLifecycleRequestExt
							{
								Guid = finalQueryItem.task.Guid,
								Hrid = GetTaskHrid(finalQueryItem.task),
								TaskState = (TaskStateType)finalQueryItem.task.TaskState,
								TaskStateHrid = ((TaskStateType)finalQueryItem.task.TaskState).GetEnumDescription(),
								AssigneeUserGuid = finalQueryItem.task.AssigneeUserGuid,
								AssigneeGroupGuid = finalQueryItem.task.AssigneeGroupGuid,
								AssigneeRuleGroupGuid = finalQueryItem.task.AssigneeRuleGroupGuid,
								CompletedByGuid = finalQueryItem.task.CompletedByGuid,
								TaskType = (TaskType)finalQueryItem.task.TaskType,
								TransitionGuid = GetTransitionGuid(finalQueryItem.task.Parameters),
								Description = finalQueryItem.task.Description,

								CreatedAt = finalQueryItem.task.CreatedAt,
								CreatedByGuid = finalQueryItem.task.CreatedByGuid,
								CreatedByName = finalQueryItem.task.CreatedByUser.UserName,
								LastModifiedByGuid = finalQueryItem.task.LastModifiedByGuid,
								LastModifiedAt = finalQueryItem.task.LastModifiedAt,
								ObjectGuid = finalQueryItem.task.ObjectGuid,
								Assignee = GetAssignee(finalQueryItem.task),
								CurrentUserIsAssignee = GetUserIsAssignee(finalQueryItem.task, User),

								ObjectHrid = GetRevisionHrid(finalQueryItem.revision),
								ItemGuid = GetItemGuid(finalQueryItem.revision),
								ItemHrid = GetItemHrid(finalQueryItem.revision),
								FolderGuid = GetFolderGuid(finalQueryItem.revision),
								FolderHrid = GetFolderHrid(finalQueryItem.revision),

								TransitionHrid = ParseTransitionMenuTextFormat(finalQueryItem.task.Parameters, finalQueryItem.revision),
								UserActions = GetPossibleUserActions(finalQueryItem.task)
							}).ToList();

			// Each result is a TaskLifecycleRequestExt, upcast so it fits the base strategy
			// contract.
			return resQuery.Cast<TaskBase>().ToArray();
		}

		public override TaskBase AddTask(TaskBase task)
		{
			// Only TaskLifecycleRequest is accepted, because TransitionGuid is read from it both
			// for rule lookup and for the stored parameter.
			if (!(task is TaskLifecycleRequest))
				throw new Exception("Task Type is not supported");

			// A caller-supplied GUID is kept; otherwise a new upper-case GUID is generated and
			// shared by the task row and its parameter.
			var guid = String.IsNullOrEmpty(task.Guid) ? Guid.NewGuid().ToString().ToUpper() : task.Guid;

			// Rule-based assignment runs only when neither a user nor a rule group was given; an
			// AssigneeGroupGuid alone does not skip it.
			if (String.IsNullOrEmpty(task.AssigneeUserGuid) && String.IsNullOrEmpty(task.AssigneeRuleGroupGuid))
			{
				//Search Rule for Group
				TaskAssignmentRuleSearchApplience[] ruleSearchFilters =
				{
					new TaskAssignmentRuleSearchApplience 
					{
						// Both filters must match: the rule's ObjectGUID applience must equal the
						// requested transition, and its TaskType must equal this strategy's type
						// written as an invariant-culture integer.
						AttrName = "ObjectGUID",
						AttrValues = new List<string>
						{
							(task as TaskLifecycleRequest).TransitionGuid
						}
					},
					new TaskAssignmentRuleSearchApplience
					{
						AttrName = "TaskType",
						AttrValues = new List<string>
						{
							((int) TaskType.LyfeCycleChangeRequest).ToString(CultureInfo.InvariantCulture)
						}
					}

				};



				//получаем правила и присоединяем к ним группу данных
				var linqQuery = Context.TblTaskAssignmentRules.Include(m => m.Appliences)
					.Include(m => m.Groups.Select(g => g.Data)).AsEnumerable()
					.Join(Context.Database.SqlQuery<string>(GetAssignmentRulesGuidsByAppliencesSql(ruleSearchFilters)),
						linqRule => linqRule.Guid,
						linqRuleGuids => linqRuleGuids,
						(linqRule, linqRuleGuids) => linqRule);
				// The SQL query returns matching rule GUIDs, and the in-memory join keeps only the
				// loaded rules, with their appliences and group data, whose GUID is among them.
				var rules = linqQuery.ToList();
				var rulesCount = rules.Count;


				// Exactly one rule must match: none or several are both errors, so the chosen
				// approval group is never ambiguous.
				if (rulesCount == 0)
				{
					throw new Exception("Rules for assigning responsible users and roles not found");
				}
				if (rulesCount > 1)
				{
					throw new Exception(string.Format("Found {0} rules for assigning responsible users and roles", rulesCount));
				}

				var aRule = rules.First();

				if (!aRule.Groups.Any())
				{
					throw new Exception(string.Format("Rule with guid '{0}' not contains groups", aRule.Guid));
				}

				// Gives the lowest-sorted group that contains neither the current user nor any of
				// the user's groups; empty means the user belongs to every group and may change
				// the state directly.
				var guidGroup = GetAssignmentGroupByRule(aRule);

				if (String.IsNullOrEmpty(guidGroup))
				{
					throw new Exception(string.Format("User {0} is in all Approval Groups and should change lifecycle state directly without Approval Request", User.UserName));
				}

				task.AssigneeRuleGroupGuid = guidGroup;
			}

			// Created and modified stamps both use UTC now and the current user; state, type and
			// assignees are copied from the incoming task.
			var dbTask = new TblTask
			{
				Guid = guid,
				Hrid = task.Hrid,

				CreatedAt = DateTime.UtcNow,
				CreatedByGuid = User.UserId,
				LastModifiedAt = DateTime.UtcNow,
				LastModifiedByGuid = User.UserId,

				ObjectGuid = task.ObjectGuid,
				Description = task.Description,

				TaskState = (int)task.TaskState,
				TaskType = (int)task.TaskType,
				AssigneeUserGuid = task.AssigneeUserGuid,
				AssigneeGroupGuid = task.AssigneeGroupGuid,
				AssigneeRuleGroupGuid = task.AssigneeRuleGroupGuid,
				Parameters = new List<TblTaskParam>
				{
					new TblTaskParam
					{
						// The transition GUID is stored as a system parameter named
						// TransitionGuid; GetTransitionGuid later looks it up by this exact name.
						Guid = Guid.NewGuid().ToString().ToUpper(),
						CreatedAt = DateTime.UtcNow,
						LastModifiedAt = DateTime.UtcNow,
						CreatedByGuid = User.UserId,
						LastModifiedByGuid = User.UserId,
						ParamName = "TransitionGuid",
						ParamValue = (task as TaskLifecycleRequest).TransitionGuid,
						TaskGuid = guid,
						IsSystemParam = true
					}
				}
			};
			Context.TblTasks.Add(dbTask);
			// After saving, Parameters and CreatedByUser are loaded explicitly so the entity is
			// complete for later reads within the same context.
			Context.SaveChanges();
			Context.Entry(dbTask).Collection(c => c.Parameters).Load();
			Context.Entry(dbTask).Reference(c => c.CreatedByUser).Load();

			// The task is re-read through the base lookup so the caller gets the same shape
			// GetTasks produces.
			var updatedTask = GetTaskByGuid(dbTask.Guid);
			if (updatedTask == null)
				throw new Exception("Task created but not found in database");
			// The logged assignee is chosen in this order: user first, then group, then rule
			// group; it stays empty if none is set.
			var assigneeGuid = String.Empty;
			if (!string.IsNullOrEmpty(task.AssigneeUserGuid))
				assigneeGuid = task.AssigneeUserGuid;
			else if (!string.IsNullOrEmpty(task.AssigneeGroupGuid))
				assigneeGuid = task.AssigneeGroupGuid;
			else if (!string.IsNullOrEmpty(task.AssigneeRuleGroupGuid))
				assigneeGuid = task.AssigneeRuleGroupGuid;
			NLogHelper.Info(string.Format("Task GUID='{0}' with AsigneeGuid='{1}' has been added", dbTask.Guid, assigneeGuid));
			return updatedTask;
		}

		public override void UpdateTask(TaskBase task)
		{
			// Lifecycle requests cannot be edited once created; only the state actions offered by
			// GetPossibleUserActions apply.
			throw new NotSupportedException("Command 'UpdateTask' not supported for LifecycleChangeState task type");
		}

		public override TaskUserPossibleActions[] GetPossibleActionsList(string guids, TaskType taskType)
		{
			var resActionsList = new List<TaskUserPossibleActions>();

			// The input is a comma-separated list of object GUIDs; null or empty input throws
			// ApplicationException instead of returning an empty array.
			if (String.IsNullOrEmpty(guids))
				throw new ApplicationException("GetPossibleActionsList: Guids list is empty");

			var guidsList = guids.Split(',').ToList();
			var tasks = new List<TblTask>();

			// GUIDs are processed in batches of at most 100. For example, 250 GUIDs give
			// Ceiling(2.5) = 3 passes, taking ranges of 100, 100 and 50 items starting at 0, 100
			// and 200.
			for (int iteration = 0; iteration < Math.Ceiling(guidsList.Count / 100.0); iteration++)
			{
				var tempGuids = guidsList.GetRange(iteration * 100, (iteration * 100 + 100) > guidsList.Count ? guidsList.Count - iteration * 100 : 100);

				// Only in-progress lifecycle requests count as open tasks; the rule group and its
				// data are included so the group GUID and HRID can be read below.
				tasks.AddRange(Context.TblTasks.Include(m => m.AssigneeRuleGroup)
					.Include(m => m.AssigneeRuleGroup.Data)
					.Include(m => m.Parameters)
					.Where(linqTaskItem => linqTaskItem.TaskType == ((int)TaskType.LyfeCycleChangeRequest) && linqTaskItem.TaskState == ((int)TaskStateType.InProgress)
					&& tempGuids.Contains(linqTaskItem.ObjectGuid)).ToList());
			}

			// An object with an open request gets the actions for that task. Every action carries
			// the task GUID, transition GUID and assignee group, with "Unknown group" when no rule
			// group is set.
			foreach (var task in tasks)
			{
				var actions = GetPossibleUserActions(task);
				resActionsList.Add(new TaskUserPossibleActions
				{
					ObjectGUID = task.ObjectGuid,
					Actions = actions.Select(a => new TaskUserAction
					{
						Type = a,
						Parameters = new List<TaskUserActionParam>
						 {
							 new TaskUserActionParam {Name = "TaskGuid", Value = task.Guid},
							 new TaskUserActionParam {Name = "TransitionGuid", Value = GetTransitionGuid(task.Parameters)},
							 new TaskUserActionParam {Name = "AssigneeGroupGuid", Value = task.AssigneeRuleGroup != null ? task.AssigneeRuleGroup.Guid : String.Empty},
							 new TaskUserActionParam {Name = "AssigneeGroupHrid", Value = task.AssigneeRuleGroup != null ? task.AssigneeRuleGroup.Hrid : "Unknown group"},
						 }
					}).ToArray()
				});
			}

			// Objects that already have an open request are removed, so the transition actions
			// below are built only for objects without one.
			guidsList.RemoveAll(m => tasks.Select(t => t.ObjectGuid).Contains(m));

			if (!guidsList.Any())
				return resActionsList.ToArray();

			var revisionsList = new List<VaultItemRevision>();

			for (int iteration = 0; iteration < Math.Ceiling(guidsList.Count / 100.0); iteration++)
			{
				var tempGuids = guidsList.GetRange(iteration * 100, (iteration * 100 + 100) > guidsList.Count ? guidsList.Count - iteration * 100 : 100);

				// Each batch becomes a vault filter of the form GUID IN ('a','b'), with quotes
				// doubled inside each value. GUIDs the vault does not return get no entry in the
				// result.
				var revisions = VaultClient.GetItemRevisions(string.Format("GUID IN ({0})", string.Join(",", tempGuids.Select(m => string.Format("'{0}'", m.Replace("'", "''"))))));
				revisionsList.AddRange(revisions);
			}


			var allLifeCycleStates = VaultClient.GetLifeCycleStates("");

			// Only the task-type filter applies here; the per-transition match happens in memory
			// further down.
			TaskAssignmentRuleSearchApplience[] ruleSearchFilters =
				{					
					new TaskAssignmentRuleSearchApplience
					{
						AttrName = "TaskType",
						AttrValues = new List<string>
						{
							((int) TaskType.LyfeCycleChangeRequest).ToString(CultureInfo.InvariantCulture)
						}
					}

				};


			// Rules where NeedUseAssignmentRule is false are dropped, so their transitions are
			// offered as direct changes.
			var allRules = GetAssignmentRulesQuery(Context, ruleSearchFilters).Where(NeedUseAssignmentRule).ToList();

			foreach (var revision in revisionsList)
			{
				var actions = new List<TaskUserAction>();

				// A revision whose state is not found gets no transitions and falls through to
				// NoActions.
				var lifeCycleState = allLifeCycleStates.FirstOrDefault(m => m.GUID.Equals(revision.LifeCycleStateGUID));

				if (lifeCycleState != null) // для каждой [не логгированной на контейнере] revision должны возвращаться все экшены  
				{
					// Candidate transitions must start from the revision's current state and
					// belong to the same lifecycle definition as that state.
					var transitions = transitionList.Value.Where(m => m.LifeCycleStateBeforeGUID.Equals(lifeCycleState.GUID)
						&& m.LifeCycleDefinitionGUID == lifeCycleState.LifeCycleDefinitionGUID).ToList();

					foreach (var transition in transitions)
					{
						// The first remaining rule whose ObjectGUID applience equals this
						// transition's GUID decides how the transition is offered.
						var rule = allRules.FirstOrDefault(m => m.Appliences.Any(a => a.AttrName == "ObjectGUID" && a.AttrValue == transition.GUID));

						// A transition with no such rule, or whose rule has no group free of the
						// current user, can be applied directly; otherwise it needs an approval
						// task.
						if (rule == null || string.IsNullOrEmpty(GetAssignmentGroupByRule(rule)))
						{
							actions.Add(new TaskUserAction
							{
								Type = TaskUserActionType.DirectChangeTransition,
								Parameters = new List<TaskUserActionParam>
								{
									new TaskUserActionParam 
									{
										Name = "TransitionGuid",
										Value = transition.GUID
									}
								}
							});
						}
						else
						{
							actions.Add(new TaskUserAction
							{
								Type = TaskUserActionType.CreateTask,
								Parameters = new List<TaskUserActionParam>
								{
									new TaskUserActionParam 
									{
										Name = "TransitionGuid",
										Value = transition.GUID
									}
								}
							});

						}
					}
				}

				// Every returned revision gets at least one action, so callers can tell "nothing
				// allowed" apart from "not processed".
				if (!actions.Any())
				{
					actions.Add(new TaskUserAction
					{
						Type = TaskUserActionType.NoActions,
						Parameters = new List<TaskUserActionParam>()
					});
				}

				resActionsList.Add(new TaskUserPossibleActions
				{
					ObjectGUID = revision.GUID,
					Actions = actions.ToArray()
				});
			}

			return resActionsList.ToArray();
		}

		/// <summary>
		/// Notification failures are logged and swallowed, so a failed post never breaks the task
		/// operation that triggered it.
		/// </summary>
		public override void PushEdsEventCreate(TblTask task, string message)
		{
			try
			{
				var eventHelper = new EventHelper(SessionId);
				var eventData = GetEventData("LifecycleRequestCreate", task, message);
				// Create passes an empty string as the second GetAssigneeUsers argument, while the
				// assignee-change, complete and reject events pass the task creator's GUID.
				eventData.TargetUserGuids = GetAssigneeUsers(task, string.Empty);
				eventData.TargetRoleGuids = GetAssigneeRoles(task);

				FillTransitionNames(task.Parameters, eventData);

				eventHelper.PostEvent(eventData);
			}
			catch (Exception ex)
			{
				NLogHelper.Error("Method PushEdsEventCreate: TaskGuid: {0}, Error: {1}", (task != null) ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
			}
		}

		/// <summary>
		/// The TaskExt overload does nothing for this task type; only the TblTask overload posts an
		/// event.
		/// </summary>
		public override void PushEdsEventCreate(TaskExt task, string message)
		{
			// not supported
		}

		/// <summary>
		/// Posts the assignee-change event with before/after state names, using the same recipient
		/// lookup as complete and reject.
		/// </summary>
		public override void PushEdsEventAssigneeChange(TblTask task, string message)
		{
			try
			{
				var eventHelper = new EventHelper(SessionId);
				var eventData = GetEventData("LifecycleRequestAssigneeChange", task, message);
				eventData.TargetUserGuids = GetAssigneeUsers(task, task.CreatedByGuid);
				eventData.TargetRoleGuids = GetAssigneeRoles(task);

				FillTransitionNames(task.Parameters, eventData);

				eventHelper.PostEvent(eventData);
			}
			catch (Exception ex)
			{
				NLogHelper.Error("Method PushEdsEventAssigneeChange: TaskGuid: {0}, Error: {1}", (task != null) ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
			}
		}

		/// <summary>
		/// Posts the completion event, passing the creator's GUID to GetAssigneeUsers.
		/// </summary>
		public override void PushEdsEventComplete(TblTask task, string message)
		{
			try
			{
				var eventHelper = new EventHelper(SessionId);
				var eventData = GetEventData("LifecycleRequestComplete", task, message);
				eventData.TargetUserGuids = GetAssigneeUsers(task, task.CreatedByGuid);
				eventData.TargetRoleGuids = GetAssigneeRoles(task);

				FillTransitionNames(task.Parameters, eventData);

				eventHelper.PostEvent(eventData);
			}
			catch (Exception ex)
			{
				NLogHelper.Error("Method PushEdsEventComplete: TaskGuid: {0}, Error: {1}", (task != null) ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
			}
		}

		/// <summary>
		/// Posts the rejection event with the same recipients as completion.
		/// </summary>
		public override void PushEdsEventReject(TblTask task, string message)
		{
			try
			{
				var eventHelper = new EventHelper(SessionId);
				var eventData = GetEventData("LifecycleRequestReject", task, message);
				eventData.TargetUserGuids = GetAssigneeUsers(task, task.CreatedByGuid);
				eventData.TargetRoleGuids = GetAssigneeRoles(task);

				FillTransitionNames(task.Parameters, eventData);

				eventHelper.PostEvent(eventData);
			}
			catch (Exception ex)
			{
				NLogHelper.Error("Method PushEdsEventReject: TaskGuid: {0}, Error: {1}", (task != null) ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
			}
		}

		/// <summary>
		/// Posts the cancellation event, using the same empty-string recipient argument as
		/// creation.
		/// </summary>
		public override void PushEdsEventCancel(TblTask task, string message)
		{
			try
			{
				var eventHelper = new EventHelper(SessionId);
				var eventData = GetEventData("LifecycleRequestCancel", task, message);
				eventData.TargetUserGuids = GetAssigneeUsers(task, string.Empty);
				eventData.TargetRoleGuids = GetAssigneeRoles(task);

				FillTransitionNames(task.Parameters, eventData);

				eventHelper.PostEvent(eventData);
			}
			catch (Exception ex)
			{
				NLogHelper.Error("Method PushEdsEventCancel: TaskGuid: {0}, Error: {1}", (task != null) ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
			}
		}

		public override string GetTaskHrid(TblTask task)
		{
			return task.Hrid;
		}

		public override AllowedAssigns GetAllowedAssigns(string taskGuid)
		{
			throw new NotSupportedException("Method GetAllowedAssigns not supported for LifecycleRequest task type");
		}

		protected override Dictionary<string, string> GetAdditionalFields(TblTask task)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Looks up a local revision by GUID and returns its HRID, or the text "Undefined revision"
		/// when no row matches.
		/// </summary>
		private string GetItemRevisionHrid(string revisionGuid)
		{
			var revision = Context.TblAluItemRevisions.FirstOrDefault(m => m.Guid == revisionGuid);

			if (revision == null)
				return "Undefined revision";

			return revision.Hrid;
		}

		/// <summary>
		/// Returns false only when the rule has at most one group and its data name only the user's
		/// own groups and the user. For example, a single group listing just the current user
		/// yields false; adding any other user or group, or a second group, yields true.
		/// </summary>
		private bool NeedUseAssignmentRule(TblTaskAssignmentRule rule)
		{
			if (rule.Groups.Count > 1)
				return true;

			var userGroups = GetGroups(User.Groups);
			var dataGroups = rule.Groups.SelectMany(m => m.Data.Where(d => !string.IsNullOrEmpty(d.GroupGuid)).Select(r => r.GroupGuid)).ToList();

			if (dataGroups.Except(userGroups).Any())
				return true;

			var dataUsers = rule.Groups.SelectMany(m => m.Data.Where(d => !string.IsNullOrEmpty(d.UserGuid)).Select(r => r.UserGuid)).ToList();
			if (dataUsers.Except(new List<String> { User.UserId }).Any())
				return true;

			return false;
		}

		/// <summary>
		/// The placeholder and empty values in these helpers let GetTasks show tasks whose
		/// revision, item or folder is not available locally.
		/// </summary>
		private string GetRevisionHrid(TblAluItemRevision revision)
		{
			if (revision == null)
				return "<Inaccessible revision>";

			return revision.Hrid;
		}

		private string GetItemGuid(TblAluItemRevision revision)
		{
			if (revision == null || revision.Item == null)
				return string.Empty;

			return revision.Item.Guid;
		}

		private string GetItemHrid(TblAluItemRevision revision)
		{
			if (revision == null || revision.Item == null)
				return "<Inaccessible item revision>";

			return revision.Item.Hrid;
		}

		private string GetFolderGuid(TblAluItemRevision revision)
		{
			if (revision == null || revision.Item == null || revision.Item.Folder == null)
				return string.Empty;

			return revision.Item.Folder.Guid;
		}

		private string GetFolderHrid(TblAluItemRevision revision)
		{
			if (revision == null || revision.Item == null || revision.Item.Folder == null)
				return "<Inaccessible  folder>";

			return revision.Item.Folder.Hrid;
		}

		/// <summary>
		/// Uses the first parameter named TransitionGuid; a task without one yields an empty
		/// string.
		/// </summary>
		private string GetTransitionGuid(IEnumerable<TblTaskParam> parameters)
		{
			var param = parameters.FirstOrDefault(m => m.ParamName == "TransitionGuid");

			if (param == null)
				return string.Empty;

			return param.ParamValue;
		}

		/// <summary>
		/// Substitutes the revision's RevisionId for $RevisionId in the transition's menu text. For
		/// example, "Release $RevisionId" with RevisionId "B" becomes "Release B"; a null revision
		/// puts the inaccessible placeholder there instead.
		/// </summary>
		private string ParseTransitionMenuTextFormat(IEnumerable<TblTaskParam> parameters, TblAluItemRevision revision)
		{
			var transitionGuid = GetTransitionGuid(parameters);

			if (string.IsNullOrEmpty(transitionGuid))
				return "empty transition guid";

			var transition = transitionList.Value.FirstOrDefault(m => m.GUID == transitionGuid);

			if (transition == null)
				return "<Inaccessible Lifecycle State Transition>";

			return transition.MenuTextFormat.Replace("$RevisionId", revision == null ? "<Inaccessible revision>" : revision.RevisionId);
		}

		/// <summary>
		/// Builds the actions from the task state and the caller's role. Completed, cancelled and
		/// rejected tasks offer only DeleteTask, and only to administrators. In-progress tasks
		/// offer Remind and CancelTask to the creator or an administrator, DeleteTask to an
		/// administrator, and ApproveRejectTask to an assignee. An administrator who is also the
		/// assignee gets all four.
		/// </summary>
		private TaskUserActionType[] GetPossibleUserActions(TblTask task)
		{
			var actions = new List<TaskUserActionType>();

			var isAdministrator = User.IsInGroup("36a485a4-5620-4a58-889a-89a8b94b7793");

			if (task.TaskState == (int)TaskStateType.Completed)
			{
				if (isAdministrator)
					actions.Add(TaskUserActionType.DeleteTask);
			}
			else
				if (task.TaskState == (int)TaskStateType.InProgress)
				{
					if (User.UserId == task.CreatedByGuid || isAdministrator)
					{
						actions.Add(TaskUserActionType.Remind);
						actions.Add(TaskUserActionType.CancelTask);
					}

					if (isAdministrator)
						actions.Add(TaskUserActionType.DeleteTask);

					if (GetUserIsAssignee(task, User))
					{
						actions.Add(TaskUserActionType.ApproveRejectTask);
					}
				}
				else
					if (task.TaskState == (int)TaskStateType.Cancelled)
					{
						if (isAdministrator)
							actions.Add(TaskUserActionType.DeleteTask);
					}
					else
						if (task.TaskState == (int)TaskStateType.Rejected)
						{
							if (isAdministrator)
								actions.Add(TaskUserActionType.DeleteTask);
						}

			// Any other state, or a user with no rights, gets a single NoActions.
			if (!actions.Any())
				actions.Add(TaskUserActionType.NoActions);

			return actions.ToArray();
		}

		private string GetAssignmentGroupByRule(TblTaskAssignmentRule rule)
		{
			//получаем все списки пользователей и ид групп из правила разогласования
			var userGroups = GetGroups(User.Groups);
			var userGuids = new List<string> { User.UserId };

			// A group with no data entries also qualifies, because All is true for an empty set;
			// among qualifying groups the lowest Sorting wins.
			var specialRuleGroup = rule.Groups
				.Where(m => m.Data.All(d => !userGuids.Contains(d.UserGuid) && !userGroups.Contains(d.GroupGuid)))
				.OrderBy(m => m.Sorting).FirstOrDefault();

			if (specialRuleGroup != null)
				return specialRuleGroup.Guid;

			return string.Empty;
		}
		#region Notification

		/// <summary>
		/// Adds the HRIDs of the transition's before and after states to the event; if the
		/// transition is not in the cached list or a state lookup returns null, that field is left
		/// out.
		/// </summary>
		private void FillTransitionNames(IEnumerable<TblTaskParam> taskParameters, EventData eventData)
		{
			var transitionGuid = GetTransitionGuid(taskParameters);

			var transition = transitionList.Value.FirstOrDefault(m => m.GUID == transitionGuid);

			if (transition == null)
				return;

			var lifeCycleStateBefore = VaultClient.GetLifeCycleStateByGuid(transition.LifeCycleStateBeforeGUID);

			if (lifeCycleStateBefore != null)
				eventData.AdditionalFields.Add("LifeCycleStateBeforeHrid", lifeCycleStateBefore.HRID);

			var lifeCycleStateAfter = VaultClient.GetLifeCycleStateByGuid(transition.LifeCycleStateAfterGUID);
			if (lifeCycleStateAfter != null)
				eventData.AdditionalFields.Add("LifeCycleStateAfterHrid", lifeCycleStateAfter.HRID);
		}
		#endregion
	}
}
