/*
 * Applies versioned SQL scripts to a local PostgreSQL database named defis, logging each step to
 * an install log in the deployment data directory and pushing events to a shared event log.
 * processFiles first starts the database server if it is not running, then reads the highest
 * active version from the version table. It queues the .sql scripts whose name-prefixed version is
 * at or above that version and that are not already recorded as applied. Each queued script runs
 * in its own transaction through processFile and gets a row in the version table; a failing script
 * gets a failed row and stops the run. The install log is closed when processFiles ends, so one
 * instance serves a single run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Defis.Server;
using System.IO;
using Quatevia.Tools;
using Npgsql;
using System.Deployment.Application;

namespace Defis.Starter
{
    class DBUpdater
    {
        private BootStrapper DefisStarter;
       
        private Defis.Server.DefisStarterEventLog eventLog;
        private DirectoryInfo RepertoireScripts;

        /// <summary>
        /// Key handed to the RSA helper that decrypts the database password in processFiles.
        /// </summary>
        private const string PasswordCryptographyKey = "YOUR_RSA_KEY_XML";

        private static Quatevia.Tools.RSA cryptographyAlgo = new Quatevia.Tools.RSA(PasswordCryptographyKey);

        /// <summary>
        /// Created with the instance, so it needs a ClickOnce deployment, since CurrentDeployment
        /// throws otherwise; this constructor overwrites any earlier installLog.txt, and the writer
        /// is closed at the end of processFiles.
        /// </summary>
        private System.IO.StreamWriter instalLog = new StreamWriter(ApplicationDeployment.CurrentDeployment.DataDirectory + "\\installLog.txt");

       

        public DBUpdater(DirectoryInfo RepScripts, BootStrapper DefisStarter, Defis.Server.DefisStarterEventLog eventLog)
        {
            this.DefisStarter = DefisStarter;
          
           
            this.eventLog = eventLog;
            this.RepertoireScripts = RepScripts;

            instalLog.WriteLine("------------------------------------------");

            instalLog.WriteLine("Début d'installation");

            
            
        }



        /// <summary>
        /// Initialise la base PG si la base n'existe pas. 
        /// Met à jour la base PG si des fichiers sql existent dans le répertoire _Scripts
        /// </summary>
        public bool processFiles()
        {
       
            // StartDBIfNeeded reports its own errors and never throws, so a server that did not
            // start only shows up when OpenConnection fails and the outer catch marks the run as
            // failed.
            StartDBIfNeeded(eventLog);

               
           bool erreur = false;

 

            string passWord = cryptographyAlgo.Decrypt("YOUR_ENCRYPTED_DB_PASSWORD");

            NpgsqlConnection cnn = new NpgsqlConnection("Server=127.0.0.1;Port=5432;User Id=postgres;Password=" + passWord + ";Database=defis;");
            var db = new Defis.Server.defis(cnn);
            // Stays null when the lookup below fails or finds no row; a null value queues every
            // script in the directory.
            string oldVersion = null;

            try
            {
                db.OpenConnection();
                // détermine la version actuelle dans la base (la plus élevée et activée)
                try
                {
                    instalLog.WriteLine("Récupération de l'ancienne version");

                    // récupérer le nom de la colonne de la version selon la version (anciennement en type text et les suivants en numeric)                    

                    string text = "SELECT count(attname) FROM pg_attribute WHERE attrelid = (SELECT oid FROM pg_class WHERE CAST(relname as text) = 'version') AND CAST(attname as text) = 'version' ";
                    // One matching column means the table still has a column named version;
                    // otherwise the query reads numversion instead, and either column must hold
                    // dotted text for the parsing below.
                    string COLNAME_VERSION = db.ExecuteQuery<int>(text).First() == 1 ? "version" : "numversion";

                    text =
                    "select f." + COLNAME_VERSION + 
                    " from (" +
                      "select " + COLNAME_VERSION + 
                      ", cast( substring(" + COLNAME_VERSION + ", 1, position('.' in " + COLNAME_VERSION + ")-1) as int) as num1"
                      + ", cast(substring(substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1), 1, position('.' in substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1))-1) as int) as num2"
                      + ", cast(substring(substring(substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1),         position('.' in substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1))+1), 1, position('.' in substring(substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1),         position('.' in substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1))+1))-1) as int)  as num3"
                      + ", cast(substring(substring(substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1),         position('.' in substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1))+1),         position('.' in substring(substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1),         position('.' in substring(" + COLNAME_VERSION + ", position('.' in " + COLNAME_VERSION + ")+1))+1))+1) as int) as num4" 
                      +" from version where state = 'TRUE'" + 
                      " order by num1 desc, num2 desc , num3 desc , num4 desc "
                     + ") f";

                    // An empty result makes First throw; the catch below logs it and leaves
                    // oldVersion null.
                    oldVersion = db.ExecuteQuery<string>(text).First();

                    instalLog.WriteLine("l'ancienne version est : " + oldVersion);
                }
                catch (Exception x)
                {
                    instalLog.WriteLine("exception dans la recherche de l'ancienne version");
                    instalLog.WriteLine(x.Message);
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, "ERREUR Select dans la table Version", x.Message, x.StackTrace));
                }


                System.IO.FileInfo[] fileInfoArray = RepertoireScripts.GetFiles("*.sql");

                // The sorted list sets the run order: scripts run in version order, then in ordinal
                // file-name order. Names are unique within one directory, so Add never meets a
                // duplicate key.
                SortedList<string, FileInfo> instScripts = new SortedList<string, FileInfo>(Comparer<string>.Create((first, second) =>
                {
                    int order = ScriptVersion(first).CompareTo(ScriptVersion(second));
                    return order != 0 ? order : string.CompareOrdinal(first, second);
                }));

                instalLog.WriteLine("Parcours des scripts");
                // traitement des fichiers sql supérieurs à la version actuelle
                foreach (System.IO.FileInfo fileInfo in fileInfoArray)
                {
                    instalLog.WriteLine("Traitement du script : " + fileInfo.Name);
                    if (oldVersion != null)
                    {
                        if (ScriptVersion(fileInfo.Name).CompareTo(new Version(oldVersion)) >= 0)
                        {
                            instalLog.WriteLine("script plus récent ou égal");
                            // A script at or above the current version may already be applied, so
                            // only a successful row for this exact file name excludes it; a script
                            // recorded earlier as failed (state FALSE) is queued again.
                            if (db.ExecuteQuery<long>(string.Format("select count(*) from version where filename='{0}' and state=TRUE", fileInfo.Name.Replace("'", "''"))).First() < 1)
                            {
                                instalLog.WriteLine(string.Format("Ajout du script '{0}' dans la liste à traiter", fileInfo.Name));
                                instScripts.Add(fileInfo.Name, fileInfo);
                            }
                        }
                        else
                        {
                            instalLog.WriteLine("script moins récent");
                        }
                    }
                    else
                    {
                        // With no known version, every .sql file is queued, whatever the version
                        // table already records.
                        instScripts.Add(fileInfo.Name, fileInfo);
                        instalLog.WriteLine("Ajout du script dans la liste à traiter");
                    }
                }

                instalLog.WriteLine("Parcours des scripts à traiter");

                foreach (System.IO.FileInfo fileInfo in instScripts.Values)
                {
                    try
                    {
                        // The script and its version row share one transaction, so either both
                        // commit or a rollback undoes both.
                        db.BeginTransaction();
                        instalLog.WriteLine("Exécution du script : " + fileInfo.Name);

                        processFile(fileInfo, db);
                        string numVersion = fileInfo.Name.Split(new Char[] { '-' })[0];
                        db.ExecuteCommand(
                             string.Format("Insert Into version(numversion, filename, state) Values ('{0}','{1}',TRUE);",
                                        numVersion.Replace("'", "''"), fileInfo.Name.Replace("'", "''"))
                                     );
                        db.CommitTransaction();

                    }
                    catch (Exception x)
                    {
                        instalLog.WriteLine("exception dans l'exécution du script");
                        instalLog.WriteLine(x.Message);
                        eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, "ERREUR Insertion dans la table Version", x.Message, x.StackTrace));
                        if (db != null)
                        {
                            // Undoes the failed script first, then records the failure in a
                            // separate transaction: a FALSE row whose message has its quotes
                            // replaced by spaces and goes through GetLimitedLen(255).
                            db.RollbackTransaction();
                            try
                            {
                                string numVersion = fileInfo.Name.Split(new Char[] { '-' })[0];
                                db.BeginTransaction();
                                db.ExecuteCommand(
                                        string.Format("Insert Into version(numversion, filename, state, message) " + "Values ('{0}','{1}',FALSE,'{2}');",
                                                     numVersion.Replace("'", "''"), fileInfo.Name.Replace("'", "''"), x.Message.Replace("'", " ").GetLimitedLen(255))
                                     );
                                db.CommitTransaction();
                            }
                            catch
                            {
                                // If recording the failure fails too, that insert is rolled back
                                // without a log entry and the run still stops below.
                                db.RollbackTransaction();
                            }

                            erreur = true;

                            // Stops at the first failing script; later queued scripts stay
                            // unapplied and unrecorded, so a later run queues them again.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by errors outside the per-script handler, such as a failed connection or
                // a script name that is not a valid version.
                if (db != null)
                {
                    eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, "ERREUR ProcessFiles", ex.Message, null));
                }
                erreur = true;
            }
            finally
            {
                // After this close the writer cannot be used again, so a second processFiles call
                // on the same instance fails when it first writes to the log.
                if (instalLog != null)
                {
                    instalLog.Close();
                }

                if (cnn != null)
                {
                    cnn.Close();
                }

            }

            // True when opening the connection, queueing or any script failed; false when every
            // queued script was applied and recorded.
            return erreur;
        }


        /// <summary>
        /// Gestion des fichiers SQL : Lecture et interprétation par la BdD
        /// </summary>
        private void processFile(System.IO.FileInfo fileToProcess, Defis.Server.defis db)
        {
            System.IO.StreamReader reader = null;
            try
            {
                instalLog.WriteLine("Début processFile : " + fileToProcess.Name);
                reader = new System.IO.StreamReader(fileToProcess.FullName);
                string input, nextquerie = string.Empty;


                // Builds statements line by line: any line containing '--' is dropped whole, even
                // when code comes before the marker, and a line containing '@' ends the statement
                // and sends it. For example, 'CREATE TABLE t (a int);' followed by '-- @' sends
                // the CREATE when the second line is read, without the marker line. Text after the
                // last '@' line is never sent.
                while ((input = reader.ReadLine()) != null)
                {
                    if (!input.Contains("--"))
                    {
                        nextquerie += input + System.Environment.NewLine;
                    }

                    if (input.Contains('@'))
                    {
                        instalLog.WriteLine("Exécution de la requete : ");
                        instalLog.WriteLine(nextquerie);

                        // Runs inside the transaction that processFiles opened for this script, so
                        // a later failing statement also undoes this one.
                        db.ExecuteQuery<int?>(nextquerie).Do();

                        db.SubmitChanges();
                        instalLog.WriteLine("Fin de l'exécution de la requete");

                        nextquerie = string.Empty;
                    }

                }

                instalLog.WriteLine("processFile : Après exécution : " + fileToProcess.Name);

                // Pushed only once every statement in the file has run without an exception.
                this.eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, fileToProcess.Name, "Process SQL File: " + Path.GetFileName(fileToProcess.FullName), null));
            }
            catch (Exception ex)
            {
                instalLog.WriteLine("exception dans ProcessFile");
                instalLog.WriteLine("ERREUR ProcessFile: " + ex.Message);
                this.eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, "ERREUR ProcessFile: " + Path.GetFileName(fileToProcess.FullName), ex.Message, null));
                // The caller rolls the script back and records the failure.
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }

        }

        /// <summary>
        /// The version that starts a script's name, e.g. 1.0.0.10 for "1.0.0.10-table.sql".
        /// </summary>
        private static Version ScriptVersion(string fileName)
        {
            // A name without '-' is parsed whole; a prefix that is not two to four dotted numbers
            // makes the Version constructor throw, and the exception reaches the caller.
            return new Version(fileName.Split(new Char[] { '-' })[0]);
        }




        private static string[] STATEMENT_SEPARATOR = new string[] { "--#QUERY_SEP#" };


        /// <summary>
        /// Loads the server configuration for the data path and starts PostgreSQL only when
        /// GetServerState reports NOT_RUNNING; other states are left alone. Errors are pushed to
        /// the event log and not rethrown.
        /// </summary>
        public static void StartDBIfNeeded(DefisStarterEventLog eventLog)
        {
            try
            {
                DefisServerConfiguration defisConfiguration;
                defisConfiguration = new DefisServerConfiguration();
                defisConfiguration.Load();
                DefisPostgresHost DefisDatabase = new DefisPostgresHost(defisConfiguration.DataBasePath, null);


                if (DefisDatabase.GetServerState(false) == ProgresServerState.NOT_RUNNING)
                {
                    DefisDatabase.Start();
                }
            }
            catch (Exception ex)
            {
                eventLog.Push(new DefisStarterEvent(DefisStarterEventType.Update, DateTime.Now, "ERREUR StartDBIfNeeded", ex.Message, ex.StackTrace));
            }
        }
    }
}
