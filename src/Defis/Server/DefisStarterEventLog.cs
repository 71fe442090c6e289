using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Defis.Server
{
	/// <summary>
	/// The starter's log: events are pushed from any thread and written, one line an event, to a
	/// file beside the configuration.
	/// </summary>
	public class DefisStarterEventLog
	{
		private readonly ConcurrentQueue<DefisStarterEvent> pending = new ConcurrentQueue<DefisStarterEvent>();
		private readonly DateTime runStart = DateTime.Now;
		private Timer trigger;

		public LogPeriodicity LogPeriodicity { get; set; }

		private string FileName
		{
			get
			{
				string stamp = LogPeriodicity == LogPeriodicity.EveryTime ? runStart.ToString("yyyyMMdd_HHmmss") : DateTime.Now.ToString("yyyyMMdd");
				return Path.Combine(DefisServerConfiguration.FolderPath, "DefisStarter_" + stamp + ".log");
			}
		}

		public void Push(DefisStarterEvent starterEvent)
		{
			pending.Enqueue(starterEvent);
		}

		/// <summary>
		/// Writes what was pushed every so many seconds, until StopTrigger.
		/// </summary>
		public void StartTrigger(int seconds)
		{
			trigger = new Timer(state => FlushLogFile(), null, seconds * 1000, seconds * 1000);
		}

		/// <summary>
		/// Stops the periodic writing and writes what is left.
		/// </summary>
		public void StopTrigger()
		{
			if (trigger != null)
			{
				trigger.Dispose();
				trigger = null;
			}
			FlushLogFile();
		}

		public void FlushLogFile()
		{
			lock (pending)
			{
				DefisStarterEvent starterEvent;
				if (pending.IsEmpty)
				{
					return;
				}
				Directory.CreateDirectory(DefisServerConfiguration.FolderPath);
				using (StreamWriter writer = File.AppendText(FileName))
				{
					while (pending.TryDequeue(out starterEvent))
					{
						writer.WriteLine(string.Join("\t", starterEvent.Date.ToString("yyyy-MM-dd HH:mm:ss"), starterEvent.Type, starterEvent.Title, starterEvent.Message, starterEvent.Detail));
					}
				}
			}
		}
	}
}
