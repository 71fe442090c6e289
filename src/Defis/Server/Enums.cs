namespace Defis.Server
{
	public enum ArchivePeriodicity
	{
		None,
		Daily,
		Weekly,
		Monthly
	}

	public enum DBBackupRateType
	{
		None,
		Daily,
		Weekly,
		Monthly
	}

	/// <summary>
	/// State of the PostgreSQL server, as pg_ctl status reports it.
	/// </summary>
	public enum ProgresServerState
	{
		INVALIDDIR,
		RUNNING,
		NOT_RUNNING,
		UNKNOWN,
		NOT_FOUND
	}

	/// <summary>
	/// Daily: one log file a day. EveryTime: one log file for each run.
	/// </summary>
	public enum LogPeriodicity
	{
		Daily,
		EveryTime
	}

	public enum DefisStarterEventType
	{
		Error,
		New,
		Start,
		FirstRun,
		BackupRestore,
		Setup,
		Defis,
		Monitoring,
		Update,
		Watch,
		Mail,
		CopyFile,
		ServiceInstall,
		Exception,
		SERVEUR_BASE_DONNE_DEJA_MIGRE,
		ERREUR_MIGRATION_SERVEUR_BASE_DONNE
	}
}
