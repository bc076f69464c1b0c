using System.IO;

namespace WelbeBex.Icons {
	/// <summary>
	/// An icon font that the library's caller implements and hands to IconSource.Register.
	/// </summary>
	public interface IIconSource {
		/// <summary>
		/// A fresh stream of the font's bytes; Icon disposes it after loading the typeface.
		/// </summary>
		Stream FontStream { get; }

		/// <summary>
		/// The codepoint of the named icon, or '\x0' when the font does not hold it.
		/// </summary>
		char CodepointForName(string name);
	}
}
