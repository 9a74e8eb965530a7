/*
 * Counterpart of TaskAssignmentRuleApplience in which one attribute name carries a list of values.
 */
using System.Collections.Generic;

namespace Melnotro.DxpAppServer.TasksService.Classes.DTO.Rules
{
	public class TaskAssignmentRuleSearchApplience
	{
		public string AttrName { get; set; }

		public List<string> AttrValues { get; set; }
	}
}
