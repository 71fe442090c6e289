// Stand-in for the RSA class of Quatevia.Tools, the maker's tools library, which cannot be had
// here. It decodes nothing: the keys and encrypted passwords of the code stay hidden.
namespace Quatevia.Tools
{
	public class RSA
	{
		/// <summary>
		/// Takes any key text, so that a static initializer that builds one never fails.
		/// </summary>
		public RSA(string key)
		{
		}

		/// <summary>
		/// Hands the text back as it is.
		/// </summary>
		public string Decrypt(string text)
		{
			return text;
		}
	}
}
