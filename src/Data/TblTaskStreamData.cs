/*
 * Holds one before-and-after value pair under a stream entry, linked by StreamGuid to a
 * TblTaskStream Guid and tagged with an int DataType and a DataName.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblTaskStreamData
    {
        #region Persistent Properties
		public string Guid { get; set; }
        public string StreamGuid { get; set; }
        public int DataType { get; set; }
        public string DataName { get; set; }
		public string DataBefore { get; set; }
		public string DataAfter { get; set; }

        #endregion Persistent Properties
    }
}
