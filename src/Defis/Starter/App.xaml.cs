/*
 * Starts the DEFIS starter only when the application runs as a ClickOnce network deployment, and
 * hands the work to a BootStrapper. A named system-wide mutex keeps a single instance. The first
 * instance starts the bootstrapper's processes and keeps the mutex until OnExit releases it. A
 * later instance finds the mutex already created, shows a message and shuts its dispatcher down.
 * The dispatcher-exception handler clears the bootstrapper's two check flags, shows the error with
 * its stack trace and shuts the application down.
 */
using System;
using System.Windows;

namespace Defis.Starter
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application
    {
        BootStrapper DefisStarter;
        public System.Threading.Thread checkUpdates; 
        public System.Threading.Thread checkDEFISProcess;
        public System.Threading.Thread scheduleDBBackupProcess;
        /// <summary>
        /// The single-instance mutex, held until the application exits.
        /// </summary>
        System.Threading.Mutex singleInstanceMutex;






        protected override void OnStartup(StartupEventArgs e)
        {
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                DefisStarter = new BootStrapper(this);


                // "DEFIS une seule instance"
                bool createdNew;
                string name = "DEFIS une seule instance";
                // Asks for initial ownership; createdNew is true only when this call created the
                // named mutex, so a second process started while the first still holds it gets
                // false.
                System.Threading.Mutex mutex = new System.Threading.Mutex(true, name, out createdNew);

                if (createdNew)
                {
                    // l'application démarre
                    DefisStarter.StartAllProcesses();
                    // StartAllProcesses returns once its threads run: the mutex stays held until
                    // the application exits, so that a later instance fails the check.
                    singleInstanceMutex = mutex;
                 

                }
                else
                {
                    MessageBox.Show("L'application DEFIS est actuellement en cours d'exécution.\n Vous ne pouvez pas lancer plusieurs instances de Défis.", "DEFIS", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                    // ferme l'application
                    Application.Current.Dispatcher.InvokeShutdown();
                }

                
            }
            
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Null when this instance did not create the mutex or is not network deployed;
            // otherwise it is released on the same UI thread that took it in OnStartup, as
            // ReleaseMutex requires the owning thread.
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.ReleaseMutex();
            }
            base.OnExit(e);
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {

            DefisStarter.needToCheckDefis = false;
            DefisStarter.needToCheckUpdate = false;

            // Marking the exception handled stops WPF's default crash handling, so the message box
            // and the controlled shutdown below run instead.
            e.Handled = true;
            MessageBox.Show("ERREUR GRAVE DE DEFIS STARTER : " + e.Exception.Message + e.Exception.StackTrace);
            Application.Current.Dispatcher.InvokeShutdown();
        }


    }
}
