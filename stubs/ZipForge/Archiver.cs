// Stand-in for the settings of the ZipForge zip library (ComponentAce.Compression.Archiver), a
// commercial library that no registry serves.
namespace ComponentAce.Compression.Archiver
{
	public enum CompressionLevel
	{
		Fastest
	}

	public enum Zip64Mode
	{
		Auto
	}

	public enum StorePathMode
	{
		RelativePath
	}

	public class ArchiverOptions
	{
		/// <summary>
		/// Extraction makes the folders stored in the archive.
		/// </summary>
		public bool CreateDirs { get; set; }

		public StorePathMode StorePath { get; set; }
	}
}
