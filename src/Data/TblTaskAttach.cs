/*
 * Entity row for a file attached to a task, linked to a task and a stream entry by guid strings,
 * with its creator, creation time and attachment path.
 */
using System;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    // ReSharper disable once InconsistentNaming
    public class TblTaskAttach
    {
        public string Guid { get; set; }
        public string Hrid { get; set; }
        public string TaskGuid { get; set; }
        public string StreamGuid { get; set; }
        public string CreatedByGuid { get; set; }

        public DateTime CreatedAt
        {
            get; set;
        }

        public string AttachPath
        {
            get; set;
        }
    }
}
