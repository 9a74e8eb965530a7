/*
 * Holds one attribute name/value pair that belongs to an assignment rule through
 * AssignmentRuleGuid; it declares no navigation back to the rule.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblTaskAssignmentRuleApplience
    {
        #region Persistent Properties
        public string Guid { get; set; }
        public string AssignmentRuleGuid { get; set; }
        public string AttrName { get; set; }
        public string AttrValue { get; set; }

        #endregion Persistent Properties
    }
}
