/*
 * Holds a lifecycle state transition row: Guid key, Hrid and a required MenuTextFormat string.
 */
namespace Melnotro.DxpAppServer.TasksService.Data
{
	public class TblAluLifeCycleStateTransition
	{
        #region Persistent Properties
		public string Guid { get; set; }
		public string Hrid { get; set; }
		public string MenuTextFormat { get; set; }
        #endregion Persistent Properties
	}
}
