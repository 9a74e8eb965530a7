/*
 * Manages lifecycle-change approval requests: it stores request tasks, picks an approval group for
 * each from assignment rules, lists the actions the current user may take on revisions or pending
 * requests, applies an approved transition through the vault client, and posts notification
 * events. Init must run before any other call, because it creates the vault client and the lazy
 * transition list that the vault-calling methods use. GetPossibleActionsList answers first from
 * awaiting requests in the database. For the remaining revisions it reads states from the vault
 * and offers a direct change or a new request for each outgoing transition. The Push methods share
 * GetEventData, the assignee helpers and FillTransitionNames, and they log failures instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.PossibleActions;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.TaskUserPossibleActions;
using Melnotro.DxpAppServer.TasksService.Classes.Events;
using Melnotro.DxpAppServer.TasksService.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using System.Data.Entity;

namespace Melnotro.DxpAppServer.TasksService.Classes.CustomStrategies
{
    public class LifecycleCompleteStrategy : BaseStrategy
    {
        /// <summary>
        /// Stays null until Init assigns it. SetCompleteState, GetPossibleActionsList and
        /// FillTransitionNames all call through it.
        /// </summary>
        private VaultClient VaultClient { get; set; }

        /// <summary>
        /// The full transition list is fetched at most once per strategy instance, on first use,
        /// and then reused for every revision. Init creates it over the instance's own client, so
        /// Init must run before first use.
        /// </summary>
        private Lazy<VaultLifeCycleStateTransitionList> transitionList;

        public override void Init(string sessionId, IDSUser user, DataContext context)
        {
            base.Init(sessionId, user, context);

            // Each instance has its own client, so its vault calls run with its own session.
            VaultClient = new VaultClient(AppsServerConfigWrapper.Instance.VaultServiceUrl) { SessionID = sessionId };
            // The factory captures this instance's client. The empty filter asks the vault for
            // every transition. Only GetPossibleActionsList reads this list, and only once it
            // reaches a revision whose state it knows.
            transitionList = new Lazy<VaultLifeCycleStateTransitionList>(() => VaultClient.GetLifeCycleStateTransitions(string.Empty));
        }

        /// <summary>
        /// Finds the request by task GUID and re-reads its transition from the vault to learn the
        /// target state. It then records a state change for the request's revision. Both lookups
        /// can throw before anything is written to the vault. This method does not modify the task
        /// row itself.
        /// </summary>
        public override void SetCompleteState(string taskGuid)
        {
            var linqTaskItem = Context.TblTasks.OfType<TblTaskLifeCycleRequest>().FirstOrDefault(m => m.Guid == taskGuid);
            if (linqTaskItem == null)
            {
                throw new Exception("Task Not found");
            }

            // The GUID goes inside a quoted filter literal, so EscapeFilterValue doubles any
            // single quote. A null TransitionGuid becomes empty text in the filter.
            var transition = VaultClient.GetLifeCycleStateTransitions($"GUID='{EscapeFilterValue(linqTaskItem.TransitionGuid)}'").FirstOrDefault();
            if (transition == null)
            {
                throw new Exception("Transition not found");
            }

            // The after-state comes from the vault's current transition definition, not from
            // anything stored on the task. The revision therefore ends in whatever state the
            // transition targets at completion time.
            VaultClient.AddLifeCycleStateChange(new VaultLifeCycleStateChange()
            {
                ItemRevisionGUID = linqTaskItem.ObjectGuid,
                LifeCycleStateTransitionGUID = linqTaskItem.TransitionGuid,
                LifeCycleStateAfterGUID = transition.LifeCycleStateAfterGUID
            });

            NLogHelper.Info($"Task GUID='{linqTaskItem.Guid}': life cycle state has been changed " +
                $"(RevisionGuid = '{linqTaskItem.ObjectGuid}', LifeCycleStateTransitionGUID = '{linqTaskItem.TransitionGuid}', LifeCycleStateAfterGUID = '{transition.LifeCycleStateAfterGUID}') ");
        }



        /// <summary>
        /// SearchTasks receives searchParams by ref, so the caller sees any changes it makes. The
        /// Includes eager-load revision, item, folder and transition, which the FillDtoTask helpers
        /// read. When one of these is absent, the helpers produce placeholder text rather than
        /// failing.
        /// </summary>
        public override TaskBase[] GetTasks(ref TaskSearchParams searchParams)
        {
            var linqTask = SearchTasks<TblTaskLifeCycleRequest>(ref searchParams);
            var linqTaskList = linqTask.Include(m => m.ItemRevision.Item.Folder).Include(m => m.Transition).ToList();
            var dtoTasks = FillDtoTask(linqTaskList);

            return dtoTasks.Cast<TaskBase>().ToArray();
        }

        /// <summary>
        /// Получение запроса на изменение жц по Guid
        /// </summary>
        public override TaskBase GetTaskByGuid(string guid)
        {
            // Starts from empty search parameters, so the guid argument is the only narrowing
            // applied here.
            var searchParams = new TaskSearchParams();
            var linqTask = SearchTasks<TblTaskLifeCycleRequest>(ref searchParams, guid);
            // No ToList here. FillDtoTask enumerates the query, and its in-memory projection runs
            // when it calls ToList.
            var linqTaskList = linqTask.Include(m => m.ItemRevision.Item.Folder).Include(m => m.Transition);
            var dtoTasks = FillDtoTask(linqTaskList);

            // Returns null when no lifecycle request has that GUID.
            return dtoTasks.Cast<TaskBase>().FirstOrDefault();
        }

        /// <summary>
        /// Добавление задачи
        /// </summary>
        public override TaskBase AddTask(TaskBase task)
        {
            // The casts to TaskLifecycleRequest further down depend on this check.
            if (!(task is TaskLifecycleRequest))
            {
                throw new Exception("Task Type is not supported");
            }

            // Keeps a GUID supplied by the caller; otherwise it generates one in upper case.
            var taskGuid = !string.IsNullOrEmpty(task.Guid) ? task.Guid : Guid.NewGuid().ToString().ToUpper();

            // The rule lookup runs only when neither an assignee user nor a rule group is set. A
            // task that has only AssigneeGroupGuid still goes through it.
            if (string.IsNullOrEmpty(task.AssigneeUserGuid) && string.IsNullOrEmpty(task.AssigneeRuleGroupGuid))
            {
                // A rule matches only when it applies both to this transition GUID (the ObjectGUID
                // attribute) and to this task type. The task type is written as its integer value
                // in invariant culture.
                var rulesAppliences = new[]
                {
                    new TaskAssignmentRuleSearchApplience
                    {
                        AttrName = "ObjectGUID",
                        AttrValues = new List<string> {(task as TaskLifecycleRequest).TransitionGuid}
                    },
                    new TaskAssignmentRuleSearchApplience
                    {
                        AttrName = "TaskType",
                        AttrValues = new List<string> {((int) TaskType.LyfeCycleChangeRequest).ToString(CultureInfo.InvariantCulture)}
                    }
                };

                // AsEnumerable loads every rule, with its appliences and group data, into memory.
                // The join with the GUIDs returned by the SQL query therefore runs in memory. If
                // that query returns the same GUID twice, the rule appears twice and the count
                // check below fails.
                var rules = Context.TblTaskAssignmentRules.Include(m => m.Appliences).Include(m => m.Groups.Select(g => g.Data)).AsEnumerable();
                var rulesWithApplience = rules.Join(Context.Database.SqlQuery<string>(GetAssignmentRulesGuidsByAppliencesSql(rulesAppliences)), linqRule => linqRule.Guid, linqRuleGuids => linqRuleGuids, (linqRule, linqRuleGuids) => linqRule);

                var linqRules = rulesWithApplience.ToList();
                var rulesCount = linqRules.Count;
                // Exactly one matching rule is required. Zero matches or several matches both stop
                // task creation before anything is saved.
                if (rulesCount == 0)
                {
                    throw new Exception("Rules for assigning responsible users and roles not found");
                }

                if (rulesCount > 1)
                {
                    throw new Exception(string.Format("Found {0} rules for assigning responsible users and roles", rulesCount));
                }

                var linqRule = linqRules.First();
                if (!linqRule.Groups.Any())
                {
                    throw new Exception(string.Format("Rule with guid '{0}' not contains groups", linqRule.Guid));
                }

                // An empty result means every group in the rule contains the current user or one
                // of the user's groups. GetPossibleActionsList offers a direct transition change
                // in that same situation.
                var group = GetAssignmentGroupByRule(linqRule);
                if (string.IsNullOrEmpty(group))
                {
                    throw new Exception(string.Format("User {0} is in all Approval Groups and should change lifecycle state directly without Approval Request", User.UserName));
                }

                // Writes into the caller's task object. Both the saved row and the assignee chosen
                // for the log below read this value.
                task.AssigneeRuleGroupGuid = group;
            }

            // An empty description is stored as a single space. CreatedAt and LastModifiedAt each
            // read the clock separately, so they can differ slightly.
            var dbTask = new TblTaskLifeCycleRequest()
            {
                Guid = taskGuid,
                Hrid = task.Hrid,
                CreatedAt = DateTime.UtcNow,
                CreatedByGuid = User.UserId,
                LastModifiedAt = DateTime.UtcNow,
                LastModifiedByGuid = User.UserId,

                ObjectGuid = task.ObjectGuid,
                Description = string.IsNullOrEmpty(task.Description) ? " " : task.Description,

                TaskState = (int)task.TaskState,
                TaskType = (int)task.TaskType,
                AssigneeUserGuid = task.AssigneeUserGuid,
                AssigneeGroupGuid = task.AssigneeGroupGuid,
                AssigneeRuleGroupGuid = task.AssigneeRuleGroupGuid,

                TransitionGuid = (task as TaskLifecycleRequest).TransitionGuid
            };

            Context.TblTasks.Add(dbTask);
            // The row must be saved before the read-back query below can find it.
            Context.SaveChanges();

            // The returned object carries only the fields projected here. TransitionGuid, TaskType
            // and the display fields that FillDtoTask computes are not set on it.
            var linqTasks = Context.TblTasks.OfType<TblTaskLifeCycleRequest>()
                .Where(m => m.Guid == taskGuid).Select(linqTaskItem => new TaskLifecycleRequestExt
                {
                    Guid = linqTaskItem.Guid,
                    CreatedAt = linqTaskItem.CreatedAt,
                    CreatedByGuid = linqTaskItem.CreatedByGuid,
                    LastModifiedAt = linqTaskItem.LastModifiedAt,
                    LastModifiedByGuid = linqTaskItem.LastModifiedByGuid,
                    Description = linqTaskItem.Description,
                    Hrid = linqTaskItem.Hrid,
                    ObjectGuid = linqTaskItem.ObjectGuid,
                    TaskState = (TaskStateType)linqTaskItem.TaskState,
                    AssigneeUserGuid = linqTaskItem.AssigneeUserGuid,
                    AssigneeGroupGuid = linqTaskItem.AssigneeGroupGuid,
                    AssigneeRuleGroupGuid = linqTaskItem.AssigneeRuleGroupGuid
                });

            var dbTaskResult = linqTasks.FirstOrDefault();
            if (dbTask == null)
            {
                throw new Exception("Task created but not found in database");
            }

            // The log names the first non-empty assignee, checked in this order: user, group, rule
            // group.
            var assigneeGuid = string.Empty;
            if (!string.IsNullOrEmpty(task.AssigneeUserGuid))
            {
                assigneeGuid = task.AssigneeUserGuid;
            }
            else if (!string.IsNullOrEmpty(task.AssigneeGroupGuid))
            {
                assigneeGuid = task.AssigneeGroupGuid;
            }
            else if (!string.IsNullOrEmpty(task.AssigneeRuleGroupGuid))
            {
                assigneeGuid = task.AssigneeRuleGroupGuid;
            }

            NLogHelper.Info($"Task GUID='{dbTask.Guid}' with AsigneeGuid='{assigneeGuid}' has been added");

            return dbTaskResult;
        }

        /// <summary>
        /// guids is a comma-separated list of revision GUIDs. It is split with no trimming, so any
        /// spaces stay part of each GUID. Revisions that already have an awaiting request get that
        /// request's actions. The remaining revisions get actions worked out from their current
        /// vault state.
        /// </summary>
        public override TaskUserPossibleActions[] GetPossibleActionsList(string guids, TaskType taskType)
        {
            var tasksPossibleActions = new List<TaskUserPossibleActions>();

            if (string.IsNullOrEmpty(guids))
            {
                throw new ApplicationException("GetPossibleActionsList: Guids list is empty");
            }

            var guidsList = guids.Split(',').ToList();
            var tasks = new List<TblTaskLifeCycleRequest>();

            // Reads in batches of 100 so each Contains list stays bounded. For example, 250 GUIDs
            // give Ceiling(2.5) = 3 batches: items 0–99, 100–199, and 200–249 (the last batch has
            // 50).
            for (var i = 0; i < (int)Math.Ceiling(guidsList.Count / 100.0); i++)
            {
                var tempGuids = guidsList.GetRange(i * 100, (i * 100 + 100 > guidsList.Count) ? guidsList.Count - i * 100 : 100);
                // Only awaiting lifecycle-change requests are read. AssigneeRuleGroup.Data and
                // ItemRevision are loaded because the action parameters and GetPossibleUserActions
                // read them.
                tasks.AddRange(Context.TblTasks.OfType<TblTaskLifeCycleRequest>().Include(m => m.AssigneeRuleGroup)
                    .Include(m => m.AssigneeRuleGroup.Data)
                    .Include(m => m.ItemRevision)
                    .Where(linqTaskItem => linqTaskItem.TaskType == (int)TaskType.LyfeCycleChangeRequest && linqTaskItem.TaskState == (int)TaskStateType.Awaiting && tempGuids.Contains(linqTaskItem.ObjectGuid)).ToList());
            }

            // Produces one entry per task. A revision with several awaiting requests therefore
            // appears several times in the result.
            foreach (var task in tasks)
            {
                var userActions = GetPossibleUserActions(task);

                tasksPossibleActions.Add(new TaskUserPossibleActions()
                {
                    ObjectGUID = task.ObjectGuid,
                    Actions = userActions.Select(a => new TaskUserAction()
                    {
                        Type = a,
                        Parameters = new List<TaskUserActionParam>
                        {
                            new TaskUserActionParam { Name = "TaskGuid", Value = task.Guid },
                            new TaskUserActionParam { Name = "TransitionGuid", Value = task.TransitionGuid },
                            new TaskUserActionParam {Name = "AssigneeGroupGuid", Value = task.AssigneeRuleGroup != null ? task.AssigneeRuleGroup.Guid : string.Empty},
                            new TaskUserActionParam { Name = "AssigneeGroupHrid", Value = task.AssigneeRuleGroup != null ? task.AssigneeRuleGroup.Hrid : "Unknown group" }
                        }
                    }).ToArray()
                });
            }

            // Удаляем задачи, для которых уже получили Actions
            guidsList.RemoveAll(m => tasks.Select(t => t.ObjectGuid).Contains(m));
            // When every GUID had a pending request, the method returns without any vault calls.
            if (!guidsList.Any())
            {
                return tasksPossibleActions.ToArray();
            }

            // Uses the same 100-item batching for the vault's GUID IN filter, with each value
            // quoted and escaped. A GUID the vault does not return gets no entry in the result.
            var revisions = new List<VaultItemRevision>();
            for (int i = 0; i < (int)Math.Ceiling(guidsList.Count / 100.0); i++)
            {
                var tempGuids = guidsList.GetRange(i * 100, (i * 100 + 100 > guidsList.Count) ? guidsList.Count - i * 100 : 100);
                var tempRevisions = VaultClient.GetItemRevisions(string.Format("GUID IN ({0})", string.Join(",", tempGuids.Select(m => string.Format("'{0}'", EscapeFilterValue(m))))));
                revisions.AddRange(tempRevisions);
            }

            // Loads all states once for the whole method, using an empty filter.
            var lifeCycleStates = VaultClient.GetLifeCycleStates("");

            var searchParams = new List<TaskAssignmentRuleSearchApplience>
            {
                new TaskAssignmentRuleSearchApplience
                {
                    AttrName = "TaskType",
                    AttrValues = new List<string> {((int) TaskType.LyfeCycleChangeRequest).ToString(CultureInfo.InvariantCulture)}
                }
            };

            // Keeps only rules for this task type that, according to NeedUseAssignmentRule, would
            // still need an approval request from the current user.
            var rules = GetAssignmentRulesQuery(Context, searchParams.ToArray()).Where(NeedUseAssignmentRule).ToList();
            foreach (var revision in revisions)
            {
                var tempTaskUserActions = new List<TaskUserAction>();

                // When the revision's state is unknown, no transitions are examined and the
                // revision falls through to NoActions.
                var lifeCycleState = lifeCycleStates.FirstOrDefault(m => m.GUID.Equals(revision.LifeCycleStateGUID));
                if (lifeCycleState != null)
                {
                    // Selects the cached transitions that leave the revision's current state
                    // within the same lifecycle definition.
                    var transitionsTemp = transitionList.Value.Where(m => m.LifeCycleStateBeforeGUID.Equals(lifeCycleState.GUID) && m.LifeCycleDefinitionGUID == lifeCycleState.LifeCycleDefinitionGUID).ToList();

                    foreach (var transition in transitionsTemp)
                    {
                        // Takes the first remaining rule that applies to this transition GUID.
                        var rule = rules.FirstOrDefault(m => m.Appliences.Any(a => a.AttrName == "ObjectGUID" && a.AttrValue == transition.GUID));

                        // The user may change the state directly when no rule applies or when the
                        // user belongs to every group of the rule. This mirrors the case in which
                        // AddTask refuses to create a request.
                        if (rule == null || string.IsNullOrEmpty(GetAssignmentGroupByRule(rule)))
                        {
                            tempTaskUserActions.Add(new TaskUserAction()
                            {
                                Type = TaskUserActionType.DirectChangeTransition,
                                Parameters = new List<TaskUserActionParam>
                                {
                                    new TaskUserActionParam { Name = "TransitionGuid", Value = transition.GUID }
                                }
                            });
                        }
                        else
                        {
                            tempTaskUserActions.Add(new TaskUserAction()
                            {
                                Type = TaskUserActionType.CreateTask,
                                Parameters = new List<TaskUserActionParam>
                                {
                                    new TaskUserActionParam { Name = "TransitionGuid", Value = transition.GUID }
                                }
                            });
                        }
                    }
                }

                // NoActions guarantees every returned revision has at least one action.
                if (!tempTaskUserActions.Any())
                {
                    tempTaskUserActions.Add(new TaskUserAction()
                    {
                        Type = TaskUserActionType.NoActions,
                        Parameters = new List<TaskUserActionParam>()
                    });
                }

                tasksPossibleActions.Add(new TaskUserPossibleActions
                {
                    ObjectGUID = revision.GUID,
                    Actions = tempTaskUserActions.ToArray()
                });
            }

            return tasksPossibleActions.ToArray();
        }

        /// <summary>
        /// Each Push method builds its own EventHelper and catches every exception, so a failed
        /// notification never reaches the caller. A null task makes GetEventData throw; the catch
        /// handles it, and the log shows "null".
        /// </summary>
        public override void PushEdsEventCreate(TblTask task, string message)
        {
            try
            {
                var pushHelper = new EventHelper(SessionId);
                var eventData = GetEventData("LifecycleRequestCreate", task, message);
                // Passes an empty userGuid, so only the assignees are targeted and the creator is
                // not added.
                eventData.TargetUserGuids = GetAssigneeUsers(task, string.Empty);
                eventData.TargetRoleGuids = GetAssigneeRoles(task);
                // A task of another type becomes null through the as-cast, and FillTransitionNames
                // then returns without setting state names.
                FillTransitionNames(task as TblTaskLifeCycleRequest, eventData);

                pushHelper.PostEvent(eventData);
            }
            catch (Exception ex)
            {
                NLogHelper.Error("Method PushEdsEventCreate: TaskGuid: {0}, Error: {1}", task != null ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
            }
        }

        public override void PushEdsEventAssigneeChange(TblTask task, string message)
        {
            try
            {
                var pushHelper = new EventHelper(SessionId);
                var eventData = GetEventData("LifecycleRequestAssigneeChange", task, message);
                // The request's creator is added to the assignees so that the creator also hears
                // of the reassignment.
                eventData.TargetUserGuids = GetAssigneeUsers(task, task.CreatedByGuid);
                eventData.TargetRoleGuids = GetAssigneeRoles(task);
                FillTransitionNames(task as TblTaskLifeCycleRequest, eventData);

                pushHelper.PostEvent(eventData);
            }
            catch (Exception ex)
            {
                NLogHelper.Error("Method PushEdsEventAssigneeChange: TaskGuid: {0}, Error: {1}", task != null ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
            }
        }

        public override void PushEdsEventComplete(TblTask task, string message)
        {
            try
            {
                var pushHelper = new EventHelper(SessionId);
                var eventData = GetEventData("LifecycleRequestComplete", task, message);
                // Targets the assignees plus the request's creator.
                eventData.TargetUserGuids = GetAssigneeUsers(task, task.CreatedByGuid);
                eventData.TargetRoleGuids = GetAssigneeRoles(task);
                FillTransitionNames(task as TblTaskLifeCycleRequest, eventData);

                pushHelper.PostEvent(eventData);
            }
            catch (Exception ex)
            {
                NLogHelper.Error("Method PushEdsEventComplete: TaskGuid: {0}, Error: {1}", task != null ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
            }
        }

        public override void PushEdsEventReject(TblTask task, string message)
        {
            try
            {
                var pushHelper = new EventHelper(SessionId);
                var eventData = GetEventData("LifecycleRequestReject", task, message);
                // Targets the assignees plus the request's creator, the same as for completion.
                eventData.TargetUserGuids = GetAssigneeUsers(task, task.CreatedByGuid);
                eventData.TargetRoleGuids = GetAssigneeRoles(task);
                FillTransitionNames(task as TblTaskLifeCycleRequest, eventData);

                pushHelper.PostEvent(eventData);
            }
            catch (Exception ex)
            {
                NLogHelper.Error("Method PushEdsEventReject: TaskGuid: {0}, Error: {1}", task != null ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
            }
        }

        public override void PushEdsEventCancel(TblTask task, string message)
        {
            try
            {
                var pushHelper = new EventHelper(SessionId);
                var eventData = GetEventData("LifecycleRequestCancel", task, message);
                // Like creation, cancellation targets only the assignees.
                eventData.TargetUserGuids = GetAssigneeUsers(task, string.Empty);
                eventData.TargetRoleGuids = GetAssigneeRoles(task);
                FillTransitionNames(task as TblTaskLifeCycleRequest, eventData);

                pushHelper.PostEvent(eventData);
            }
            catch (Exception ex)
            {
                NLogHelper.Error("Method PushEdsEventCancel: TaskGuid: {0}, Error: {1}", task != null ? task.Guid : "null", NLogHelper.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// The event's author fields describe the current user, not the task's creator. The
        /// approval group fields are filled only when AssigneeRuleGroup is available on the task.
        /// </summary>
        private EventData GetEventData(string action, TblTask task, string message)
        {
            var eventData = new EventData
            {
                Action = action,
                CreatedByGuid = User.UserId,
                CreatedByName = User.UserName,
                CreatedAt = DateTime.UtcNow,
                TaskGuid = task.Guid,
                CreatorNote = message,
                ObjectGuid = task.ObjectGuid,
                ObjectHrid = GetItemRevisionHrid(task.ObjectGuid)
            };

            if (task.AssigneeRuleGroup != null)
            {
                eventData.TargetApprovalGroupGuid = task.AssigneeRuleGroup.Guid;
                eventData.TargetApprovalGroupName = task.AssigneeRuleGroup.Hrid;
            }

            return eventData;
        }

        private string GetItemRevisionHrid(string revisionGuid)
        {
            // Reads the revision's HRID from the database. A missing revision yields placeholder
            // text instead of null.
            var revision = Context.TblAluItemRevisions.FirstOrDefault(m => m.Guid == revisionGuid);

            if (revision == null)
                return "Undefined revision";

            return revision.Hrid;
        }

        /// <summary>
        /// Builds a comma-joined list from the direct assignee, the user entries of the rule group,
        /// and userGuid. Duplicates are not removed. For example, assignee U1, group users U2 and
        /// U1, and creator C give "U1,U2,U1,C".
        /// </summary>
        private string GetAssigneeUsers(TblTask task, string userGuid)
        {
            var list = new List<string>();

            if (task != null)
            {
                if (!string.IsNullOrEmpty(task.AssigneeUserGuid))
                {
                    list.Add(task.AssigneeUserGuid);
                }

                if (task.AssigneeRuleGroup != null && task.AssigneeRuleGroup.Data != null)
                {
                    list.AddRange(task.AssigneeRuleGroup.Data.Where(m => !string.IsNullOrEmpty(m.UserGuid)).Select(m => m.UserGuid));
                }
            }

            if (!string.IsNullOrEmpty(userGuid))
            {
                list.Add(userGuid);
            }

            return string.Join(",", list);
        }

        /// <summary>
        /// Builds a comma-joined list from AssigneeGroupGuid and the group entries of the rule
        /// group. The result is empty when neither is set.
        /// </summary>
        private string GetAssigneeRoles(TblTask task)
        {
            var list = new List<string>();

            if (task != null)
            {
                if (!string.IsNullOrEmpty(task.AssigneeGroupGuid))
                {
                    list.Add(task.AssigneeGroupGuid);
                }

                if (task.AssigneeRuleGroup != null && task.AssigneeRuleGroup.Data != null)
                {
                    list.AddRange(task.AssigneeRuleGroup.Data.Where(m => !string.IsNullOrEmpty(m.GroupGuid)).Select(m => m.GroupGuid));
                }
            }

            return string.Join(",", list);
        }

        /// <summary>
        /// Returns true when, for the current user, the rule would still call for an approval
        /// request. Returning false drops the rule in GetPossibleActionsList, which leads to a
        /// direct change being offered.
        /// </summary>
        private bool NeedUseAssignmentRule(TblTaskAssignmentRule rule)
        {
            // Если несколько групп, то отображаем запрос
            if (rule.Groups.Count > 1)
            {
                return true;
            }

            var userGroups = GetGroups(User.Groups);

            // Если в группы с назначением групп есть группы, в которых не состоит пользователь, то отображаем запрос
            var assigneeGroups =
                rule.Groups.SelectMany(m => m.Data.Where(d => !string.IsNullOrEmpty(d.GroupGuid)).Select(r => r.GroupGuid))
                    .ToList();
            // Except compares the group GUIDs referenced by the rule with the user's groups; any
            // group left over keeps the rule.
            if (assigneeGroups.Except(userGroups).Any())
            {
                return true;
            }

            // Если в группы с назначением пользователей есть пользователи, не равные текущему, то отображаем запрос
            var assigneeUsers =
                rule.Groups.SelectMany(m => m.Data.Where(d => !string.IsNullOrEmpty(d.UserGuid)).Select(r => r.UserGuid))
                    .ToList();
            if (assigneeUsers.Except(new[] { User.UserId }).Any())
            {
                return true;
            }

            // Example: a rule with one group whose entries name only the current user and groups
            // the user belongs to passes every check and returns false.
            return false;
        }

        /// <summary>
        /// The parameter is typed as IEnumerable, so Select runs in memory after the query is
        /// enumerated. This is what allows the private helper calls inside the projection. Each
        /// task's actions are evaluated for the current user at this point.
        /// </summary>
        private IEnumerable<TaskLifecycleRequestExt> FillDtoTask(IEnumerable<TblTaskLifeCycleRequest> tasks)
        {
            var taskList = tasks.Select(task => new TaskLifecycleRequestExt
            {
                Guid = task.Guid,
                Hrid = task.Hrid,
                TaskState = (TaskStateType)task.TaskState,
                TaskStateHrid = ((TaskStateType)task.TaskState).GetEnumDescription(),
                AssigneeUserGuid = task.AssigneeUserGuid,
                AssigneeGroupGuid = task.AssigneeGroupGuid,
                AssigneeRuleGroupGuid = task.AssigneeRuleGroupGuid,

                CompletedByGuid = task.CompletedByGuid,
                TaskType = (TaskType)task.TaskType,
                TransitionGuid = task.TransitionGuid,

                Description = task.Description,
                CreatedAt = task.CreatedAt,
                CreatedByGuid = task.CreatedByGuid,
                CreatedByName = task.CreatedByUser.UserName,
                LastModifiedByGuid = task.LastModifiedByGuid,
                LastModifiedAt = task.LastModifiedAt,

                ObjectGuid = task.ObjectGuid,

                Assignee = GetAssignee(task),
                CurrentUserIsAssignee = GetUserIsAssignee(task, User),
                ObjectHrid = GetRevisionHrid(task),
                ItemGuid = GetItemGuid(task),
                ItemHrid = GetItemHrid(task),

                FolderGuid = GetFolderGuid(task),
                FolderHrid = GetFolderHrid(task),

                TransitionHrid = ParseTransitionMenuTextFormat(task),
                UserActions = GetPossibleUserActions(task)
            }).ToList();
            return taskList;
        }

        /// <summary>
        /// The GUID getters below return an empty string when a link is missing, while the Hrid
        /// getters return readable placeholder text.
        /// </summary>
        private string GetRevisionHrid(TblTaskLifeCycleRequest task)
        {
            if (task.ItemRevision == null)
            {
                return "<Inaccessible revision>";
            }
            return task.ItemRevision.Hrid;
        }

        private string GetItemGuid(TblTaskLifeCycleRequest task)
        {
            if (task.ItemRevision == null || task.ItemRevision.Item == null)
            {
                return string.Empty;
            }
            return task.ItemRevision.Item.Guid;
        }

        private string GetItemHrid(TblTaskLifeCycleRequest task)
        {
            if (task.ItemRevision == null || task.ItemRevision.Item == null)
            {
                return "<Inaccessible item revision>";
            }

            return task.ItemRevision.Item.Hrid;
        }

        private string GetFolderGuid(TblTaskLifeCycleRequest task)
        {
            if (task.ItemRevision == null || task.ItemRevision.Item == null || task.ItemRevision.Item.Folder == null)
            {
                return string.Empty;
            }

            return task.ItemRevision.Item.Folder.Guid;
        }

        private string GetFolderHrid(TblTaskLifeCycleRequest task)
        {
            if (task.ItemRevision == null || task.ItemRevision.Item == null || task.ItemRevision.Item.Folder == null)
            {
                return "<Inaccessible  folder>";
            }

            return task.ItemRevision.Item.Folder.Hrid;
        }

        /// <summary>
        /// The checks run in order, each returning early. An empty GUID gives fixed text, and a
        /// missing transition gives the GUID itself. A missing revision substitutes a placeholder;
        /// otherwise the revision id replaces $RevisionId. For example, "Release $RevisionId" with
        /// RevisionId "B" becomes "Release B".
        /// </summary>
        private string ParseTransitionMenuTextFormat(TblTaskLifeCycleRequest task)
        {
            if (string.IsNullOrEmpty(task.TransitionGuid))
            {
                return "Empty Transition Guid";
            }
            if (task.Transition == null)
            {
                return task.TransitionGuid;
            }

            if (string.IsNullOrEmpty(task.ObjectGuid) || task.ItemRevision == null)
            {
                return task.Transition.MenuTextFormat.Replace("$RevisionId", "<Inaccessible revision>");
            }

            return task.Transition.MenuTextFormat.Replace("$RevisionId", task.ItemRevision.RevisionId);
        }

        /// <summary>
        /// Actions depend on task state and the user. In the administrators group the user can
        /// always delete tasks. On an active task the creator or an administrator may remind or
        /// cancel, and an assignee who did not create the request may approve or reject it. An
        /// active task whose revision is gone can only be cancelled.
        /// </summary>
        private TaskUserActionType[] GetPossibleUserActions(TblTaskLifeCycleRequest task)
        {
            // Approved, Cancelled and Rejected tasks behave the same way: only an administrator
            // gets DeleteTask. Any other state ends in NoActions. On an awaiting task whose
            // revision is missing, CancelTask is offered to every user. An administrator who
            // created an awaiting request gets Remind, CancelTask and DeleteTask, but not
            // ApproveRejectTask.
            var result = new List<TaskUserActionType>();
            const string administratorsGroupGuid = "36a485a4-5620-4a58-889a-89a8b94b7793";

            if (task.TaskState == (int)TaskStateType.Approved)
            {
                if (User.IsInGroup(administratorsGroupGuid))
                {
                    result.Add(TaskUserActionType.DeleteTask);
                }
            }
            else if (task.TaskState == (int)TaskStateType.Awaiting)
            {
                if (task.ItemRevision == null)
                {
                    result.Add(TaskUserActionType.CancelTask);
                }
                else
                {
                    if (User.UserId == task.CreatedByGuid || User.IsInGroup(administratorsGroupGuid))
                    {
                        result.Add(TaskUserActionType.Remind);
                        result.Add(TaskUserActionType.CancelTask);
                    }

                    if (User.IsInGroup(administratorsGroupGuid))
                    {
                        result.Add(TaskUserActionType.DeleteTask);
                    }

                    if (task.CreatedByGuid != User.UserId && GetUserIsAssignee(task, User))
                    {
                        result.Add(TaskUserActionType.ApproveRejectTask);
                    }
                }
            }
            else if (task.TaskState == (int)TaskStateType.Cancelled)
            {
                if (User.IsInGroup(administratorsGroupGuid))
                {
                    result.Add(TaskUserActionType.DeleteTask);
                }
            }
            else if (task.TaskState == (int)TaskStateType.Rejected)
            {
                if (User.IsInGroup(administratorsGroupGuid))
                {
                    result.Add(TaskUserActionType.DeleteTask);
                }
            }

            if (!result.Any())
            {
                result.Add(TaskUserActionType.NoActions);
            }

            return result.ToArray();
        }

        /// <summary>
        /// A group qualifies only when none of its data entries names the current user or any of
        /// the user's groups. A group with no entries passes, because All is true on an empty set.
        /// The qualifying group with the lowest Sorting wins. For example, A (Sorting 1, holding
        /// the user's group) and B (Sorting 2, other users only) give B.
        /// </summary>
        private string GetAssignmentGroupByRule(TblTaskAssignmentRule rule)
        {
            var userGroups = GetGroups(User.Groups);
            var userGuids = new List<string> { User.UserId };

            var groupByRule = rule.Groups
                .Where(m => m.Data.All(d => !userGuids.Contains(d.UserGuid) && !userGroups.Contains(d.GroupGuid))).OrderBy(m => m.Sorting).FirstOrDefault();

            if (groupByRule != null)
            {
                return groupByRule.Guid;
            }

            return string.Empty;
        }

        /// <summary>
        /// Makes up to three vault calls: the transition, then the before-state and after-state,
        /// each looked up separately. Any lookup that finds nothing leaves its field unset without
        /// raising an error.
        /// </summary>
        private void FillTransitionNames(TblTaskLifeCycleRequest task, EventData eventData)
        {
            if (task == null || eventData == null)
            {
                return;
            }

            var transition = VaultClient.GetLifeCycleStateTransitions($"GUID='{EscapeFilterValue(task.TransitionGuid)}'").FirstOrDefault();
            if (transition == null)
            {
                return;
            }

            var lifeCycleStateBefore = VaultClient.GetLifeCycleStateByGuid(transition.LifeCycleStateBeforeGUID);
            if (lifeCycleStateBefore != null)
            {
                eventData.LifeCycleStateBeforeHrid = lifeCycleStateBefore.HRID;
            }

            var lifeCycleStateAfter = VaultClient.GetLifeCycleStateByGuid(transition.LifeCycleStateAfterGUID);
            if (lifeCycleStateAfter != null)
            {
                eventData.LifeCycleStateAfterHrid = lifeCycleStateAfter.HRID;
            }
        }

        /// <summary>
        /// Doubles single quotes so that a value stays inside a quoted vault filter literal, for
        /// example O'Brien becomes O''Brien. Null passes through unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
