using System;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO
{
    /// <summary>
    /// DTO объекта
    /// </summary>
    public class TaskStreamItem
    {
        /// <summary>
        /// Guid комментария
        /// </summary>
        public string Guid { get; set; }
        
        /// <summary>
        /// Guid задачи
        /// </summary>
        public string TaskGuid { get; set; }
        
        /// <summary>
        /// Guid пользователя опубликовавшего запись
        /// </summary>
        public string CreatedByGuid { get; set; }
        
        /// <summary>
        /// Имя пользователя опубликовавшего запись
        /// </summary>
        public string CreatedByName { get; set; }
        
        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Непосредственный текст комментария 
        /// </summary>
        public string Text { get; set; }
    }
}
