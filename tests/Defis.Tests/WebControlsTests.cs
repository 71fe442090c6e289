/*
 * Runs WebHost.exe under mono from the repository's src/bin folder and takes its standard output
 * as the rendered page. It then checks the page for the login fields, the error label and the
 * logout postback.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Defis.Tests
{
	public class WebControlsTests
	{
		[Fact]
		public void ExamplePageRendersBothControls()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Defis.slnx")))
			{
				// Trimming the slash first makes "/a/b/bin/" become "/a/b" rather than "/a/b/bin".
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			}
			ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(root, "src", "bin", "WebHost.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
			string page;
			using (Process host = Process.Start(start))
			{
				// Reading to the end before waiting keeps a full output pipe from blocking the
				// host.
				page = host.StandardOutput.ReadToEnd();
				host.WaitForExit();
			}

			Assert.Contains("type=\"text\" name=\"Connexion$login_user\"", page);
			Assert.Contains("type=\"password\" name=\"Connexion$pw_user\"", page);
			Assert.Contains("<span id=\"Connexion_LabelError\">", page);
			Assert.Contains("__doPostBack(&#39;Logout$LoginStatus", page);
		}
	}
}
