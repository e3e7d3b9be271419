/*
 * Captures a screen region, shrinks it to a size cap chosen by quality, cuts it into 256-pixel
 * tiles and encodes only the tiles whose pixels differ from the previous frame, packed back to
 * back in one payload. The layout lists each sent tile's index and byte length. ScreenTileEncoder
 * keeps the last frame's raw pixel words, size and quality, and a change in any of them resends
 * every tile. On the receiving side, DecodedTiles checks a layout against the frame size and
 * payload, decodes each tile, and later paints the tiles onto a target bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
namespace AldeVel
{
    /// <summary>
    /// i is the tile's row-major index in the tile grid, and n is the number of bytes that tile
    /// takes in the payload, in the order the parts are listed.
    /// </summary>
    public sealed class TilePart { public int i { get; set; } public int n { get; set; } }
    public sealed class TileLayout { public TilePart[] parts { get; set; } }
    public sealed class ScreenTileEncoder
    {
        public const int TileSize = 256;
        /// <summary>
        /// Raw pixel rows of the last encoded frame, read as 32-bit words including row padding,
        /// and compared word by word with the next frame.
        /// </summary>
        int[] previous;
        int previousWidth, previousHeight;
        string previousQuality;
        public CapturedFrame Capture(Rectangle bounds, string quality)
        {
            if (!ScreenGrab.Available()) throw new IOException("Sharing stopped because the normal Windows desktop is unavailable.");
            if (bounds.Width < 1 || bounds.Height < 1 || bounds.Width > 16384 || bounds.Height > 16384 || (long)bounds.Width * bounds.Height > 40000000L) throw new IOException("This display is too large.");
            double captureStart = PerformanceTiming.Now();
            using (Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
                // Checked again after the copy so that a frame grabbed while the desktop switched
                // is thrown away.
                if (!ScreenGrab.Available()) throw new IOException("Sharing stopped because the desktop changed.");
                PerformanceTiming.Record("screen-capture", PerformanceTiming.Now() - captureStart);
                double encodeStart = PerformanceTiming.Now();
                CapturedFrame frame = Encode(bitmap, quality);
                frame.TextInput = TextInputFocus.Sample();
                frame.Cursor = RemoteCursor.Sample(bounds);
                PerformanceTiming.Record("detect-scale-encode-" + quality, PerformanceTiming.Now() - encodeStart);
                return frame;
            }
        }
        public CapturedFrame Encode(Bitmap source, string quality = "high")
        {
            bool notBalanced = quality != "balanced";
            // Never upscales. For example, 3840x2160 at "high" gives min(2560/3840, 1440/2160) =
            // 0.667, which yields 2560x1440; "balanced" caps at 1600x900, and "ultra" or "desktop"
            // leaves it unscaled.
            double scale = Math.Min(1d, Math.Min((double)(quality == "ultra" || quality == "desktop" ? 3840 : (notBalanced ? 2560 : 1600)) / source.Width, (double)(quality == "ultra" || quality == "desktop" ? 2160 : (notBalanced ? 1440 : 900)) / source.Height));
            int width = Math.Max(1, (int)(source.Width * scale)), height = Math.Max(1, (int)(source.Height * scale));
            // When no scaling or format change is needed, the source is tiled directly without an
            // extra copy.
            if (width == source.Width && height == source.Height && source.PixelFormat == PixelFormat.Format24bppRgb) return EncodeTiles(source, quality);
            using (Bitmap scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(scaled)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; g.DrawImage(source, new Rectangle(0, 0, width, height)); }
                return EncodeTiles(scaled, quality);
            }
        }
        CapturedFrame EncodeTiles(Bitmap bitmap, string quality)
        {
            int width = bitmap.Width, height = bitmap.Height, stride;
            int[] pixels;
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Rows must be top-down and a whole number of 4-byte words so they can be copied
                // into the int array.
                if (data.Stride <= 0 || data.Stride % 4 != 0) throw new IOException("Unexpected screen layout.");
                // Each int holds four bytes of 24-bit pixels, so four pixels span three ints.
                stride = data.Stride / 4; pixels = new int[stride * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            }
            finally { bitmap.UnlockBits(data); }
            // Without matching history, every tile is marked changed and sent.
            bool needAll = previous == null || width != previousWidth || height != previousHeight || quality != previousQuality;
            List<TilePart> parts = new List<TilePart>();
            int tileColumns = (width + TileSize - 1) / TileSize;
            using (MemoryStream payload = new MemoryStream())
            {
                for (int y = 0; y < height; y += TileSize)
                    for (int x = 0; x < width; x += TileSize)
                    {
                        int rectWidth = Math.Min(TileSize, width - x), rectHeight = Math.Min(TileSize, height - y);
                        bool changed = needAll;
                        for (int row = y; !changed && row < y + rectHeight; row++)
                        {
                            // x is a multiple of 256, so x*3/4 is exact. A 101-pixel edge tile has
                            // 303 bytes, which gives 75 whole words and 3 leftover bytes.
                            int start = row * stride + x * 3 / 4, exact = rectWidth * 3 / 4;
                            for (int j = 0; j < exact; j++) if (pixels[start + j] != previous[start + j]) { changed = true; break; }
                            int leftover = rectWidth * 3 % 4;
                            if (!changed && leftover > 0)
                            {
                                // Keeps only the leftover bytes; on a little-endian machine these
                                // are the low bytes of the word. The largest mask is 0xFFFFFF.
                                int mask = (1 << (leftover * 8)) - 1;
                                changed = (pixels[start + exact] & mask) != (previous[start + exact] & mask);
                            }
                        }
                        if (!changed) continue;
                        using (Bitmap part = bitmap.Clone(new Rectangle(x, y, rectWidth, rectHeight), PixelFormat.Format24bppRgb))
                        {
                            CapturedFrame encoded = ScreenGrab.Encode(part, quality);
                            // In "desktop" mode, PNG is used whenever it is at most 25% larger
                            // than the normal encoding. For example, 1000 encoded bytes allow a
                            // PNG of up to 1250 bytes.
                            if (quality == "desktop")
                            {
                                using (MemoryStream png = new MemoryStream())
                                {
                                    part.Save(png, ImageFormat.Png);
                                    if (png.Length <= encoded.Bytes.Length * 1.25)
                                    {
                                        encoded.Bytes = png.ToArray();
                                    }
                                }
                            }
                            // The cap is 16 MiB for "ultra" and "desktop" and 4 MiB otherwise.
                            // Throwing here leaves the stored history unchanged.
                            if (payload.Length + encoded.Bytes.Length > (quality == "ultra" || quality == "desktop" ? 16 << 20 : 4 << 20)) throw new IOException("This screen is too large to send.");
                            // For example, a tile at x=512, y=256 in a 1000-pixel-wide frame (4
                            // columns) gets index 1*4+2 = 6.
                            parts.Add(new TilePart { i = (y / TileSize) * tileColumns + x / TileSize, n = encoded.Bytes.Length });
                            payload.Write(encoded.Bytes, 0, encoded.Bytes.Length);
                        }
                    }
                // History is stored only after every changed tile has been encoded.
                previous = pixels; previousWidth = width; previousHeight = height; previousQuality = quality;
                return new CapturedFrame { Width = width, Height = height, Bytes = payload.ToArray(), Tiles = new TileLayout { parts = parts.ToArray() } };
            }
        }
    }
    public sealed class DecodedTiles : IDisposable
    {
        /// <summary>
        /// Parallel lists: Bounds[k] is where Images[k] is drawn.
        /// </summary>
        public readonly List<Bitmap> Images = new List<Bitmap>();
        public readonly List<Rectangle> Bounds = new List<Rectangle>();
        /// <summary>
        /// True only when the layout covered every tile of the grid, which is the case when the
        /// encoder resent everything.
        /// </summary>
        public bool Complete;
        public void Dispose() { foreach (Bitmap image in Images) image.Dispose(); Images.Clear(); }
        public static DecodedTiles Decode(TileLayout layout, byte[] payload, int w, int h)
        {
            // These bounds match the largest frame and payload the encoder produces, in "ultra" or
            // "desktop" mode.
            if (layout == null || layout.parts == null || w < 1 || h < 1 || w > 3840 || h > 2160 || payload == null || payload.Length > 16 << 20) throw new IOException("Invalid screen tile dimensions.");
            int columns = (w + ScreenTileEncoder.TileSize - 1) / ScreenTileEncoder.TileSize, rows = (h + ScreenTileEncoder.TileSize - 1) / ScreenTileEncoder.TileSize, expected = rows * columns, offset = 0;
            HashSet<int> seen = new HashSet<int>();
            DecodedTiles decoded = new DecodedTiles();
            try
            {
                if (layout.parts.Length > expected) throw new IOException("Too many screen tiles.");
                foreach (TilePart part in layout.parts)
                {
                    // Rejects negative or out-of-grid indexes, empty tiles, lengths past the
                    // unread payload, and repeated indexes.
                    if (part.i < 0 || part.i >= expected || part.n < 1 || part.n > payload.Length - offset || !seen.Add(part.i)) throw new IOException("Invalid screen tile bounds.");
                    // Inverts the encoder's index: index 6 with 4 columns gives left 512 and top
                    // 256. The width and height are trimmed at the right and bottom edges.
                    int left = (part.i % columns) * ScreenTileEncoder.TileSize, top = (part.i / columns) * ScreenTileEncoder.TileSize;
                    Rectangle bounds = new Rectangle(left, top, Math.Min(ScreenTileEncoder.TileSize, w - left), Math.Min(ScreenTileEncoder.TileSize, h - top));
                    byte[] image = new byte[part.n];
                    Buffer.BlockCopy(payload, offset, image, 0, part.n);
                    decoded.Images.Add(ScreenGrab.Decode(image, bounds.Width, bounds.Height));
                    decoded.Bounds.Add(bounds);
                    offset += part.n;
                }
                // Bytes that no listed tile consumed make the whole frame invalid.
                if (offset != payload.Length) throw new IOException("Unexpected screen tile bytes.");
                decoded.Complete = seen.Count == expected;
                return decoded;
            }
            catch { decoded.Dispose(); throw; }
        }
        public void Apply(Bitmap target)
        {
            using (Graphics graphics = Graphics.FromImage(target))
            {
                // Tile pixels replace the target's pixels instead of blending with them.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                // The clip keeps Mono's (cairo's) unbounded SourceCopy from clearing the rest of the target.
                for (int i = 0; i < Images.Count; i++) { graphics.SetClip(Bounds[i]); graphics.DrawImageUnscaled(Images[i], Bounds[i].Location); }
            }
        }
    }
}
