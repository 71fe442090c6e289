/*
 * Launches and supervises the server process of a ClickOnce-deployed install and its PostgreSQL
 * database. Construction loads the configuration, checks whether the database folder is usable,
 * and calls DBUpdater.StartDBIfNeeded. StartAllProcesses then runs the startup sequence. On the
 * first run of a new version it backs up the database and copies files, and on every start it
 * applies the delta scripts. If that succeeds, it launches the server, checks the monitoring
 * Windows service, and starts up to three threads: an hourly update checker, a watcher that
 * relaunches the server, and a backup scheduler. These threads and the ClickOnce UpdateCompleted
 * handler coordinate only through the public flags needToCheckDefis, needToCheckUpdate and
 * updateAvailableNeedToRestart. A completed update asks the server to shut down, and once the
 * server is gone the watcher restarts the launcher.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Quatevia.Tools;

using Defis.Server;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using ServiceController = System.ServiceProcess.ServiceController;
using ServiceControllerStatus = System.ServiceProcess.ServiceControllerStatus;
#endregion

namespace Defis.Starter
{
    /// <summary>
    /// One instance drives startup; its fields are shared by the calling UI thread, the watcher,
    /// update and backup threads it starts, and the ClickOnce UpdateCompleted handler, and none of
    /// them take a lock.
    /// </summary>
    class BootStrapper
    {
        #region Private Static Readonly Properties

        /// <summary>
        /// Built once per process from the key constant; because PasswordCryptographyKey is a
        /// const, its value is fixed at compile time and is available here even though it is
        /// declared on the next line. Every Decrypt call below uses this shared instance.
        /// </summary>
        private static RSA cryptographyAlgo = new RSA(PasswordCryptographyKey);
        private const string PasswordCryptographyKey = "RSA_PRIVATE_KEY_PLACEHOLDER";
        /// <summary>
        /// Decrypted on demand at each use and never cached: the same plain text serves as the
        /// admin login for the local service client and as PGPASSWORD for pg_dump.
        /// </summary>
        private const string EncryptedPassword = "ENCRYPTED_PASSWORD_PLACEHOLDER";

        #endregion

        #region Private Fields

        /// <summary>
        /// Receives the watcher, update and backup Thread objects, so the application can reach the
        /// threads started here.
        /// </summary>
        private App mainApp;

        /// <summary>
        /// Set only by DEFISCheckServiceIsInstalled, which resets it to null before each scan; the
        /// other service methods read it and do nothing while it is null.
        /// </summary>
        private ServiceController monitorDefisService;
        
        /// <summary>
        /// Set true by CurrentDeployment_UpdateCompleted after a successful download and cleared
        /// there again when no usable service client exists; RelanceDefis reads it when the server
        /// process vanishes to choose a launcher restart over a server relaunch.
        /// </summary>
        public Boolean updateAvailableNeedToRestart = false;

        // 10 Seconds 
        private int DelaiScanProcessusDefis = 10;

        // 60 Minutes 
        private int DelaiScanUpdateDefis = 3600;

        //variable de la chaine  Configuration
        DefisServerConfiguration configurationDefis;

        /// <summary>
        /// Compared with ServiceController.ServiceName through String.Equals, which is ordinal and
        /// case-sensitive, so the installed service's short name must match exactly.
        /// </summary>
        private static String MONITOR_DEFIS_SERVICE_NAME = "MonitorDEFIS";

        /// <summary>
        /// Written only by UpdateDatabase and read once in StartAllProcesses; it stays false when
        /// the database is not installed or the app is not network-deployed, so in those cases the
        /// server is still started.
        /// </summary>
        private bool erreurDansLaMiseAJourDeLaBase = false;

        /// <summary>
        /// Computed once, from the constructor; the first-run file copy and the delta update later
        /// in StartAllProcesses do not recompute it.
        /// </summary>
        private bool IsDBInstalled = false;
        /// <summary>
        /// The single log shared by every thread here; StartAllProcesses flushes it to file at the
        /// end of startup and RelanceDefis stops its trigger when watching ends.
        /// </summary>
        private DefisStarterEventLog eventLog;
        /// <summary>
        /// Loop condition of RelanceDefis; clearing it ends the watcher after its current sleep,
        /// and the watcher then shuts the WPF dispatcher down.
        /// </summary>
        public bool needToCheckDefis = true;
        /// <summary>
        /// Loop condition of both CheckUpdates and ScheduleDBBackup; each thread notices a cleared
        /// flag only when it next reaches the loop test, which for the update thread can be up to
        /// an hour later.
        /// </summary>
        public bool needToCheckUpdate = true;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Steps run in order: the event log first, since the installation check logs to it; then
        /// the configuration, whose DataBasePath drives that check; then the database start,
        /// attempted only when the check passed.
        /// </summary>
        public BootStrapper(App app)
        {
            try
            {
                mainApp = app;
                eventLog = new DefisStarterEventLog();
                eventLog.LogPeriodicity = LogPeriodicity.EveryTime;
                eventLog.StartTrigger(10);
                configurationDefis = new DefisServerConfiguration();
                configurationDefis.Load();
                CheckIfDBIsInstalled();
                if (IsDBInstalled)
                {
                    // Reached only for a data folder that exists and that DefisPostgresHost did
                    // not report as INVALIDDIR.
                    DBUpdater.StartDBIfNeeded(eventLog);
                }
            }
            catch (Exception ex)
            {
                // Any failure is shown in a message box with the stack trace and then swallowed,
                // so the caller still gets an object whose later fields may be unset; the dialog
                // blocks the calling thread until dismissed.
                MessageBox.Show("L'application DEFIS est rencontre actuellement des problèmes.\n" + ex.StackTrace, "DEFIS", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Logs an Error event using the message, or the fallback text "Pas de détail" when the
        /// message is null or whitespace, with detail as the event's detail. Every caller in this
        /// class calls it inside a catch block, so it turns a handled error into a fresh exception
        /// for the next level up.
        /// </summary>
        public void logErrorMessage(string type, string value, string message, string detail)
        {
            eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Error, DateTime.Now, "ERROR", String.Format("Exception {0} ", (!String.IsNullOrWhiteSpace(message) ? message : "Pas de détail")), detail));
            // Throwing is part of its contract: only the message travels upward, while the
            // original type and stack trace survive only in the log entry above.
            throw new Exception(message);
        }

        /// <summary>
        /// Reloads the configuration, then decides in two stages: a missing path or folder is
        /// logged as NOT INSTALLED; an existing folder is probed through DefisPostgresHost, and
        /// only the INVALIDDIR state means not installed, without a log entry. Any other reported
        /// state counts as installed.
        /// </summary>
        private void CheckIfDBIsInstalled()
        {
            configurationDefis.Load();
            if (string.IsNullOrEmpty(configurationDefis.DataBasePath) || !Directory.Exists(configurationDefis.DataBasePath))
            {
                IsDBInstalled = false;
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.New, DateTime.Now, "NOT INSTALLED", String.Format("Vérification Installation base de données"), String.Empty));
                return;
            }

            var server = new DefisPostgresHost(configurationDefis.DataBasePath);
            ProgresServerState serverState = server.GetServerState(false);
            if (serverState == ProgresServerState.INVALIDDIR)
            {
                IsDBInstalled = false;
                return;
            }
            else
                IsDBInstalled = true;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Main startup sequence, called on the UI thread after construction. Backup comes before
        /// the file copy and database update so a dump of the previous data exists; the database
        /// update comes before the server so a failed update stops startup before any launch; the
        /// monitoring service, update checker, watcher and backup scheduler start only after the
        /// server launch.
        /// </summary>
        public void StartAllProcesses()
        {
            // Checked before anything is logged or copied, so a launcher started while the server
            // runs touches neither files nor the database.
            bool defisDejaLance = isDefisRunning();
            eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Start, DateTime.Now, "DEBUT", String.Format("Démarrage de tous les process"), String.Empty));
            try
            {
                if (defisDejaLance)
                {
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Start, DateTime.Now, "DEFI est lancé", String.Format("Aucune action n'est autorisée."), String.Empty));
                    // Stops the log trigger and the update loop before shutting the dispatcher
                    // down; the return still passes through the finally below, which logs FIN and
                    // flushes.
                    eventLog.StopTrigger(); needToCheckUpdate = false;
                    Application.Current.Dispatcher.InvokeShutdown();
                    return;
                }
                // IsFirstRun is true only on the first start of a newly installed ClickOnce
                // version; ApplicationDeployment.CurrentDeployment throws
                // InvalidDeploymentException when the app is not network-deployed, so this
                // sequence relies on a ClickOnce install.
                if (ApplicationDeployment.CurrentDeployment.IsFirstRun)
                {
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.FirstRun, DateTime.Now, "Premier lancement", String.Format("Premier Lancement - Mise a jour de la base"), String.Empty));
                    if (IsDBInstalled)
                    {
                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.BackupRestore, DateTime.Now, "DEBUT", String.Format("Sauvegarde de la base"), String.Empty));
                        // A BackupDatabase failure throws, which skips the copy, the update and
                        // the server launch and goes to the catch below.
                        BackupDatabase();
                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.BackupRestore, DateTime.Now, "FIN", String.Format("Sauvegarde de la base"), String.Empty));
                    }
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Setup, DateTime.Now, "DEBUT", String.Format("copie des fichiers de l'installation"), String.Empty));
                    // CopyFiles logs its own errors instead of throwing, so a failed copy does not
                    // stop startup.
                    CopyFiles();
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Setup, DateTime.Now, "Fin", String.Format("copie des fichiers de l'installation"), String.Empty));
                }

                // The delta update is attempted on every start, not only after a new deployment,
                // whenever the database was found installed.
                if (IsDBInstalled)
                {
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.BackupRestore, DateTime.Now, "DEBUT", String.Format("Mise à jour de la base"), String.Empty));
                    UpdateDatabase();
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.BackupRestore, DateTime.Now, "FIN", String.Format("Mise à jour de la base"), String.Empty));
                }
                // The flag reflects only UpdateDatabase; when the database is absent it stays
                // false and the server is launched anyway.
                if (!erreurDansLaMiseAJourDeLaBase)
                {
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Defis, DateTime.Now, "DEBUT", String.Format("Démarrage de Defis"), String.Empty));
                    // StartDefis catches its own errors, so a failed launch is only logged; the
                    // watcher started below retries it.
                    StartDefis();
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Defis, DateTime.Now, "FIN", String.Format("Démarrage de Defis"), String.Empty));
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Monitoring, DateTime.Now, "DEBUT", String.Format("Vérification de l'état du service du surveillance de Defis"), String.Empty));
                    // Unlike its neighbours, a failure here propagates: the monitoring check
                    // routes errors through logErrorMessage, which throws, so the update checker,
                    // watcher and backup scheduler are then not started.
                    VerifyDEFISCheckServiceInstallation();
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Monitoring, DateTime.Now, "FIN", String.Format("Vérification de l'état du service du surveillance de Defis"), String.Empty));
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, "DEBUT", String.Format("Démarrage du controle des mises à jours"), String.Empty));
                    // Wires updates only when network-deployed; the thread it starts runs until
                    // needToCheckUpdate is cleared.
                    SetupAutomaticUpdates();
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, "FIN", String.Format("Démarrage du controle des mises à jours"), String.Empty));
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Watch, DateTime.Now, "DEBUT", String.Format("Surveillance du processus Defis"), String.Empty));
                    // The watcher sleeps DelaiScanProcessusDefis seconds before its first check,
                    // giving the process launched above time to appear in the process list.
                    CheckDEFISProcess();
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Watch, DateTime.Now, "FIN", String.Format("Surveillance du processus Defis"), String.Empty));
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.BackupRestore, DateTime.Now, "DEBUT", String.Format("Ordonnancement des backups de Defis"), String.Empty));
                    // The scheduler thread begins with an immediate backup, so each start attempts
                    // one, and a first run with the database installed attempts two: this one and
                    // the one before the update.
                    StartScheduleDBBackup();
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.BackupRestore, DateTime.Now, "FIN", String.Format("Ordonnancement des backups de Defis"), String.Empty));
                    // The success mail goes out only on the first run of a new version, after
                    // every startup step above returned.
                    if (ApplicationDeployment.CurrentDeployment.IsFirstRun)
                    {
                        try
                        {
                            string versionInstalled = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
                            StringBuilder Contenu = new StringBuilder();
                            Contenu.AppendLine("Bonjour,");
                            Contenu.AppendLine(String.Empty);
                            Contenu.Append("La nouvelle version de DEFIS : ");
                            Contenu.Append(versionInstalled);
                            Contenu.AppendLine(" vient d'être correctement déployée.");
                            // Optional release notes are looked up by the exact version string; a
                            // version with no entry gets the mail without notes.
                            if (DefisServer.DefisVersionInfos.ContainsKey(versionInstalled))
                            {
                                Contenu.AppendLine(DefisServer.DefisVersionInfos[versionInstalled]);
                            }
                            Contenu.AppendLine("Si le serveur était démarré avant la mise à jour, il a été automatiquement redémarré.");
                            Contenu.AppendLine(String.Empty);
                            Contenu.AppendLine("NB: Vous recevez cet email car vous avez été choisi comme correspondant des messages d'administration de DEFIS.");
                            Contenu.AppendLine(String.Empty);
                            Contenu.AppendLine("Cordialement,");
                            Contenu.AppendLine(String.Empty);
                            Contenu.AppendLine("DEFIS.");
                            DefisTools.SendMail2Admin("DEFIS : Nouvelle version disponible !", Contenu.ToString());
                        }
                        catch (Exception MailEx)
                        {
                            // A mail failure is only logged and does not turn the successful
                            // startup into an error.
                            eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Mail, DateTime.Now, "ERROR", String.Format("Erreur lors de l'envoi de l'email pour une mise à jour réussie : "), MailEx.Message));
                        }
                    }
                }
                else
                {
                    // This path throws into the catch below, so a failed database update produces
                    // the failure mail on a first run and then a rethrown exception.
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Error, DateTime.Now, "ERROR", String.Format("La mise à jour de la base de données de Defis n'a pas aboutie."), String.Empty));
                    throw new Exception("La mise à jour de la base de données de Defis n'a pas aboutie.");
                }
            }
            catch (Exception ex)
            {
                // On a first run, any exception from startup, including a failed database update
                // or a monitoring-service error, sends the failure mail before the error is
                // logged.
                if (ApplicationDeployment.CurrentDeployment.IsFirstRun)
                {
                    try
                    {
                        StringBuilder Contenu = new StringBuilder();
                        Contenu.AppendLine("Bonjour,");
                        Contenu.AppendLine(String.Empty);
                        Contenu.Append("La nouvelle version de DEFIS : ");
                        Contenu.Append(ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString());
                        Contenu.AppendLine(" n'a pas pu redémarrer correctement.");
                        Contenu.AppendLine("Veuillez contacter votre administrateur, ou bien votre correspondant QUATEVIA pour signaler ce problème.");
                        Contenu.AppendLine(String.Empty);
                        Contenu.AppendLine("NB: Vous recevez cet email car vous avez été choisi comme correspondant des messages d'administration de DEFIS.");
                        Contenu.AppendLine(String.Empty);
                        Contenu.AppendLine("Cordialement,");
                        Contenu.AppendLine(String.Empty);
                        Contenu.AppendLine("DEFIS.");
                        DefisTools.SendMail2Admin("DEFIS : échec de mise à jour de la nouvelle version !", Contenu.ToString());
                    }
                    catch (Exception MailEx)
                    {
                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Mail, DateTime.Now, "ERROR", String.Format("Erreur lors de l'envoi de l'email pour mise à jour en echec : "), MailEx.Message));
                    }
                }

                // logErrorMessage always throws, so the exception leaves StartAllProcesses once
                // the finally block has run; the caller sees only the message, while the stack
                // trace goes to the event log.
                logErrorMessage("Exception", "Erreur", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Runs on every exit path, including the early return when the server is already
                // running and the rethrow above, so each start writes a FIN entry and flushes the
                // log file.
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Start, DateTime.Now, "FIN", String.Format("Démarrage de tous les process"), String.Empty));
                eventLog.FlushLogFile();
            }
        }
        
        /// <summary>
        /// Places four deployed files in their run locations, then the PDF guide. Files one to four
        /// share a try block: the first failure is logged and skips the remaining files of that
        /// group, while the PDF copy in its own try still runs. Nothing is rethrown, and a
        /// destination folder is created only for the certificate.
        /// </summary>
        private void CopyFiles()
        {
            string source, dest, destinationFolder;

            try
            {
                //1- Copie WEB/Web.config
                source = "Web.config";
                // The source is the WEB subfolder next to the entry assembly, giving <launcher
                // folder>\WEB\Web.config; the destination is the same relative path under the
                // ClickOnce DataDirectory.
                string dossierSourceWEB = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\WEB\", source);

                destinationFolder = ApplicationDeployment.CurrentDeployment.DataDirectory + @"\WEB\";
                dest = Path.Combine(destinationFolder, source);

                // Overwrite is true, so the deployed copy replaces any file left by the previous
                // version.
                File.Copy(dossierSourceWEB, dest, true);
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.CopyFile, DateTime.Now, "COPY ", String.Format("CopyFile {0} vers {1}", dossierSourceWEB, dest), String.Empty));

                //2- Copie EXE/Defis.exe.config
                source = "Defis.exe.config";
                string dossierSource = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\EXE\", source);

                destinationFolder = ApplicationDeployment.CurrentDeployment.DataDirectory + @"\EXE\";
                dest = Path.Combine(destinationFolder, source);

                File.Copy(dossierSource, dest, true);
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.CopyFile, DateTime.Now, "COPY ", String.Format("CopyFile {0} vers {1}", dossierSource, dest), String.Empty));

                //3- Copie du certificat
                source = "cle.cer";
                // Unlike the other sources, the certificate is read from DataDirectory\EXE, so it
                // must already be in the data directory; it is copied to a fixed folder on drive
                // C, created below when missing.
                dossierSourceWEB = Path.Combine(ApplicationDeployment.CurrentDeployment.DataDirectory + @"\EXE\", source);

                destinationFolder = @"C:\QUATEVIA\";
                if (!Directory.Exists(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }
                dest = Path.Combine(destinationFolder, source);

                File.Copy(dossierSourceWEB, dest, true);
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.CopyFile, DateTime.Now, "COPY ", String.Format("CopyFile {0} vers {1}", dossierSourceWEB, dest), String.Empty));

                //4- Copie Web/bin/Defis.ServiceClient.dll
                source = "Defis.ServiceClient.dll";
                // The client library is read from the launcher folder itself and placed in the web
                // application's BIN folder under DataDirectory.
                dossierSourceWEB = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\", source);

                destinationFolder = ApplicationDeployment.CurrentDeployment.DataDirectory + @"\WEB\BIN\";
                dest = Path.Combine(destinationFolder, source);

                File.Copy(dossierSourceWEB, dest, true);
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.CopyFile, DateTime.Now, "COPY ", String.Format("CopyFile {0} vers {1}", dossierSourceWEB, dest), String.Empty));
            }
            catch (Exception ex)
            {
                // Logs the error and abandons the rest of this group; the method continues with
                // the PDF copy.
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Error, DateTime.Now, "ERROR", String.Format("Exception {0} ", ex.Message), ex.StackTrace));
            }

            //5- copie du pdf
            try
            {
                string PDFname = @"Defis.pdf";
                // The source folder is the parent of DataDirectory with data\EXE appended, not
                // DataDirectory itself.
                string desktopFolder = Path.GetDirectoryName(ApplicationDeployment.CurrentDeployment.DataDirectory) + @"\data\EXE\";

                string sourcePDF = Path.Combine(desktopFolder, PDFname);

                // The destination is a two-level folder under the current user's Start Menu
                // Programs folder; it is not created here, so when it is missing the copy throws
                // and the error is logged below.
                string destinationFolderPDF = Environment.GetFolderPath(Environment.SpecialFolder.Programs) + String.Format(@"\{0}\{1}\", "QUATEVIA", "DEFIS");
                string destPDF = Path.Combine(destinationFolderPDF, PDFname);

                FileInfo file = new FileInfo(sourcePDF);
                file.CopyTo(destPDF, true);
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.CopyFile, DateTime.Now, "COPY ", String.Format("CopyFile {0} dans Menu Démarrer", sourcePDF), String.Empty));
            }
            catch (Exception ex)
            {
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Error, DateTime.Now, "ERROR", String.Format("Exception {0} ", ex.Message), ex.StackTrace));
            }
        }

        /// <summary>
        /// Starts RelanceDefis on a new thread kept in mainApp.checkDEFISProcess; a Thread created
        /// this way is a foreground thread, so it keeps the process alive until its loop ends.
        /// </summary>
        private void CheckDEFISProcess()
        {
            mainApp.checkDEFISProcess = new Thread(RelanceDefis);
            mainApp.checkDEFISProcess.Start();
        }

        /// <summary>
        /// Launches only when no process named Defis exists. ExitCode "KO" is saved before each
        /// launch, so unless something clears it, RelanceDefis later reads a non-empty ExitCode
        /// once the process is gone. A failed save is logged and the launch still proceeds; any
        /// other failure is logged without details and not rethrown, so callers cannot tell whether
        /// a process started.
        /// </summary>
        private void StartDefis()
        {
            try
            {
                if (!isDefisRunning())
                {
                    
                    configurationDefis.ExitCode = "KO";

                    try
                    {
                        configurationDefis.Save();
                    }
                    catch (Exception ex)
                    {
                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Error, DateTime.Now, "ERROR", String.Format("Exception {0} ", ex.Message), ex.StackTrace));
                    }
                    string directory = ApplicationDeployment.CurrentDeployment.DataDirectory + @"\EXE";
                    string fileName = "Defis.exe";
                    // The executable is DataDirectory\EXE\Defis.exe, started with default
                    // StartInfo settings; the launcher does not wait for it.
                    Process process = new Process { StartInfo = { FileName = Path.Combine(directory, fileName) } };
                    process.Start();
                }
            }
            catch
            {
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Error, DateTime.Now, "ERROR", String.Format("Erreur lors du démarrage de défis"), String.Empty));
            }
        }
        /// <summary>
        /// The completion handler is subscribed before the polling thread starts, so a download
        /// begun by the very first check is already observed. Nothing happens when the app is not
        /// network-deployed.
        /// </summary>
        private void SetupAutomaticUpdates()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ApplicationDeployment.CurrentDeployment.UpdateCompleted += CurrentDeployment_UpdateCompleted;
                mainApp.checkUpdates = new Thread(CheckUpdates);
                mainApp.checkUpdates.Start();
            }
        }

        private void checkAutoDbBackup()
        {
        }

        private void CurrentDeployment_UpdateCompleted(object sender, AsyncCompletedEventArgs args)
        {
            // This runs when a ClickOnce update has been downloaded. The watcher thread in
            // RelanceDefis reads updateAvailableNeedToRestart when the server process disappears,
            // and restarts the launcher instead of the server. needToCheckUpdate is cleared so
            // CheckUpdates does not start a second download.
            // A failed or cancelled download installed nothing: the server keeps running.
            if (args.Error != null || args.Cancelled) return;
            // Both flags are set before the shutdown request, so the watcher is already in restart
            // mode when the server exits.
            needToCheckUpdate = false; updateAvailableNeedToRestart = true;
            try
            {
                // Decrypted per call; the same admin credentials go to the client factory, to
                // ClientCredentials and to RequestEvent.
                String passWordAdmin = cryptographyAlgo.Decrypt(EncryptedPassword);
                // The client is this thread's own, and is disposed in finally.
                Defis.ServiceClient.DefisServiceReference.DefiServerServiceLocalClient DefisLocal = Defis.ServiceClient.DefisServiceClientProvider.GetLocalDefisServiceClient("admin", passWordAdmin);
                try
                {
                    // Created, Opening and Opened, the CommunicationState values not excluded
                    // here, count as usable.
                    if ((DefisLocal.State != CommunicationState.Closing) && (DefisLocal.State != CommunicationState.Closed) && (DefisLocal.State != CommunicationState.Faulted))
                    {
                        DefisLocal.ClientCredentials.UserName.UserName = "admin";
                        DefisLocal.ClientCredentials.UserName.Password = passWordAdmin;
                        // Sends the SHUTDOWNREQUEST event to the local server and returns without
                        // waiting; noticing the exit is left to the watcher thread.
                        DefisLocal.RequestEvent("admin", passWordAdmin, "SHUTDOWNREQUEST", "Demande d'arrêt de Defis", string.Empty, string.Empty);
                    }
                    else
                    {
                        // With no usable client, the restart is cancelled and the watcher is told
                        // to stop, so it ends its loop after its current sleep and shuts the
                        // dispatcher down; needToCheckUpdate was already cleared, so no further
                        // download starts.
                        updateAvailableNeedToRestart = false; needToCheckDefis = false;
                    }

                }
                finally
                {
                    if (DefisLocal != null) (DefisLocal as IDisposable).Dispose();
                }
            }
            catch (Exception ex)
            {
                // logErrorMessage throws, so this exception leaves the event handler after being
                // logged.
                logErrorMessage("Exception", "Erreur", string.Format("ERREUR de Defis.Starter : {0}", ex.Message), ex.StackTrace);
            }
        }
      
        /// <summary>
        /// The first check runs immediately, then one every DelaiScanUpdateDefis × 1000 = 3,600,000
        /// ms. CheckForUpdate(false) does not persist the check result; when an update exists,
        /// UpdateAsync downloads it in the background and raises UpdateCompleted. Every error is
        /// swallowed, so a failed check simply waits for the next pass.
        /// </summary>
        private void CheckUpdates()
        {
            while (needToCheckUpdate)
            {
                try
                {
                    if (ApplicationDeployment.CurrentDeployment.CheckForUpdate(false))
                    {
                        ApplicationDeployment.CurrentDeployment.UpdateAsync();
                    }
                }
                catch
                {
                }
                Thread.Sleep(DelaiScanUpdateDefis * 1000);
            }
        }

        /// <summary>
        /// Same pattern as CheckDEFISProcess: the thread is kept in mainApp.scheduleDBBackupProcess
        /// and is a foreground thread.
        /// </summary>
        private void StartScheduleDBBackup()
        {
            mainApp.scheduleDBBackupProcess = new Thread(ScheduleDBBackup);
            mainApp.scheduleDBBackupProcess.Start();
        }

        /// <summary>
        /// Runs on its own thread: one immediate backup, then a loop that reloads the configuration
        /// about every 50 seconds and compares the clock with two independent schedules, the
        /// paid-record archive and the full backup. Schedule changes saved in the configuration
        /// apply on the next pass without restarting the launcher.
        /// </summary>
        private void ScheduleDBBackup()
        {
            try
            {
                BackupDatabase();
            }
            catch (Exception)
            {
                // Cas des backup lancé au premier démarrage alors que la base n'est pas encore installé
            }

            // The backup loop below and CheckUpdates share the same flag, so clearing it stops both
            // threads.
            while (needToCheckUpdate)
            {
                try
                {
                    // 50 s is shorter than a minute, so as long as the rest of a pass is quick,
                    // every clock minute gets at least one pass and a scheduled minute is not
                    // skipped.
                    Thread.Sleep(50000);

                    configurationDefis.Load();

                    #region Backup Paid Records
                    if (configurationDefis.ArchivePeriodicity != ArchivePeriodicity.None)
                    {
                        // An unset hour or minute defaults to 0; with neither set, the schedule
                        // matches at 00:00.
                        int hourBackupPaidRecord = 0, minuteBackupPaidRecord = 0;

                        if (configurationDefis.DBBackupPaidRecordHour != null)
                            hourBackupPaidRecord = (int)configurationDefis.DBBackupPaidRecordHour;

                        if (configurationDefis.DBBackupPaidRecordMinute != null)
                            minuteBackupPaidRecord = (int)configurationDefis.DBBackupPaidRecordMinute;

                        // A fresh password decryption and a fresh local client on every pass; the
                        // finally disposes the client even when a branch throws.
                        string passWordAdmin = cryptographyAlgo.Decrypt(EncryptedPassword);
                        Defis.ServiceClient.DefisServiceReference.DefiServerServiceLocalClient DefisLocal = Defis.ServiceClient.DefisServiceClientProvider.GetLocalDefisServiceClient("admin", passWordAdmin);
                        try
                        {
                            // With the client Closing, Closed or Faulted, this pass skips the
                            // paid-record schedule without logging and tries again on the next
                            // pass.
                            if ((DefisLocal.State != CommunicationState.Closing) && (DefisLocal.State != CommunicationState.Closed) && (DefisLocal.State != CommunicationState.Faulted))
                            {
                                switch (configurationDefis.ArchivePeriodicity)
                                {
                                    case ArchivePeriodicity.Daily:
                                        if (DateTime.Now.Hour == hourBackupPaidRecord && DateTime.Now.Minute == minuteBackupPaidRecord)
                                        {
                                            // GetServerState is polled every 10 s while it returns
                                            // "Integrating", with no upper limit, so this thread
                                            // waits as long as the server stays in that state.
                                            while (DefisLocal.GetServerState("admin", passWordAdmin).Equals("Integrating"))
                                            {
                                                Thread.Sleep(10000);
                                            }
                                            // The 60 s sleep carries the thread past the matching
                                            // minute: a match at 02:00:10 resumes no earlier than
                                            // 02:01:10, so the same minute cannot match twice.
                                            Thread.Sleep(60000);
                                        }
                                        break;

                                    case ArchivePeriodicity.Weekly:
                                        // getDayOfWeek turns the stored index into a DayOfWeek
                                        // with 0 as Sunday; a missing or out-of-range index
                                        // becomes Sunday.
                                        if (DateTime.Now.DayOfWeek == getDayOfWeek(configurationDefis.DBBackupPaidRecordDay) && DateTime.Now.Hour == hourBackupPaidRecord && DateTime.Now.Minute == minuteBackupPaidRecord)
                                        {
                                            while (DefisLocal.GetServerState("admin", passWordAdmin).Equals("Integrating"))
                                            {
                                                Thread.Sleep(10000);
                                            }
                                            Thread.Sleep(60000);
                                        }
                                        break;
                                    case ArchivePeriodicity.Monthly:
                                        // The stored day is used plus one, so index 0 means the
                                        // 1st. When that day lies beyond the current month, the
                                        // month's last day is used instead: index 30 targets the
                                        // 31st, which becomes the 30th in a 30-day month and the
                                        // 28th or 29th in February; index 4 targets the 5th in
                                        // every month.
                                        if (configurationDefis.DBBackupPaidRecordDay + 1 > System.DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month))
                                        {
                                            if (DateTime.Now.Day == System.DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month)
                                               && DateTime.Now.Hour == hourBackupPaidRecord && DateTime.Now.Minute == minuteBackupPaidRecord)
                                            {
                                                while (DefisLocal.GetServerState("admin", passWordAdmin).Equals("Integrating"))
                                                {
                                                    Thread.Sleep(10000);
                                                }
                                                Thread.Sleep(60000);
                                            }
                                        }
                                        else if (DateTime.Now.Day == configurationDefis.DBBackupPaidRecordDay + 1
                                            && DateTime.Now.Hour == hourBackupPaidRecord && DateTime.Now.Minute == minuteBackupPaidRecord)
                                        {
                                            while (DefisLocal.GetServerState("admin", passWordAdmin).Equals("Integrating"))
                                            {
                                                Thread.Sleep(10000);
                                            }
                                            Thread.Sleep(60000);
                                        }
                                        break;
                                }
                            }
                        }
                        finally
                        {
                            if (DefisLocal != null) (DefisLocal as IDisposable).Dispose();
                        }
                    }
                    #endregion

                    #region Backup Full
                    // Same schedule logic as the paid-record block, driven by DBBackupRate,
                    // DBBackupDay, DBBackupHour and DBBackupMinute, except that a match also runs
                    // BackupDatabase.
                    if (configurationDefis.DBBackupRate != DBBackupRateType.None)
                    {
                        int hourBackup = 0, minuteBackup = 0;

                        if (configurationDefis.DBBackupHour != null)
                            hourBackup = (int)configurationDefis.DBBackupHour;

                        if (configurationDefis.DBBackupMinute != null)
                            minuteBackup = (int)configurationDefis.DBBackupMinute;

                        string passWordAdmin = cryptographyAlgo.Decrypt(EncryptedPassword);
                        Defis.ServiceClient.DefisServiceReference.DefiServerServiceLocalClient DefisLocal = Defis.ServiceClient.DefisServiceClientProvider.GetLocalDefisServiceClient("admin", passWordAdmin);
                        try
                        {
                            if ((DefisLocal.State != CommunicationState.Closing) && (DefisLocal.State != CommunicationState.Closed) && (DefisLocal.State != CommunicationState.Faulted))
                            {
                                switch (configurationDefis.DBBackupRate)
                                {
                                    case DBBackupRateType.Daily:
                                        if (DateTime.Now.Hour == hourBackup && DateTime.Now.Minute == minuteBackup)
                                        {
                                            while (DefisLocal.GetServerState("admin", passWordAdmin).Equals("Integrating"))
                                            {
                                                Thread.Sleep(10000);
                                            }

                                            // Runs only once the server no longer reports
                                            // "Integrating"; a failed dump throws out of the
                                            // switch, the finally disposes the client, and the
                                            // catch below mails the error.
                                            BackupDatabase();
                                            Thread.Sleep(60000);
                                        }
                                        break;

                                    case DBBackupRateType.Weekly:
                                        if (DateTime.Now.DayOfWeek == getDayOfWeek(configurationDefis.DBBackupDay)
                                            && DateTime.Now.Hour == hourBackup && DateTime.Now.Minute == minuteBackup)
                                        {
                                            while (DefisLocal.GetServerState("admin", passWordAdmin).Equals("Integrating"))
                                            {
                                                Thread.Sleep(10000);
                                            }

                                            BackupDatabase();
                                            Thread.Sleep(60000);
                                        }
                                        break;
                                    case DBBackupRateType.Monthly:
                                        // Same mapping as the paid-record block: index + 1 is the
                                        // target day, clamped to the month's last day, so index 30
                                        // targets the 30th in April.
                                        if (configurationDefis.DBBackupDay + 1 > System.DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month))
                                        {
                                            if (DateTime.Now.Day == System.DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month)
                                                && DateTime.Now.Hour == hourBackup && DateTime.Now.Minute == minuteBackup)
                                            {
                                                while (DefisLocal.GetServerState("admin", passWordAdmin).Equals("Integrating"))
                                                {
                                                    Thread.Sleep(10000);
                                                }

                                                BackupDatabase();
                                                Thread.Sleep(60000);
                                            }
                                        }
                                        else if (DateTime.Now.Day == configurationDefis.DBBackupDay + 1
                                             && DateTime.Now.Hour == hourBackup && DateTime.Now.Minute == minuteBackup)
                                        {
                                            while (DefisLocal.GetServerState("admin", passWordAdmin).Equals("Integrating"))
                                            {
                                                Thread.Sleep(10000);
                                            }

                                            BackupDatabase();
                                            Thread.Sleep(60000);
                                        }
                                        break;
                                }
                            }
                        }
                        finally
                        {
                            if (DefisLocal != null) (DefisLocal as IDisposable).Dispose();
                        }
                    }
                    #endregion
                }
                catch (Exception Er)
                {
                    // Any error in a pass, such as a rethrown pg_dump failure or a service call
                    // fault, is mailed to the admin contact with its message, and the loop
                    // continues with the next pass; a mail failure is only logged.
                    try
                    {
                        StringBuilder Contenu = new StringBuilder();
                        Contenu.AppendLine("Bonjour,");
                        Contenu.AppendLine(String.Empty);
                        Contenu.AppendLine("Un incident est survenu lors du backup de la base de données de Defis:");
                        Contenu.AppendLine(Er.Message);
                        Contenu.AppendLine(String.Empty);
                        Contenu.AppendLine("NB: Vous recevez cet email car vous avez été choisi comme correspondant des messages d'administration de DEFIS.");
                        Contenu.AppendLine(String.Empty);
                        Contenu.AppendLine("Cordialement,");
                        Contenu.AppendLine(String.Empty);
                        Contenu.AppendLine("DEFIS.");
                        DefisTools.SendMail2Admin("DEFIS : Erreur lors du backup de la base !", Contenu.ToString());
                    }
                    catch (Exception MailEx)
                    {
                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Mail, DateTime.Now, "ERROR", String.Format("Erreur lors de l'envoi de l'email pour un backup en erreur !"), MailEx.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Maps 0 to 6 onto Sunday to Saturday, the same order as System.DayOfWeek's own values;
        /// null and any other number, such as 7 or -1, give Sunday.
        /// </summary>
        private System.DayOfWeek getDayOfWeek(Int32? indexDayOfWeek)
        {
            if (indexDayOfWeek != null)
            {
                switch ((int)indexDayOfWeek)
                {
                    case 0:
                        return System.DayOfWeek.Sunday;
                    case 1:
                        return System.DayOfWeek.Monday;
                    case 2:
                        return System.DayOfWeek.Tuesday;
                    case 3:
                        return System.DayOfWeek.Wednesday;
                    case 4:
                        return System.DayOfWeek.Thursday;
                    case 5:
                        return System.DayOfWeek.Friday;
                    case 6:
                        return System.DayOfWeek.Saturday;
                    default:
                        return System.DayOfWeek.Sunday;
                }
            }
            else
                return System.DayOfWeek.Sunday;
        }

        /// <summary>
        /// Runs pg_dump from the database's own bin folder. It does nothing when DataBasePath is
        /// empty, or when the backup folder cannot be found or created. Failures in the dump launch
        /// or in pg_dump itself are logged and rethrown.
        /// </summary>
        private void BackupDatabase()
        {
            // The guard checks DataBasePath, which holds the bin\pg_dump.exe used below, while the
            // dump itself is written to DBBackupPath.
            if (!String.IsNullOrEmpty(configurationDefis.DataBasePath))
            {
                // Creation errors are ignored here; the Exists test that follows decides whether a
                // dump is attempted.
                if (!Directory.Exists(configurationDefis.DBBackupPath))
                {
                    try
                    {
                        Directory.CreateDirectory(configurationDefis.DBBackupPath);
                    }
                    catch
                    {
                    }
                }
                if (Directory.Exists(configurationDefis.DBBackupPath))
                {
                    try
                    {
                        string passWord = cryptographyAlgo.Decrypt(EncryptedPassword);
                        // PGPASSWORD in the child's environment supplies the password pg_dump
                        // would otherwise ask for; setting EnvironmentVariables requires
                        // UseShellExecute to be false, which is set before Start below.
                        Process process = new Process { StartInfo = { EnvironmentVariables = { { "PGPASSWORD", passWord } }, WorkingDirectory = configurationDefis.DataBasePath + "\\bin\\", FileName = configurationDefis.DataBasePath + "\\bin\\pg_dump.exe" } };
                        // Nom du fichier backup contient défis.dbbackup.aaaammjjhhmmss.bak
                        string FileBackupName = String.Format("defis.dbbackup.{0:yyyyMMddHHmmss}.bak", DateTime.Now);
                        // pg_dump options: -f names the output file in DBBackupPath, -U postgres
                        // is the login role, -o includes OIDs, -w forbids a password prompt so a
                        // wrong PGPASSWORD fails instead of waiting for input, -Fc writes the
                        // custom archive format, and defis is the database dumped. The 14-digit
                        // timestamp, from year down to second, makes the names sort by time.
                        process.StartInfo.Arguments = String.Format(" -f \"{0}\\{1}\" -U postgres -o -w -Fc defis", configurationDefis.DBBackupPath, FileBackupName);
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();
                        // The wait blocks until pg_dump ends. A failed dump is logged as KO and
                        // rethrown, like a failed launch.
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                        {
                            throw new Exception(String.Format("pg_dump s'est terminé avec le code {0}", process.ExitCode));
                        }
                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.BackupRestore, DateTime.Now, "OK", String.Format("Le backup s'est correctement déroulé : {0}", FileBackupName), String.Empty));
                    }
                    catch (Exception ex)
                    {
                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.BackupRestore, DateTime.Now, "KO", "Le backup de la base de données Defis a rencontré une erreur !", ex.Message + ex.StackTrace));
                        throw ex;
                    }
                }
            }
        }

        private void UpgradeDatabase()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                DBUpgrader dbUpgrader = new DBUpgrader(new DirectoryInfo(ApplicationDeployment.CurrentDeployment.DataDirectory + @"\SGBD\Full"), this, eventLog, configurationDefis.DataBasePath);
                try
                {
                    erreurDansLaMiseAJourDeLaBase = dbUpgrader.processUpgrade();
                }
                catch
                {
                }
            }

        }


        /// <summary>
        /// Applies the scripts under DataDirectory\SGBD\Delta through DBUpdater, passing this
        /// instance and the shared log; when the app is not network-deployed it does nothing and
        /// erreurDansLaMiseAJourDeLaBase stays false.
        /// </summary>
        private void UpdateDatabase()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                DBUpdater dbUpdater = new DBUpdater(new DirectoryInfo(ApplicationDeployment.CurrentDeployment.DataDirectory + @"\SGBD\Delta"), this, eventLog);

                try
                {
                    // true here means an error. An exception counts as an error too, so the
                    // server is not started.
                    erreurDansLaMiseAJourDeLaBase = dbUpdater.processFiles();
                }
                catch
                {
                    erreurDansLaMiseAJourDeLaBase = true;
                }
            }

        }

        // Tâche à réaliser
        // 1 - Vérifier si le service de surveillance est installé sinon l'installer
        // 2 - Vérifier que si le service est déjà installé qu'il est la bonne version si ce n'est pas le cas le reinstaller
        // 3 - Vérifier que le service est lancé sinon le lancer
        private void VerifyDEFISCheckServiceInstallation()
        {
            try
            {
                // The scan in DEFISCheckServiceIsInstalled fills monitorDefisService, which
                // updateMonitorIfNeeded relies on, so it must run first; errors from either branch
                // go through logErrorMessage, which throws, so they reach StartAllProcesses.
                if (DEFISCheckServiceIsInstalled())
                    updateMonitorIfNeeded();
                else
                    InstallDEFISCheckService(true);
            }
            catch (Exception ex)
            {
                // An error already logged and rethrown by updateMonitorIfNeeded is logged a second
                // time here, with the prefix added again, and then rethrown to StartAllProcesses.
                logErrorMessage("Exception", "Erreur", string.Format("ERREUR de Defis.Starter : {0}", ex.Message), ex.StackTrace);
            }
        }

        // Permet de vérifier si le service de récuperation d'erreur Defis is installé et renvoi le résultat sous forme boolean
        private bool DEFISCheckServiceIsInstalled()
        {
            bool DEFISCheckServiceIsInstalled = false;

            // GetServices lists the Windows services of the local machine; the loop stops at the
            // first exact name match.
            ServiceController[] DefisServices = ServiceController.GetServices();

            // Cleared before each scan, so a controller from an earlier scan never outlives an
            // uninstall.
            monitorDefisService = null;

            foreach (ServiceController service in DefisServices)
            {
                if (service.ServiceName.Equals(MONITOR_DEFIS_SERVICE_NAME))
                {
                    monitorDefisService = service;
                    DEFISCheckServiceIsInstalled = true;
                    break;
                }
            }

            return DEFISCheckServiceIsInstalled;
        }

        // Permet de vérifier si le service de recuperation d'erreur defis installé est à la bonne version, sinon il le reinstalle
        private void updateMonitorIfNeeded()
        {
            try
            {
                // Pas la peine de vérifier s'il est installé
                if (monitorDefisService != null)
                {
                    // Recupere la ligne affichée dans les services systèmes pour le service Defis.MonitorService -> [Version : 1.0.0.14]
                    string[] splitMonitorDefisServiceDisplayName = monitorDefisService.DisplayName.Split(':');

                    // On vérifie que c'est bien lui-même
                    if (splitMonitorDefisServiceDisplayName.Length == 2)
                    {
                        // Everything after the only colon is parsed as a Version below; a display
                        // name with zero or several colons skips the whole check, including
                        // starting a stopped service.
                        string currenVersion = splitMonitorDefisServiceDisplayName[1];
                        string MonitorServicePath = ApplicationDeployment.CurrentDeployment.DataDirectory + @"\EXE\";
                        string MonitorServiceExe = "Defis.MonitorService.exe";

                        // Assembly.LoadFile loads the service executable into this process only to
                        // read its assembly version, which is the version just deployed to
                        // DataDirectory\EXE.
                        Version LoadedMonitorServiceVersion = Assembly.LoadFile(Path.Combine(MonitorServicePath, MonitorServiceExe)).GetName().Version;

                        // On vérifie que le service à installer est plus récent que celui installé
                        if (LoadedMonitorServiceVersion > new Version(currenVersion))
                        {
                            UninstallDEFISCheckService(true);
                            InstallDEFISCheckService(true);
                        }
                        // S'il est à la bonne version mais qu'il n'est pas démarré, on le démarre
                        else if (!DEFISCheckServiceIsStarted())
                        {
                            StartDEFISCheckService();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown through logErrorMessage, so
                // VerifyDEFISCheckServiceInstallation catches and logs them again.
                logErrorMessage("Exception", "Erreur", string.Format("ERREUR de Defis.Starter : {0}", ex.Message), ex.StackTrace);
            }
        }

        // Permet de vérifier si le service de récuperation d'erreur Defis est démarré et renvoi le résultat sous forme boolean
        private bool DEFISCheckServiceIsStarted()
        {
            bool DEFISCheckServiceIsStarted = false;

            // Reads Status from the controller kept by the last scan; a null controller counts as
            // not started.
            if (monitorDefisService != null && monitorDefisService.Status == ServiceControllerStatus.Running)
            {
                DEFISCheckServiceIsStarted = true;
            }
            return DEFISCheckServiceIsStarted;
        }

        // Permet de démarrer le service
        private void StartDEFISCheckService()
        {
            // Only a service in the Stopped state is started; StartPending, Paused and other
            // states are left as they are, and the call does not wait for Running.
            if (monitorDefisService != null && monitorDefisService.Status == ServiceControllerStatus.Stopped)
                monitorDefisService.Start();
        }

        // Permet d'installer le service de récuperation d'erreur Defis
        private void InstallDEFISCheckService(Boolean StartAfterInstallation)
        {
            // On vérifie s'il est installé
            // On vérifie que l'application est deployé en réseau
            if (!DEFISCheckServiceIsInstalled() && monitorDefisService == null && ApplicationDeployment.IsNetworkDeployed)
            {
                // The guard above rescans first, so monitorDefisService is refreshed; installation
                // runs only when the service is absent and the app is network-deployed.
                string MonitorServicePath = ApplicationDeployment.CurrentDeployment.DataDirectory + @"\EXE\";
                string MonitorServiceExe = "Defis.MonitorService.exe";

                // Installation du service
                Process process = new Process();
                // installutil.exe is taken from the running CLR's folder, as returned by
                // RuntimeEnvironment.GetRuntimeDirectory; the executable path is quoted so a
                // DataDirectory containing spaces stays one argument.
                process.StartInfo.FileName = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe");
                process.StartInfo.Arguments = String.Format("\"{0}\"", Path.Combine(MonitorServicePath, MonitorServiceExe));

                if (process.Start() == true)
                {
                    // Waits at most 20,000 ms; if installutil is still running after that, the
                    // method goes on anyway.
                    process.WaitForExit(20000);
                    // The single & evaluates both sides, so the rescan always runs and refreshes
                    // monitorDefisService even when StartAfterInstallation is false; the start
                    // happens only when the service now exists and the flag is true.
                    if (DEFISCheckServiceIsInstalled() & StartAfterInstallation == true)
                        StartDEFISCheckService();
                }
                else
                {
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.ServiceInstall, DateTime.Now, "Erreur", String.Format("Erreur lors de l'installation du service MonitorDefis"), String.Empty));
                }
            }
        }
        // Permet de désinstaller le service de récuperation d'erreur Defis
        private void UninstallDEFISCheckService(Boolean StopBeforeUninstallation)
        {
            // On vérifie que l'application est déployé en réseau
            // On vérifie que le service existe => il est installé
            if (DEFISCheckServiceIsInstalled() && monitorDefisService != null &&  ApplicationDeployment.IsNetworkDeployed)
            {
                // On vérifie qu'il n'est pas démarré s'il est desinstallé
                if (StopBeforeUninstallation && DEFISCheckServiceIsStarted())
                {
                    // Stop is followed by WaitForStatus without a timeout, so this thread blocks
                    // until the service reports Stopped.
                    monitorDefisService.Stop();
                    monitorDefisService.WaitForStatus(ServiceControllerStatus.Stopped);
                }
                string MonitorServicePath = ApplicationDeployment.CurrentDeployment.DataDirectory + @"\EXE\";
                string MonitorServiceExe = "Defis.MonitorService.exe";

                // Désinstallation du service
                Process process = new Process
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe"),
                        Arguments = String.Format("/u \"{0}\"", Path.Combine(MonitorServicePath, MonitorServiceExe))
                    }
                };
                // The /u switch makes installutil uninstall the same executable; a false return
                // from Start is logged, and the 20 s wait below still runs.
                if (!process.Start())
                {
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Exception, DateTime.Now, "Erreur", String.Format("ERREUR lors de la désinstallation du service précédent"), String.Empty));
                }
                process.WaitForExit(20000);
            }
        }

        // Méthode pour vérifier si le server Defis en cours d'execution
        public bool isDefisRunning()
        {
            bool ResultValue = false;

            // Process.GetProcesses lists every process on the local machine, and ProcessName
            // carries no extension, so any process named exactly Defis counts, whatever its path
            // or user.
            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.Equals("Defis"))
                {
                    ResultValue = true;
                    break;
                }
            }

            return ResultValue;
        }

        // Méthode pour vérifier si un autre processus Starter Defis est déjà en cours d'exécution
        private bool isDefisStarterRunningTwice()
        {
            int defisStarterCount = 0;

            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.Equals("Defis.Starter"))
                {
                    defisStarterCount++;
                }
            }

            // The count includes this process, so a result above one means at least one other
            // launcher is running.
            return defisStarterCount > 1;
        }

        /* Méthode qui vérifie le processus Defis, et qui le démarre s'il est arrêté. */
        public void RelanceDefis()
        {
            // Allows at most three relaunches over the watcher's whole life: each relaunch
            // decrements the counter from 3 to 2 to 1 to 0, and the next check that finds it at 0
            // stops watching. The counter is never reset, even after the server has run for a long
            // time.
            int TestRelanceDefis = 3;
            // on attend avant la première vérification qui permet de tester si le démarrage de Defis a fonctionné
            Thread.Sleep(DelaiScanProcessusDefis * 1000);

            while (needToCheckDefis)
            {
                try
                {
                    if (!isDefisRunning())
                    {
                        // Restart after an update: both loops are told to stop, a new launcher is
                        // started only when no other is running, and this dispatcher is shut down
                        // either way; the loop then exits and the cleanup after it runs.
                        if (updateAvailableNeedToRestart == true)
                        {
                            needToCheckUpdate = false; needToCheckDefis = false;
                            if (!isDefisStarterRunningTwice()) // on démarre une nouvelle instance uniquement s'il n'y en a pas (car sinon cela cause d'autres conflits)
                            {
                                System.Windows.Forms.Application.Restart();
                            }
                            System.Windows.Application.Current.Dispatcher.InvokeShutdown();
                        }
                        else
                        {
                            // Reloaded to read the ExitCode last saved to the configuration.
                            configurationDefis.Load();
                            // A non-empty ExitCode, such as the "KO" StartDefis writes before each
                            // launch, leads to a relaunch; an empty one ends watching and shuts
                            // the launcher down.
                            if (configurationDefis.ExitCode != string.Empty)
                            {
                                if (TestRelanceDefis < 1)
                                {
                                    needToCheckDefis = false;
                                }
                                else
                                {
                                    try
                                    {
                                        // A second check right before relaunching: if the server
                                        // reappeared in the meantime, both watching and update
                                        // checking stop instead.
                                        if (!isDefisRunning())
                                        {
                                            StartDefis();
                                        }
                                        else
                                        {
                                            needToCheckDefis = false; needToCheckUpdate = false;
                                        }
                                    }
                                    catch (Exception errorDefisStart)
                                    {
                                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Exception, DateTime.Now, "Exception", String.Format("ERREUR de Defis.Starter : {0}", errorDefisStart.Message), string.Empty));
                                        // logErrorMessage throws, so this exception reaches the
                                        // outer catch, which logs it again; the counter decrement
                                        // below is then skipped for this pass.
                                        logErrorMessage("Exception", "Erreur", string.Format("ERREUR de Defis.Starter : {0}", errorDefisStart.Message), errorDefisStart.StackTrace);
                                    }
                                    TestRelanceDefis -= 1;
                                }
                            }
                            else
                            {
                                needToCheckDefis = false; needToCheckUpdate = false;
                                System.Windows.Application.Current.Dispatcher.InvokeShutdown();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the watcher goes on with its next check.
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Exception, DateTime.Now, "Exception", String.Format("ERREUR de Defis.Starter : {0}", ex.Message), ex.StackTrace));
                }
                // 10 × 1000 = 10,000 ms between checks, the same delay as the initial wait.
                Thread.Sleep(DelaiScanProcessusDefis * 1000);
            }
            // Reached whenever watching stops: it ends the log trigger and the update loop, then
            // shuts the WPF dispatcher down, which ends the application's message loop;
            // InvokeShutdown may be called from this worker thread.
            eventLog.StopTrigger(); needToCheckUpdate = false;
            Application.Current.Dispatcher.InvokeShutdown();
        }
        #endregion
    }
}
