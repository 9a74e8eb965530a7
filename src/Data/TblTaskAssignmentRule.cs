/*
 * Holds an assignment rule, the root of a chain. The rule has Appliences (attribute name/value
 * pairs) and Groups; each group has Data rows naming users or groups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblTaskAssignmentRule
    {
        #region Persistent Properties
        public string Guid { get; set; }

        #endregion Persistent Properties

        /// <summary>
        /// On a collection, ForeignKey names the key property on the element type, so both
        /// collections join on AssignmentRuleGuid in their own tables.
        /// </summary>
        [ForeignKey("AssignmentRuleGuid")]
        public virtual ICollection<TblTaskAssignmentRuleApplience> Appliences { get; set; }
        [ForeignKey("AssignmentRuleGuid")]
        public virtual ICollection<TblTaskAssignmentRuleGroup> Groups { get; set; }
    }
}
