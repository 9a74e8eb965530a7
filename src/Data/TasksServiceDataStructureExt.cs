/*
 * Extends the data entities in two ways. TblTaskStream gains a navigation to the user named by
 * CreatedByGuid. TblTaskLifeCycleRequest, a TblTask subtype, maps its ObjectGuid to an item
 * revision and its TransitionGuid to a lifecycle state transition.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;

namespace Melnotro.DxpAppServer.TasksService.Data {
	public partial class TblTaskStream {

		[ForeignKey("CreatedByGuid")]
		public virtual TblIdsUser CreatedByUser { get; set; }

	}

	public class TblTaskLifeCycleRequest : TblTask {

		public string TransitionGuid { get; set; }

		[ForeignKey("ObjectGuid")]
		public virtual TblAluItemRevision ItemRevision { get; set; }

		[ForeignKey("TransitionGuid")]
		public virtual TblAluLifeCycleStateTransition Transition { get; set; }
	}
}
