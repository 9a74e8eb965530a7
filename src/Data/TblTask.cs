/*
 * Holds one task row from the TASK table. Scalar GUID columns reference users, groups and rule
 * groups. Three of them also carry a navigation property bound through ForeignKey attributes, so
 * the creator and assignee can be loaded with Include. The assignee may be a user, a group or an
 * assignment-rule group, each in its own optional column.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblTask
    {

        #region Persistent Properties
        public string Guid { get; set; }   // varchar(36)
        public string Hrid { get; set; }   // varchar(160)
        public string CreatedByGuid { get; set; }   // varchar(36)

        /// <summary>
        /// CreatedByGuid is required, so CreatedByUser always has a key to join on, but the user
        /// itself is loaded only on request.
        /// </summary>
        [ForeignKey("CreatedByGuid")]
        public virtual TblIdsUser CreatedByUser { get; set; }

        public string LastModifiedByGuid { get; set; }   // varchar(36)
        public DateTime CreatedAt { get; set; }   // datetime
        public DateTime LastModifiedAt { get; set; }   // datetime
        public string Description { get; set; }   // varchar(255)
        public string ObjectGuid { get; set; }   // varchar(36)
        public string CompletedByGuid { get; set; }   // varchar(36)
        /// <summary>
        /// TaskType and TaskState are plain ints in this row class.
        /// </summary>
        public int TaskType { get; set; }   // int
        public int TaskState { get; set; }   // int

        public string AssigneeUserGuid { get; set; }   // varchar(36)

        [ForeignKey("AssigneeUserGuid")]
        public virtual TblIdsUser AssigneeUser { get; set; }

        public string AssigneeGroupGuid { get; set; }   // varchar(36)

        [ForeignKey("AssigneeGroupGuid")]
        public virtual TblIdsGroup AssigneeGroup { get; set; }

        /// <summary>
        /// Links to TblTaskAssignmentRuleGroup; through its Data collection, the group leads on to
        /// the individual users and groups it holds.
        /// </summary>
        public string AssigneeRuleGroupGuid { get; set; }   // varchar(36)

        [ForeignKey("AssigneeRuleGroupGuid")]
        public virtual TblTaskAssignmentRuleGroup AssigneeRuleGroup { get; set; }

        #endregion Persistent Properties
    }
}
