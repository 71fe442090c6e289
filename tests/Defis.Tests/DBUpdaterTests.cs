/*
 * Tests DBUpdater.processFiles against a fresh PostgreSQL install. Each test gets its own
 * SGBD\Delta folder, seeded with the shipped scripts, and a saved configuration that points at the
 * install. processFiles returns false on success and true on failure. The version table keeps one
 * row for each script run, with its state.
 */
using System;
using System.IO;
using Defis.Server;
using Defis.Starter;
using Xunit;

namespace Defis.Tests
{
	public class DBUpdaterTests : IDisposable
	{
		private readonly string install = PostgresFixture.NewInstall();
		private readonly string delta;

		public DBUpdaterTests()
		{
			delta = Path.Combine(TestEnvironment.NewSettings(), "SGBD", "Delta");
			Directory.CreateDirectory(delta);
			foreach (string shipped in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SGBD", "Delta")))
			{
				File.Copy(shipped, Path.Combine(delta, Path.GetFileName(shipped)));
			}
			// DBUpdater finds the server through the saved configuration, which is why
			// UnreachableServerOrScriptsFolderIsAFailure can redirect it just by saving again.
			new DefisServerConfiguration { DataBasePath = install }.Save();
		}

		private bool ProcessFiles()
		{
			return new DBUpdater(new DirectoryInfo(delta), null, new DefisStarterEventLog()).processFiles();
		}

		private void AddScript(string name, string sql)
		{
			File.WriteAllText(Path.Combine(delta, name), sql + "\n--@\n");
		}

		[Fact]
		public void ScriptsRunOnceEachAfterTheServerIsStarted()
		{
			AddScript("1.0.0.8-table.sql", "CREATE TABLE t (v int)");
			AddScript("1.0.0.9-row.sql", "INSERT INTO t VALUES (1)");

			Assert.False(ProcessFiles());
			Assert.Equal("0.0.0.0-version.sql 1.0.0.8-table.sql 1.0.0.9-row.sql", PostgresFixture.Scalar("SELECT string_agg(filename, ' ' ORDER BY filename) FROM version WHERE state"));

			// Versions compare part by part: 1.0.0.20, then 1.0.0.100, both after 1.0.0.9.
			AddScript("1.0.0.20-column.sql", "ALTER TABLE t ADD w int");
			AddScript("1.0.0.100-row.sql", "INSERT INTO t VALUES (3, 3)");
			Assert.False(ProcessFiles());
			Assert.Equal("1 3", PostgresFixture.Scalar("SELECT string_agg(v::text, ' ' ORDER BY v) FROM t"));
			Assert.Equal(5L, PostgresFixture.Scalar("SELECT count(*) FROM version WHERE state"));
		}

		[Fact]
		public void FailedScriptIsRecordedAndStopsTheRun()
		{
			AddScript("1.0.0.1-fails.sql", "INSERT INTO missing VALUES (1)");
			AddScript("1.0.0.2-after.sql", "CREATE TABLE after_failure (v int)");

			Assert.True(ProcessFiles());
			// The failed script is recorded with state false and the server's error text, which
			// names the missing table.
			Assert.Equal("1.0.0.1-fails.sql", PostgresFixture.Scalar("SELECT filename FROM version WHERE NOT state AND message LIKE '%\"missing\"%'"));
			// Processing stops at the first failure: the later script has no row, and to_regclass
			// finds no table, which comes back as DBNull.
			Assert.Equal(0L, PostgresFixture.Scalar("SELECT count(*) FROM version WHERE filename = '1.0.0.2-after.sql'"));
			Assert.Equal(DBNull.Value, PostgresFixture.Scalar("SELECT to_regclass('after_failure')"));
		}

		[Fact]
		public void UnreachableServerOrScriptsFolderIsAFailure()
		{
			// A data path that does not exist, and then a deleted Delta folder, must each be
			// reported as a failure.
			new DefisServerConfiguration { DataBasePath = install + "/missing" }.Save();
			Assert.True(ProcessFiles());

			new DefisServerConfiguration { DataBasePath = install }.Save();
			Directory.Delete(delta, true);
			Assert.True(ProcessFiles());
		}

		public void Dispose()
		{
			PostgresFixture.Remove(install);
		}
	}
}
