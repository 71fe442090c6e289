/*
 * Tests AssociationManager against the real HKEY_CLASSES_ROOT. Every key name gets a random
 * eight-character suffix, so runs never collide with each other or with real associations. Dispose
 * deletes every key a test may have made.
 */
using System;
using Defis.Starter;
using Microsoft.Win32;
using Xunit;

namespace Defis.Tests
{
	public class AssociationManagerTests : IDisposable
	{
		private readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly AssociationManager manager = new AssociationManager();

		private string Key(string name)
		{
			return name + suffix;
		}

		[Fact]
		public void AssociateBindsTheExtensionsAndTheOpenCommand()
		{
			Registry.ClassesRoot.CreateSubKey(Key(".other")).SetValue(string.Empty, "Other.Document");
			Registry.ClassesRoot.CreateSubKey(Key(".bound")).SetValue(string.Empty, Key("Defis.Document"));

			// CheckAssociation must list, in the order given, the extensions not bound to the
			// ProgID. Here .new has no key and .other points elsewhere, while .bound already
			// matches and is left out.
			Assert.Equal(new[] { Key(".new"), Key(".other") }, manager.CheckAssociation(Key("Defis.Document"), Key(".new"), Key(".other"), Key(".bound")));

			manager.Associate(Key("Defis.Document"), "/opt/defis/Defis.exe", Key(".new"), Key(".other"));

			Assert.Empty(manager.CheckAssociation(Key("Defis.Document"), Key(".new"), Key(".other"), Key(".bound")));
			using (RegistryKey command = Registry.ClassesRoot.OpenSubKey(Key("Defis.Document") + "\\shell\\open\\command"))
			{
				Assert.Equal("/opt/defis/Defis.exe", command.GetValue(string.Empty));
			}
		}

		[Fact]
		public void AssociateWithoutPathAddsNoVerb()
		{
			manager.Associate(Key("Defis.Document"), new[] { Key(".new") });

			Assert.Empty(manager.CheckAssociation(Key("Defis.Document"), Key(".new")));
			// Without an executable path, the extension is still bound, but the ProgID key itself
			// is never created.
			Assert.Null(Registry.ClassesRoot.OpenSubKey(Key("Defis.Document")));
		}

		public void Dispose()
		{
			foreach (string name in new[] { ".new", ".other", ".bound", "Defis.Document" })
			{
				// With false, deleting a key that this test never made does not throw.
				Registry.ClassesRoot.DeleteSubKeyTree(Key(name), false);
			}
		}
	}
}
