using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelbeBex.Icons.Example {
	/// <summary>
	/// An icon source over a font file that knows two names.
	/// </summary>
	class FontFileSource : IIconSource {
		static Dictionary<string, char> codepoints = new Dictionary<string, char> {
			["star"] = '\u2605',
			["check"] = '\u2713'
		};

		readonly string path;

		public FontFileSource(string path) {
			this.path = path;
		}

		// Opened afresh on each call, since Icon disposes the stream after loading it.
		public Stream FontStream => File.OpenRead(path);

		public char CodepointForName(string name) {
			return codepoints.TryGetValue(name, out var codepoint) ? codepoint : '\x0';
		}
	}

	static class Program {
		/// <summary>
		/// Renders the icon named in args[1] from the font file in args[0] into "name.png".
		/// </summary>
		[STAThread]
		static void Main(string[] args) {
			IconSource.Register(new FontFileSource(args[0]));
			var image = Icon.Image(args[1], 64, Colors.Black);

			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(image));
			using (var file = File.Create(args[1] + ".png"))
				encoder.Save(file);
		}
	}
}
