/*
 * Holds the shared fixture for every class in the "database" collection, plus static helpers those
 * classes call. The constructor runs once per collection and empties and reseeds the user, group,
 * membership, folder, item and state tables, so rows written by one test remain for later ones.
 * NewRevision and NewTransition add the per-test rows. Scalar and Execute open a fresh Npgsql
 * connection for each statement. Group, Rule and Request build the DTOs that the service takes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules;
using Npgsql;
using Xunit;

namespace TasksService.Tests
{
    /// <summary>
    /// xUnit creates one TestDatabase for all classes tagged with this collection name and runs
    /// those classes one after another.
    /// </summary>
    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<TestDatabase>
    {
    }

    /// <summary>
    /// The users, groups and vault rows of the tests, in the database that test.sh starts. Each
    /// test makes its own revisions and transitions, so rules and tasks of one test meet no other.
    /// </summary>
    public sealed class TestDatabase
    {
        /// <summary>
        /// Only the user GUIDs start with "A1", which Group relies on to tell users from roles.
        /// </summary>
        public const string AdminGroup = "36a485a4-5620-4a58-889a-89a8b94b7793";
        public const string Admin = "A1000000-0000-0000-0000-000000000001";
        public const string Requester = "A1000000-0000-0000-0000-000000000002";
        public const string Designer = "A1000000-0000-0000-0000-000000000003";
        public const string Inspector = "A1000000-0000-0000-0000-000000000004";
        public const string DesignGroup = "B1000000-0000-0000-0000-000000000001";
        public const string QualityGroup = "B1000000-0000-0000-0000-000000000002";
        public const string RequesterGroup = "B1000000-0000-0000-0000-000000000003";
        public const string Definition = "C1000000-0000-0000-0000-000000000000";
        public const string InWork = "C1000000-0000-0000-0000-000000000001";
        public const string Released = "C1000000-0000-0000-0000-000000000002";
        public const string Frozen = "C1000000-0000-0000-0000-000000000003";

        public TestDatabase()
        {
            // CASCADE also empties any table that references these. This runs once per collection,
            // not once per test.
            Execute("TRUNCATE IDS_USER, IDS_GROUP, IDS_GROUPMEMBERSHIP, ALU_FOLDER, ALU_ITEM, ALU_ITEMREVISION, ALU_LIFECYCLESTATE, " +
                "ALU_LIFECYCLESTATETRANSITION, TASK, TASK_LIFECYCLEREQUEST, TASK_STREAM, TASK_ASSIGNMENTRULE, TASK_ATTACH CASCADE");
            Execute("INSERT INTO IDS_GROUP VALUES (@a, 'Administrators', 1), (@d, 'Design Approvers', 1), (@q, 'Quality Approvers', 1), (@r, 'Requesters', 1)",
                ("a", AdminGroup), ("d", DesignGroup), ("q", QualityGroup), ("r", RequesterGroup));
            Execute("INSERT INTO IDS_USER VALUES (@a, 'admin', 'Ada', 'Admin', 1), (@r, 'requester', 'Rita', 'Requester', 1), " +
                "(@d, 'designer', 'Dan', 'Designer', 1), (@i, 'inspector', 'Ida', 'Inspector', 1)",
                ("a", Admin), ("r", Requester), ("d", Designer), ("i", Inspector));
            // Requester's membership in QualityGroup is stored with 0 in its last column, which
            // the lifecycle tests rely on to keep him out of that group.
            Execute("INSERT INTO IDS_GROUPMEMBERSHIP VALUES (@a, @ag, 1), (@d, @dg, 1), (@i, @qg, 1), (@r, @rg, 1), (@r, @qg, 0)",
                ("a", Admin), ("ag", AdminGroup), ("d", Designer), ("dg", DesignGroup), ("i", Inspector), ("qg", QualityGroup),
                ("r", Requester), ("rg", RequesterGroup));
            Execute("INSERT INTO ALU_LIFECYCLESTATE VALUES (@w, 'In Work', @def), (@r, 'Released', @def), (@f, 'Frozen', @def)",
                ("w", InWork), ("r", Released), ("f", Frozen), ("def", Definition));
            // NewRevision hard-codes this item's GUID, and the item points to the Projects folder.
            Execute("INSERT INTO ALU_FOLDER VALUES ('E1000000-0000-0000-0000-000000000001', 'Projects')");
            Execute("INSERT INTO ALU_ITEM VALUES ('E1000000-0000-0000-0000-000000000002', 'PCB-100', 'E1000000-0000-0000-0000-000000000001')");
        }

        /// <summary>
        /// Upper case, like the constants, so GUIDs compare equal as plain strings in assertions.
        /// </summary>
        public static string NewGuid() => Guid.NewGuid().ToString().ToUpper();

        /// <summary>A revision of item PCB-100 in the given state.</summary>
        public string NewRevision(string state = InWork, string revisionId = "A")
        {
            var guid = NewGuid();
            // The revision's name is "PCB-100-" plus its id, for example "PCB-100-A".
            Execute("INSERT INTO ALU_ITEMREVISION VALUES (@g, 'E1000000-0000-0000-0000-000000000002', @h, @r, @s)",
                ("g", guid), ("h", "PCB-100-" + revisionId), ("r", revisionId), ("s", state));
            return guid;
        }

        public string NewTransition(string from = InWork, string to = Released)
        {
            var guid = NewGuid();
            // The stored name keeps $RevisionId as text. Lookups return it with the revision id in
            // its place.
            Execute("INSERT INTO ALU_LIFECYCLESTATETRANSITION VALUES (@g, 'Release', 'Release revision $RevisionId', @f, @t, @def)",
                ("g", guid), ("f", from), ("t", to), ("def", Definition));
            return guid;
        }

        public static T Scalar<T>(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, parameters))
            {
                // A NULL column comes back as DBNull, and casting that to string throws
                // InvalidCastException.
                return (T)command.ExecuteScalar();
            }
        }

        public static void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The events the event service stand-in wrote since the given line count.</summary>
        public static string[] Events(int skip = 0)
        {
            // The log path is the EdsServiceUrl setting resolved against the test binary
            // directory. Each event is one line, and a missing file counts as no events.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["EdsServiceUrl"]);
            return File.Exists(path) ? File.ReadAllLines(path).Skip(skip).ToArray() : new string[0];
        }

        /// <summary>
        /// Sorting fixes a group's place in the approval order. A member whose GUID starts with
        /// "A1" becomes a User, and any other becomes a Role.
        /// </summary>
        public static TaskAssignmentRuleGroup Group(string hrid, int sorting, params string[] members) => new TaskAssignmentRuleGroup
        {
            Hrid = hrid,
            Sorting = sorting,
            Data = members.Select(m => new TaskAssignmentRuleGroupData
            {
                Guid = m,
                ObjectType = m.StartsWith("A1") ? TaskAssignmentRuleGroupDataType.User : TaskAssignmentRuleGroupDataType.Role
            }).ToArray()
        };

        /// <summary>A rule for lifecycle requests over the transition, as AddTask looks it up.</summary>
        public static TaskAssignmentRule Rule(string transition, params TaskAssignmentRuleGroup[] groups) => new TaskAssignmentRule
        {
            Groups = groups,
            Appliences = new[]
            {
                new TaskAssignmentRuleApplience { AttrName = "ObjectGUID", AttrValue = transition },
                new TaskAssignmentRuleApplience { AttrName = "TaskType", AttrValue = "0" }
            }
        };

        /// <summary>
        /// Without assigneeUserGuid, AddTask picks the assignee from the transition's rule. With
        /// one, the task goes straight to that user.
        /// </summary>
        public static TaskLifecycleRequest Request(string revision, string transition, string assigneeUserGuid = null) => new TaskLifecycleRequest
        {
            Hrid = "Release request",
            TaskType = TaskType.LyfeCycleChangeRequest,
            Description = "please release",
            ObjectGuid = revision,
            TransitionGuid = transition,
            TaskState = TaskStateType.Awaiting,
            AssigneeUserGuid = assigneeUserGuid
        };

        private static NpgsqlConnection Open()
        {
            // The connection string named TasksService comes from the test project's config.
            // Callers dispose the connection through their using blocks.
            var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["TasksService"].ConnectionString);
            connection.Open();
            return connection;
        }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, (string Name, object Value)[] parameters)
        {
            var command = new NpgsqlCommand(sql, connection);
            foreach (var parameter in parameters)
            {
                // Names are passed without the "@", and Npgsql binds each one to the matching
                // @name placeholder in the SQL.
                command.Parameters.AddWithValue(parameter.Name, parameter.Value);
            }

            return command;
        }
    }
}
