/*
 * Holds a user row from IDS_USER with a required UserName, optional first and last names, and an
 * int Active flag.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblIdsUser
    {
        #region Persistent Properties
        public string Guid { get; set; }
		public string UserName { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
        public int Active { get; set; }
        #endregion Persistent Properties
    }
}
