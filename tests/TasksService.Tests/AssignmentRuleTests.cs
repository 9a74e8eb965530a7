/*
 * Runs the assignment-rule methods of the web service against the test database, calling them the
 * way a client would. Each test builds rules with the TestDatabase helpers, sends them as Admin or
 * as another user, and reads them back through the service to check what was stored. Every rule is
 * built on a fresh NewGuid value, because the service refuses a rule whose appliences equal those
 * of a stored rule. The "database" collection keeps xUnit from running these tests in parallel
 * with the other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules;
using Xunit;
using static TasksService.Tests.TestDatabase;
using Service = Melnotro.DxpAppServer.TasksService.TasksService;

namespace TasksService.Tests
{
    /// <summary>Assignment rules through the web service, as its clients call it.</summary>
    [Collection("database")]
    public class AssignmentRuleTests
    {
        /// <summary>
        /// Each use creates a new service object, so the only thing shared between calls is what
        /// sits in the database.
        /// </summary>
        private static Service Service => new Service();

        /// <summary>
        /// Makes one search applience: an attribute name and a list of accepted values, which can
        /// hold several values at once (see the matching test).
        /// </summary>
        private static TaskAssignmentRuleSearchApplience Search(string name, params string[] values) =>
            new TaskAssignmentRuleSearchApplience { AttrName = name, AttrValues = new List<string>(values) };

        [Fact]
        public void AddAssignmentRules_StoresTheRulesAndFillsInTheirGuids()
        {
            var first = Rule(NewGuid(), Group("Design", 1, DesignGroup, Designer));
            var second = Rule(NewGuid(), Group("Quality", 1, QualityGroup));

            // Both the list overload and the single overload are checked, and each must return its
            // rules with Guid filled in.
            var added = Service.AddAssignmentRules(Admin, new[] { first, second });
            var single = Service.AddAssignmentRule(Admin, Rule(NewGuid(), Group("Admins", 1, AdminGroup)));

            Assert.All(added.Concat(new[] { single }), rule => Assert.False(string.IsNullOrEmpty(rule.Guid)));
            var stored = Service.GetAssignmentRuleByGuid(Admin, added[0].Guid);
            Assert.Equal(added[0].Groups[0].Guid, stored.Groups.Single().Guid);
            // Members come back with the service's Hrid: the DesignGroup group as "Design
            // Approvers" and the Designer user as "designer". The list is sorted because the test
            // does not fix member order.
            Assert.Equal(new[] { "Design Approvers", "designer" }, stored.Groups[0].Data.Select(d => d.Hrid).OrderBy(h => h));
            Assert.Equal(TaskAssignmentRuleGroupDataType.Role, stored.Groups[0].Data.Single(d => d.Guid == DesignGroup).ObjectType);
            Assert.Equal(single.Guid, Service.GetAssignmentRuleByGuid(Admin, single.Guid).Guid);
        }

        /// <summary>
        /// Each case breaks one part of an otherwise valid rule and expects the exact message,
        /// character for character, including the trailing space in the Sorting message.
        /// </summary>
        [Theory]
        [InlineData("no group", "AddAssignmentRule: group is not specified")]
        [InlineData("group without name", "AddAssignmentRule: Group Name is empty")]
        [InlineData("empty group", "AddAssignmentRule: Group 'Design' is empty")]
        [InlineData("member twice", "AddAssignmentRule: Group 'Design' contains non unique list of responsible users and roles")]
        [InlineData("same sorting", "AddAssignmentRule: Field 'Sorting' must be unique for all groups ")]
        [InlineData("same name", "AddAssignmentRule: Group Names must be unique for all groups")]
        [InlineData("no appliences", "AddAssignmentRule: appliences is not specified")]
        [InlineData("attribute twice", "AddAssignmentRule: Appliences must be unique")]
        public void AddAssignmentRule_RefusesAnInvalidRule(string fault, string message)
        {
            // The valid starting point: two groups with distinct names and Sorting values 1 and 2,
            // each with one member.
            var rule = Rule(NewGuid(), Group("Design", 1, DesignGroup), Group("Quality", 2, QualityGroup));
            switch (fault)
            {
                case "no group": rule.Groups = new TaskAssignmentRuleGroup[0]; break;
                case "group without name": rule.Groups[1].Hrid = ""; break;
                case "empty group": rule.Groups[0].Data = new TaskAssignmentRuleGroupData[0]; break;
                case "member twice": rule.Groups[0] = Group("Design", 1, Designer, Designer); break;
                case "same sorting": rule.Groups[1].Sorting = 1; break;
                case "same name": rule.Groups[1].Hrid = "Design"; break;
                case "no appliences": rule.Appliences = null; break;
                // The second applience is not named ObjectGUID to begin with; renaming it gives
                // two appliences with that name.
                case "attribute twice": rule.Appliences[1].AttrName = "ObjectGUID"; break;
            }

            // xUnit's Assert.Throws checks the exact type, so here the service must throw a plain
            // Exception and not a subclass of it.
            Assert.Equal(message, Assert.Throws<Exception>(() => Service.AddAssignmentRule(Admin, rule)).Message);
        }

        [Fact]
        public void AddAssignmentRule_RefusesASecondRuleWithTheSameAppliences()
        {
            var transition = NewGuid();
            var first = Service.AddAssignmentRule(Admin, Rule(transition, Group("Design", 1, DesignGroup)));

            // The second rule uses the same transition guid but different groups. Only the
            // appliences decide the conflict, and the message names the rule already stored.
            var error = Assert.Throws<Exception>(() => Service.AddAssignmentRule(Admin, Rule(transition, Group("Quality", 1, QualityGroup))));

            Assert.Equal($"AddAssignmentRule: Rule Guid='{first.Guid}' with same appliences already exists", error.Message);
        }

        [Fact]
        public void GetAssignmentRules_MatchesARuleOnlyWhenEveryApplienceGivenMatches()
        {
            var transition = NewGuid();
            var other = NewGuid();
            var rule = Service.AddAssignmentRule(Admin, Rule(transition, Group("Quality", 2, QualityGroup), Group("Design", 1, DesignGroup)));
            var otherRule = Service.AddAssignmentRule(Admin, Rule(other, Group("Design", 1, DesignGroup)));

            // ObjectGUID accepts either transition and TaskType accepts "0", so both rules are
            // returned.
            var found = Service.GetAssignmentRules(Admin, new[] { Search("ObjectGUID", transition, other), Search("TaskType", "0") });

            Assert.Equal(new[] { rule.Guid, otherRule.Guid }.OrderBy(g => g), found.Select(r => r.Guid).OrderBy(g => g));
            // ObjectGUID matches but TaskType "1" does not, so the rule is left out: every given
            // applience has to match.
            Assert.Empty(Service.GetAssignmentRules(Admin, new[] { Search("ObjectGUID", transition), Search("TaskType", "1") }));
            // Quality (Sorting 2) was added before Design (Sorting 1), yet Design comes back
            // first, so groups are returned in Sorting order.
            Assert.Equal(new[] { "Design", "Quality" }, Service.GetAssignmentRules(Admin, new[] { Search("ObjectGUID", transition) }).Single().Groups.Select(g => g.Hrid));
            // An empty search list puts no condition on the rules, so otherRule is among those
            // returned.
            Assert.Contains(Service.GetAssignmentRules(Admin, new TaskAssignmentRuleSearchApplience[0]), r => r.Guid == otherRule.Guid);
            Assert.Equal("Assignment Rule not found", Assert.Throws<Exception>(() => Service.GetAssignmentRuleByGuid(Admin, NewGuid())).Message);
        }

        [Fact]
        public void UpdateAssignmentRule_AddsChangesAndRemovesAppliencesGroupsAndMembers()
        {
            var rule = Service.AddAssignmentRule(Admin, Rule(NewGuid(), Group("Design", 1, DesignGroup, Designer), Group("Quality", 2, QualityGroup)));
            // Keeps the first applience, adds a new "Site" one and drops every other applience the
            // rule had.
            rule.Appliences = new[] { rule.Appliences[0], new TaskAssignmentRuleApplience { AttrName = "Site", AttrValue = "North" } };
            rule.Appliences[0].AttrValue = NewGuid();
            // Puts a new "Review" group (Sorting 3) ahead of the old Design group and drops
            // Quality.
            rule.Groups = new[] { Group("Review", 3, Inspector, AdminGroup), rule.Groups[0] };
            rule.Groups[0].Guid = NewGuid();
            rule.Groups[1].Hrid = "Design team";
            // Data[1] is Designer, so DesignGroup is removed and Requester is added, taken from a
            // throwaway group.
            rule.Groups[1].Data = new[] { rule.Groups[1].Data[1], Group("x", 0, Requester).Data[0] };

            Service.UpdateAssignmentRule(Admin, rule);

            var stored = Service.GetAssignmentRuleByGuid(Admin, rule.Guid);
            Assert.Equal(rule.Appliences.Select(a => a.AttrName + "=" + a.AttrValue).OrderBy(a => a), stored.Appliences.Select(a => a.AttrName + "=" + a.AttrValue).OrderBy(a => a));
            // Groups are read back in Sorting order: "Design team" (1) before "Review" (3),
            // whatever order the update sent them in.
            Assert.Equal(new[] { "Design team", "Review" }, stored.Groups.Select(g => g.Hrid));
            Assert.Equal(new[] { Designer, Requester }.OrderBy(g => g), stored.Groups[0].Data.Select(d => d.Guid).OrderBy(g => g));
            Assert.Equal(new[] { "Administrators", "inspector" }, stored.Groups[1].Data.Select(d => d.Hrid).OrderBy(h => h));

            rule.Guid = NewGuid();
            // A fresh applience value means these appliences match no stored rule, so the only
            // thing wrong with the rule is its unknown Guid.
            rule.Appliences[0].AttrValue = NewGuid();
            // The update wording "Task Assignment Rule not found" differs from the "Assignment
            // Rule not found" that reads and deletes give.
            Assert.Equal("Task Assignment Rule not found", Assert.Throws<Exception>(() => Service.UpdateAssignmentRules(Admin, new[] { rule })).Message);
        }

        [Fact]
        public void UpdateAssignmentRules_UpdatesEachRule()
        {
            var rules = Service.AddAssignmentRules(Admin, new[] { Rule(NewGuid(), Group("Design", 1, DesignGroup)), Rule(NewGuid(), Group("Quality", 1, QualityGroup)) });
            // Each rule gets a change to a different field, so a batch that applied only the first
            // rule's change would fail one of the asserts below.
            rules[0].Groups[0].Sorting = 5;
            rules[1].Groups[0].Hrid = "QA";

            Service.UpdateAssignmentRules(Admin, rules);

            Assert.Equal(5, Service.GetAssignmentRuleByGuid(Admin, rules[0].Guid).Groups.Single().Sorting);
            Assert.Equal("QA", Service.GetAssignmentRuleByGuid(Admin, rules[1].Guid).Groups.Single().Hrid);
        }

        [Fact]
        public void DeleteAssignmentRule_IsForAdministratorsAndNeedsAKnownRule()
        {
            var rule = Service.AddAssignmentRule(Admin, Rule(NewGuid(), Group("Design", 1, DesignGroup)));
            // Designer is not an administrator, and the refusal comes as ApplicationException,
            // unlike the plain Exception of the validation errors.
            Assert.Equal("Deleting rules allowed only for administrators",
                Assert.Throws<ApplicationException>(() => Service.DeleteAssignmentRule(Designer, rule.Guid)).Message);

            Service.DeleteAssignmentRule(Admin, rule.Guid);

            Assert.Equal("Assignment Rule not found", Assert.Throws<Exception>(() => Service.GetAssignmentRuleByGuid(Admin, rule.Guid)).Message);
            // Deleting a guid a second time fails with the same text as a read, but as
            // ApplicationException and not as plain Exception.
            Assert.Equal("Assignment Rule not found", Assert.Throws<ApplicationException>(() => Service.DeleteAssignmentRule(Admin, rule.Guid)).Message);
        }

        [Fact]
        public void DeleteAssignmentRules_DeletesTheKnownRulesOfTheList()
        {
            var rules = Service.AddAssignmentRules(Admin, new[] { Rule(NewGuid(), Group("Design", 1, DesignGroup)), Rule(NewGuid(), Group("Quality", 1, QualityGroup)) });
            Assert.Equal("Deleting rules allowed only for administrators",
                Assert.Throws<ApplicationException>(() => Service.DeleteAssignmentRules(Requester, rules[0].Guid)).Message);
            // An empty string counts as an empty guid list and is refused before any rule is
            // touched.
            Assert.Equal("DeleteAssignmentRules: Guids list is empty", Assert.Throws<ApplicationException>(() => Service.DeleteAssignmentRules(Admin, "")).Message);

            // The comma-separated list has an unknown guid between the two known ones. The call
            // must not throw, and it still deletes both known rules.
            Service.DeleteAssignmentRules(Admin, string.Join(",", rules[0].Guid, NewGuid(), rules[1].Guid));

            Assert.All(rules, rule => Assert.Throws<Exception>(() => Service.GetAssignmentRuleByGuid(Admin, rule.Guid)));
        }
    }
}
