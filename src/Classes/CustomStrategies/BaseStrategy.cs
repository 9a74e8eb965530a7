/*
 * Serves as the shared base for task strategies. Init stores the session, user and data context,
 * the abstract members declare the task operations each strategy supplies, and the helpers below
 * do the shared work. Assignment rules are found in two steps: a raw SQL query that needs one
 * applience row per search criterion returns rule GUIDs, and those are joined in memory with rules
 * loaded together with their groups. Task searches build an Entity Framework query from the search
 * parameters, write the defaulted page size and the total count back into the ref parameters, and
 * return one page ordered by last modification. Assignee checks and assignee objects cover a
 * direct user, a direct group, or a rule group whose data rows list users and groups.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.TaskUserPossibleActions;
using Melnotro.DxpAppServer.TasksService.Data;
using Melnotro.Sdk.DxpAppServer;
using Newtonsoft.Json;

namespace Melnotro.DxpAppServer.TasksService.Classes.CustomStrategies
{
    public abstract class BaseStrategy : ICustomStrategy
    {
        public abstract void SetCompleteState(string taskGuid);
        public abstract TaskBase[] GetTasks(ref TaskSearchParams searchParams);
        public abstract TaskBase GetTaskByGuid(string guid);
        public abstract TaskBase AddTask(TaskBase task);
        public abstract TaskUserPossibleActions[] GetPossibleActionsList(string guids, TaskType taskType);
        public abstract void PushEdsEventCreate(TblTask task, string message);
        public abstract void PushEdsEventAssigneeChange(TblTask task, string message);
        public abstract void PushEdsEventComplete(TblTask task, string message);
        public abstract void PushEdsEventReject(TblTask task, string message);
        public abstract void PushEdsEventCancel(TblTask task, string message);

        /// <summary>
        /// These are set only by Init. Context is read by SearchTasks and GetTask, and User is read
        /// by the current-user filter in SearchTasks.
        /// </summary>
        protected IDSUser User { get; set; }
        protected DataContext Context { get; set; }
        protected string SessionId { get; private set; }

        public static IEnumerable<TblTaskAssignmentRule> GetAssignmentRulesQuery(DataContext context, TaskAssignmentRuleSearchApplience[] appliences)
        {
            // AsEnumerable loads every rule and its included groups into memory, so the join with
            // the GUID list runs in memory and not in the database. Because the SQL uses DISTINCT,
            // each rule is returned at most once.
            var query = context.TblTaskAssignmentRules
                .Include(m => m.Appliences)
                .Include(m => m.Groups.Select(g => g.Data))
                .Include(m => m.Groups.Select(g => g.Data.Select(d => d.User)))
                .Include(m => m.Groups.Select(g => g.Data.Select(d => d.Group)))
                .AsEnumerable()
                .Join(context.Database.SqlQuery<string>(GetAssignmentRulesGuidsByAppliencesSql(appliences)),
                    linqRule => linqRule.Guid,
                    linqRuleGuids => linqRuleGuids,
                    (linqRule, linqRuleGuids) => linqRule);

            return query;
        }

        public static string GetAssignmentRulesGuidsByAppliencesSql(TaskAssignmentRuleSearchApplience[] appliences)
        {
            // With two criteria the result is "… INNER JOIN … P0 … INNER JOIN … P1 … WHERE
            // P0.ATTRNAME = 'a' AND P0.ATTRVALUE = 'x' AND P1.ATTRNAME = 'b' AND P1.ATTRVALUE IN
            // ('y','z')". Each criterion gets its own alias, so a rule matches only if it has a
            // matching applience row for every criterion.
            var sql = "SELECT DISTINCT A.GUID FROM TASK_ASSIGNMENTRULE A ";

            const string joinAppliencesFormat = "INNER JOIN TASK_ASSIGNMENTRULEAPPLIENCE P{0} ON A.GUID = P{0}.ASSIGNMENTRULEGUID";
            const string appliencesConditionFormat = "P{0}.ATTRNAME = '{1}' AND P{0}.ATTRVALUE {2}";

            var joinAppliencesSqlArray = new List<string>();
            var appliencesConditionSqlArray = new List<string>();
            for (var i = 0; i < appliences.Count(); i++)
            {
                joinAppliencesSqlArray.Add(String.Format(joinAppliencesFormat, i));
                appliencesConditionSqlArray.Add(String.Format(appliencesConditionFormat, i, EscapeSqlLiteral(appliences[i].AttrName), ParseAttrValues(appliences[i].AttrValues)));
            }

            // When there are no criteria, no joins and no WHERE clause are added, so the query
            // returns the GUID of every rule.
            if (appliences.Any())
            {
                sql += String.Join(" ", joinAppliencesSqlArray) + " WHERE " + String.Join(" AND ", appliencesConditionSqlArray);
            }

            return sql;
        }

        /// <summary>
        /// Returns true when the task is assigned to the user directly, to one of the user's
        /// groups, or to a rule group whose data lists the user or one of those groups. A null task
        /// returns false.
        /// </summary>
        public static bool GetUserIsAssignee(TblTask task, IDSUser user)
        {
            if (task == null)
            {
                return false;
            }

            // The group ids are read from the user's assets, not from the membership table that
            // SearchTasks queries.
            var groups = GetGroups(user.Groups).ToList();

            if (task.AssigneeUserGuid == user.UserId || groups.Contains(task.AssigneeGroupGuid))
            {
                return true;
            }
            else if (task.AssigneeRuleGroup != null)
            {
                if (task.AssigneeRuleGroup.Data.Select(d => d.UserGuid).Contains(user.UserId) || task.AssigneeRuleGroup.Data.Select(d => d.GroupGuid).Intersect(groups).Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Call this before any instance method that reads Context or User, because they are unset
        /// until then.
        /// </summary>
        public virtual void Init(string sessionId, IDSUser user, DataContext context)
        {
            SessionId = sessionId;
            User = user;
            Context = context;
        }

        protected static IEnumerable<string> GetGroups(IDSAssets groups)
        {
            // Each asset is a set of name/value pairs, and the value of its first "GroupId" pair
            // is taken. First throws if an asset has no such pair.
            return groups.Select(t => t.First(p => p.Name == "GroupId").Value).ToList();
        }

        /// <summary>
        /// The branches are checked in order: user, then group, then rule group. A task with none
        /// of them yields a TaskAssignee with default fields. A rule group whose Data is null keeps
        /// its guid and hrid but leaves Users and Groups unset.
        /// </summary>
        protected TaskAssignee GetAssignee(TblTask task)
        {
            var assignee = new TaskAssignee();

            if (task.AssigneeUser != null)
            {
                assignee.RuleGroupGuid = String.Empty;
                assignee.RuleGroupHrid = String.Empty;
                assignee.Users = new[] { new TaskAssigneeItem { Guid = task.AssigneeUser.Guid, Hrid = task.AssigneeUser.UserName } };
            }
            else if (task.AssigneeGroup != null)
            {
                assignee.RuleGroupGuid = String.Empty;
                assignee.RuleGroupHrid = String.Empty;
                assignee.Groups = new[] { new TaskAssigneeItem { Guid = task.AssigneeGroup.Guid, Hrid = task.AssigneeGroup.Name } };
            }
            else if (task.AssigneeRuleGroup != null)
            {
                assignee.RuleGroupGuid = task.AssigneeRuleGroup.Guid;
                assignee.RuleGroupHrid = task.AssigneeRuleGroup.Hrid;

                if (task.AssigneeRuleGroup.Data != null)
                {
                    assignee.Users = task.AssigneeRuleGroup.Data.Where(m => m.User != null).Select(m => new TaskAssigneeItem { Guid = m.User.Guid, Hrid = m.User.UserName }).ToArray();
                    assignee.Groups = task.AssigneeRuleGroup.Data.Where(m => m.Group != null).Select(m => new TaskAssigneeItem { Guid = m.Group.Guid, Hrid = m.Group.Name }).ToArray();
                }
            }

            return assignee;
        }

        /// <summary>
        /// When taskGuid is given, the filtered query is returned at once, without paging or
        /// ordering and without touching searchParams. Otherwise each set filter narrows the query
        /// further, so all filters must hold together.
        /// </summary>
        protected IQueryable<T> SearchTasks<T>(ref TaskSearchParams searchParams, string taskGuid = null) where T : TblTask
        {
            IQueryable<T> linqTaskQuery = Context.TblTasks.OfType<T>()
                .Include(m => m.CreatedByUser)
                .Include(m => m.AssigneeUser)
                .Include(m => m.AssigneeGroup)
                .Include(m => m.AssigneeRuleGroup.Data)
                .Include(m => m.AssigneeRuleGroup.Data.Select(d => d.User))
                .Include(m => m.AssigneeRuleGroup.Data.Select(d => d.Group))
                .Select(linqTaskItem => linqTaskItem);

            if (!String.IsNullOrEmpty(taskGuid))
            {
                linqTaskQuery = linqTaskQuery.Where(linqTaskItem => linqTaskItem.Guid == taskGuid);
                return linqTaskQuery;
            }
            else
            {
                if (searchParams.ItemsPerPage <= 0)
                {
                    // A zero or negative page size is replaced by 20, and the new value is written
                    // back to the caller through ref.
                    searchParams.ItemsPerPage = 20;
                }

                var assigneeUserGuid = searchParams.AssigneeUserGuid;
                if (!String.IsNullOrEmpty(assigneeUserGuid))
                {
                    // The active group memberships are loaded into a list first so that Contains
                    // can be translated into an SQL IN over those group GUIDs.
                    var userGroups = Context.Database.SqlQuery<string>("SELECT A.GROUPGUID FROM IDS_GROUPMEMBERSHIP A WHERE A.ACTIVE = 1 AND A.USERGUID = {0}", searchParams.AssigneeUserGuid).ToList();

                    linqTaskQuery = linqTaskQuery.Where(linqTaskItem => linqTaskItem.AssigneeUserGuid == assigneeUserGuid || userGroups.Contains(linqTaskItem.AssigneeGroupGuid) || linqTaskItem.AssigneeRuleGroup.Data.Any(m => m.UserGuid == assigneeUserGuid) || linqTaskItem.AssigneeRuleGroup.Data.Any(m => userGroups.Contains(m.GroupGuid)));
                }

                var creatorGuid = searchParams.CreatorGuid;
                if (!String.IsNullOrEmpty(creatorGuid))
                {
                    linqTaskQuery = linqTaskQuery.Where(linqTaskItem => linqTaskItem.CreatedByGuid == creatorGuid);
                }

                // This filter keeps tasks the current user created or is assigned to, directly or
                // through a group or rule group. It is combined by AND with the filters above.
                if (searchParams.GetTasksForCurrentUser)
                {
                    var userGroups = Context.Database.SqlQuery<string>("SELECT A.GROUPGUID FROM IDS_GROUPMEMBERSHIP A WHERE A.ACTIVE = 1 AND A.USERGUID = {0}", User.UserId).ToList();

                    linqTaskQuery = linqTaskQuery.Where(linqTaskItem => linqTaskItem.CreatedByGuid == User.UserId || ((
                                                                            linqTaskItem.AssigneeUserGuid == User.UserId ||
                                                                            userGroups.Contains(linqTaskItem.AssigneeGroupGuid) ||
                                                                            linqTaskItem.AssigneeRuleGroup.Data.Any(m => m.UserGuid == User.UserId) ||
                                                                            linqTaskItem.AssigneeRuleGroup.Data.Any(m => userGroups.Contains(m.GroupGuid)))));
                }

                if (searchParams.TaskStates == null)
                {
                    // A null state list becomes an empty array, and that array is visible to the
                    // caller after the call.
                    searchParams.TaskStates = new TaskStateType[] { };
                }

                // The enum values are cast to int to match TaskState. An empty list adds no state
                // filter.
                var taskStates = searchParams.TaskStates.Cast<int>().ToList();
                if (taskStates.Any())
                {
                    linqTaskQuery = linqTaskQuery.Where(linqTaskItem => taskStates.Contains(linqTaskItem.TaskState));
                }

                var objectGuid = searchParams.ObjectGuid;
                if (!String.IsNullOrEmpty(objectGuid))
                {
                    linqTaskQuery = linqTaskQuery.Where(linqTaskItem => linqTaskItem.ObjectGuid == objectGuid);
                }
            }

            // The count is taken before Skip and Take, so TotalRecords covers all matches and not
            // just this page. For example, PageIndex 2 with ItemsPerPage 20 skips 40 rows and
            // returns rows 41 to 60.
            searchParams.TotalRecords = linqTaskQuery.Count();
            var skipParam = searchParams.PageIndex * searchParams.ItemsPerPage;
            var taskItems = linqTaskQuery.OrderByDescending(m => m.LastModifiedAt)
                .Skip(skipParam).Take(searchParams.ItemsPerPage);

            return taskItems;
        }

        protected T GetTask<T>(string guid) where T : TblTask
        {
            // Returns null when no task has this guid or when the task is not of type T.
            var task = Context.TblTasks.OfType<T>().FirstOrDefault(m => m.Guid == guid);
            return task;
        }

        private static string ParseAttrValues(List<string> attrValues)
        {
            // One value gives "= 'x'"; two or more give "IN ('x','y')"; none gives "IN (NULL)",
            // which matches no row.
            if (attrValues.Count == 1)
            {
                return String.Format(" = '{0}'", EscapeSqlLiteral(attrValues[0]));
            }
            else if (attrValues.Count == 0)
            {
                return " IN (NULL)";
            }
            else
            {
                return String.Format(" IN ({0})", String.Join(",", attrValues.Select(v => "'" + EscapeSqlLiteral(v) + "'")));
            }
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote, so it's becomes it''s inside the quoted literal. A null
            // value stays null, and String.Format renders it as empty text.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
