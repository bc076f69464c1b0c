/*
 * Checks that IconSource lists sources in registration order, using a stub with an empty font
 * stream that maps every name to '\x0'.
 */
using System.IO;
using Xunit;

namespace WelbeBex.Icons.Tests {
	public class IconSourceTests {
		class FakeSource : IIconSource {
			public Stream FontStream => Stream.Null;

			public char CodepointForName(string name) {
				return '\x0';
			}
		}

		[Fact]
		public void SourcesRankInRegistrationOrder() {
			var first = new FakeSource();
			var second = new FakeSource();

			IconSource.Register(first);
			IconSource.Register(second);

			var sources = IconSource.Sources;
			// Comparing the two positions to each other, not to zero, keeps the check valid when
			// Sources already holds earlier registrations.
			Assert.Equal(sources.IndexOf(first) + 1, sources.IndexOf(second));
		}
	}
}
