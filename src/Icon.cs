/*
 * Renders a named icon glyph from the registered icon fonts into a frozen bitmap sized for the
 * highest-DPI screen. Image asks each registered source in turn for a codepoint and hands the
 * first match to ImageNative. ImageNative loads the source's typeface, draws the glyph into a
 * DrawingVisual, then rasterizes and crops it. LoadTypeface reads the font stream through a
 * temporary in-memory package and caches the typeface per source under a lock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.IO.Packaging;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Linq;

namespace WelbeBex.Icons {
	public static class Icon {
		/// <summary>
		/// Keyed by source instance and read or written only inside the lock in LoadTypeface.
		/// </summary>
		static Dictionary<IIconSource, GlyphTypeface> typefaceCache = new Dictionary<IIconSource, GlyphTypeface>();

		/// <summary>
		/// Registers a package in PackageStore so that its parts can be reached through pack URIs
		/// until Dispose removes and closes it.
		/// </summary>
		sealed class MemoryPackage : IDisposable {
			static int packageCounter;

			/// <summary>
			/// The interlocked counter gives each instance its own URI, such as memorypackage1 and
			/// then memorypackage2, so that packages alive at the same time do not collide in
			/// PackageStore.
			/// </summary>
			readonly Uri packageUri = new Uri("payload://memorypackage" + Interlocked.Increment(ref packageCounter), UriKind.Absolute);
			readonly Package package = Package.Open(new MemoryStream(), FileMode.Create);
			int partCounter;

			public MemoryPackage() {
				PackageStore.AddPackage(packageUri, package);
			}

			public Uri CreatePart(Stream stream) {
				return CreatePart(stream, "application/octet-stream");
			}

			public Uri CreatePart(Stream stream, string contentType) {
				// Part names count up within one package: /stream1, /stream2 and so on.
				var partUri = new Uri("/stream" + ++partCounter, UriKind.Relative);
				var packagePart = package.CreatePart(partUri, contentType);

				using (var d = packagePart.GetStream())
					CopyStream(stream, d);

				// Joins the registered package URI and the part URI into a pack URI that
				// PackageStore can resolve.
				return PackUriHelper.Create(packageUri, partUri);
			}

			public void DeletePart(Uri packUri) {
				package.DeletePart(PackUriHelper.GetPartUri(packUri));
			}

			public void Dispose() {
				PackageStore.RemovePackage(packageUri);
				package.Close();
			}

			static void CopyStream(Stream source, Stream destination) {
				var buffer = new byte[0x1000];
				int read;
				while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
					destination.Write(buffer, 0, read);
			}
		}

		[DllImport("User32.dll")]
		static extern IntPtr MonitorFromPoint([In] System.Drawing.Point pt, [In] uint dwFlags);

		[DllImport("Shcore.dll")]
		static extern IntPtr GetDpiForMonitor([In] IntPtr hmonitor, [In] DpiType dpiType, out uint dpiX, out uint dpiY);

		enum DpiType {
			Effective = 0,
			Angular = 1,
			Raw = 2
		}

		static BitmapSource ImageNative(IIconSource source, char codepoint, int size, Color colour) {
			var effectiveScale = GetScreenScale();
			var effectiveDpi = (96.0 * effectiveScale.scaleX, 96.0 * effectiveScale.scaleY);

			var gtf = LoadTypeface(source);
			var brush = new SolidColorBrush(colour);

			var ff = new FontFamily(gtf.FamilyNames.First().Value);
			var t = new Typeface(ff, gtf.Style, gtf.Weight, gtf.Stretch);
			var ft = new FormattedText(codepoint.ToString(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, t, size, brush, new NumberSubstitution(), TextFormattingMode.Display);

			// The bitmap is rendered at 96 times the scale in DPI, so dividing makes the em size
			// come out as size pixels; for example, size 32 at scale 1.5 gives an em of about
			// 21.33 DIPs, which renders as 32 pixels.
			var fontRenderingEmSize = size / effectiveScale.scaleY;

			var dv = new DrawingVisual();
			using (var dc = dv.RenderOpen()) {
				var glyphIndex = gtf.CharacterToGlyphMap[codepoint];
				dc.DrawGlyphRun(new SolidColorBrush(colour), new GlyphRun(gtf, 0, false, fontRenderingEmSize, new[] { glyphIndex }, new Point(0, ft.Baseline), new[] { 0.0 }, null, null, null, null, null, null));
			}

			var rawbounds = dv.ContentBounds;
			// Adding the offset of the ink from the origin makes the render target large enough to
			// hold ink that starts away from zero.
			var width = rawbounds.Width + Math.Abs(rawbounds.Left);
			var height = rawbounds.Height + Math.Abs(rawbounds.Top);

			var bmp = new RenderTargetBitmap((int) Math.Ceiling(width * effectiveScale.scaleX), (int) Math.Ceiling(height * effectiveScale.scaleY), effectiveDpi.Item1, effectiveDpi.Item2, PixelFormats.Pbgra32);
			// Converts the content bounds from DIPs to pixels and clamps a negative origin to
			// zero, so that only the inked area is kept.
			var croppingBounds = new Int32Rect((int) Math.Floor(Math.Max(0, rawbounds.X * effectiveScale.scaleX)), (int) Math.Floor(Math.Max(0, rawbounds.Y * effectiveScale.scaleY)), (int) Math.Ceiling(rawbounds.Width * effectiveScale.scaleX), (int) Math.Ceiling(rawbounds.Height * effectiveScale.scaleY));
			bmp.Render(dv);
			var bitmapSource = new CroppedBitmap(bmp, croppingBounds);
			// Freezing makes the bitmap immutable, so it can be used from threads other than the
			// one that created it.
			bitmapSource.Freeze();

			return bitmapSource;
		}

		static GlyphTypeface LoadTypeface(IIconSource source) {
			lock (typefaceCache) {
				if (typefaceCache.TryGetValue(source, out var cachedFace))
					return cachedFace;

				using (var fontData = source.FontStream) {
					GlyphTypeface face = null;
					using (var package = new MemoryPackage()) {
						var fontUri = package.CreatePart(fontData);
						// The typeface is built while the package is still registered, because its
						// pack URI resolves only through PackageStore.
						face = new GlyphTypeface(fontUri);
						package.DeletePart(fontUri);
					}
					if (face != null) {
						typefaceCache[source] = face;
						return face;
					}
				}
			}

			return null;
		}

		static (double scaleX, double scaleY) GetScreenScale() {
			try {
				var maxDpiX = 0.0;
				var maxDpiY = 0.0;
				foreach (var screen in System.Windows.Forms.Screen.AllScreens) {
					uint dpiX, dpiY;
					screen.GetDpi(DpiType.Effective, out dpiX, out dpiY);
					maxDpiX = Math.Max(maxDpiX, dpiX);
					maxDpiY = Math.Max(maxDpiY, dpiY);
				}

				// Uses the largest DPI on each axis; for example, monitors at 96 and 144 DPI give
				// a scale of 1.5.
				return (maxDpiX / 96, maxDpiY / 96);
			}
			catch {
				return (1, 1);
			}
		}

		static void GetDpi(this System.Windows.Forms.Screen screen, DpiType dpiType, out uint dpiX, out uint dpiY) {
			// A point one pixel inside the screen's top-left corner selects that screen's monitor,
			// and flag 2 falls back to the nearest monitor.
			var hMonitor = MonitorFromPoint(new System.Drawing.Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1), 2);
			GetDpiForMonitor(hMonitor, dpiType, out dpiX, out dpiY);
		}

		public static BitmapSource Image(string name, int size, Color colour) {

			foreach (var source in IconSource.Sources) {
				var codepoint = source.CodepointForName(name);

				// A zero codepoint means this source has no such name, so the search moves to the
				// next source in registration order.
				if (codepoint != '\x0')
					return ImageNative(source, codepoint, size, colour);
			}

			throw new Exception($"No icon named '{name}' could be found.");
		}
	}
}
