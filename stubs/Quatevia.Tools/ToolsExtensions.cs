// Stand-in for the extension methods of Quatevia.Tools, the maker's tools library, which cannot
// be had here.
using System.Collections.Generic;

namespace Quatevia.Tools
{
	public static class ToolsExtensions
	{
		/// <summary>
		/// The text cut to at most length characters.
		/// </summary>
		public static string GetLimitedLen(this string text, int length)
		{
			return text.Length > length ? text.Substring(0, length) : text;
		}

		/// <summary>
		/// Walks the sequence to its end, so that a query that runs when enumerated runs.
		/// </summary>
		public static void Do<T>(this IEnumerable<T> sequence)
		{
			foreach (T item in sequence)
			{
			}
		}
	}
}
