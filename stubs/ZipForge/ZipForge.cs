// Stand-in for the ZipForge class of the ZipForge zip library, a commercial library that no
// registry serves. The zip work is handed on to System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ComponentAce.Compression.Archiver;

namespace ComponentAce.Compression.ZipForge
{
	public class ZipForge : IDisposable
	{
		// Unix modes, kept in the high half of an entry's external attributes.
		private const int ExecutableFileMode = 0x81ED; // regular file, rwxr-xr-x
		private const int ExecuteByOwner = 0x40;
		private const int ExecuteAccess = 1;

		private ZipArchive archive;

		public string FileName { get; set; }

		public string BaseDir { get; set; }

		public ArchiverOptions Options { get; } = new ArchiverOptions();

		public Archiver.CompressionLevel CompressionLevel { get; set; }

		public Zip64Mode Zip64Mode { get; set; }

		/// <summary>
		/// Opens an existing archive for reading.
		/// </summary>
		public void OpenArchive()
		{
			OpenArchive(FileMode.Open);
		}

		/// <summary>
		/// FileMode.Create makes a new archive, to be filled with AddFiles.
		/// </summary>
		public void OpenArchive(FileMode mode)
		{
			archive = new ZipArchive(new FileStream(FileName, mode), mode == FileMode.Create ? ZipArchiveMode.Create : ZipArchiveMode.Read);
		}

		/// <summary>
		/// Adds a file, or an empty folder, under its path relative to BaseDir.
		/// </summary>
		public void AddFiles(string path)
		{
			string name = Normalize(path).Substring(Normalize(BaseDir).Length + 1);
			if (Directory.Exists(path))
			{
				archive.CreateEntry(name + "/");
				return;
			}
			System.IO.Compression.CompressionLevel level = CompressionLevel == Archiver.CompressionLevel.Fastest ? System.IO.Compression.CompressionLevel.Fastest : System.IO.Compression.CompressionLevel.Optimal;
			ZipArchiveEntry entry = archive.CreateEntryFromFile(path, name, level);
			if (IsUnix && access(Normalize(path), ExecuteAccess) == 0)
			{
				entry.ExternalAttributes = ExecutableFileMode << 16;
			}
		}

		/// <summary>
		/// Extracts the entries whose name matches mask ("*.*" matches every name) under BaseDir.
		/// </summary>
		public void ExtractFiles(string mask)
		{
			Regex pattern = new Regex("^" + Regex.Escape(mask == "*.*" ? "*" : mask).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
			foreach (ZipArchiveEntry entry in archive.Entries)
			{
				if (entry.Name.Length == 0)
				{
					if (Options.CreateDirs)
					{
						Directory.CreateDirectory(Path.Combine(BaseDir, entry.FullName));
					}
				}
				else if (pattern.IsMatch(entry.Name))
				{
					string target = Path.Combine(BaseDir, Options.CreateDirs ? entry.FullName : entry.Name);
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					entry.ExtractToFile(target, true);
					if (IsUnix && ((entry.ExternalAttributes >> 16) & ExecuteByOwner) != 0)
					{
						chmod(Normalize(target), ExecutableFileMode & 0x1FF);
					}
				}
			}
		}

		public void CloseArchive()
		{
			if (archive != null)
			{
				archive.Dispose();
				archive = null;
			}
		}

		public void Dispose()
		{
			CloseArchive();
		}

		private static bool IsUnix
		{
			get { return Environment.OSVersion.Platform == PlatformID.Unix; }
		}

		private static string Normalize(string path)
		{
			return path.Replace('\\', '/').TrimEnd('/');
		}

		[DllImport("libc")]
		private static extern int access(string path, int mode);

		[DllImport("libc")]
		private static extern int chmod(string path, int mode);
	}
}
