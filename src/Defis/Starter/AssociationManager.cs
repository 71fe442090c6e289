/*
 * Checks and sets which program identifier the given file extensions open with. CheckAssociation
 * returns the extensions that have no entry or point at another ProgID, and that list can be
 * passed straight to Associate. Associate creates any missing extension entry and points it at
 * progId. The overload that takes an executable also makes sure the ProgID entry exists and adds
 * an open verb that runs that path.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Defis.Starter
{
	class AssociationManager
	{
		public string[] CheckAssociation(string progId, params string[] extensions)
		{
			List<string> filesToAssociate = new List<string>();
			foreach (string extension in extensions)
			{
				FileAssociationInfo fileAssociationInfo = new FileAssociationInfo(extension);
				if (!fileAssociationInfo.Exists || fileAssociationInfo.ProgID != progId)
				{
					filesToAssociate.Add(extension);
				}
			}
			return filesToAssociate.ToArray();
		}
		public void Associate(string progId, string executablePath, params string[] extensions)
		{
			foreach (string extension in extensions)
			{
				FileAssociationInfo fileAssociationInfo = new FileAssociationInfo(extension);
				if (!fileAssociationInfo.Exists)
				{
					fileAssociationInfo.Create(progId);
				}
				fileAssociationInfo.ProgID = progId;
			}
			ProgramAssociationInfo programAssociationInfo = new ProgramAssociationInfo(progId);
			if (!programAssociationInfo.Exists)
			{
				programAssociationInfo.Create();
			}
			// The open verb is added whether the ProgID entry was just created or already existed.
			programAssociationInfo.AddVerb(new ProgramVerb("open", executablePath));
		}
		public void Associate(string progId, params string[] extensions)
		{
			foreach (string extension in extensions)
			{
				FileAssociationInfo fileAssociationInfo = new FileAssociationInfo(extension);
				if (!fileAssociationInfo.Exists)
				{
					fileAssociationInfo.Create(progId);
				}
				fileAssociationInfo.ProgID = progId;
			}
		}
	}
}
