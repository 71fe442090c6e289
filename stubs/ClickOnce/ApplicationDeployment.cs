// Stand-in for ClickOnce's System.Deployment.Application.ApplicationDeployment, which Mono's
// System.Deployment lacks. A ClickOnce host puts the data folder into the application domain's
// "DataDirectory" value; there is no update server behind it, so no update is ever found.
using System;
using System.ComponentModel;
using System.Reflection;

namespace System.Deployment.Application
{
	public class ApplicationDeployment
	{
		private ApplicationDeployment()
		{
		}

		public static bool IsNetworkDeployed
		{
			get { return AppDomain.CurrentDomain.GetData("DataDirectory") != null; }
		}

		/// <summary>
		/// Throws InvalidDeploymentException outside a ClickOnce deployment, as the real one does.
		/// </summary>
		public static ApplicationDeployment CurrentDeployment
		{
			get
			{
				if (!IsNetworkDeployed)
				{
					throw new InvalidDeploymentException("Application identity is not set.");
				}
				return new ApplicationDeployment();
			}
		}

		public string DataDirectory
		{
			get { return (string)AppDomain.CurrentDomain.GetData("DataDirectory"); }
		}

		public bool IsFirstRun
		{
			get { return false; }
		}

		public Version CurrentVersion
		{
			get { return Assembly.GetEntryAssembly().GetName().Version; }
		}

		public event AsyncCompletedEventHandler UpdateCompleted;

		public bool CheckForUpdate(bool persistUpdateCheckResult)
		{
			return false;
		}

		/// <summary>
		/// Nothing to download: no update is ever found.
		/// </summary>
		public void UpdateAsync()
		{
		}
	}

	public class InvalidDeploymentException : Exception
	{
		public InvalidDeploymentException(string message) : base(message)
		{
		}
	}
}
