/*
 * Holds one revision of an item from ALU_ITEMREVISION. ItemGuid points at the parent TblAluItem,
 * so a query can go revision to item to folder.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblAluItemRevision
    {
        #region Persistent Properties
        public string Guid { get; set; }
        public string ItemGuid { get; set; }
        public string Hrid { get; set; }
        public string RevisionId { get; set; }
        #endregion Persistent Properties

        #region Reference Properties

        /// <summary>
        /// ItemGuid is the foreign key for Item; it must be loaded explicitly, like the other
        /// navigation properties.
        /// </summary>
        [ForeignKey("ItemGuid")]
        public virtual TblAluItem Item { get; set; }

        #endregion Reference Properties
    }
}
