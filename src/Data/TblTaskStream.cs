/*
 * Holds one stream entry attached to a task through TaskGuid, with creator and modifier GUIDs,
 * timestamps and optional Text. The class is partial and declares no navigation back to TblTask,
 * so the task is fetched separately by TaskGuid.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public partial class TblTaskStream
    {
        #region Persistent Properties
        public string Guid { get; set; }   // varchar(36)
        public string TaskGuid { get; set; }   // varchar(36)
        public string CreatedByGuid { get; set; }   // varchar(36)
        public DateTime CreatedAt { get; set; }   // datetime
        public string LastModifiedByGuid { get; set; }   // varchar(36)
        public DateTime LastModifiedAt { get; set; }   // datetime
        public string Text { get; set; }   // varchar(8000)

        #endregion Persistent Properties
    }
}
