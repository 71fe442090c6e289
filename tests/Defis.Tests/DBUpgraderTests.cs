/*
 * Tests DBUpgrader.processUpgrade, which replaces an install's PostgreSQL server with the one
 * zipped in SGBD\Full. processUpgrade returns true only when the upgrade happened. Every case that
 * skips or stops must leave the old server's pg_ctl.exe and PG_VERSION in place. A successful
 * upgrade must leave the old server archived, a leftover tempzip folder removed, the new server
 * running and the data restored.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Defis.Server;
using Defis.Starter;
using Npgsql;
using Xunit;

namespace Defis.Tests
{
	public class DBUpgraderTests : IDisposable
	{
		private readonly string install = PostgresFixture.NewInstall();
		private readonly string full;

		public DBUpgraderTests()
		{
			full = Path.Combine(TestEnvironment.NewSettings(), "SGBD", "Full");
			Directory.CreateDirectory(full);
		}

		private bool ProcessUpgrade()
		{
			return new DBUpgrader(new DirectoryInfo(full), null, new DefisStarterEventLog(), install).processUpgrade();
		}

		[Fact]
		public async Task UpgradeMovesToTheNewServerAndRestoresTheData()
		{
			// The new server's zip is built from a second fresh install, which is then removed so
			// that only the zip remains.
			string fresh = PostgresFixture.NewInstall();
			ZipServer(fresh, Path.Combine(full, "server.zip"));
			PostgresFixture.Remove(fresh);
			PostgresFixture.PgCtl(install, "start -w");
			PostgresFixture.Scalar("CREATE TABLE kept (v int); INSERT INTO kept VALUES (42)");
			// The old version names the archive of the old server: a PG_VERSION of 9.3 would give
			// 9.3.zip in the install folder.
			string oldVersion = File.ReadAllText(install + "/data/defis/PG_VERSION").Trim();
			// Left over from an earlier run.
			Directory.CreateDirectory(install + "/tempzip/share");

			// The dump waits for the lock past twenty seconds: the server is stopped only after it.
			using (NpgsqlConnection locking = new NpgsqlConnection(PostgresFixture.ConnectionString))
			{
				locking.Open();
				NpgsqlTransaction transaction = locking.BeginTransaction();
				new NpgsqlCommand("LOCK TABLE kept", locking, transaction).ExecuteNonQuery();
				// The upgrade runs on a pool thread so this thread can hold the lock for 25
				// seconds, commit, and then await the result.
				Task<bool> upgrade = Task.Run(() => ProcessUpgrade());
				await Task.Delay(25000);
				transaction.Commit();
				Assert.True(await upgrade);
			}

			Assert.True(File.Exists(install + "/" + oldVersion + ".zip"));
			Assert.False(Directory.Exists(install + "/tempzip"));
			// pg_ctl status exits with 0 only while the server runs, so the upgraded server must
			// be left running, still holding the row 42.
			Assert.Equal(0, PostgresFixture.PgCtl(install, "status"));
			Assert.Equal(42, PostgresFixture.Scalar("SELECT v FROM kept"));
		}

		[Fact]
		public void ServerAlreadyMigratedIsLeftAlone()
		{
			// A PG_VERSION of 9.4 counts as already migrated. processUpgrade returns false and
			// creates no archive.
			File.WriteAllText(install + "/data/defis/PG_VERSION", "9.4\n");

			Assert.False(ProcessUpgrade());

			Assert.True(File.Exists(install + "/bin/pg_ctl.exe"));
			Assert.True(File.Exists(install + "/data/defis/PG_VERSION"));
			Assert.Empty(Directory.GetFiles(install, "*.zip"));
		}

		/// <summary>
		/// With the new server's archive given, the dump fails; without it, nothing is done.
		/// </summary>
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void FailedDumpOrMissingArchiveKeepsTheOldServer(bool archiveGiven)
		{
			if (archiveGiven)
			{
				ZipServer(install, Path.Combine(full, "server.zip"));
				// Deleting pg_dump.exe makes the dump of the old data fail.
				File.Delete(install + "/bin/pg_dump.exe");
			}

			Assert.False(ProcessUpgrade());

			Assert.True(File.Exists(install + "/bin/pg_ctl.exe"));
			Assert.True(File.Exists(install + "/data/defis/PG_VERSION"));
			Assert.Empty(Directory.GetFiles(install, "*.zip"));
		}

		[Fact]
		public void FailedArchiveOfTheOldServerStopsTheUpgrade()
		{
			ZipServer(install, Path.Combine(full, "server.zip"));
			// A file that cannot be read into the archive.
			TestEnvironment.Run("ln", "-s missing " + install + "/bin/unreadable");

			// The dangling symbolic link cannot be read, so archiving the old server fails before
			// anything of it is replaced.
			Assert.False(ProcessUpgrade());

			Assert.True(File.Exists(install + "/bin/pg_ctl.exe"));
			Assert.True(File.Exists(install + "/data/defis/PG_VERSION"));
		}

		/// <summary>
		/// Zips a server's folders, empty ones included, keeping bin's execute bits.
		/// </summary>
		private static void ZipServer(string folder, string zipPath)
		{
			using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
			{
				foreach (string directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
				{
					// Only empty folders get an entry of their own; all other folders come back
					// through the paths of their files.
					if (Directory.GetFileSystemEntries(directory).Length == 0)
					{
						zip.CreateEntry(directory.Substring(folder.Length + 1) + "/");
					}
				}
				foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
				{
					string name = file.Substring(folder.Length + 1);
					ZipArchiveEntry entry = zip.CreateEntryFromFile(file, name);
					if (name.StartsWith("bin/"))
					{
						// The high 16 bits hold the Unix mode: 0x81ED is a regular file with
						// rwxr-xr-x, so bin's programs can still run once extracted.
						entry.ExternalAttributes = 0x81ED << 16;
					}
				}
			}
		}

		public void Dispose()
		{
			PostgresFixture.Remove(install);
		}
	}
}
