/*
 * Entity row holding one named string parameter of a task, keyed by its own guid and linked by
 * TaskGuid, with creation and modification audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    // ReSharper disable once InconsistentNaming
    public class TblTaskParam
    {
        /// <summary>
        /// Get or Set Guid for Task paramater
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Get or Set Guid for Task
        /// </summary>
        public string TaskGuid { get; set; }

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

        public string ParamName
        {
            get; set;
        }

        public string ParamValue
        {
            get; set;
        }

        /// <summary>
        /// Integer flag read through IsSystemParam: only 1 means system.
        /// </summary>
        public int IsSystem { get; set; }

        /// <summary>
        /// NotMapped keeps this bool view out of the database; setting it writes 1 or 0 to
        /// IsSystem, and a stored 2 reads as false.
        /// </summary>
        [NotMapped]
        public bool IsSystemParam
        {
            get
            {
                return IsSystem == 1;
            }
            set
            {
                IsSystem = value ? 1 : 0;
            }
        }
    }
}
