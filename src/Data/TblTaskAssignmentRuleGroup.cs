/*
 * Holds a named group within an assignment rule, with an int Sorting value. Its Data collection
 * joins TblTaskAssignmentRuleGroupData rows by AssignmentRuleGroupGuid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblTaskAssignmentRuleGroup
    {
        #region Persistent Properties
        public string Guid { get; set; }
        public string AssignmentRuleGuid { get; set; }
        public string Hrid { get; set; }
        public int Sorting { get; set; }

        #endregion Persistent Properties

        /// <summary>
        /// The attribute names the key property on TblTaskAssignmentRuleGroupData, not on this
        /// class.
        /// </summary>
        [ForeignKey("AssignmentRuleGroupGuid")]
        public virtual ICollection<TblTaskAssignmentRuleGroupData> Data { get; set; }
    }
}
