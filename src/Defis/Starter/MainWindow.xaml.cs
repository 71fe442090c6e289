/*
 * Builds the starter's window, hides the application's main window at once, and under a ClickOnce
 * deployment shows the deployed version in tbVersion and in the title as "message - V:version".
 */
using System.Windows;
using System.Security.Principal;
using Defis.ServiceClient;
using Defis.Server;
using System.Deployment.Application;

namespace Defis.Starter
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			this.InitializeComponent();
			Application.Current.MainWindow.Hide();
			if (ApplicationDeployment.IsNetworkDeployed)
			{
				tbVersion.Text = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
				this.Title = string.Format("{0} - V:{1}", this.lblMessage.Content.ToString(), this.tbVersion.Text);
			}
		}
	}
}
