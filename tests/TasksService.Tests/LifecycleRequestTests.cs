/*
 * Calls the service class in-process against the shared database and covers the whole life of a
 * lifecycle change request: creation and assignee choice, search and paging, the actions each user
 * is offered, approval through successive groups, rejection, cancellation, deletion and the
 * message stream. Each test builds its own revision and transition through the fixture, so the
 * rules it adds match only its own tasks. Event checks count the lines of the event log before an
 * action and then read only the lines written after it.
 */
using System;
using System.Linq;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Xunit;
using static TasksService.Tests.TestDatabase;
using Service = Melnotro.DxpAppServer.TasksService.TasksService;

namespace TasksService.Tests
{
    /// <summary>Lifecycle change requests through the web service, as its clients call it.</summary>
    [Collection("database")]
    public class LifecycleRequestTests
    {
        /// <summary>
        /// xUnit injects the collection's single fixture. The tests need it for NewRevision and
        /// NewTransition, which are instance methods.
        /// </summary>
        private readonly TestDatabase db;

        public LifecycleRequestTests(TestDatabase db)
        {
            this.db = db;
        }

        /// <summary>
        /// Each use constructs a new service object, so no test shares one instance between calls.
        /// </summary>
        private static Service Service => new Service();

        /// <summary>A request on a new revision whose rule has a design group, then a quality group.</summary>
        private (string Task, string Revision, string Transition) RuleRequest()
        {
            var revision = db.NewRevision();
            var transition = db.NewTransition();
            // Requester belongs to neither group, so the first group by Sorting, Design (whose
            // member is Designer), becomes the assignee. Quality with Inspector is next in line.
            Service.AddAssignmentRule(Admin, Rule(transition, Group("Design", 1, DesignGroup), Group("Quality", 2, QualityGroup, Inspector)));
            return (Service.AddTask(Requester, Request(revision, transition)).Guid, revision, transition);
        }

        /// <summary>
        /// The cast throws InvalidCastException if the service returns some other TaskBase type for
        /// the GUID.
        /// </summary>
        private static TaskLifecycleRequestExt Get(string session, string task) => (TaskLifecycleRequestExt)Service.GetTaskByGuid(session, task);

        private static TaskBase[] Search(string session, TaskSearchParams searchParams)
        {
            // This overwrites whatever TaskType the caller set. The parameter is passed by ref
            // because the service writes TotalRecords and ItemsPerPage back into it.
            searchParams.TaskType = TaskType.LyfeCycleChangeRequest;
            return Service.GetTasks(session, ref searchParams);
        }

        [Fact]
        public void GetTasks_ReturnsNoTasksAndTheCountForAnEmptySearch_AndRefusesAnUnknownSession()
        {
            // A fresh ObjectGuid matches nothing, which gives an empty result. ItemsPerPage, left
            // unset, comes back as 20.
            var searchParams = new TaskSearchParams { TaskType = TaskType.LyfeCycleChangeRequest, ObjectGuid = NewGuid() };

            var tasks = Service.GetTasks(Requester, ref searchParams);

            Assert.Empty(tasks);
            Assert.Equal(0, searchParams.TotalRecords);
            Assert.Equal(20, searchParams.ItemsPerPage);
            Assert.Equal("Invalid or expired Session.", Assert.Throws<ApplicationException>(() => Service.GetTasks(NewGuid(), ref searchParams)).Message);
        }

        [Fact]
        public void AddTask_AssignsTheFirstGroupThatNamesNeitherTheRequesterNorHisGroups_AndPostsTheCreateEvent()
        {
            var revision = db.NewRevision();
            var transition = db.NewTransition();
            // Own names Requester directly and Mine names his group, so both are skipped.
            // Requester's seeded membership in QualityGroup carries 0, yet Quality (Sorting 3) is
            // still picked ahead of Design (Sorting 4), so that membership does not count as his.
            Service.AddAssignmentRule(Admin, Rule(transition, Group("Own", 1, Requester), Group("Mine", 2, RequesterGroup),
                Group("Quality", 3, QualityGroup, Inspector), Group("Design", 4, DesignGroup)));
            var events = Events().Length;

            var task = Service.AddTask(Requester, Request(revision, transition));

            var stored = Get(Requester, task.Guid);
            Assert.Equal(TaskStateType.Awaiting, stored.TaskState);
            Assert.Equal("Quality", stored.Assignee.RuleGroupHrid);
            Assert.Equal(stored.AssigneeRuleGroupGuid, task.AssigneeRuleGroupGuid);
            // Exactly one event line is written. Its target users and roles are the Quality
            // group's members, and its state names come from the seeded In Work and Released rows.
            var created = Assert.Single(Events(events));
            Assert.Contains("\"Action\":\"LifecycleRequestCreate\"", created);
            Assert.Contains($"\"TargetUserGuids\":\"{Inspector}\"", created);
            Assert.Contains($"\"TargetRoleGuids\":\"{QualityGroup}\"", created);
            Assert.Contains("\"LifeCycleStateBeforeHrid\":\"In Work\",\"LifeCycleStateAfterHrid\":\"Released\"", created);
        }

        [Fact]
        public void AddTask_RefusesWithoutExactlyOneRuleOrWhenTheRequesterIsInEveryGroup_UnlessAnAssigneeIsGiven()
        {
            var revision = db.NewRevision();
            var noRule = db.NewTransition();
            Assert.Equal("Rules for assigning responsible users and roles not found",
                Assert.Throws<Exception>(() => Service.AddTask(Requester, Request(revision, noRule))).Message);

            var twoRules = db.NewTransition();
            Service.AddAssignmentRule(Admin, Rule(twoRules, Group("Design", 1, DesignGroup)));
            var second = Rule(twoRules, Group("Quality", 1, QualityGroup));
            // The second rule adds an extra Site condition, but it still matches the request
            // alongside the first rule, so the lookup finds two rules.
            second.Appliences = second.Appliences.Concat(new[] { new Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules.TaskAssignmentRuleApplience { AttrName = "Site", AttrValue = "North" } }).ToArray();
            Service.AddAssignmentRule(Admin, second);
            Assert.Equal("Found 2 rules for assigning responsible users and roles",
                Assert.Throws<Exception>(() => Service.AddTask(Requester, Request(revision, twoRules))).Message);

            var ownRule = db.NewTransition();
            // Requester is named in Own and also in Mine, so no group is left for him and the
            // request is refused.
            Service.AddAssignmentRule(Admin, Rule(ownRule, Group("Own", 1, Requester), Group("Mine", 2, RequesterGroup, Requester)));
            Assert.Equal("User requester is in all Approval Groups and should change lifecycle state directly without Approval Request",
                Assert.Throws<Exception>(() => Service.AddTask(Requester, Request(revision, ownRule))).Message);

            // An explicit assignee skips the rule lookup, so this succeeds on the transition that
            // has no rule at all, and no rule group is recorded.
            var direct = Service.AddTask(Requester, Request(revision, noRule, Designer));
            Assert.Equal(Designer, direct.AssigneeUserGuid);
            Assert.Null(direct.AssigneeRuleGroupGuid);
        }

        [Fact]
        public void GetTasks_FiltersByAssigneeCreatorCurrentUserStateAndObject_AndPages()
        {
            var revision = db.NewRevision();
            var transition = db.NewTransition();
            var byRule = RuleRequest().Task;
            var direct = Service.AddTask(Requester, Request(revision, transition, Designer)).Guid;
            // This moves the task from Designer to QualityGroup directly in the table, giving a
            // task that only group membership can match.
            TestDatabase.Execute("UPDATE TASK SET ASSIGNEEUSERGUID = NULL, ASSIGNEEGROUPGUID = @g WHERE GUID = @t", ("g", QualityGroup), ("t", direct));
            var byGroup = direct;
            // Created by Admin and then cancelled, so it is the one cancelled task on this
            // revision and is excluded from searches by creator Requester.
            var byAdmin = Service.AddTask(Admin, Request(revision, transition, Inspector)).Guid;
            Service.CancelTask(Admin, "no", byAdmin);

            // Searches run as Admin unless another session is given.
            string[] Guids(TaskSearchParams p, string session = Admin) => Search(session, p).Select(t => t.Guid).ToArray();

            Assert.Contains(byRule, Guids(new TaskSearchParams { AssigneeUserGuid = Designer }));
            Assert.DoesNotContain(byGroup, Guids(new TaskSearchParams { AssigneeUserGuid = Designer }));
            // Inspector matches byGroup through QualityGroup, while Requester's 0-flag membership
            // in that group does not match it (checked two lines below).
            Assert.Contains(byGroup, Guids(new TaskSearchParams { AssigneeUserGuid = Inspector }));
            Assert.Contains(byAdmin, Guids(new TaskSearchParams { AssigneeUserGuid = Inspector }));
            Assert.DoesNotContain(byGroup, Guids(new TaskSearchParams { AssigneeUserGuid = Requester }));
            Assert.DoesNotContain(byAdmin, Guids(new TaskSearchParams { CreatorGuid = Requester }));
            Assert.Contains(byRule, Guids(new TaskSearchParams { GetTasksForCurrentUser = true }, Designer));
            Assert.DoesNotContain(byAdmin, Guids(new TaskSearchParams { GetTasksForCurrentUser = true }, Designer));
            Assert.Equal(new[] { byAdmin }, Guids(new TaskSearchParams { ObjectGuid = revision, TaskStates = new[] { TaskStateType.Cancelled } }));

            // Only byGroup and byAdmin sit on this revision, so TotalRecords is 2 even though the
            // page holds one task, and ItemsPerPage comes back as the requested 1 instead of the
            // default 20.
            var page = new TaskSearchParams { TaskType = TaskType.LyfeCycleChangeRequest, ObjectGuid = revision, ItemsPerPage = 1, PageIndex = 1 };
            var second = Service.GetTasks(Admin, ref page);
            Assert.Equal(2, page.TotalRecords);
            Assert.Equal(1, page.ItemsPerPage);
            Assert.Equal(byGroup, Assert.Single(second).Guid);
        }

        [Fact]
        public void GetTaskByGuid_FillsTheRevisionItemFolderAndTransition_AndTheCurrentUsersActions()
        {
            var request = RuleRequest();

            var task = Get(Designer, request.Task);

            Assert.Equal("PCB-100-A", task.ObjectHrid);
            Assert.Equal("PCB-100", task.ItemHrid);
            Assert.Equal("Projects", task.FolderHrid);
            // The transition's stored name "Release revision $RevisionId" is returned with the
            // revision id filled in as "A".
            Assert.Equal("Release revision A", task.TransitionHrid);
            Assert.Equal("Awaiting", task.TaskStateHrid);
            // This is the creator's login name, not the first and last name.
            Assert.Equal("requester", task.CreatedByName);
            Assert.Equal(DesignGroup, Assert.Single(task.Assignee.Groups).Guid);
            Assert.True(task.CurrentUserIsAssignee);
            Assert.Equal(new[] { TaskUserActionType.ApproveRejectTask }, task.UserActions);
            Assert.Equal(new[] { TaskUserActionType.Remind, TaskUserActionType.CancelTask }, Get(Requester, request.Task).UserActions);
            // Inspector is a member of the Quality group, which is not current yet, so he is
            // offered nothing.
            Assert.Equal(new[] { TaskUserActionType.NoActions }, Get(Inspector, request.Task).UserActions);
            Assert.Equal("Task not found", Assert.Throws<ApplicationException>(() => Service.GetTaskByGuid(Admin, NewGuid())).Message);
        }

        [Fact]
        public void ApproveTask_PassesTheRequestToTheNextGroup_ThenCompletesItAndMovesTheRevision()
        {
            var request = RuleRequest();
            // Neither the creator nor the next group's member may approve while Design holds the
            // task.
            Assert.StartsWith("You do not have permission", Assert.Throws<Exception>(() => Service.ApproveTask(Requester, "", request.Task)).Message);
            Assert.StartsWith("You do not have permission", Assert.Throws<Exception>(() => Service.ApproveTask(Inspector, "", request.Task)).Message);
            var events = Events().Length;

            Service.ApproveTask(Designer, "fine", request.Task);

            var task = Get(Inspector, request.Task);
            Assert.Equal(TaskStateType.Awaiting, task.TaskState);
            Assert.Equal("Quality", task.Assignee.RuleGroupHrid);
            // Stream entries are newest first, so First() is the entry from this approval.
            Assert.Equal("task approved and assigned to next approval group Quality with message: fine", Service.GetStream(Admin, request.Task).First().Text);
            Assert.Contains("LifecycleRequestAssigneeChange", Events(events).First());

            Service.ApproveTask(Inspector, "done", request.Task);

            task = Get(Inspector, request.Task);
            Assert.Equal(TaskStateType.Approved, task.TaskState);
            Assert.Equal(Inspector, task.CompletedByGuid);
            // The final approval moves the revision to the transition's target state, Released.
            Assert.Equal(Released, Scalar<string>("SELECT LIFECYCLESTATEGUID FROM ALU_ITEMREVISION WHERE GUID = @g", ("g", request.Revision)));
            Assert.Equal("task approved and completed with message: done", Service.GetStream(Admin, request.Task).First().Text);
            Assert.Contains("LifecycleRequestComplete", Events(events).Last());
        }

        [Fact]
        public void ApproveTask_CompletesARequestAssignedToAUserAtOnce()
        {
            var revision = db.NewRevision();
            var task = Service.AddTask(Requester, Request(revision, db.NewTransition(), Inspector));

            // A task assigned straight to a user has no further group, so one approval with a null
            // message completes it.
            Service.ApproveTask(Inspector, null, task.Guid);

            Assert.Equal(TaskStateType.Approved, Get(Inspector, task.Guid).TaskState);
            Assert.Equal(Released, Scalar<string>("SELECT LIFECYCLESTATEGUID FROM ALU_ITEMREVISION WHERE GUID = @g", ("g", revision)));
        }

        [Fact]
        public void RejectTask_RejectsForAnAssigneeWhoIsNotTheCreator()
        {
            var request = RuleRequest();
            // Requester created the request and is not in the Design group, so he may not reject
            // it.
            Assert.StartsWith("You do not have permission", Assert.Throws<Exception>(() => Service.RejectTask(Requester, "", request.Task)).Message);
            var events = Events().Length;

            Service.RejectTask(Designer, "not ready", request.Task);

            Assert.Equal(TaskStateType.Rejected, Get(Admin, request.Task).TaskState);
            Assert.Equal("task rejected with message: not ready", Service.GetStream(Admin, request.Task).First().Text);
            Assert.Contains("LifecycleRequestReject", Assert.Single(Events(events)));
            // Rejection leaves the revision in its starting state.
            Assert.Equal(InWork, Scalar<string>("SELECT LIFECYCLESTATEGUID FROM ALU_ITEMREVISION WHERE GUID = @g", ("g", request.Revision)));
        }

        [Fact]
        public void CancelTask_IsForTheCreatorOrAnAdministrator()
        {
            var request = RuleRequest();
            // Designer is the current assignee but neither the creator nor in the administrators
            // group.
            Assert.Equal("You do not have permission to perform the 'cancel' operation",
                Assert.Throws<Exception>(() => Service.CancelTask(Designer, "", request.Task)).Message);
            var events = Events().Length;

            Service.CancelTask(Admin, "obsolete", request.Task);

            Assert.Equal(TaskStateType.Cancelled, Get(Admin, request.Task).TaskState);
            Assert.Equal("task cancelled with message: obsolete", Service.GetStream(Admin, request.Task).First().Text);
            Assert.Contains("LifecycleRequestCancel", Assert.Single(Events(events)));
        }

        [Fact]
        public void DeleteTask_RemovesTheTask()
        {
            var task = RuleRequest().Task;

            Service.DeleteTask(Admin, task);

            Assert.Equal("Task not found", Assert.Throws<ApplicationException>(() => Service.GetTaskByGuid(Admin, task)).Message);
            // A second delete of the same GUID fails with the same message as a lookup.
            Assert.Equal("Task not found", Assert.Throws<ApplicationException>(() => Service.DeleteTask(Admin, task)).Message);
        }

        [Fact]
        public void GetStream_ListsTheEntriesNewestFirstWithTheirAuthors()
        {
            var task = RuleRequest().Task;
            Service.ApproveTask(Designer, "first", task);
            // After Designer approves, the task has passed to Quality, which is why Inspector can
            // reject it.
            Service.RejectTask(Inspector, "second", task);

            var stream = Service.GetStream(Admin, task);

            Assert.Equal(new[] { "task rejected with message: second", "task approved and assigned to next approval group Quality with message: first" },
                stream.Select(s => s.Text));
            // Author names are compared exactly, including the trailing space after the last name.
            Assert.Equal(new[] { "Ida Inspector ", "Dan Designer " }, stream.Select(s => s.CreatedByName));
        }

        [Fact]
        public void GetPossibleActions_OffersTheActiveRequestsActionsOrTheTransitionsOutOfTheState()
        {
            var request = RuleRequest();
            var free = db.NewRevision();
            // This transition also leaves In Work but has no assignment rule. Nothing creates a
            // transition out of Frozen.
            var direct = db.NewTransition(InWork, Frozen);
            var frozen = db.NewRevision(Frozen);

            var mine = Assert.Single(Service.GetPossibleActionsList(Designer, request.Revision, TaskType.LyfeCycleChangeRequest));
            var approve = Assert.Single(mine.Actions);
            Assert.Equal(TaskUserActionType.ApproveRejectTask, approve.Type);
            // Apart from the group GUID, the parameters are the task, the transition and the
            // current group's name, in that order.
            Assert.Equal(new[] { request.Task, request.Transition, "Design" },
                approve.Parameters.Where(p => p.Name != "AssigneeGroupGuid").Select(p => p.Value));
            Assert.Equal(new[] { TaskUserActionType.Remind, TaskUserActionType.CancelTask },
                Service.GetPossibleActions(Requester, request.Revision, TaskType.LyfeCycleChangeRequest).Select(a => a.Type).ToArray());
            Assert.Contains(TaskUserActionType.DeleteTask, Service.GetPossibleActions(Admin, request.Revision, TaskType.LyfeCycleChangeRequest).Select(a => a.Type));

            // Several revisions are passed as one comma-separated string, and one entry comes back
            // per revision.
            var actions = Service.GetPossibleActionsList(Requester, free + "," + frozen, TaskType.LyfeCycleChangeRequest);
            // Each action offered on a free revision carries one parameter, the transition GUID. A
            // transition with a rule offers CreateTask, and one without offers
            // DirectChangeTransition.
            var offered = actions.Single(a => a.ObjectGUID == free).Actions.ToDictionary(a => a.Parameters.Single().Value, a => a.Type);
            Assert.Equal(TaskUserActionType.CreateTask, offered[request.Transition]);
            Assert.Equal(TaskUserActionType.DirectChangeTransition, offered[direct]);
            Assert.Equal(TaskUserActionType.NoActions, actions.Single(a => a.ObjectGUID == frozen).Actions.Single().Type);
            Assert.Equal("GetPossibleActionsList: Guids list is empty",
                Assert.Throws<ApplicationException>(() => Service.GetPossibleActions(Requester, "", TaskType.LyfeCycleChangeRequest)).Message);
        }
    }
}
