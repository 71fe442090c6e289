/*
 * Reads and writes the key of one file extension under HKEY_CLASSES_ROOT. Every access opens the
 * key again and disposes it, so nothing is held between calls.
 */
using Microsoft.Win32;

namespace Defis.Starter
{
	/// <summary>
	/// A file extension's key under HKEY_CLASSES_ROOT.
	/// </summary>
	class FileAssociationInfo
	{
		private readonly string extension;

		public FileAssociationInfo(string extension)
		{
			this.extension = extension;
		}

		public bool Exists
		{
			get
			{
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(extension))
				{
					return key != null;
				}
			}
		}

		/// <summary>
		/// The key's default value.
		/// </summary>
		public string ProgID
		{
			get
			{
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(extension))
				{
					// Both a missing key and a default value that is not a string give null.
					return key == null ? null : key.GetValue(string.Empty) as string;
				}
			}
			set
			{
				// CreateSubKey makes the extension's key when it is missing, so setting the ProgID
				// also creates the association.
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(extension))
				{
					key.SetValue(string.Empty, value);
				}
			}
		}

		public void Create(string progId)
		{
			ProgID = progId;
		}
	}
}
