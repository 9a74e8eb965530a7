/*
 * Holds a group row from IDS_GROUP; tasks and rule-group data rows reference it by Guid as an
 * assignee.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblIdsGroup
    {
        #region Persistent Properties
        public string Guid { get; set; }
		public string Name { get; set; }
        public int Active { get; set; }
        #endregion Persistent Properties
    }
}
