/*
 * Holds the icon sources in registration order, and Icon.Image searches them first to last.
 */
using System.Collections.Generic;

namespace WelbeBex.Icons {
	public static class IconSource {
		static List<IIconSource> sources = new List<IIconSource>();

		public static void Register(IIconSource source) {
			Sources.Add(source);
		}

		internal static List<IIconSource> Sources => sources;
	}
}
