using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Defis.Server
{
	/// <summary>
	/// Settings shared by the starter and the server program, kept in one XML file of the user's
	/// application data folder.
	/// </summary>
	public class DefisServerConfiguration
	{
		/// <summary>
		/// The PostgreSQL install folder, holding bin\ and data\defis.
		/// </summary>
		public string DataBasePath { get; set; }

		public string DBBackupPath { get; set; }

		/// <summary>
		/// The server program writes "" here when it stops cleanly.
		/// </summary>
		public string ExitCode { get; set; } = string.Empty;

		public ArchivePeriodicity ArchivePeriodicity { get; set; }

		public DBBackupRateType DBBackupRate { get; set; }

		public int? DBBackupHour { get; set; }

		public int? DBBackupMinute { get; set; }

		public int? DBBackupDay { get; set; }

		public int? DBBackupPaidRecordHour { get; set; }

		public int? DBBackupPaidRecordMinute { get; set; }

		public int? DBBackupPaidRecordDay { get; set; }

		public string MailServer { get; set; }

		public int MailServerPort { get; set; } = 25;

		public string MailSender { get; set; }

		public string[] AdminMails { get; set; } = new string[0];

		/// <summary>
		/// Address of the server program's local service.
		/// </summary>
		public string LocalServiceAddress { get; set; } = "http://localhost:8731/DefiServerServiceLocal";

		internal static string FolderPath
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DEFIS"); }
		}

		private static string FilePath
		{
			get { return Path.Combine(FolderPath, "DefisServerConfiguration.xml"); }
		}

		/// <summary>
		/// Reads the saved settings; a missing file leaves the defaults.
		/// </summary>
		public void Load()
		{
			if (File.Exists(FilePath))
			{
				DefisServerConfiguration saved;
				using (FileStream stream = File.OpenRead(FilePath))
				{
					saved = (DefisServerConfiguration)new XmlSerializer(typeof(DefisServerConfiguration)).Deserialize(stream);
				}
				foreach (PropertyInfo property in typeof(DefisServerConfiguration).GetProperties())
				{
					property.SetValue(this, property.GetValue(saved));
				}
			}
		}

		public void Save()
		{
			Directory.CreateDirectory(FolderPath);
			using (FileStream stream = File.Create(FilePath))
			{
				new XmlSerializer(typeof(DefisServerConfiguration)).Serialize(stream, this);
			}
		}
	}
}
