/*
 * Loads images from disk, lays them over an optional background colour with an optional watermark
 * text, and writes the result to a file. Compose flattens the image and its overlays into one
 * 96-DPI bitmap the size of the source in pixels. Save calls Compose itself for JPEG. It writes
 * WebP by encoding PNG into memory and re-encoding those bytes through SkiaSharp.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace BelnoTo.WawiCutWrite.Helpers
{
    /// <summary>Loading, background, watermark and saving of the images the image tabs produce.</summary>
    public static class ImageOutput
    {
        /// <summary>
        /// The path must be absolute, since new Uri throws UriFormatException on a relative string.
        /// </summary>
        public static BitmapImage Load(string path)
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open after Load
            // returns.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            // A frozen bitmap is read-only and can be used from threads other than the one that
            // created it.
            image.Freeze();
            return image;
        }

        /// <summary>Draws the image over the background colour (none: transparent) and the watermark text when active.</summary>
        public static BitmapSource Compose(BitmapSource image, Color? background, SettingsTab watermark)
        {
            bool mark = watermark?.WasserzeichenAktiv == true && !string.IsNullOrWhiteSpace(watermark.WasserzeichenText);
            // With nothing to draw over it, the caller gets the same instance back rather than a
            // copy.
            if (background == null && !mark) return image;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The rectangle is in pixels, and the target is rendered at 96 DPI, so one drawing
                // unit is one pixel and the image fills the target exactly.
                var rect = new Rect(0, 0, image.PixelWidth, image.PixelHeight);
                if (background != null) dc.DrawRectangle(new SolidColorBrush(background.Value), null, rect);
                dc.DrawImage(image, rect);
                if (mark)
                {
                    var brush = new SolidColorBrush(Color.FromArgb((byte)watermark.WasserzeichenTransparenz, (byte)watermark.WasserzeichenRot,
                        (byte)watermark.WasserzeichenGruen, (byte)watermark.WasserzeichenBlau));
                    var text = new FormattedText(watermark.WasserzeichenText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), watermark.WasserzeichenSchriftgroesse, brush, 1.0);
                    double margin = 10;
                    string pos = watermark.WasserzeichenPosition ?? "";
                    // Matching is case-sensitive on "Links" and "oben"; anything else anchors the
                    // text 10 units from the right and bottom edges. Example: an 800x600 image
                    // with text 200 wide and 30 high and a position without either word gives x =
                    // 800 - 200 - 10 = 590 and y = 600 - 30 - 10 = 560.
                    double x = pos.Contains("Links") ? margin : rect.Width - text.Width - margin;
                    double y = pos.Contains("oben") ? margin : rect.Height - text.Height - margin;
                    dc.DrawText(text, new Point(x, y));
                }
            }
            // Pbgra32 keeps the alpha channel, so a missing background stays transparent.
            var target = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            return target;
        }

        /// <summary>
        /// Saves as PNG, JPEG or WebP (as PNG when <paramref name="convertWebPToPng"/>); WPF has no WebP
        /// encoder, so SkiaSharp writes WebP from the PNG. Returns the path written, "{name}.{png|jpg|webp}".
        /// </summary>
        public static string Save(BitmapSource image, string pathWithoutExtension, string format, int jpegQuality, bool convertWebPToPng)
        {
            // Any format other than "jpeg" or "webp" is written as PNG, and so is "webp" when
            // convertWebPToPng is set.
            bool jpeg = format == "jpeg", webp = format == "webp" && !convertWebPToPng;
            BitmapEncoder encoder = jpeg ? new JpegBitmapEncoder { QualityLevel = jpegQuality } : new PngBitmapEncoder();
            // JPEG has no alpha, so transparent areas are flattened onto white first; no watermark
            // is added here.
            encoder.Frames.Add(BitmapFrame.Create(jpeg ? Compose(image, Colors.White, null) : image));
            var path = pathWithoutExtension + (jpeg ? ".jpg" : webp ? ".webp" : ".png");
            // The file is created or truncated before encoding, so a failed encode can leave an
            // empty or partial file at the returned path.
            using var stream = File.Create(path);
            if (webp)
            {
                using var png = new MemoryStream();
                encoder.Save(png);
                // Rewinds the PNG bytes so SkiaSharp decodes from the start; the WebP is lossless.
                png.Position = 0;
                using var bitmap = SKBitmap.Decode(png);
                using var data = bitmap.PeekPixels().Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 100));
                data.SaveTo(stream);
            }
            else encoder.Save(stream);
            return path;
        }
    }
}
