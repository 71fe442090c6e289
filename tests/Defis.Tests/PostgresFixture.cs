using System;
using System.IO;
using System.Linq;
using Npgsql;

namespace Defis.Tests
{
	/// <summary>
	/// A PostgreSQL install folder as the starter expects it, made from Debian's PostgreSQL:
	/// bin\*.exe wrappers and data\defis holding the database defis, served on port 5432.
	/// </summary>
	static class PostgresFixture
	{
		private static readonly Lazy<string> Template = new Lazy<string>(MakeTemplate);

		private static readonly string DebianBin = Directory.GetDirectories("/usr/lib/postgresql").Max() + "/bin/";

		// The wrappers take the Windows paths of the code, drop pg_dump's -o (gone since
		// PostgreSQL 12) and run pg_ctl as postgres, which owns the data folder.
		private const string ArgumentsScript = "#!/bin/bash\na=(); d=; p=\nfor x in \"$@\"; do x=\"${x//\\\\//}\"; [ \"$p\" = -D ] && d=\"$x\"; p=\"$x\"; [ \"$x\" = -o ] || a+=(\"$x\"); done\n";

		public static string ConnectionString
		{
			get { return "Host=localhost;Port=5432;Username=postgres;Database=defis;Pooling=false"; }
		}

		/// <summary>
		/// A copy of the install folder, its server stopped.
		/// </summary>
		public static string NewInstall()
		{
			string install = TestEnvironment.NewFolder();
			TestEnvironment.Run("cp", "-a " + Template.Value + "/. " + install);
			return install;
		}

		public static int PgCtl(string install, string command)
		{
			return TestEnvironment.Run(install + "/bin/pg_ctl.exe", command + " -D " + install + "/data/defis");
		}

		/// <summary>
		/// Stops the install folder's server, if it runs, and deletes the folder.
		/// </summary>
		public static void Remove(string install)
		{
			if (File.Exists(install + "/bin/pg_ctl.exe") && PgCtl(install, "status") == 0)
			{
				PgCtl(install, "stop -m fast");
			}
			// The next test's server is another one: no pooled connection may outlive this one.
			NpgsqlConnection.ClearAllPools();
			Directory.Delete(install, true);
		}

		public static object Scalar(string sql)
		{
			using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
			{
				connection.Open();
				return new NpgsqlCommand(sql, connection).ExecuteScalar();
			}
		}

		private static string MakeTemplate()
		{
			string install = TestEnvironment.NewFolder();
			Directory.CreateDirectory(install + "/bin");
			Directory.CreateDirectory(install + "/data/defis");
			WriteWrapper(install, "pg_ctl", "[ -d \"$d\" ] && chown -R postgres \"$d\" && chmod 700 \"$d\"\n[ \"$1\" = start ] && a+=(-l /dev/null)\nexec runuser -u postgres -- " + DebianBin + "pg_ctl \"${a[@]}\"\n");
			foreach (string tool in new[] { "pg_dump", "pg_restore", "createdb", "dropdb" })
			{
				WriteWrapper(install, tool, "exec " + DebianBin + tool + " -h 127.0.0.1 \"${a[@]}\"\n");
			}
			TestEnvironment.Run("chown", "postgres " + install + "/data/defis");
			TestEnvironment.Run("runuser", "-u postgres -- " + DebianBin + "initdb -D " + install + "/data/defis -A trust -U postgres --no-sync");
			// The code reads data\defis\pg_version, which Windows finds without regard to case.
			TestEnvironment.Run("ln", "-s PG_VERSION " + install + "/data/defis/pg_version");
			PgCtl(install, "start -w");
			TestEnvironment.Run(install + "/bin/createdb.exe", "-U postgres defis");
			PgCtl(install, "stop");
			return install;
		}

		private static void WriteWrapper(string install, string tool, string command)
		{
			string path = install + "/bin/" + tool + ".exe";
			File.WriteAllText(path, ArgumentsScript + command);
			TestEnvironment.Run("chmod", "755 " + path);
		}
	}
}
