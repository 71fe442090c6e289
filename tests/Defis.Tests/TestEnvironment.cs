using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Tests change process-wide settings (XDG_CONFIG_HOME, the ClickOnce data folder) and share
// PostgreSQL's port: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Defis.Tests
{
	static class TestEnvironment
	{
		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "defis-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// A new configuration folder and ClickOnce data folder; returns the data folder.
		/// </summary>
		public static string NewSettings()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
			string dataDirectory = NewFolder();
			AppDomain.CurrentDomain.SetData("DataDirectory", dataDirectory);
			return dataDirectory;
		}

		public static int Run(string fileName, string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}
}
