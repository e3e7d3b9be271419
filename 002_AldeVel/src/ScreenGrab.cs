using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace AldeVel
{
    // Screen capture and the JPEG codec shared by the host (capture, encode) and the viewer (decode).
    public static class ScreenGrab
    {
        static readonly ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.FormatID == ImageFormat.Jpeg.Guid);

        // The normal interactive desktop is the one that may be captured and controlled.
        public static bool Available() { return InstalledHostNative.IsActiveDesktop("Default"); }

        // Largest picture each quality sends; "balanced" (Less data) trades resolution and JPEG detail for bytes.
        static Size Limit(string quality)
        {
            return quality == "ultra" || quality == "desktop" ? new Size(3840, 2160) : quality == "balanced" ? new Size(1600, 900) : new Size(2560, 1440);
        }

        public static CapturedFrame Encode(Bitmap source, string quality)
        {
            Size limit = Limit(quality);
            double scale = Math.Min(1d, Math.Min((double)limit.Width / source.Width, (double)limit.Height / source.Height));
            int width = Math.Max(1, (int)(source.Width * scale)), height = Math.Max(1, (int)(source.Height * scale));
            using (EncoderParameters parameters = new EncoderParameters(1))
            using (MemoryStream output = new MemoryStream())
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality == "balanced" ? 55L : quality == "high" ? 80L : 90L);
                if (width == source.Width && height == source.Height) source.Save(output, jpeg, parameters);
                else
                    using (Bitmap scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(scaled)) { g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.DrawImage(source, new Rectangle(0, 0, width, height)); }
                        scaled.Save(output, jpeg, parameters);
                    }
                return new CapturedFrame { Width = width, Height = height, Bytes = output.ToArray() };
            }
        }

        public static Bitmap Decode(byte[] image, int width, int height)
        {
            if (image == null || image.Length == 0 || width < 1 || height < 1) throw new IOException("The screen image is empty.");
            Image loaded;
            try { loaded = Image.FromStream(new MemoryStream(image)); }
            catch (ArgumentException) { throw new IOException("The screen image could not be read."); }
            using (loaded)
            {
                if (loaded.Width != width || loaded.Height != height) throw new IOException("The screen image does not match its announced size.");
                return new Bitmap(loaded);
            }
        }

        public static Bitmap Decode(string image, int width, int height)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(image ?? ""); }
            catch (FormatException) { throw new IOException("The screen image could not be read."); }
            return Decode(bytes, width, height);
        }

        static Bitmap Grab(Rectangle bounds)
        {
            if (!Available()) throw new IOException("Sharing stopped because the normal Windows desktop is unavailable.");
            if (bounds.Width < 1 || bounds.Height < 1 || bounds.Width > 16384 || bounds.Height > 16384) throw new IOException("This display is too large.");
            Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
            try { using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy); }
            catch { bitmap.Dispose(); throw; }
            return bitmap;
        }

        public static CapturedFrame Capture(Rectangle bounds, string quality)
        {
            using (Bitmap bitmap = Grab(bounds)) return Encode(bitmap, quality);
        }

        // Captures the display scaled to the given percentage; false while the desktop cannot be captured.
        public static bool TryCapture(Rectangle bounds, long scale, long quality, int attempt, out Bitmap image)
        {
            image = null;
            if (!Available()) return false;
            using (Bitmap full = Grab(bounds))
            {
                int width = Math.Max(1, (int)(bounds.Width * scale / 100)), height = Math.Max(1, (int)(bounds.Height * scale / 100));
                image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(image)) { g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.DrawImage(full, new Rectangle(0, 0, width, height)); }
                return true;
            }
        }
    }
}
