using System.Collections.Generic;

namespace Defis.Server
{
	public static class DefisServer
	{
		/// <summary>
		/// Release notes by version string. No notes are known, so it starts empty.
		/// </summary>
		public static readonly Dictionary<string, string> DefisVersionInfos = new Dictionary<string, string>();
	}
}
