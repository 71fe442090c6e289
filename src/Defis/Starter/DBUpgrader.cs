/*
 * Replaces the local PostgreSQL server under postgresPathO with the server packed in the single
 * zip archive of the scripts folder, while keeping the defis database. processUpgrade runs the
 * steps in order: it dumps defis with pg_dump, stops the server, moves the old server folders into
 * tempzip and archives them, unpacks the new server in their place, starts it, then drops, creates
 * and restores defis. Each step runs a tool under bin and waits for it. The pg_ctl exit code read
 * by GetServerState decides whether later steps run. The backup path set by DoPgDump, the password
 * and upgradeLog are shared through fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using Quatevia.Tools;
using Defis.Server;
using ComponentAce.Compression.Archiver;
using ComponentAce.Compression.ZipForge;
using System.Deployment.Application;

namespace Defis.Starter
{

	internal class DBUpgrader
	{
		// Déclaration des commandes de démarrage, d'arrêt, de d'administration
		// et de statut du serveur de base de données.
		private BootStrapper DefisStarter;
		private DefisStarterEventLog eventLog;
		/// <summary>
		/// Server root. Every tool path below is built from it, so after the new server is unpacked
		/// the same paths run the new binaries.
		/// </summary>
		private string postgresPathO;
		private string databasesPathO;
		private string serverStarterO;
		private string serverAdminO;
		private string serverPgDumpO;
		private string serverPgRestoreO;
		private string serverPgCreateDBO;
		private string serverPgDropDBO;
		/// <summary>
		/// Opened when the object is built, overwriting any earlier upgradeLog.txt, and closed when
		/// processUpgrade ends. An instance therefore supports a single processUpgrade call.
		/// </summary>
		private StreamWriter upgradeLog = new StreamWriter(ApplicationDeployment.CurrentDeployment.DataDirectory + "\\upgradeLog.txt");
		private const string PasswordCryptographyKey = "RSA_KEY_XML_PLACEHOLDER";
		private static RSA cryptographyAlgo = new RSA(PasswordCryptographyKey);
		/// <summary>
		/// Full path of the dump written by DoPgDump and read by DoPgRestore; it is null until a
		/// dump has run on this instance.
		/// </summary>
		private string backupPathFilenameO;
		/// <summary>
		/// Text read from pg_version, used to name the archive of the old server; it stays null
		/// when pg_version is missing.
		/// </summary>
		private string oldVersionPostgres;
		/// <summary>
		/// The bin folder, used as the working directory of each pg tool.
		/// </summary>
		private string WorkingDirectory;
		private string ZipNewPostgres;
		/// <summary>
		/// Passed to each pg tool through the PGPASSWORD environment variable.
		/// </summary>
		private string pwd;

		#region Public function
		/// <summary>
		/// Only builds paths and looks for the archive; nothing touches the server until
		/// processUpgrade.
		/// </summary>
		public DBUpgrader(DirectoryInfo RepScripts, BootStrapper DefisStarter, DefisStarterEventLog eventLog, string DataBasePath)
		{
			this.postgresPathO = DataBasePath;
			this.databasesPathO = postgresPathO + "\\data\\defis";
			this.serverStarterO = postgresPathO + "\\bin\\pg_ctl.exe";
			this.serverAdminO = postgresPathO + "\\bin\\pgAdmin3.exe";
			this.serverPgDumpO = postgresPathO + "\\bin\\pg_dump.exe";
			this.serverPgRestoreO = postgresPathO + "\\bin\\pg_restore.exe";
			this.serverPgCreateDBO = postgresPathO + "\\bin\\createdb.exe";
			this.serverPgDropDBO = postgresPathO + "\\bin\\dropdb.exe";
			WorkingDirectory = postgresPathO + "\\bin";
			this.DefisStarter = DefisStarter;
			this.eventLog = eventLog;

			upgradeLog.WriteLine("------------------------------------------");
			upgradeLog.WriteLine("Début de la migration du serveur Postgres");

			FileInfo[] ApplicationUpgradeZip = RepScripts.GetFiles("*.zip");
			// With zero or several archives, ZipNewPostgres stays null, and processUpgrade then
			// stops before touching the server.
			if (ApplicationUpgradeZip.Length == 1)
			{
				ZipNewPostgres = ApplicationUpgradeZip[0].FullName;
			}

			this.pwd = cryptographyAlgo.Decrypt("ENCRYPTED_PASSWORD_PLACEHOLDER");
		}

		public bool processUpgrade()
		{
			try
			{
				// Versions are compared as strings by string.Compare: "9.3" sorts below this
				// target and the upgrade goes on, while "9.4" or "9.6" counts as already migrated.
				String highVersionPostgres = "9.4";

				// Without a pg_version file the version check is skipped and the upgrade goes
				// ahead.
				if (File.Exists(postgresPathO + "\\data\\defis\\pg_version"))
				{
					// Newlines are stripped, so a file holding "9.3\n" compares as "9.3".
					oldVersionPostgres = File.ReadAllText(postgresPathO + "\\data\\defis\\pg_version").Replace("\n", "");
					if (string.Compare(oldVersionPostgres, highVersionPostgres) >= 0)
					{
						upgradeLog.WriteLine("Le serveur de base de données a déjà été migré.");
						eventLog.Push(new DefisStarterEvent(DefisStarterEventType.SERVEUR_BASE_DONNE_DEJA_MIGRE, DateTime.Now, "La base de données a déjà été migrée", string.Empty, string.Empty));
						if (upgradeLog != null)
						{
							upgradeLog.Close();
						}
						return false;
					}
					else
					{
						upgradeLog.WriteLine("L'ancienne version est : " + oldVersionPostgres);
					}
				}

				// Without the new server's archive, the old server is left as it is.
				if (ZipNewPostgres == null)
				{
					upgradeLog.WriteLine("Archive du nouveau serveur introuvable");
					eventLog.Push(new DefisStarterEvent(DefisStarterEventType.ERREUR_MIGRATION_SERVEUR_BASE_DONNE, DateTime.Now, "Archive du nouveau serveur introuvable", string.Empty, string.Empty));
					return false;
				}

				// The dump needs a running server, so the server is started whenever pg_ctl
				// reports any other state.
				if (GetServerState(databasesPathO, serverStarterO) != Defis.Server.ProgresServerState.RUNNING)
				{
					DoStartServer(databasesPathO, serverStarterO);
				}

				// pg_ctl is asked again because DoStartServer does not report whether the start
				// worked.
				if (GetServerState(databasesPathO, serverStarterO) == Defis.Server.ProgresServerState.RUNNING)
				{
					// pg_dump writes the backup as a file directly in postgresPathO. DoZipServer
					// moves only folders, so the backup stays in place for the later restore.
					if (DoPgDump(postgresPathO, serverPgDumpO))
					{
						if (GetServerState(databasesPathO, serverStarterO) == Defis.Server.ProgresServerState.RUNNING)
						{
							// The old server must be stopped before its folders can be moved.
							DoStopServer(databasesPathO, serverStarterO);
						}
						// DoZipServer moves the folders back and throws when they cannot be moved
						// or zipped; the catch below then returns false.
						DoZipServer(postgresPathO);
						// The new server is unpacked into the same root that the old folders have
						// just left.
						DoUnZipServer(ZipNewPostgres, postgresPathO);

						// Each database step runs only while pg_ctl reports the new server
						// running. The tools' results and any skipped steps do not change the true
						// returned below.
						if (GetServerState(databasesPathO, serverStarterO) != Defis.Server.ProgresServerState.RUNNING)
						{
							DoStartServer(databasesPathO, serverStarterO);
						}
						if (GetServerState(databasesPathO, serverStarterO) == Defis.Server.ProgresServerState.RUNNING)
						{
							// The order matters: any existing defis is dropped, an empty one is
							// created, and the dump is restored into it.
							DoPgDropDB(postgresPathO, serverPgDropDBO);
						}
						if (GetServerState(databasesPathO, serverStarterO) == Defis.Server.ProgresServerState.RUNNING)
						{
							DoPgCreateDB(postgresPathO, serverPgCreateDBO);
						}
						if (GetServerState(databasesPathO, serverStarterO) == Defis.Server.ProgresServerState.RUNNING)
						{
							DoPgRestore(postgresPathO, serverPgRestoreO);
						}

						upgradeLog.WriteLine("Fin de la migration du serveur Postgres");
						if (upgradeLog != null)
						{
							upgradeLog.Close();
						}
						return true;
					}
					else
					{
						upgradeLog.WriteLine("Erreur dans la création de la sauvegarde");
						eventLog.Push(new DefisStarterEvent(DefisStarterEventType.ERREUR_MIGRATION_SERVEUR_BASE_DONNE, DateTime.Now, "Erreur dans la création de la sauvegarde", string.Empty, string.Empty));
						if (upgradeLog != null)
						{
							upgradeLog.Close();
						}
						return false;
					}
				}
				else
				{
					upgradeLog.WriteLine("Erreur dans le démarrage du serveur de base de données : " + serverPgDumpO);
					eventLog.Push(new DefisStarterEvent(DefisStarterEventType.ERREUR_MIGRATION_SERVEUR_BASE_DONNE, DateTime.Now, "Erreur dans le démarrage du serveur de base de données : " + serverPgDumpO, string.Empty, string.Empty));
					if (upgradeLog != null)
					{
						upgradeLog.Close();
					}
					return false;
				}
			}
			catch (Exception ex)
			{
				// Exceptions from any step, including those rethrown by DoZipServer, end here, and
				// the finally still closes the log.
				upgradeLog.WriteLine("Erreur dans la migration du serveur de base de données : " + serverPgDumpO);
				eventLog.Push(new DefisStarterEvent(DefisStarterEventType.ERREUR_MIGRATION_SERVEUR_BASE_DONNE, DateTime.Now, "Erreur dans la migration du serveur de base de données : " + serverPgDumpO, ex.Message, ex.StackTrace));
				return false;
			}
			finally
			{
				if (upgradeLog != null)
				{
					upgradeLog.Close();
				}
			}
		}

		protected void DoUnZipServer(string source, string destination)
		{
			// Every entry is extracted below destination, and CreateDirs makes missing folders, so
			// the archive's tree is rebuilt there. Exceptions reach processUpgrade.
			ZipForge zip = new ZipForge();
			zip.FileName = source;
			zip.OpenArchive();
			zip.BaseDir = destination;
			zip.Options.CreateDirs = true;

			zip.ExtractFiles("*.*");
			zip.CloseArchive();
			zip.Dispose();
		}

		protected void DoZipServer(string serverPath)
		{

			String tempPath = serverPath + "\\tempzip";
			int repertoiresVisibileCount = 0;

			// Efface le répertoire temporaire du zip
			upgradeLog.WriteLine("Création d'un répertoire temporaire de zippage " + serverPath + "\\tempzip");
			if (Directory.Exists(serverPath + "\\tempzip"))
			{
				// Folders left there by an earlier run go back first, so that only an empty folder
				// is deleted.
				CopyFromTempDir(tempPath, serverPath);
				Directory.Delete(serverPath + "\\tempzip");
			}
			// Recrée le répertoire temporaire du zip
			Directory.CreateDirectory(serverPath + "\\tempzip");

			// Déplace tous les répertoires de l'ancien serveur vers le répertoire temporaire du zip
			upgradeLog.WriteLine("Copie des répertoires de l'ancien serveur vers le répertoire temporaire");
			// Counts the old server's folders, leaving out tempzip; the loop below runs until
			// moveCount reaches this number.
			foreach (String rep in Directory.GetDirectories(serverPath))
			{
				DirectoryInfo RepJeton = new DirectoryInfo(rep);
				if (RepJeton.Name != "tempzip") repertoiresVisibileCount++;
			}

			int moveCount = 0;
			int passCount = 0;
			Exception moveError = null;
			// Repeats, once a second, until every folder has moved, since a move can fail while
			// files are still locked after the server stops; after twenty seconds, the moved folders
			// go back and the upgrade stops.
			while (moveCount < repertoiresVisibileCount)
			{
				// passCount is tested before it grows, so at most twenty passes run, with a pause
				// before each one after the first. Example: with three folders and one locked,
				// pass one moves two (moveCount 2), and pass two moves the third (3), which ends
				// the loop.
				if (passCount++ == 20)
				{
					CopyFromTempDir(tempPath, serverPath);
					throw new IOException("Déplacement impossible des répertoires de l'ancien serveur", moveError);
				}
				if (passCount > 1)
				{
					System.Threading.Thread.Sleep(1000);
				}
				foreach (String rep in Directory.GetDirectories(serverPath))
				{
					DirectoryInfo RepJeton = new DirectoryInfo(rep);
					if (RepJeton.Name != "tempzip")
					{
						try
						{
							Directory.Move(rep, tempPath + "\\" + RepJeton.Name);
							// Folders moved in earlier passes are gone from serverPath, so each
							// pass retries just those left.
							moveCount++;
						}
						catch (Exception exMove)
						{
							// Just the last failure is kept; it becomes the inner exception if the
							// loop gives up.
							moveError = exMove;
						}
					}
				}
			}

			ZipForge zip = new ZipForge();
			try
			{
				// The old server is archived as "<pg_version text>.zip" in serverPath, for example
				// 9.3.zip, next to the tempzip folder it reads from.
				zip.FileName = serverPath + "\\" + oldVersionPostgres + ".zip";
				zip.OpenArchive(FileMode.Create);
				zip.CompressionLevel = ComponentAce.Compression.Archiver.CompressionLevel.Fastest;
				zip.BaseDir = tempPath;
				zip.Zip64Mode = Zip64Mode.Auto;
				zip.Options.CreateDirs = true;
				// Entries are stored relative to BaseDir, so the folders appear at the archive
				// root rather than under tempzip.
				zip.Options.StorePath = StorePathMode.RelativePath;
				// allDirs first holds every folder below each top-level folder, but not the
				// top-level folders themselves. A folder is removed as soon as one of its files is
				// added, and the folders left over, which hold no files of their own, are added
				// separately so they are kept in the archive.
				HashSet<string> allDirs = new HashSet<string>();
				foreach (string parentDir in Directory.GetDirectories(tempPath))
				{
					foreach (string dir in Directory.GetDirectories(parentDir, "*", SearchOption.AllDirectories))
					{
						allDirs.Add(dir);
					}
				}
				foreach (string parentDir in Directory.GetDirectories(tempPath))
				{
					foreach (string file in Directory.GetFiles(parentDir, "*.*", SearchOption.AllDirectories))
					{
						zip.AddFiles(file);
						string fileDir = new FileInfo(file).DirectoryName;
						if (allDirs.Contains(fileDir))
						{
							allDirs.Remove(fileDir);
						}
					}
				}
				foreach (string dir in allDirs)
				{
					zip.AddFiles(dir);
				}
				// The archive is closed before tempzip is deleted below.
				zip.CloseArchive();
				zip.Dispose();

				upgradeLog.WriteLine("Création du zip " + serverPath + "\\" + oldVersionPostgres + ".zip");
			}
			catch (Exception exGzip)
			{
				// On a zip failure the archive is closed and the folders are moved back to
				// serverPath so the old server layout is restored; the upgrade then stops.
				zip.Dispose();
				CopyFromTempDir(tempPath, serverPath);
				upgradeLog.WriteLine("Erreur dans la création du zip " + serverPath + "\\" + oldVersionPostgres + ".zip");
				eventLog.Push(new DefisStarterEvent(DefisStarterEventType.ERREUR_MIGRATION_SERVEUR_BASE_DONNE, DateTime.Now, "Erreur dans la création du zip " + serverPath + "\\" + oldVersionPostgres + ".zip", exGzip.Message, exGzip.StackTrace));
				throw;
			}

			// tempzip is deleted with its contents only once the archive file exists. A failed
			// delete is logged, and the upgrade goes on.
			if (Directory.Exists(serverPath + "\\tempzip") && File.Exists(serverPath + "\\" + oldVersionPostgres + ".zip"))
			{
				try
				{
					Directory.Delete(serverPath + "\\tempzip", true);
					upgradeLog.WriteLine("Suppression du répertoire temmporaire si le zip existe " + serverPath + "\\tempzip");
				}
				catch (Exception exDel)
				{
					upgradeLog.WriteLine("Erreur dans la suppression du répertoire temmporaire si le zip existe " + serverPath + "\\tempzip");
					eventLog.Push(new DefisStarterEvent(DefisStarterEventType.ERREUR_MIGRATION_SERVEUR_BASE_DONNE, DateTime.Now, "Erreur dans la suppression du répertoire temmporaire si le zip existe " + serverPath + "\\tempzip", exDel.Message, exDel.StackTrace));
				}
			}
		}

		/// <summary>
		/// Moves each folder of sourceDir back into destinationDir. A folder of the same name
		/// already there is removed with a non-recursive delete, which succeeds only when that
		/// folder is empty; otherwise this folder's move is skipped. Errors are swallowed per
		/// folder, so the remaining folders still go back.
		/// </summary>
		public void CopyFromTempDir(string sourceDir, string destinationDir)
		{

			// Copy from temp to old
			foreach (String rep in Directory.GetDirectories(sourceDir))
			{
				DirectoryInfo RepJeton = new DirectoryInfo(rep);
				try
				{
					if (Directory.Exists(destinationDir + "\\" + RepJeton.Name)) Directory.Delete(destinationDir + "\\" + RepJeton.Name);
					Directory.Move(rep, destinationDir + "\\" + RepJeton.Name);
				}
				catch { }
			}
		}

		public bool DoPgRestore(string databasesPath, string serverPgrestoreO)
		{
			// Returns true whenever pg_restore exists, whatever its exit code.
			if (File.Exists(serverPgrestoreO))
			{
				Process restorePGSQL = new Process();
				// Restores the custom-format dump named by backupPathFilenameO, so DoPgDump must
				// have run first on this instance. -c drops existing objects before recreating
				// them, and -w stops any password prompt.
				restorePGSQL.StartInfo.Arguments = String.Format(" -U postgres -d defis -w -c -Fc \"{0}\"", this.backupPathFilenameO);
				restorePGSQL.StartInfo.EnvironmentVariables.Add("PGPASSWORD", pwd);
				restorePGSQL.StartInfo.WorkingDirectory = WorkingDirectory;
				restorePGSQL.StartInfo.FileName = serverPgrestoreO;
				restorePGSQL.StartInfo.UseShellExecute = false;
				restorePGSQL.StartInfo.CreateNoWindow = true;
				restorePGSQL.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

				restorePGSQL.Start();
				// Waits for the whole restore; its result is not checked.
				restorePGSQL.WaitForExit();
				upgradeLog.WriteLine("Restauration de la base de données.");
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool DoPgCreateDB(string databasesPath, string serverPgCreateDBO)
		{
			if (File.Exists(serverPgCreateDBO))
			{
				Process createPGSQLDB = new Process();
				// Creates an empty database named defis as user postgres. It waits at most 20
				// seconds and returns true once the tool has started, without reading its exit
				// code.
				createPGSQLDB.StartInfo.Arguments = " -U postgres defis";
				createPGSQLDB.StartInfo.EnvironmentVariables.Add("PGPASSWORD", pwd);
				createPGSQLDB.StartInfo.WorkingDirectory = WorkingDirectory;
				createPGSQLDB.StartInfo.FileName = serverPgCreateDBO;
				createPGSQLDB.StartInfo.UseShellExecute = false;
				createPGSQLDB.StartInfo.CreateNoWindow = true;
				createPGSQLDB.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

				createPGSQLDB.Start();
				createPGSQLDB.WaitForExit(20000);
				upgradeLog.WriteLine("Création de la base de données Defis vierge.");
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool DoPgDropDB(string databasesPath, string serverPgdropDBO)
		{
			if (File.Exists(serverPgdropDBO))
			{
				Process drpPGSQLDB = new Process();
				// Drops the database defis as user postgres. It waits at most 20 seconds, and the
				// outcome is not read.
				drpPGSQLDB.StartInfo.Arguments = " -U postgres defis";
				drpPGSQLDB.StartInfo.EnvironmentVariables.Add("PGPASSWORD", pwd);
				drpPGSQLDB.StartInfo.WorkingDirectory = WorkingDirectory;
				drpPGSQLDB.StartInfo.FileName = serverPgdropDBO;
				drpPGSQLDB.StartInfo.UseShellExecute = false;
				drpPGSQLDB.StartInfo.CreateNoWindow = true;
				drpPGSQLDB.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

				drpPGSQLDB.Start();
				drpPGSQLDB.WaitForExit(20000);
				upgradeLog.WriteLine("Suppression de la base de données Defis.");
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool DoPgDump(string databasesPath, string serverPgDumpO)
		{
			if (File.Exists(serverPgDumpO))
			{
				Process dumpPGSQLDB = new Process();
				// The name carries the time to the second as fourteen yyyyMMddHHmmss digits, so
				// dumps taken in different seconds get different files.
				string backupFilenameO = String.Format("defis.dbbackup.{0:yyyyMMddHHmmss}.bak", DateTime.Now);
				// -Fc writes the custom format that pg_restore reads, -o includes OIDs, and -w
				// stops any password prompt. The file goes into databasesPath, which
				// processUpgrade sets to postgresPathO.
				dumpPGSQLDB.StartInfo.Arguments = String.Format(" -f \"{0}\\{1}\" -U postgres -o -w -Fc defis", databasesPath, backupFilenameO);
				// Kept for DoPgRestore, which reads it after the server has been replaced.
				this.backupPathFilenameO = String.Format("{0}\\{1}", databasesPath, backupFilenameO);
				upgradeLog.WriteLine("databasesPath: " + databasesPath);
				upgradeLog.WriteLine("backupFilenameO: " + backupFilenameO);
				upgradeLog.WriteLine("serverPgDumpO: " + serverPgDumpO);
				dumpPGSQLDB.StartInfo.EnvironmentVariables.Add("PGPASSWORD", pwd);
				dumpPGSQLDB.StartInfo.WorkingDirectory = WorkingDirectory;
				dumpPGSQLDB.StartInfo.FileName = serverPgDumpO;
				dumpPGSQLDB.StartInfo.UseShellExecute = false;
				dumpPGSQLDB.StartInfo.CreateNoWindow = false;
				dumpPGSQLDB.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

				dumpPGSQLDB.Start();
				dumpPGSQLDB.WaitForExit();
				upgradeLog.WriteLine("Création d'une sauvegarde de la base de données Defis.");
				// Success is judged by the exit code of the finished dump and the file existing.
				return dumpPGSQLDB.ExitCode == 0 && File.Exists(backupPathFilenameO);
			}
			else
			{
				return false;
			}
		}

		protected void DoStartServer(string databasesPath, string serverStarter)
		{
			string workDir = " -D " + '\"' + databasesPath + '\"';
			// With -w, pg_ctl waits for startup. The process itself is waited on for at most 20
			// seconds and its result is not read, so callers ask GetServerState afterwards.
			string argumentsDir = "start -w" + workDir;

			Process processStarter = new Process();
			processStarter.StartInfo.FileName = serverStarter;
			processStarter.StartInfo.Arguments = argumentsDir;
			processStarter.StartInfo.UseShellExecute = false;
			processStarter.StartInfo.ErrorDialog = false;
			processStarter.StartInfo.CreateNoWindow = true;
			processStarter.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

			processStarter.Start();
			processStarter.WaitForExit(20000);
			upgradeLog.WriteLine("Démarrage de la base de données Defis.");
		}

		protected void DoStopServer(string databasesPath, string serverStarter)
		{
			string workDir = " -D " + '\"' + databasesPath + '\"';
			// Fast mode rolls back open sessions instead of waiting for clients to disconnect; -w
			// waits until the server has stopped.
			string argumentsDir = "stop -m fast -w" + workDir;

			Process processStarter = new Process();
			processStarter.StartInfo.FileName = serverStarter;
			processStarter.StartInfo.Arguments = argumentsDir;
			processStarter.StartInfo.UseShellExecute = false;
			processStarter.StartInfo.ErrorDialog = false;
			processStarter.StartInfo.CreateNoWindow = true;
			processStarter.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

			processStarter.Start();
			// The wait is capped at 20 seconds; DoZipServer next retries any folder that is still
			// locked.
			processStarter.WaitForExit(20000);
			upgradeLog.WriteLine("Arrêt de la base de données Defis.");
		}

		public ProgresServerState GetServerState(string databasesPath, string serverStarter)
		{

			// A missing pg_ctl gives NOT_FOUND, which processUpgrade treats like any other
			// non-running state.
			if (File.Exists(serverStarter))
			{
				//bloc important lançant la commande "pg_ctl status" avec les paramètres qui redirigent les sorties de la commande au lieu de l'afficher à l'écran
				string workDir = " -D " + '\"' + databasesPath + '\"';
				string argumentsDir = "status" + workDir;

				Process processStarter = new Process();
				processStarter.StartInfo.FileName = serverStarter;
				processStarter.StartInfo.Arguments = argumentsDir;
				processStarter.StartInfo.UseShellExecute = false;
				processStarter.StartInfo.RedirectStandardInput = true;
				processStarter.StartInfo.RedirectStandardOutput = true;
				processStarter.StartInfo.RedirectStandardError = true;
				processStarter.StartInfo.StandardErrorEncoding = System.Text.Encoding.Default;
				processStarter.StartInfo.StandardOutputEncoding = System.Text.Encoding.Default;
				processStarter.StartInfo.ErrorDialog = false;
				processStarter.StartInfo.CreateNoWindow = true;
				processStarter.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				processStarter.Start();

				//on attend l'exécution complète de la commande "pg_ctl status"
				processStarter.WaitForExit();
				// The exit code is read before Dispose releases the process.
				int exitCode = processStarter.ExitCode;
				processStarter.Dispose();
				//bloc qui précise l'état du serveur en fonction du code de retour de la comande "pg_ctl status"
				switch (exitCode)
				{
					default:
					{
						return Defis.Server.ProgresServerState.UNKNOWN;
					}
					case 0:
					{
						return Defis.Server.ProgresServerState.RUNNING;
					}
					case 1:
					{
						return Defis.Server.ProgresServerState.NOT_RUNNING;
					}
				}
			}
			else
			{
				return Defis.Server.ProgresServerState.NOT_FOUND;
			}
		}

		#endregion
	}

}
