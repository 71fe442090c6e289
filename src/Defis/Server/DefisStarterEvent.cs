/*
 * One entry of the starter's log. It is set once in the constructor and read only inside this
 * assembly, where DefisStarterEventLog writes each entry as one tab-separated line.
 */
using System;

namespace Defis.Server
{
	public class DefisStarterEvent
	{
		public DefisStarterEvent(DefisStarterEventType type, DateTime date, string title, string message, string detail)
		{
			Type = type;
			Date = date;
			Title = title;
			Message = message;
			Detail = detail;
		}

		internal DefisStarterEventType Type { get; }

		internal DateTime Date { get; }

		internal string Title { get; }

		internal string Message { get; }

		internal string Detail { get; }
	}
}
