/*
 * Runs task and assignment-rule operations for one validated user session against a database, with
 * behaviour that depends on the task type handed to a per-type strategy. The constructor resolves
 * the session into a user once, and every public method then opens its own data context, does its
 * work and disposes it. Task operations fetch the task row, check the user's rights, change its
 * state, append a stream entry, push an event through the strategy and finally call SaveChanges.
 * Assignment-rule operations validate the incoming rule, convert between DTOs and table rows, and
 * add, update or delete rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Melnotro.DxpAppServer.TasksService.Classes.CustomStrategies;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.TaskUserPossibleActions;
using Melnotro.DxpAppServer.TasksService.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;

namespace Melnotro.DxpAppServer.TasksService.Classes
{
    /// <summary>
    /// Each instance is bound to one session's user; permission checks and stream entries are
    /// attributed to that user, so create a new instance per session.
    /// </summary>
    public class TaskManager
    {
        /// <summary>
        /// Membership in this group lets a user cancel tasks they did not create and delete
        /// assignment rules.
        /// </summary>
        private const string AdministratorsGroupGuid = "36a485a4-5620-4a58-889a-89a8b94b7793";

        /// <summary>
        /// The user resolved from the session in the constructor; every permission check and every
        /// stream or completion attribution reads it.
        /// </summary>
        private readonly IDSUser _user;

        /// <summary>
        /// Throws ArgumentException for a null or empty id and ApplicationException when the
        /// identity service returns no session, so a constructed instance always holds a user.
        /// </summary>
        public TaskManager(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                throw new ArgumentException("SessionID cannot be null or empty.");
            }

            var idsClient = new IDSClient(AppsServerConfigWrapper.Instance.IndetityServiceUrl);

            var session = idsClient.ValidateSession(sessionId, String.Empty);
            if (session == null)
            {
                throw new ApplicationException("Invalid or expired Session.");
            }

            // The id is taken from the returned session rather than the argument, and it is what
            // strategies later receive through Init.
            SessionId = session.SessionId;
            _user = session.User;
        }

        public string SessionId { get; private set; }

        /// <summary>
        /// The strategy is picked by the task type inside the search parameters; the parameters are
        /// passed by ref so any changes the strategy makes to them reach the caller.
        /// </summary>
        public TaskBase[] GetTasks(ref TaskSearchParams searchParams)
        {
            using (var context = GetDataContext())
            {
                var strategy = GetCustomStrategy(context, searchParams.TaskType);
                var retVal = strategy.GetTasks(ref searchParams);
                return retVal;
            }
        }

        public TaskBase GetTaskByGuid(string guid)
        {
            using (var context = GetDataContext())
            {
                // The row is loaded here only to read its TaskType, which decides the strategy;
                // the strategy then builds the returned DTO from the guid itself.
                var dbTask = context.TblTasks.FirstOrDefault(m => m.Guid == guid);
                if (dbTask == null)
                {
                    throw new ApplicationException("Task not found");
                }

                var strategy = GetCustomStrategy(context, (TaskType)dbTask.TaskType);
                var retVal = strategy.GetTaskByGuid(guid);
                return retVal;
            }
        }

        /// <summary>
        /// The strategy stores the task, then the row is re-read by the new guid through this same
        /// context so the create event can be pushed with the stored description.
        /// </summary>
        public TaskBase AddTask(TaskBase task)
        {
            using (var context = GetDataContext())
            {
                var strategy = GetCustomStrategy(context, task.TaskType);
                var newTask = strategy.AddTask(task);

                var dbTask = context.TblTasks.FirstOrDefault(m => m.Guid == newTask.Guid);
                strategy.PushEdsEventCreate(dbTask, dbTask.Description);

                return newTask;
            }
        }

        /// <summary>
        /// The task is removed outright, with no permission check and no stream entry; SaveChanges
        /// runs before the log line, so the log is written only after the delete succeeds.
        /// </summary>
        public void DeleteTask(string taskGuid)
        {
            using (var context = GetDataContext())
            {
                var task = context.TblTasks.FirstOrDefault(m => m.Guid == taskGuid);
                if (task == null)
                {
                    throw new ApplicationException("Task not found");
                }

                context.TblTasks.Attach(task);
                context.TblTasks.Remove(task);
                context.SaveChanges();
                NLogHelper.Info(string.Format("Task GUID='{0}' has been deleted", task.Guid));
            }
        }

        /// <summary>
        /// Allowed only for the task's creator or a member of the administrators group; anything
        /// else throws before any change is made.
        /// </summary>
        public void CancelTask(string taskGuid, string message)
        {
            using (var context = GetDataContext())
            {
                // Eager-loads the assignee rule group and its members in the same query as the
                // task.
                var task =
                    context.TblTasks.Include(m => m.AssigneeRuleGroup)
                        .Include(m => m.AssigneeRuleGroup.Data)
                        .FirstOrDefault(m => m.Guid == taskGuid);
                if (task == null)
                {
                    throw new ApplicationException("Task not found");
                }

                if (!CanCancelTask(task))
                {
                    throw new Exception("You do not have permission to perform the 'cancel' operation");
                }

                var strategy = GetCustomStrategy(context, (TaskType)task.TaskType);
                // The state change, the stream row and the event push all happen before
                // SaveChanges, so an exception from the strategy leaves nothing saved when the
                // context is disposed.
                task.TaskState = (int)TaskStateType.Cancelled;

                AddStream(context, task.Guid, "task cancelled", message);
                strategy.PushEdsEventCancel(task, message);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Approval has two paths. A task assigned directly to a user or group is completed at
        /// once. A task assigned to a rule group moves to the next group of the same rule that does
        /// not involve the approver, and completes only when no such group is left.
        /// </summary>
        public void ApproveTask(string taskGuid, string message)
        {
            using (var context = GetDataContext())
            {
                var task =
                    context.TblTasks.Include(m => m.AssigneeRuleGroup)
                        .Include(m => m.AssigneeRuleGroup.Data)
                        .FirstOrDefault(m => m.Guid == taskGuid);
                if (task == null)
                {
                    throw new ApplicationException("Task not found");
                }

                // The creator can never approve their own task, and the current user must be an
                // assignee as judged by BaseStrategy.GetUserIsAssignee.
                if (!CanApproveOrReject(task))
                {
                    throw new Exception("You do not have permission to perform the approve operation");
                }

                var strategy = GetCustomStrategy(context, (TaskType)task.TaskType);
                // A direct user or group assignee takes precedence over a rule group; if both are
                // set, this branch wins.
                if (!string.IsNullOrEmpty(task.AssigneeUserGuid) || !string.IsNullOrEmpty(task.AssigneeGroupGuid))
                {
                    task.CompletedByGuid = _user.UserId;
                    strategy.SetCompleteState(task.Guid);
                    task.TaskState = (int)TaskStateType.Approved;

                    AddStream(context, task.Guid, "task approved and completed", message);
                    strategy.PushEdsEventComplete(task, message);
                }
                else if (!string.IsNullOrEmpty(task.AssigneeRuleGroupGuid))
                {
                    var currentGroup =
                        context.TblTaskAssignmentRuleGroups.FirstOrDefault(
                            m => m.Guid == task.AssigneeRuleGroupGuid);
                    if (currentGroup == null) throw new Exception("Current Assignment Rule Group not found");

                    // The approver's own id and their group ids are collected so that later groups
                    // naming the approver can be skipped.
                    var userGroups = GetGroups(_user.Groups);
                    var userGuids = new List<string> { _user.UserId };
                    // Picks the lowest Sorting above the current group, among groups of the same
                    // rule where no member row names the approver or one of the approver's groups.
                    // A group with no member rows also qualifies. Example: groups sorted 10, 20
                    // and 30, current 10, approver listed in 20: the result is 30. If the approver
                    // were also in 30, the result would be null.
                    var newGroup =
                        context.TblTaskAssignmentRuleGroups.Include(m => m.Data).Where(
                            m => m.AssignmentRuleGuid == currentGroup.AssignmentRuleGuid &&
                                 m.Data.All(
                                     d => (!userGuids.Contains(d.UserGuid) || string.IsNullOrEmpty(d.UserGuid)) &&
                                          (!userGroups.Contains(d.GroupGuid) || string.IsNullOrEmpty(d.GroupGuid))) &&
                                 m.Sorting > currentGroup.Sorting).OrderBy(m => m.Sorting).FirstOrDefault();

                    // No later eligible group means the approver was the last step, so the task is
                    // completed exactly as in the direct-assignee branch.
                    if (newGroup == null)
                    {
                        task.CompletedByGuid = _user.UserId;
                        strategy.SetCompleteState(task.Guid);
                        task.TaskState = (int)TaskStateType.Approved;

                        AddStream(context, task.Guid, "task approved and completed", message);
                        strategy.PushEdsEventComplete(task, message);
                    }
                    else
                    {
                        // The task returns to Awaiting for the next group instead of being
                        // completed.
                        task.TaskState = (int)TaskStateType.Awaiting;

                        AddStream(context, task.Guid,
                            string.Format("task approved and assigned to next approval group {0}", newGroup.Hrid), message);

                        // The assignee-change event is pushed while the task still points at the
                        // old group. The group is then switched and the create event is pushed, so
                        // that event sees the new group.
                        strategy.PushEdsEventAssigneeChange(task, message);

                        task.AssigneeRuleGroupGuid = newGroup.Guid;
                        task.AssigneeRuleGroup = newGroup;
                        strategy.PushEdsEventCreate(task, message);
                    }
                }
                else
                {
                    // Reached when the task has no user, group or rule-group assignee at all.
                    throw new Exception("Undefined TaskAssigneeType");
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Uses the same permission rule as approval; both assignee kinds end in the Rejected state
        /// and a reject event, and the stream entry is added after the branch so it is written
        /// either way.
        /// </summary>
        public void RejectTask(string taskGuid, string message)
        {
            using (var context = GetDataContext())
            {
                var task =
                    context.TblTasks.Include(m => m.AssigneeRuleGroup)
                        .Include(m => m.AssigneeRuleGroup.Data)
                        .FirstOrDefault(m => m.Guid == taskGuid);
                if (task == null)
                {
                    throw new ApplicationException("Task not found");
                }

                if (!CanApproveOrReject(task))
                {
                    throw new Exception("You do not have permission to perform the reject operation");
                }

                var strategy = GetCustomStrategy(context, (TaskType)task.TaskType);
                if (!string.IsNullOrEmpty(task.AssigneeUserGuid) || !string.IsNullOrEmpty(task.AssigneeGroupGuid))
                {
                    task.TaskState = (int)TaskStateType.Rejected;
                    strategy.PushEdsEventReject(task, message);
                }
                else if (!string.IsNullOrEmpty(task.AssigneeRuleGroupGuid))
                {
                    // The current group must still exist; otherwise the rejection throws before
                    // the state changes.
                    var currentGroup = context.TblTaskAssignmentRuleGroups.FirstOrDefault(m => m.Guid == task.AssigneeRuleGroupGuid);
                    if (currentGroup == null) throw new Exception("Current Assignment Rule Group not found");
                    var newGroup = context.TblTaskAssignmentRuleGroups.Where(m => m.AssignmentRuleGuid == currentGroup.AssignmentRuleGuid && m.Sorting < currentGroup.Sorting).OrderBy(m => m.Sorting).FirstOrDefault();

                    task.TaskState = (int)TaskStateType.Rejected;
                    strategy.PushEdsEventReject(task, message);
                }
                else
                {
                    throw new Exception("Undefined TaskAssigneeType");
                }

                AddStream(context, task.Guid, "task rejected", message);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// The query comes from BaseStrategy; ToList runs it while the context is still open,
        /// because the context is disposed when this method returns.
        /// </summary>
        public TaskAssignmentRule[] GetAssignmentRules(TaskAssignmentRuleSearchApplience[] appliences)
        {
            using (var context = GetDataContext())
            {
                var dbRules = BaseStrategy.GetAssignmentRulesQuery(context, appliences);

                var retVal = FillDtoRules(dbRules.ToList());

                return retVal.ToArray();
            }
        }

        /// <summary>
        /// Adapts single-value appliances to the search form by wrapping each AttrValue in a
        /// one-item list, then delegates to the search overload.
        /// </summary>
        public TaskAssignmentRule[] GetAssignmentRules(TaskAssignmentRuleApplience[] appliences)
        {
            var applsearch = appliences.Select(m => new TaskAssignmentRuleSearchApplience
            {
                AttrName = m.AttrName,
                AttrValues = new List<string> { m.AttrValue }
            });
            return GetAssignmentRules(applsearch.ToArray());
        }

        public TaskAssignmentRule GetAssignmentRuleByGuid(string guid)
        {
            using (var context = GetDataContext())
            {
                // Eager-loads the appliances, the groups, the group members and each member's user
                // and group records, because FillDtoRules reads all of them to fill names and
                // types.
                var dbRule =
                    context.TblTaskAssignmentRules.Include(m => m.Appliences)
                        .Include(m => m.Groups.Select(g => g.Data))
                        .Include(m => m.Groups.Select(g => g.Data.Select(d => d.User)))
                        .Include(m => m.Groups.Select(g => g.Data.Select(d => d.Group)))
                        .Where(m => m.Guid ==
                                    guid);
                // Any runs one query just to report a missing rule; FillDtoRules runs the query
                // again, and First takes its single match.
                if (!dbRule.Any()) throw new Exception("Assignment Rule not found");

                var retVal = FillDtoRules(dbRule);

                return retVal.First();
            }
        }

        /// <summary>
        /// FillDbRule validates the rule and writes generated guids into the passed DTO, so the
        /// returned rule carries the rule and group guids that were stored.
        /// </summary>
        public TaskAssignmentRule AddAssignmentRule(TaskAssignmentRule rule)
        {
            using (var context = GetDataContext())
            {
                var dbRule = FillDbRule(rule);
                context.TblTaskAssignmentRules.Add(dbRule);
                context.SaveChanges();
                LogTaskAssignmentRule(rule, "has been added");

                return rule;
            }
        }

        /// <summary>
        /// Every rule is validated and added before a single SaveChanges, so one invalid rule
        /// throws before anything is saved, and the log lines are written only after the save
        /// succeeds.
        /// </summary>
        public TaskAssignmentRule[] AddAssignmentRules(TaskAssignmentRule[] rules)
        {
            using (var context = GetDataContext())
            {
                foreach (var rule in rules)
                {
                    var dbRule = FillDbRule(rule);
                    context.TblTaskAssignmentRules.Add(dbRule);
                }

                context.SaveChanges();
                foreach (var rule in rules)
                {
                    LogTaskAssignmentRule(rule, "has been added");
                }

                return rules;
            }
        }

        /// <summary>
        /// All add, remove and change steps for the rule are staged in this context by
        /// LocalUpdateAssignmentRule and committed together by the one SaveChanges.
        /// </summary>
        public void UpdateAssignmentRule(TaskAssignmentRule rule)
        {
            using (var context = GetDataContext())
            {
                LocalUpdateAssignmentRule(context, rule);
                context.SaveChanges();
                LogTaskAssignmentRule(rule, "has been updated");
            }
        }

        /// <summary>
        /// All rules share one context and one SaveChanges; an exception from any rule's validation
        /// stops the batch before anything is saved.
        /// </summary>
        public void UpdateAssignmentRules(TaskAssignmentRule[] rules)
        {
            using (var context = GetDataContext())
            {
                foreach (var rule in rules)
                {
                    LocalUpdateAssignmentRule(context, rule);
                }

                context.SaveChanges();
                foreach (var rule in rules)
                {
                    LogTaskAssignmentRule(rule, "has been updated");
                }
            }
        }

        /// <summary>
        /// The administrator check runs before a context is opened; deleting an unknown guid
        /// throws.
        /// </summary>
        public void DeleteAssignmentRule(string guid)
        {
            if (!CanRemoveRule())
            {
                throw new ApplicationException("Deleting rules allowed only for administrators");
            }

            using (var context = GetDataContext())
            {
                var dbRule = context.TblTaskAssignmentRules.FirstOrDefault(m => m.Guid == guid);
                if (dbRule == null)
                {
                    throw new ApplicationException("Assignment Rule not found");
                }

                context.TblTaskAssignmentRules.Attach(dbRule);
                context.TblTaskAssignmentRules.Remove(dbRule);
                context.SaveChanges();
            }

            NLogHelper.Info("Task Assignment Rule with Guid='{0}' has been deleted\n\n", guid);
        }

        /// <summary>
        /// Takes one comma-separated string. Parts are not trimmed, so "A, B" looks up "A" and "
        /// B". Unknown guids are skipped silently. Each match is saved on its own, so deletions
        /// made before a failure stay in place.
        /// </summary>
        public void DeleteAssignmentRules(string guids)
        {
            if (!CanRemoveRule())
            {
                throw new ApplicationException("Deleting rules allowed only for administrators");
            }

            if (string.IsNullOrEmpty(guids))
            {
                throw new ApplicationException("DeleteAssignmentRules: Guids list is empty");
            }

            using (var context = GetDataContext())
            {
                var guidsArray = guids.Split(new[] { ',' });
                foreach (var guid in guidsArray)
                {
                    var dbRule = context.TblTaskAssignmentRules.FirstOrDefault(m => m.Guid == guid);
                    if (dbRule != null)
                    {
                        context.TblTaskAssignmentRules.Remove(dbRule);
                        context.SaveChanges();
                        NLogHelper.Info("Task Assignment Rule with Guid='{0}' has been deleted\n\n", guid);
                    }
                }
            }
        }

        /// <summary>
        /// The guids string is passed to the strategy unchanged; only the strategy chosen by
        /// taskType interprets it.
        /// </summary>
        public TaskUserPossibleActions[] GetPossibleActionsList(string guids, TaskType taskType)
        {
            using (var context = GetDataContext())
            {
                var strategy = GetCustomStrategy(context, taskType);
                var retVal = strategy.GetPossibleActionsList(guids, taskType);
                return retVal;
            }
        }

        public TaskStreamItem[] GetStream(string taskGuid)
        {
            using (var context = GetDataContext())
            {
                // The creating user is included because the display name is built from that user's
                // first and last name.
                var query = context.TblTaskStreams.Include(m => m.CreatedByUser).Where(m => m.TaskGuid == taskGuid);
                // Rows are ordered newest first and materialised before the projection, because
                // the string.Format in the projection cannot be translated by LINQ to Entities.
                var fromDb = query.OrderByDescending(m => m.CreatedAt).ToList();
                var retVal = fromDb.Select(m => new TaskStreamItem
                {
                    Guid = m.Guid,
                    TaskGuid = m.TaskGuid,
                    Text = m.Text,
                    CreatedAt = m.CreatedAt,
                    CreatedByGuid = m.CreatedByGuid,
                    CreatedByName = string.Format("{0} {1} ", m.CreatedByUser.FirstName, m.CreatedByUser.LastName)
                });

                return retVal.ToArray();
            }
        }

        /// <summary>
        /// Begins an upload: creates the empty file that UploadPartialFile appends to and returns
        /// the new file id.
        /// </summary>
        public string BeginAddAttachment(string fileName)
        {
            // The id is an upper-case GUID. The file is named with the id, then the bare file name
            // with any directory stripped by GetFileName, then ".attach". For example,
            // "C:\docs\a.pdf" becomes "<ID>a.pdf.attach".
            var fileId = Guid.NewGuid().ToString().ToUpper();
            var tempStorageRoot = TasksUtils.GetTempStorageRoot();
            // CreateDirectory does nothing if the folder already exists. Disposing the created
            // stream releases the file handle so later appends can open the file.
            System.IO.Directory.CreateDirectory(tempStorageRoot);
            System.IO.File.Create(System.IO.Path.Combine(tempStorageRoot, string.Format("{0}{1}.attach", fileId, System.IO.Path.GetFileName(fileName)))).Dispose();
            return fileId;
        }

        /// <summary>
        /// Each asset is a list of name/value pairs, and the value named "GroupId" is taken; First
        /// throws if an asset lacks that entry.
        /// </summary>
        private static IEnumerable<string> GetGroups(IDSAssets groups)
        {
            return groups.Select(t => t.First(p => p.Name == "GroupId").Value).ToList();
        }

        /// <summary>
        /// Both conditions must hold: the user is not the task's creator, and the strategy helper
        /// reports the user as an assignee.
        /// </summary>
        private bool CanApproveOrReject(TblTask task) => _user.UserId != task.CreatedByGuid && BaseStrategy.GetUserIsAssignee(task, _user);

        private bool CanCancelTask(TblTask task) => _user.UserId == task.CreatedByGuid || _user.IsInGroup(AdministratorsGroupGuid);

        private bool CanRemoveRule() => _user.IsInGroup(AdministratorsGroupGuid);

        /// <summary>
        /// A new context on a new connection is created on each call, so every public method works
        /// in its own unit of work.
        /// </summary>
        private DataContext GetDataContext()
        {
            return new DataContext(AppsServerConfigWrapper.Instance.CreateConnection(true));
        }

        /// <summary>
        /// The strategy gets the caller's context, so its queries and changes share the same
        /// tracked entities that the caller later saves.
        /// </summary>
        private ICustomStrategy GetCustomStrategy(DataContext context, TaskType taskType)
        {
            var strategy = CompleteStrategyCreator.Create(taskType);
            strategy.Init(SessionId, _user, context);
            return strategy;
        }

        /// <summary>
        /// Groups are ordered by Sorting. A member maps to User when a user record is present and
        /// to Role otherwise, even when neither record is loaded; in that case its Guid and Hrid
        /// are empty strings. ToList forces the projection while the source context is alive.
        /// </summary>
        private IEnumerable<TaskAssignmentRule> FillDtoRules(IEnumerable<TblTaskAssignmentRule> dbRules)
        {
            var retVal = dbRules.Select(linqRule => new TaskAssignmentRule
            {
                Guid = linqRule.Guid,
                Appliences =
                    linqRule.Appliences.Select(appl => new TaskAssignmentRuleApplience
                    {
                        AttrName = appl.AttrName,
                        AttrValue = appl.AttrValue
                    }).ToArray(),
                Groups =
                    linqRule.Groups.OrderBy(g => g.Sorting).Select(
                        gr =>
                            new TaskAssignmentRuleGroup
                            {
                                Guid = gr.Guid,
                                Hrid = gr.Hrid,
                                Sorting = gr.Sorting,
                                Data =
                                    gr.Data.Select(data => new TaskAssignmentRuleGroupData
                                    {
                                        Guid =
                                            data.User != null ? data.User.Guid :
                                                data.Group != null ? data.Group.Guid : string.Empty,
                                        ObjectType =
                                            data.User != null ? TaskAssignmentRuleGroupDataType.User :
                                                TaskAssignmentRuleGroupDataType.Role,
                                        Hrid =
                                            data.User != null ? data.User.UserName : data.Group != null ? data.Group.Name : string.Empty
                                    }).ToArray()
                            }).ToArray()
            }).ToList();
            return retVal;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws: groups present, each group
        /// named, non-empty and free of repeated member guids, then unique Sorting values, unique
        /// group names, appliances present, unique appliance names, and no other stored rule with
        /// the same appliances. methodName only prefixes the messages.
        /// </summary>
        private void ValidateAssignmentRule(TaskAssignmentRule rule, string methodName)
        {
            if (rule.Groups == null || !rule.Groups.Any())
            {
                throw new Exception(string.Format("{0}: group is not specified", methodName));
            }

            foreach (var g in rule.Groups)
            {
                if (string.IsNullOrEmpty(g.Hrid))
                {
                    throw new Exception(string.Format("{0}: Group Name is empty", methodName));
                }

                if (g.Data == null || !g.Data.Any())
                {
                    throw new Exception(string.Format("{0}: Group '{1}' is empty", methodName, g.Hrid));
                }

                // Duplicates are detected by grouping and skipping the first of each group. For
                // guids A, B, A the A group yields one extra item, so Any is true.
                var duplicatedData = g.Data.Select(m => m.Guid).GroupBy(m => m).SelectMany(m => m.Skip(1)).Any();
                if (duplicatedData)
                {
                    throw new Exception(string.Format("{0}: Group '{1}' contains non unique list of responsible users and roles", methodName, g.Hrid));
                }
            }

            var duplicated = rule.Groups.Select(m => m.Sorting).GroupBy(m => m).SelectMany(m => m.Skip(1)).Any();
            if (duplicated)
            {
                throw new Exception(string.Format("{0}: Field 'Sorting' must be unique for all groups ", methodName));
            }

            var duplicatedGroupNames = rule.Groups.Select(m => m.Hrid).GroupBy(m => m).SelectMany(m => m.Skip(1)).Any();
            if (duplicatedGroupNames)
            {
                throw new Exception(string.Format("{0}: Group Names must be unique for all groups", methodName));
            }

            if (rule.Appliences == null || !rule.Appliences.Any())
            {
                throw new Exception(string.Format("{0}: appliences is not specified", methodName));
            }

            var duplicatedAppliencesAttrNames = rule.Appliences.Select(m => m.AttrName).GroupBy(m => m).SelectMany(m => m.Skip(1)).Any();
            if (duplicatedAppliencesAttrNames)
            {
                throw new Exception(string.Format("{0}: Appliences must be unique", methodName));
            }

            // This opens its own context through GetAssignmentRules. The rule's own guid is
            // excluded so an update does not clash with itself; a new rule whose guid is still
            // empty is compared against every match.
            var duplicatesRules = GetAssignmentRules(rule.Appliences).Where(m => m.Guid != rule.Guid);
            if (duplicatesRules.Any())
            {
                throw new Exception(string.Format("{0}: Rule Guid='{1}' with same appliences already exists", methodName, duplicatesRules.ToList()[0].Guid));
            }
        }

        /// <summary>
        /// The row is only added to the context; it is persisted by the caller's SaveChanges
        /// together with the task change it describes.
        /// </summary>
        protected void AddStream(DataContext context, string taskGuid, string message, string userMessage)
        {
            if (string.IsNullOrEmpty(taskGuid))
            {
                throw new Exception("AddStream: task guid is empty");
            }

            // With both texts empty, no stream row is written at all.
            if (string.IsNullOrEmpty(message) && string.IsNullOrEmpty(userMessage))
            {
                return;
            }

            // "task cancelled" with "ok" gives "task cancelled with message: ok". "ok" alone gives
            // "ok", and "task cancelled" alone stays as it is.
            var finalText = string.Empty;
            if (!string.IsNullOrEmpty(message))
            {
                finalText = message;
                if (!string.IsNullOrEmpty(userMessage))
                {
                    finalText += " with message: ";
                }
            }

            if (!string.IsNullOrEmpty(userMessage))
            {
                finalText += userMessage;
            }

            context.TblTaskStreams.Add(new TblTaskStream
            {
                Guid = Guid.NewGuid().ToString().ToUpper(),
                TaskGuid = taskGuid,
                CreatedByGuid = _user.UserId,
                LastModifiedByGuid = _user.UserId,
                CreatedAt = DateTime.UtcNow,
                LastModifiedAt = DateTime.UtcNow,
                Text = finalText
            });
        }

        /// <summary>
        /// Every caller validates the rule first, so Appliences, Groups and each group's Data are
        /// non-empty here.
        /// </summary>
        protected void LogTaskAssignmentRule(TaskAssignmentRule rule, string additionalMessage)
        {
            var sb = new System.Text.StringBuilder();

            sb.Append(string.Format("Assignment rule GUID='{0}' {1}", rule.Guid, additionalMessage));
            foreach (var a in rule.Appliences)
            {
                sb.Append(string.Format("\n----Attribute: AttrName='{0}', AttrValue='{1}'", a.AttrName, a.AttrValue));
            }
            foreach (var g in rule.Groups)
            {
                sb.Append(string.Format("\n----Group Guid='{0}', Hrid='{1}', Order={2}", g.Guid, g.Hrid, g.Sorting));
                foreach (var d in g.Data)
                {
                    sb.Append(string.Format("\n--------Group data item Guid='{0}', Hrid='{1}', ObjectType='{2}'", d.Guid, d.Hrid, d.ObjectType));
                }
            }

            NLogHelper.Info(sb.ToString());
        }

        /// <summary>
        /// Validation always reports itself as "AddAssignmentRule", including when called from the
        /// batch add.
        /// </summary>
        protected TblTaskAssignmentRule FillDbRule(TaskAssignmentRule rule)
        {
            ValidateAssignmentRule(rule, "AddAssignmentRule");

            // Guids are written back into the caller's DTO, so the DTO returned after saving
            // matches the stored rows.
            if (string.IsNullOrEmpty(rule.Guid))
            {
                rule.Guid = Guid.NewGuid().ToString().ToUpper();
            }

            // Group guids must be set before the mapping below, because each member row copies its
            // group's guid into AssignmentRuleGroupGuid.
            foreach (var group in rule.Groups)
            {
                if (string.IsNullOrEmpty(group.Guid))
                {
                    group.Guid = Guid.NewGuid().ToString().ToUpper();
                }
            }

            var dbRule = new TblTaskAssignmentRule
            {
                Guid = rule.Guid,
                Appliences = rule.Appliences != null
                    ? rule.Appliences.Select(a => new TblTaskAssignmentRuleApplience
                    {
                        Guid = Guid.NewGuid().ToString().ToUpper(),
                        AssignmentRuleGuid = rule.Guid,
                        AttrName = a.AttrName,
                        AttrValue = a.AttrValue
                    }).ToList()
                    : null,
                Groups = rule.Groups != null
                    ? rule.Groups.Select(g => new TblTaskAssignmentRuleGroup
                    {
                        Guid = g.Guid,
                        AssignmentRuleGuid = rule.Guid,
                        Hrid = g.Hrid,
                        Sorting = g.Sorting,
                        Data =
                            g.Data != null
                                ? g.Data.Select(d => new TblTaskAssignmentRuleGroupData
                                {
                                    Guid = Guid.NewGuid().ToString().ToUpper(),
                                    AssignmentRuleGroupGuid = g.Guid,
                                    UserGuid = d.ObjectType == TaskAssignmentRuleGroupDataType.User ? d.Guid : null,
                                    GroupGuid = d.ObjectType == TaskAssignmentRuleGroupDataType.Role ? d.Guid : null
                                }).ToList()
                                : null
                    }).ToList()
                    : null
            };

            return dbRule;
        }

        /// <summary>
        /// Brings the stored rule in line with the DTO in three passes for appliances and three for
        /// groups: add new ones, remove ones that are gone, and update ones that remain. Appliances
        /// are matched by AttrName, groups by Guid, and members by user or group guid.
        /// </summary>
        protected void LocalUpdateAssignmentRule(DataContext context, TaskAssignmentRule rule)
        {
            ValidateAssignmentRule(rule, "UpdateAssignmentRule");

            var dbRule =
                context.TblTaskAssignmentRules.Include(m => m.Appliences)
                    .Include(g => g.Groups.Select(m => m.Data)).Where(m => m.Guid == rule.Guid).FirstOrDefault();
            if (dbRule == null)
            {
                throw new Exception("Task Assignment Rule not found");
            }

            // This snapshot holds only the rows that existed before the adds below, so the removal
            // pass never considers a just-added appliance.
            var dbAppliences = dbRule.Appliences.ToList();
            foreach (var applience in rule.Appliences)
            {
                if (dbAppliences.All(m => m.AttrName != applience.AttrName))
                {
                    dbRule.Appliences.Add(new TblTaskAssignmentRuleApplience
                    {
                        Guid = Guid.NewGuid().ToString().ToUpper(),
                        AssignmentRuleGuid = dbRule.Guid,
                        AttrName = applience.AttrName,
                        AttrValue = applience.AttrValue
                    });
                }
            }

            foreach (var applience in dbAppliences)
            {
                if (rule.Appliences.All(m => m.AttrName != applience.AttrName))
                {
                    context.TblTaskAssignmentRulesApplience.Attach(applience);
                    context.TblTaskAssignmentRulesApplience.Remove(applience);
                }
            }

            // Only values that differ are overwritten. Newly added rows already carry the DTO
            // value, so they are left as they are.
            foreach (var dbApp in dbRule.Appliences)
            {
                var ruleApplience = rule.Appliences.FirstOrDefault(m => m.AttrName == dbApp.AttrName && m.AttrValue != dbApp.AttrValue);
                if (ruleApplience != null) dbApp.AttrValue = ruleApplience.AttrValue;
            }

            // This snapshot of existing groups drives the add and remove passes; the update pass
            // then walks the rule's live group collection.
            var dbGroups = dbRule.Groups.ToList();
            foreach (var group in rule.Groups)
            {
                if (!dbGroups.Exists(m => m.Guid == group.Guid))
                {
                    dbRule.Groups.Add(new TblTaskAssignmentRuleGroup
                    {
                        Guid = group.Guid,
                        AssignmentRuleGuid = dbRule.Guid,
                        Hrid = group.Hrid,
                        Sorting = group.Sorting,
                        Data = group.Data.Select(d => new TblTaskAssignmentRuleGroupData
                        {
                            Guid = Guid.NewGuid().ToString().ToUpper(),
                            AssignmentRuleGroupGuid = group.Guid,
                            UserGuid = d.ObjectType == TaskAssignmentRuleGroupDataType.User ? d.Guid : null,
                            GroupGuid = d.ObjectType == TaskAssignmentRuleGroupDataType.Role ? d.Guid : null
                        }).ToList()
                    });
                }
            }

            // A stored group whose guid is absent from the DTO is marked deleted, to be removed at
            // the caller's SaveChanges.
            foreach (var dbGroup in dbGroups)
            {
                if (rule.Groups.All(m => m.Guid != dbGroup.Guid))
                {
                    context.TblTaskAssignmentRuleGroups.Attach(dbGroup);
                    context.TblTaskAssignmentRuleGroups.Remove(dbGroup);
                }
            }

            foreach (var dbGroup in dbRule.Groups)
            {
                var ruleGroup = rule.Groups.FirstOrDefault(m => m.Guid == dbGroup.Guid);
                if (ruleGroup != null)
                {
                    // Name and order of a kept group always take the DTO values.
                    dbGroup.Hrid = ruleGroup.Hrid;
                    dbGroup.Sorting = ruleGroup.Sorting;

                    var groupedData = dbGroup.Data.ToList();
                    foreach (var data in ruleGroup.Data)
                    {
                        // A member counts as present when its guid matches either the user or the
                        // group column of a stored row; ObjectType is not compared.
                        if (!groupedData.Exists(m => m.UserGuid == data.Guid || m.GroupGuid == data.Guid))
                        {
                            dbGroup.Data.Add(new TblTaskAssignmentRuleGroupData
                            {
                                Guid = Guid.NewGuid().ToString().ToUpper(),
                                AssignmentRuleGroupGuid = dbGroup.Guid,
                                UserGuid = data.ObjectType == TaskAssignmentRuleGroupDataType.User ? data.Guid : null,
                                GroupGuid = data.ObjectType == TaskAssignmentRuleGroupDataType.Role ? data.Guid : null
                            });
                        }
                    }

                    foreach (var data in groupedData)
                    {
                        // Stored members that no longer appear in the DTO group are marked
                        // deleted, matched the same way as in the add pass above.
                        if (!ruleGroup.Data.ToList().Exists(m => m.Guid == data.UserGuid || m.Guid == data.GroupGuid))
                        {
                            context.TblTaskAssignmentRuleGroupsData.Attach(data);
                            context.TblTaskAssignmentRuleGroupsData.Remove(data);
                        }
                    }
                }
            }
        }
    }
}
