/*
 * Serves part-request tasks on top of the shared task tables. GetTasks turns stored tasks into
 * display records, each joined to the item revision its ObjectGuid points at and given computed
 * fields. AddTask checks and normalizes a new request, then saves it with its attachments.
 * UpdateTask compares the incoming request with the stored one field by field, collects every
 * difference as a change, saves once, and posts an update event built from those changes. Edit
 * rights come from GetCanEdit: the creator, the assignee or a member of one of the comma-separated
 * librarian groups may edit. Completing a task and listing possible actions throw
 * NotSupportedException, and five event hooks are left empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.PossibleActions;
using Melnotro.DxpAppServer.TasksService.Classes.Events;
using Melnotro.DxpAppServer.TasksService.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using Newtonsoft.Json;
using System.Data.Entity;

namespace Melnotro.DxpAppServer.TasksService.Classes.CustomStrategies
{
    public class PartStrategy : BaseStrategy
    {
        /// <summary>
        /// AddTask checks incoming tasks against this value and rejects any other type.
        /// </summary>
        public override TaskType GetCurrentTaskType()
        {
            return TaskType.PartRequest;
        }

        public override void SetCompleteState(string taskGuid)
        {
            // Part requests have no completion step here, so every call fails.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Works in three steps: load the matching tasks, left-join each task to the revision whose
        /// Guid equals its ObjectGuid, then project each pair into a TaskExt. searchParams is
        /// passed on by ref, so whatever SearchTasks changes in it reaches the caller.
        /// </summary>
        public override TaskBase[] GetTasks(ref TaskSearchParams searchParams, string taskGuid)
        {
            // Loaded once and handed to GetCustomStateValue for every task, instead of querying
            // the states once per task.
            var customStates = Context.TblTaskStates.ToList();
            var unrefinedtasks = SearchTasks(ref searchParams, taskGuid).ToList();

            // GroupJoin followed by SelectMany over DefaultIfEmpty is a LINQ left outer join. A
            // task with no matching revision still yields one row, with a null revision. A
            // revision Guid that matches twice yields two rows. The outer side is already a list,
            // so the join runs in memory, with Item.Folder included on the revisions.
            var finalQuery = unrefinedtasks.GroupJoin(
                Context.TblAluItemRevisions.Include(m => m.Item.Folder),
                task => task.ObjectGuid,
                revision => revision.Guid,
                (task, ps) => new { task, ps })
                .SelectMany(a =>
                    a.ps.DefaultIfEmpty(),
                (a, revision) => new { a.task, revision }).ToList();

            // Looked up once and reused for the CanEdit flag of every row.
            var librariansGroupGuid = GetLibrariansGroupGuid();

            // Non-system and system parameters go into separate lists according to IsSystemParam.
            // All extra fields are strings, with flags as "1" or "0". CreatedAt uses the
            // round-trip "O" format, while LastModifiedAt uses the invariant culture's default
            // format. ObjectHrid is empty when no revision matched, and CanRemove is always "0".
            var items = finalQuery.Select(finalQueryItem => new TaskExt
            {
                Guid = finalQueryItem.task.Guid,
                Hrid = GetTaskHrid(finalQueryItem.task),
                TaskStateId = finalQueryItem.task.TaskState,
                AssigneeUserGuid = finalQueryItem.task.AssigneeUserGuid,
                AssigneeGroupGuid = finalQueryItem.task.AssigneeGroupGuid,
                AssigneeRuleGroupGuid = finalQueryItem.task.AssigneeRuleGroupGuid,
                CompletedByGuid = finalQueryItem.task.CompletedByGuid,
                TaskType = (TaskType)finalQueryItem.task.TaskType,
                Description = finalQueryItem.task.Description,
                ObjectGuid = finalQueryItem.task.ObjectGuid,
                Parameters = finalQueryItem.task.Parameters.Where(m => !m.IsSystemParam).Select(m => new TaskKeyValuePair { Key = m.ParamName, Value = m.ParamValue }).ToList(),
                SystemParameters = finalQueryItem.task.Parameters.Where(m => m.IsSystemParam).Select(m => new TaskKeyValuePair { Key = m.ParamName, Value = m.ParamValue }).ToList(),
                AdditionalFields = new List<TaskKeyValuePair>
                {
                    new TaskKeyValuePair { Key = "TaskStateHrid", Value = GetCustomStateValue(finalQueryItem.task, customStates) },
                    new TaskKeyValuePair { Key = "CreatedAt", Value = finalQueryItem.task.CreatedAt.ToString("O") },
                    new TaskKeyValuePair { Key = "CreatedByGuid", Value = finalQueryItem.task.CreatedByGuid },
                    new TaskKeyValuePair { Key = "CreatedByName", Value = finalQueryItem.task.CreatedByUser.UserName },
                    new TaskKeyValuePair { Key = "LastModifiedByGuid", Value = finalQueryItem.task.LastModifiedByGuid },
                    new TaskKeyValuePair { Key = "LastModifiedAt", Value = finalQueryItem.task.LastModifiedAt.ToString(CultureInfo.InvariantCulture) },
                    new TaskKeyValuePair { Key = "CurrentUserIsAssignee", Value = GetUserIsAssignee(finalQueryItem.task, User) ? "1" : "0" },
                    new TaskKeyValuePair { Key = "ObjectHrid", Value = finalQueryItem.revision == null ? string.Empty : finalQueryItem.revision.Hrid },
                    new TaskKeyValuePair { Key = "AssigneeUserName", Value = GetAssigneeName(finalQueryItem.task) },
                    new TaskKeyValuePair { Key = "Id", Value = finalQueryItem.task.Id.ToString(CultureInfo.InvariantCulture) },
                    new TaskKeyValuePair {Key = "CanEdit", Value = GetCanEdit(finalQueryItem.task.CreatedByGuid, finalQueryItem.task.AssigneeUserGuid, librariansGroupGuid) ? "1" : "0"},
                    new TaskKeyValuePair {Key = "CanRemove", Value = "0"}
                }
            }).ToList();

            // The projection builds TaskExt objects, and the override returns them as the base
            // type.
            return items.Cast<TaskBase>().ToArray();
        }

        public override TaskBase AddTask(TaskBase task)
        {
            // Only part requests are accepted, because this strategy handles no other task type.
            if (task.TaskType != TaskType.PartRequest)
            {
                throw new Exception("Wrong task type");
            }

            // A caller-supplied Guid is kept; otherwise an upper-case Guid is generated. This same
            // value keys the task, its parameters and its attachments.
            var guid = string.IsNullOrEmpty(task.Guid) ? Guid.NewGuid().ToString().ToUpper() : task.Guid;

            // Group-rule assignment is refused outright, and the group fields are also forced to
            // null below, so a new part request can only have a user assignee.
            if (!string.IsNullOrEmpty(task.AssigneeRuleGroupGuid))
            {
                throw new Exception("AssigneeRuleGroup for PartRequest not supported");
            }

            // Made non-null so that the key lookups and attachment reads below never run on a null
            // list.
            if (task.SystemParameters == null)
            {
                task.SystemParameters = new List<TaskKeyValuePair>();
            }

            // The RequiredToDate key is matched case-sensitively. Its value is parsed with
            // Convert.ToDateTime under the current culture, so text that cannot be parsed throws
            // and nothing is saved. The time of day is dropped, and because the new DateTime has
            // Kind Unspecified, "O" writes it as yyyy-MM-ddT00:00:00.0000000 with no offset.
            var requiredToDate = task.SystemParameters.FirstOrDefault(x => x.Key.Equals("RequiredToDate"));
            if (requiredToDate != null && !string.IsNullOrEmpty(requiredToDate.Value))
            {
                var dateTime = Convert.ToDateTime(requiredToDate.Value);
                requiredToDate.Value = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day).ToString("O");
            }

            // A missing Hrid is stored as a single space; listings show GetTaskHrid's PR-{Id}
            // instead. A TaskStateId that is not positive falls back to GetFirstOpenedState, which
            // throws before anything is added if no New state exists. An empty assignee becomes
            // null.
            var tblTask = new TblTask
            {
                Guid = guid,
                Hrid = string.IsNullOrEmpty(task.Hrid) ? " " : task.Hrid,
                Description = task.Description,
                CreatedAt = DateTime.UtcNow,
                CreatedByGuid = User.UserId,
                LastModifiedAt = DateTime.UtcNow,
                LastModifiedByGuid = User.UserId,
                ObjectGuid = task.ObjectGuid,
                TaskState = task.TaskStateId > 0 ? task.TaskStateId : GetFirstOpenedState(),
                TaskType = (int)task.TaskType,
                AssigneeUserGuid =
                    string.IsNullOrEmpty(task.AssigneeUserGuid) ? null : task.AssigneeUserGuid,
                AssigneeGroupGuid = null,
                AssigneeRuleGroupGuid = null,
                Parameters = GetTaskParameters(guid, task.Parameters, task.SystemParameters),
            };

            Context.TblTasks.Add(tblTask);

            // Attachment lists are read from the system parameters by exact key. A missing key
            // gives an empty string, not null.
            UpdateAttachments(guid, GetValueByKey(task.SystemParameters, "AttachmentsForAdd"),
                GetValueByKey(task.SystemParameters, "AttachmentsForDelete"));

            // After the insert, the entity is reloaded and its parameters, creator and assignee
            // navigations are loaded explicitly, so they reflect the stored rows before the task
            // is read back.
            Context.SaveChanges();
            Context.Entry(tblTask).Reload();
            Context.Entry(tblTask).Collection(c => c.Parameters).Load();
            Context.Entry(tblTask).Reference(c => c.CreatedByUser).Load();
            Context.Entry(tblTask).Reference(c => c.AssigneeUser).Load();
            Context.Entry(tblTask).Reference(c => c.AssigneeGroup).Load();
            Context.Entry(tblTask).Reference(c => c.AssigneeRuleGroup).Load();

            // The returned task is fetched again by Guid rather than built from the request. A
            // null result means the saved row could not be read back.
            var requestItem = GetTaskByGuid(tblTask.Guid);

            if (requestItem == null)
            {
                throw new Exception("Task created but not found in database");
            }

            // An empty string is used here so that the log line shows empty quotes rather than a
            // null.
            var assigneeUserGuid = string.Empty;
            if (!string.IsNullOrEmpty(task.AssigneeUserGuid))
            {
                assigneeUserGuid = task.AssigneeUserGuid;

            }
            NLogHelper.Info($"Task GUID='{tblTask.Guid}' with AsigneeGuid='{assigneeUserGuid}' has been added");

            // Runs only after a successful save; any exception thrown earlier skips it.
            CleanTemporaryFiles();

            return requestItem;
        }

        /// <summary>
        /// The order matters: validate, load the stored task with its parameters, check rights,
        /// diff the plain fields, report component-type and part changes, then apply assignee and
        /// parameter updates, save, and only then post the event. All differences go into one
        /// changes list that is shared by the stream entry and the event.
        /// </summary>
        public override void UpdateTask(TaskBase task)
        {
            if (task == null)
            {
                throw new Exception("Part Request is null");
            }

            var changes = new List<TaskStreamItemChange>();

            // Normalized so that UpdateParameters can iterate the list. Without this, a null list
            // would throw there.
            if (task.Parameters == null)
            {
                task.Parameters = new List<TaskKeyValuePair>();
            }

            // Parameters are included because UpdateParameters edits and deletes rows in this
            // tracked collection directly.
            var originalTask = Context.TblTasks.Include(m => m.Parameters).FirstOrDefault(m => m.Guid == task.Guid);
            if (originalTask == null)
            {
                throw new Exception("Part Request not found");
            }

            // Rights are checked against the stored creator and assignee, not the submitted ones,
            // so changing the assignee in the request does not affect this check.
            if (!GetCanEdit(originalTask.CreatedByGuid, originalTask.AssigneeUserGuid, GetLibrariansGroupGuid()))
            {
                throw new Exception("You have no rights to edit Part Request");
            }

            if (task.Description != originalTask.Description)
            {
                TasksUtils.AddChanges(changes, "Description", originalTask.Description, task.Description);
                originalTask.Description = task.Description;
            }

            // Both state names are looked up only for the change record. A missing row is shown as
            // "Unknown Request State" instead of failing, and the new id is stored even when no
            // state row matches it.
            if (task.TaskStateId != originalTask.TaskState)
            {
                var tblTaskStateNew = Context.TblTaskStates.FirstOrDefault(m => m.Id == task.TaskStateId);
                var newTaskStateHrid = tblTaskStateNew == null
                    ? $"Unknown Request State"
                    : tblTaskStateNew.Hrid;

                var tblTaskStateOld = Context.TblTaskStates.FirstOrDefault(m => m.Id == originalTask.TaskState);
                var oldTaskStateHrid = tblTaskStateOld == null
                    ? $"Unknown Request State"
                    : tblTaskStateOld.Hrid;

                TasksUtils.AddChanges(changes, "State", oldTaskStateHrid, newTaskStateHrid);
                originalTask.TaskState = task.TaskStateId;
            }

            // User names come from the identity service with the caller's session. An empty id
            // gives "", an id with no user gives "[Not found]". Only the change is recorded here;
            // the assignee itself is written below.
            if (task.AssigneeUserGuid != originalTask.AssigneeUserGuid)
            {
                var client = new IDSClient(AppsServerConfigWrapper.Instance.IndetityServiceUrl)
                {
                    SessionID = SessionId
                };

                var originalAssigneeUserName = string.IsNullOrEmpty(originalTask.AssigneeUserGuid)
                    ? string.Empty
                    : (client.GetUserById(originalTask.AssigneeUserGuid) == null
                        ? "[Not found]"
                        : client.GetUserById(originalTask.AssigneeUserGuid).UserName);

                var assigneeUserName = string.IsNullOrEmpty(task.AssigneeUserGuid)
                    ? string.Empty
                    : (client.GetUserById(task.AssigneeUserGuid) == null
                        ? "[Not found]"
                        : client.GetUserById(task.AssigneeUserGuid).UserName);

                TasksUtils.AddChanges(changes, "Assignee", originalAssigneeUserName, assigneeUserName);
            }

            // These two must run before UpdateParameters, because they read the old TagGuid and
            // Parts values from originalTask.Parameters, which that call overwrites or deletes.
            ReportChangeComponentType(originalTask, task, changes);
            ReportChangePartList(originalTask, task, changes);
            
            // An empty assignee becomes null, and both group fields are cleared on every update,
            // so an updated part request only ever carries a user assignee.
            originalTask.AssigneeUserGuid = string.IsNullOrEmpty(task.AssigneeUserGuid)
                    ? null
                    : task.AssigneeUserGuid;

            originalTask.AssigneeGroupGuid = null;
            originalTask.AssigneeRuleGroupGuid = null;
            originalTask.ObjectGuid = task.ObjectGuid;
            originalTask.LastModifiedByGuid = User.UserId;
            originalTask.LastModifiedAt = DateTime.UtcNow;

            // The user pass and the system pass each touch only stored rows with the same
            // IsSystemParam flag, so a key present in one set is never removed by the other pass.
            UpdateParameters(originalTask.Guid, originalTask.Parameters, task.Parameters, false, changes);

            // Normalized before the system pass and the Comment lookup, both of which iterate this
            // list.
            if (task.SystemParameters == null)
            {
                task.SystemParameters = new List<TaskKeyValuePair>();
            }
            UpdateParameters(originalTask.Guid, originalTask.Parameters, task.SystemParameters, true, changes);

            // The Comment key is matched case-insensitively. UpdateParameters keeps it out of the
            // stored parameters, and it serves only as the message for the stream and the event.
            var comment = task.SystemParameters.FirstOrDefault(m => m.Key.Equals("Comment", StringComparison.InvariantCultureIgnoreCase));
            var msg = comment == null
                ? string.Empty
                : comment.Value;

            AddStream(task.Guid, changes, msg);

            UpdateAttachments(originalTask.Guid, GetValueByKey(task.SystemParameters, "AttachmentsForAdd"),
                GetValueByKey(task.SystemParameters, "AttachmentsForDelete"));

            // This single save persists the field edits, the new parameter rows and the rows
            // marked Deleted in UpdateParameters.
            Context.SaveChanges();

            // The event is posted only after the save succeeds. PushEdsEventUpdate logs its own
            // failures instead of throwing, so they cannot undo the saved update.
            PushEdsEventUpdate(originalTask, msg, changes);

            CleanTemporaryFiles();
        }

        /// <summary>
        /// Compares the stored and submitted "Parts" JSON lists by part Key and reports names by
        /// Value. For example, old parts {A:"Resistor", B:"Cap"} and new parts {B:"Cap", C:"Diode"}
        /// give one "Part" change "Resistor"→"" and one ""→"Diode". A part whose Key stays the same
        /// but whose Value changes is not listed here.
        /// </summary>
        private void ReportChangePartList(TblTask originalTask, TaskBase task, List<TaskStreamItemChange> changes)
        {
            try
            {
                var oldPartListJson = GetValueByKey(originalTask.Parameters, "Parts");
                var newPartListJson = GetValueByKey(task.SystemParameters, "Parts");

                // A missing or empty value counts as an empty list, so a request with no parts yet
                // reports every new part as added.
                var oldPartList = string.IsNullOrEmpty(oldPartListJson) ? new List<Part>() : JsonConvert.DeserializeObject<List<Part>>(oldPartListJson);
                var newPartList = string.IsNullOrEmpty(newPartListJson) ? new List<Part>() : JsonConvert.DeserializeObject<List<Part>>(newPartListJson);

                var removedParts = new List<string>();
                var addedPart = new List<string>();

                foreach (var part in oldPartList)
                {
                    if (newPartList.Any(x => x.Key.Equals(part.Key))) continue;
                    removedParts.Add(part.Value);
                }

                foreach (var part in newPartList)
                {
                    if (oldPartList.Any(x => x.Key.Equals(part.Key))) continue;
                    addedPart.Add(part.Value);
                }

                if (removedParts.Any())
                {
                    var oldValue = string.Join(", ", removedParts);
                    TasksUtils.AddChanges(changes, "Part", oldValue, string.Empty);
                }

                if (addedPart.Any())
                {
                    var newValue = string.Join(", ", addedPart);
                    TasksUtils.AddChanges(changes, "Part", string.Empty, newValue);
                }
            }
            catch (Exception e)
            {
                // Malformed JSON or any other error is logged and swallowed, so the update goes on
                // without part entries.
                NLogHelper.Error(e);
            }
        }

        public override TaskUserPossibleActions[] GetPossibleActionsList(string guids, TaskType taskType)
        {
            // Not offered for part requests; every call throws.
            throw new NotSupportedException();
        }

        public override void PushEdsEventCreate(TblTask task, string message)
        {
            try
            {
                // Notifies the creator, plus the assignee if there is one, as target users, and
                // always adds the librarian groups as target roles. Any failure is only logged.
                var eventHelper = new EventHelper(SessionId);
                var eventData = GetEventData("PartRequestCreate", task, message);

                var targetUserGuids = new List<string> { task.CreatedByGuid };

                if (!string.IsNullOrEmpty(task.AssigneeUserGuid))
                {
                    targetUserGuids.Add(task.AssigneeUserGuid);
                }
                eventData.TargetUserGuids = string.Join(",", targetUserGuids);
                eventData.TargetRoleGuids = GetLibrariansGroupGuid();
                eventHelper.PostEvent(eventData);
            }
            catch (Exception e)
            {
                NLogHelper.Error("Method PushEdsEventCreate: TaskGuid: {0}, Error: {1}",
                    task != null ? task.Guid : "null", NLogHelper.GetExceptionDetails(e));
            }
        }

        public override AllowedAssigns GetAllowedAssigns(string taskGuid)
        {
            // Lists the users who may be assigned: every member of the librarian groups except the
            // configured system user.
            var assigns = new AllowedAssigns();

            var librariansRoleId = GetLibrariansGroupGuid();

            var idsClient =
                new IDSClient(AppsServerConfigWrapper.Instance.IndetityServiceUrl);

            // Signs in with the system account from configuration, not with the caller's session,
            // so the group lookup does not depend on the caller's own rights.
            var loginResult = idsClient.Login(AppsServerConfigWrapper.Instance.SystemUserName,
                AppsServerConfigWrapper.Instance.SystemUserPassword, true);
            idsClient.SessionID = loginResult.SessionId;

            var systemUserName = AppsServerConfigWrapper.Instance.SystemUserName;

            var librariansRoles = librariansRoleId.Split(',').ToList();

            // Builds an OR filter over the group ids. For example, "g1,g2" becomes @GUID = "g1" ||
            // @GUID = "g2".
            var query = string.Join(" || ",
                librariansRoles.Select(x => string.Format("@GUID = \"{0}\"", x)));

            var librariansGroup = idsClient.GetGroups(query, string.Empty, 100, 0, true);

            // The members of all matched groups are flattened without removing duplicates, so a
            // user who belongs to two librarian groups appears twice.
            assigns.Users =
                librariansGroup.Items.SelectMany(m => m.Users)
                    .Where(m => !m.UserName.Equals(systemUserName))
                    .Select(m => new TaskKeyValuePair { Key = m.Guid, Value = m.UserName }).ToArray();

            return assigns;
        }

        /// <summary>
        /// These overrides have empty bodies, so nothing is posted through them for
        /// create-from-TaskExt, assignee change, complete, reject or cancel.
        /// </summary>
        public override void PushEdsEventCreate(TaskExt task, string message)
        { }

        public override void PushEdsEventAssigneeChange(TblTask task, string message)
        { }

        public override void PushEdsEventComplete(TblTask task, string message)
        { }

        public override void PushEdsEventReject(TblTask task, string message)
        { }

        public override void PushEdsEventCancel(TblTask task, string message)
        { }

        public override string GetTaskHrid(TblTask task)
        {
            // Built from the database Id with the invariant culture, so Id 42 gives "PR-42".
            return string.Format("PR-{0}", task.Id.ToString(CultureInfo.InvariantCulture));
        }

        protected void PushEdsEventUpdate(TblTask task, string message, List<TaskStreamItemChange> changes)
        {
            try
            {
                // Returns without posting when there is neither a comment nor any recorded change,
                // so a save that changed nothing produces no event.
                if (string.IsNullOrEmpty(message))
                {
                    if (changes == null || !changes.Any())
                    {
                        return;
                    }
                }

                var eventHelper = new EventHelper(SessionId);
                var eventData = GetEventData("PartRequestUpdate", task, message);

                // The creator is always a target. If the request has an assignee, the assignee is
                // added as a target user; if not, the librarian groups become the target roles, so
                // an unassigned request still reaches the librarians.
                var targetUserGuids = new List<string> { task.CreatedByGuid };

                if (!string.IsNullOrEmpty(task.AssigneeUserGuid))
                {
                    targetUserGuids.Add(task.AssigneeUserGuid);
                }
                else
                {
                    eventData.TargetRoleGuids = GetLibrariansGroupGuid();
                }

                eventData.TargetUserGuids = string.Join(",", targetUserGuids);
                eventData.Changes = changes;
                eventHelper.PostEvent(eventData);
            }
            catch (Exception e)
            {
                NLogHelper.Error("Method PushEdsEventUpdate: TaskGuid: {0}, Error: {1}",
                    task != null ? task.Guid : "null", NLogHelper.GetExceptionDetails(e));
            }
        }

        protected override Dictionary<string, string> GetAdditionalFields(TblTask task)
        {
            // The only extra field supplied for part requests is ObjectGuid.
            return new Dictionary<string, string>
            {
                {"ObjectGuid", task.ObjectGuid}
            };
        }

        /// <summary>
        /// When TagGuid differs, all tags are fetched from the vault service with the caller's
        /// session, and both Guids are turned into tag HRIDs for a "Component Type" change. An
        /// empty or unmatched Guid shows as an empty name. Errors are logged and swallowed, so the
        /// update continues without this entry.
        /// </summary>
        private void ReportChangeComponentType(TblTask originalTask, TaskBase task, List<TaskStreamItemChange> changes)
        {
            try
            {
                var oldComponentTypeGuid = GetValueByKey(originalTask.Parameters, "TagGuid") ?? string.Empty;
                var newComponentTypeGuid = GetValueByKey(task.SystemParameters, "TagGuid") ?? string.Empty;

                if (!oldComponentTypeGuid.Equals(newComponentTypeGuid))
                {
                    var client = new VaultClient(AppsServerConfigWrapper.Instance.VaultServiceUrl);
                    client.Login(SessionId);

                    var tags = client.GetTags("", null);
                    var oldTag = string.IsNullOrEmpty(oldComponentTypeGuid)
                        ? string.Empty
                        : (tags.FirstOrDefault(x => x.GUID.Equals(oldComponentTypeGuid)) == null
                            ? string.Empty
                            : tags.FirstOrDefault(x => x.GUID.Equals(oldComponentTypeGuid)).HRID);
                    var newTag = string.IsNullOrEmpty(newComponentTypeGuid)
                        ? string.Empty
                        : (tags.FirstOrDefault(x => x.GUID.Equals(newComponentTypeGuid)) == null
                            ? string.Empty
                            : tags.FirstOrDefault(x => x.GUID.Equals(newComponentTypeGuid)).HRID);

                    TasksUtils.AddChanges(changes, "Component Type", oldTag, newTag);
                }
            }
            catch (Exception exception)
            {
                NLogHelper.Error(exception);
            }
        }

        /// <summary>
        /// Returns an empty string, never null, when the list is null or empty or when no item has
        /// the key. Keys are matched case-sensitively, and with duplicate keys the first item wins.
        /// </summary>
        private string GetValueByKey(List<TaskKeyValuePair> parameters, string key)
        {
            return parameters == null || parameters.Count == 0
                ? string.Empty
                : parameters.FirstOrDefault(x => x.Key.Equals(key)) == null
                    ? string.Empty
                    : parameters.FirstOrDefault(x => x.Key.Equals(key)).Value;
        }

        /// <summary>
        /// Same lookup over stored rows. It does not filter on IsSystemParam, so the first row with
        /// that name wins, whether it is a system row or not.
        /// </summary>
        private string GetValueByKey(ICollection<TblTaskParam> parameters, string key)
        {
            return parameters == null || parameters.Count == 0
                ? string.Empty
                : parameters.FirstOrDefault(x => x.ParamName.Equals(key)) == null
                    ? string.Empty
                    : parameters.FirstOrDefault(x => x.ParamName.Equals(key)).ParamValue;
        }

        /// <summary>
        /// Works in two passes over one IsSystemParam kind. The first adds or updates a stored row
        /// for each incoming key; the second deletes stored rows with no incoming key. Keys are
        /// compared case-insensitively. For example, stored {Color:"red", Size:"M"} and incoming
        /// {color:"blue"} give Color "red"→"blue" in the first pass and Size "M"→"" with a delete
        /// in the second. Rows updated or added in the first pass already match in the second pass,
        /// so no change is recorded twice.
        /// </summary>
        private void UpdateParameters(string taskGuid, ICollection<TblTaskParam> existingParameters, List<TaskKeyValuePair> newParameters, bool isSystemParam, List<TaskStreamItemChange> changes)
        {
            if (isSystemParam)
            {
                // These keys are instructions for a single request, not values to keep, so they
                // are removed before the diff. Otherwise they would be stored, and then deleted on
                // the next update.
                newParameters = newParameters.Where(m => !m.Key.Equals("Comment", StringComparison.InvariantCultureIgnoreCase)
                    && !m.Key.Equals("AttachmentsForAdd", StringComparison.InvariantCultureIgnoreCase)
                    && !m.Key.Equals("AttachmentsForDelete", StringComparison.InvariantCultureIgnoreCase)).ToList();
            }

            foreach (var param in newParameters)
            {
                var existingParam = existingParameters.FirstOrDefault(m =>
                    m.IsSystemParam == isSystemParam &&
                    m.ParamName.Equals(param.Key, StringComparison.InvariantCultureIgnoreCase));

                if (existingParam == null)
                {
                    existingParameters.Add(new TblTaskParam
                    {
                        Guid = Guid.NewGuid().ToString().ToUpper(),
                        CreatedByGuid = User.UserId,
                        LastModifiedByGuid = User.UserId,
                        CreatedAt = DateTime.UtcNow,
                        LastModifiedAt = DateTime.UtcNow,
                        TaskGuid = taskGuid,
                        ParamName = param.Key,
                        ParamValue = param.Value,
                        IsSystemParam = isSystemParam
                    });

                    TasksUtils.AddChanges(changes, param.Key, string.Empty, param.Value);
                }
                else if (existingParam.ParamValue != param.Value)
                {
                    TasksUtils.AddChanges(changes, param.Key, existingParam.ParamValue, param.Value);
                    existingParam.ParamValue = param.Value;
                    existingParam.LastModifiedAt = DateTime.UtcNow;
                    existingParam.LastModifiedByGuid = User.UserId;
                }
            }

            // The loop iterates a copy, so changing a row's entity state inside it does not alter
            // the sequence being enumerated. A deleted row is only marked here; it is removed when
            // SaveChanges runs.
            foreach (var param in existingParameters.Where(m => m.IsSystemParam == isSystemParam).ToList())
            {
                var newParam = newParameters.FirstOrDefault(m => m.Key.Equals(param.ParamName, StringComparison.InvariantCultureIgnoreCase));

                if (newParam == null)
                {
                    TasksUtils.AddChanges(changes, param.ParamName, param.ParamValue, string.Empty);
                    Context.Entry(param).State = EntityState.Deleted;
                }
                else if (newParam.Value != param.ParamValue)
                {
                    TasksUtils.AddChanges(changes, param.ParamName, param.ParamValue, newParam.Value);
                    param.ParamValue = newParam.Value;
                    param.LastModifiedAt = DateTime.UtcNow;
                    param.LastModifiedByGuid = User.UserId;
                }
            }
        }

        /// <summary>
        /// The first opened state is the one with StateType New and the lowest Sorting value.
        /// </summary>
        private int GetFirstOpenedState()
        {
            var tblTaskState = Context.TblTaskStates.Where(m => m.StateType == (int)TaskStateBaseType.New).OrderBy(m => m.Sorting).FirstOrDefault();

            // With no New state configured, AddTask fails here before anything is added to the
            // context.
            if (tblTaskState == null)
            {
                throw new Exception("You should add minimum one opened Request State!");
            }

            return tblTaskState.Id;
        }

        /// <summary>
        /// The creator and the assignee are matched case-insensitively against the current user id.
        /// A null assignee never matches, because Equals with null returns false.
        /// </summary>
        public bool GetCanEdit(string taskCreatorId, string taskAssigneeId, string librariansRoleId)
        {
            if (User.UserId.Equals(taskCreatorId, StringComparison.InvariantCultureIgnoreCase)
                || User.UserId.Equals(taskAssigneeId, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            // Intersect uses the default string comparer, so group ids must match exactly in case,
            // unlike the user id checks above.
            var userGroups = GetGroups(User.Groups).ToList();

            // Otherwise the user must belong to one of the comma-separated librarian groups in
            // librariansRoleId.
            return librariansRoleId.Split(',').Intersect(userGroups).Any();
        }
    }
}
