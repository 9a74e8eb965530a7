using System;
using Melnotro.DxpAppServer.TasksService.Classes.CustomStrategies;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;

namespace Melnotro.DxpAppServer.TasksService.Classes
{
    /// <summary>
    /// Creator class for complite task strategies
    /// </summary>
    public class CompleteStrategyCreator
    {
        /// <summary>
        /// create an instance of <see cref="ICustomStrategy"/>
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        public static ICustomStrategy Create(TaskType taskType)
        {
            // Only lifecycle change requests have a completion strategy; every other task type
            // throws, so adding a type means adding a case here.
            switch(taskType)
            {
                case TaskType.LyfeCycleChangeRequest:
                    return new LifecycleCompleteStrategy();
                default:
                    // The message carries the enum value so the caller can see which type had no
                    // strategy.
                    throw new Exception(String.Format("Approve strategy for TaskType='{0}' not implemented", taskType));
            }
        }
    }
}
