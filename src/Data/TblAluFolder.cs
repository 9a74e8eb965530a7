/*
 * Holds a folder row from ALU_FOLDER: its Guid key and its required Hrid.
 */
namespace Melnotro.DxpAppServer.TasksService.Data
{
	public class TblAluFolder
	{
        #region Persistent Properties
		public string Guid { get; set; }
		public string Hrid { get; set; }
        #endregion Persistent Properties
	}
}
