using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    /// <summary>
    /// Holds one member entry of a rule group. The entry points at a user, a group or both through
    /// optional GUIDs, and each GUID has its own navigation property.
    /// </summary>
    public class TblTaskAssignmentRuleGroupData
    {
        #region Persistent Properties
		public string Guid { get; set; }
        public string AssignmentRuleGroupGuid { get; set; }
        public string UserGuid { get; set; }

        [ForeignKey("UserGuid")]
        public virtual TblIdsUser User { get; set; }

        public string GroupGuid { get; set; }

        /// <summary>
        /// GroupGuid may be null; in that case Group stays null even when it is included.
        /// </summary>
        [ForeignKey("GroupGuid")]
        public virtual TblIdsGroup Group { get; set; }
        #endregion Persistent Properties
    }
}
