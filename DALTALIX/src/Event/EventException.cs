/*
 * Exception types for the event layer, including one whose message reports an event's name and
 * type as unsupported.
 */
using System;

namespace DALTALIX.Event
{
	public class EventException : ApplicationException
	{
		public EventException(string message) : base(message) {}
	}

	public class EventNotSupportedException : EventException
	{
		public EventNotSupportedException(IEvent ev)
			: base(string.Format("Event {0}/{1} unsupported", ev.Name, ev.eType)) {}
	}
}
