/*
 * Tests the server-side helpers: the configuration round trip through XML, the starter's event
 * log, the checks behind the PostgreSQL server state, and the administrator mail over a small SMTP
 * listener. The constructor gives each test fresh settings through TestEnvironment.NewSettings.
 * The configuration and log files that one test writes under the DEFIS application data folder
 * therefore never carry over into another.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Defis.Server;
using Xunit;

namespace Defis.Tests
{
	public class DefisServerTests
	{
		public DefisServerTests()
		{
			TestEnvironment.NewSettings();
		}

		[Fact]
		public void SavedConfigurationLoadsIntoANewInstance()
		{
			// The property initializer makes ExitCode empty, not null, on a new instance.
			Assert.Equal(string.Empty, new DefisServerConfiguration().ExitCode);
			new DefisServerConfiguration { DataBasePath = @"C:\pg", ExitCode = "KO", DBBackupRate = DBBackupRateType.Weekly, DBBackupDay = 3, AdminMails = new[] { "admin@defis.test" } }.Save();

			DefisServerConfiguration loaded = new DefisServerConfiguration();
			loaded.Load();

			Assert.Equal(@"C:\pg", loaded.DataBasePath);
			Assert.Equal("KO", loaded.ExitCode);
			Assert.Equal(DBBackupRateType.Weekly, loaded.DBBackupRate);
			Assert.Equal(3, loaded.DBBackupDay);
			// DBBackupHour is never set, so it stays null through the XML round trip.
			Assert.Null(loaded.DBBackupHour);
			Assert.Equal(new[] { "admin@defis.test" }, loaded.AdminMails);
		}

		[Fact]
		public void EventLogWritesPushedEventsOnFlushAndOnStop()
		{
			DefisStarterEventLog eventLog = new DefisStarterEventLog { LogPeriodicity = LogPeriodicity.EveryTime };
			// An hour-long period keeps the timer from firing during the test, so only the
			// explicit flush and StopTrigger write.
			eventLog.StartTrigger(3600);
			eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Start, DateTime.Now, "DEBUT", "Démarrage", "détail"));
			eventLog.FlushLogFile();
			// EveryTime stamps the file name with the log's creation time, so both writes land in
			// this single file.
			string logFile = Assert.Single(Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DEFIS"), "*.log"));
			Assert.Contains("Start\tDEBUT\tDémarrage\tdétail", File.ReadAllText(logFile));

			eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, "FIN", "Mise à jour", string.Empty));
			// StopTrigger disposes the timer and then flushes, which writes the event pushed after
			// the first flush.
			eventLog.StopTrigger();
			Assert.Contains("Update\tFIN\tMise à jour", File.ReadAllText(logFile));
		}

		[Fact]
		public void ServerStateTellsAMissingDataFolderFromAMissingPgCtl()
		{
			string install = TestEnvironment.NewFolder();
			Assert.Equal(ProgresServerState.INVALIDDIR, new DefisPostgresHost(install).GetServerState(false));

			Directory.CreateDirectory(install + "/data/defis");
			// The data folder now exists, so the missing pg_ctl.exe is reported. pg_ctl never
			// runs, so the null log is never touched.
			Assert.Equal(ProgresServerState.NOT_FOUND, new DefisPostgresHost(install, null).GetServerState(false));
		}

		[Fact]
		public async Task MailReachesEveryAdministrator()
		{
			// Port 0 lets the system pick a free port. The listener is already listening before
			// the mail is sent, so the client can connect at once.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			SaveMailSettings(((IPEndPoint)listener.LocalEndpoint).Port);
			Task<string> received = Task.Run(() => ReceiveOneMail(listener));

			// SendMail2Admin loads the settings just saved and sends one message addressed to both
			// administrators.
			DefisTools.SendMail2Admin("DEFIS : test", "Bonjour les administrateurs");

			string session = await received;
			listener.Stop();
			Assert.Contains("RCPT TO:<a@defis.test>", session);
			Assert.Contains("RCPT TO:<b@defis.test>", session);
			Assert.Contains("Subject: DEFIS : test", session);
			Assert.Contains("Bonjour les administrateurs", session);
		}

		[Fact]
		public void MailThrowsWhenNoServerListens()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// Stopping the listener leaves a port that nothing listens on, so the connection fails
			// and SendMail2Admin throws.
			listener.Stop();
			SaveMailSettings(port);

			Assert.ThrowsAny<Exception>(() => DefisTools.SendMail2Admin("DEFIS : test", "Bonjour"));
		}

		private static void SaveMailSettings(int port)
		{
			new DefisServerConfiguration { MailServer = "localhost", MailServerPort = port, MailSender = "defis@defis.test", AdminMails = new[] { "a@defis.test", "b@defis.test" } }.Save();
		}

		/// <summary>
		/// The server's part of one SMTP session; returns what the client sent.
		/// </summary>
		private static string ReceiveOneMail(TcpListener listener)
		{
			using (TcpClient client = listener.AcceptTcpClient())
			using (NetworkStream stream = client.GetStream())
			{
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
				StringBuilder session = new StringBuilder();
				bool inData = false;
				string line;
				// The greeting goes first because an SMTP client waits for it before sending its
				// first command.
				writer.WriteLine("220 localhost");
				while ((line = reader.ReadLine()) != null)
				{
					session.AppendLine(line);
					if (inData)
					{
						// Inside DATA, every line is message text until a lone dot ends it, and
						// only that dot is answered with 250.
						inData = line != ".";
						if (!inData)
						{
							writer.WriteLine("250 OK");
						}
					}
					else if (line.StartsWith("DATA"))
					{
						inData = true;
						writer.WriteLine("354 OK");
					}
					else
					{
						// Every other command gets 250, except QUIT, which gets 221. The loop ends
						// when the client closes the connection, and everything it sent is
						// returned.
						writer.WriteLine(line.StartsWith("QUIT") ? "221 OK" : "250 OK");
					}
				}
				return session.ToString();
			}
		}
	}
}
