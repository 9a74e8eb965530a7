/*
 * Holds an item row from ALU_ITEM with its key, Hrid and owning folder. Folder is joined through
 * FolderGuid and loads only when it is included explicitly.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class TblAluItem
    {
        #region Persistent Properties
        public string Guid { get; set; }
        public string Hrid { get; set; }
        public string FolderGuid { get; set; }
        #endregion Persistent Properties

        #region Reference Properties

        /// <summary>
        /// The attribute ties Folder to FolderGuid; with proxy creation off, Folder stays null
        /// unless the query includes it.
        /// </summary>
        [ForeignKey("FolderGuid")]
        public virtual TblAluFolder Folder { get; set; }

        #endregion Reference Properties
    }
}
