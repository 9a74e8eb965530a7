/*
 * Contract for posting one EventData instance to whatever channel an implementation targets.
 */
namespace Melnotro.DxpAppServer.TasksService.Classes.Events {
	public interface IEventHelper {
		void PostEvent(EventData Data);
	}
}
