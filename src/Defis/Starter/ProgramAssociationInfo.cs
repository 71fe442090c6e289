using Microsoft.Win32;

namespace Defis.Starter
{
	/// <summary>
	/// A ProgID's key under HKEY_CLASSES_ROOT.
	/// </summary>
	class ProgramAssociationInfo
	{
		private readonly string progId;

		public ProgramAssociationInfo(string progId)
		{
			this.progId = progId;
		}

		public bool Exists
		{
			get
			{
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(progId))
				{
					return key != null;
				}
			}
		}

		public void Create()
		{
			Registry.ClassesRoot.CreateSubKey(progId).Close();
		}

		/// <summary>
		/// Writes shell\&lt;verb&gt;\command with the verb's command.
		/// </summary>
		public void AddVerb(ProgramVerb verb)
		{
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progId + "\\shell\\" + verb.Name + "\\command"))
			{
				key.SetValue(string.Empty, verb.Command);
			}
		}
	}
}
