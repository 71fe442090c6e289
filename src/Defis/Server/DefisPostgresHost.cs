using System.Diagnostics;
using System.IO;

namespace Defis.Server
{
	/// <summary>
	/// The PostgreSQL server installed in dataBasePath, driven through its bin\pg_ctl.exe.
	/// </summary>
	public class DefisPostgresHost
	{
		private readonly string dataBasePath;
		private readonly TextWriter log;

		/// <summary>
		/// log, when given, gets pg_ctl's status output.
		/// </summary>
		public DefisPostgresHost(string dataBasePath, TextWriter log = null)
		{
			this.dataBasePath = dataBasePath;
			this.log = log;
		}

		private string DataPath
		{
			get { return dataBasePath + "\\data\\defis"; }
		}

		private string ServerStarter
		{
			get { return dataBasePath + "\\bin\\pg_ctl.exe"; }
		}

		/// <summary>
		/// pg_ctl status exits with 0 when the server runs, 3 when it is stopped (1 before 9.4).
		/// </summary>
		public ProgresServerState GetServerState(bool writeToLog)
		{
			if (!Directory.Exists(DataPath))
			{
				return ProgresServerState.INVALIDDIR;
			}
			if (!File.Exists(ServerStarter))
			{
				return ProgresServerState.NOT_FOUND;
			}
			Process processStarter = NewServerStarter("status");
			processStarter.StartInfo.RedirectStandardOutput = true;
			processStarter.StartInfo.RedirectStandardError = true;
			processStarter.Start();
			string output = processStarter.StandardOutput.ReadToEnd() + processStarter.StandardError.ReadToEnd();
			processStarter.WaitForExit();
			if (writeToLog && log != null)
			{
				log.Write(output);
			}
			switch (processStarter.ExitCode)
			{
				case 0:
					return ProgresServerState.RUNNING;
				case 1:
				case 3:
					return ProgresServerState.NOT_RUNNING;
				default:
					return ProgresServerState.UNKNOWN;
			}
		}

		/// <summary>
		/// -w makes pg_ctl wait until the server accepts connections.
		/// </summary>
		public void Start()
		{
			// The output is not redirected: the server that pg_ctl leaves running would keep the
			// pipe open.
			Process processStarter = NewServerStarter("start -w");
			processStarter.Start();
			processStarter.WaitForExit();
		}

		private Process NewServerStarter(string command)
		{
			Process processStarter = new Process();
			processStarter.StartInfo.FileName = ServerStarter;
			processStarter.StartInfo.Arguments = command + " -D \"" + DataPath + "\"";
			processStarter.StartInfo.UseShellExecute = false;
			processStarter.StartInfo.CreateNoWindow = true;
			processStarter.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			return processStarter;
		}
	}
}
