/*
 * Entity row for a task state: a display name, an integer base type, a sort position within that
 * type and audit fields; CreateState in TasksUtils fills every field except Id.
 */
using System;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblTaskState
    {
        public int Id { get; set; }
        public string Hrid { get; set; }

        public int StateType
        {
            get; set;
        }

        public int Sorting
        {
            get; set;
        }

        public string CreatedByGuid { get; set; }

        public string LastModifiedByGuid { get; set; }

        public DateTime CreatedAt
        {
            get; set;
        }

        public DateTime LastModifiedAt
        {
            get; set;
        }
    }
}
