/*
 * Tests the changed-section screen encoder on synthetic desktops. A text-filled 2560x1440 bitmap
 * is encoded, decoded onto a client bitmap, edited, re-encoded and applied again. A 513x259 bitmap
 * covers edge sections and malformed layouts. One ScreenTileEncoder is reused on purpose, because
 * the checks expect each Encode to emit only the sections that differ from its previous call, so
 * the order of edits and encodes decides each expected count. DecodedTiles turns a CapturedFrame
 * into pixels and also drives ViewerWindow's sequencing checks; byte sizes and timings go to a
 * report beside the pass list.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Text;
using System.IO;

namespace AldeVel {
    public static class ScreenTileTests {
        public static int Run(string output) {
            int checks = 0;
            StringBuilder report = new StringBuilder();
            // Throws on the first failed check with that check's name, so later checks and the
            // report file never run after a failure. Each pass is counted and logged.
            Action<bool, string> check = delegate(bool ok, string name) {
                if (!ok) throw new Exception(name);
                checks++;
                report.AppendLine("PASS: " + name);
            };
            using (Bitmap screen = new Bitmap(2560, 1440, PixelFormat.Format24bppRgb))
            using (Font mono = new Font("Consolas", 12)) {
                using (Graphics g = Graphics.FromImage(screen)) {
                    g.Clear(Color.White);
                    // A line of text every 20 pixels puts detail into every part of the screen, so
                    // JPEG sizes and change detection work on text-like content rather than flat
                    // colour.
                    for (int y = 0; y < 1440; y += 20)
                        g.DrawString("Synthetic desktop: file names, menus, documents and text. 0123456789 abcdefghijklmnopqrstuvwxyz",
                            mono, Brushes.Black, 5, y);
                }
                ScreenTileEncoder encoder = new ScreenTileEncoder();
                CapturedFrame first = encoder.Encode(screen, "high");
                // A fresh encoder has no earlier frame to compare against, so the test expects the
                // whole grid.
                check(first.Tiles.parts.Length == 60, "First frame contains all 60 screen sections");
                CapturedFrame unchanged = encoder.Encode(screen, "high");
                // Encoding identical pixels again on the same encoder must yield no sections and
                // no bytes.
                check(unchanged.Bytes.Length == 0 && unchanged.Tiles.parts.Length == 0, "Unchanged desktop sends no image bytes");
                using (Bitmap client = new Bitmap(2560, 1440, PixelFormat.Format24bppRgb)) {
                    // Complete holds here because every section of the grid is present.
                    using (DecodedTiles initial = DecodedTiles.Decode(first.Tiles, first.Bytes, 2560, 1440)) {
                        check(initial.Complete, "Initial tile grid is complete");
                        initial.Apply(client);
                    }
                    // Pixel (20,1000) lies far from the edit at x 10..120, y 30..54, so it serves
                    // as a witness that untouched areas survive a partial apply.
                    Color stable = client.GetPixel(20, 1000);
                    using (Graphics g = Graphics.FromImage(screen)) {
                        // The white fill erases the old text under the new words, keeping the
                        // whole change inside one rectangle near the top-left corner.
                        g.FillRectangle(Brushes.White, 10, 30, 110, 24);
                        g.DrawString("Typed text", mono, Brushes.Black, 10, 30);
                    }
                    // Times only change detection and encoding, not capture.
                    System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                    CapturedFrame text = encoder.Encode(screen, "high");
                    double encodeMs = watch.Elapsed.TotalMilliseconds;
                    check(text.Tiles.parts.Length == 1 && text.Tiles.parts[0].i == 0, "Typing changes only its screen section");
                    // For example, if the first grid took 600,000 bytes, the one-section update
                    // must stay under 40,000.
                    check(text.Bytes.Length < first.Bytes.Length / 15, "Small text update is at least 15 times smaller than full screen");
                    watch.Restart();
                    using (DecodedTiles update = DecodedTiles.Decode(text.Tiles, text.Bytes, 2560, 1440)) {
                        // Only one section is present, so the decoded set must report itself
                        // incomplete.
                        check(!update.Complete, "Partial update is labelled incomplete");
                        update.Apply(client);
                    }
                    double applyMs = watch.Elapsed.TotalMilliseconds;
                    check(client.GetPixel(20, 1000) == stable, "Applying a partial update preserves unchanged pixels");
                    // One whole-screen JPEG from ScreenGrab gives the size baseline for the
                    // report.
                    CapturedFrame full = ScreenGrab.Encode(screen, "high");
                    // The saving is (1 - update / full) x 100; a 20,000-byte update against a
                    // 400,000-byte JPEG reports 95.0% less.
                    report.AppendLine("2560x1440 synthetic text desktop: full JPEG=" + full.Bytes.Length +
                        " bytes; first tile grid=" + first.Bytes.Length + " bytes; one text update=" + text.Bytes.Length +
                        " bytes (" + ((1 - (double)text.Bytes.Length / full.Bytes.Length) * 100).ToString("F1") +
                        "% less). Detect/encode changed region=" + encodeMs.ToString("F1") + " ms; decode/apply=" +
                        applyMs.ToString("F1") + " ms. Excludes screen capture, relay and final window painting.");
                    // A new encoder renders the current screen as a complete grid, so comparing it
                    // with the incrementally patched client shows whether any stale pixels are
                    // left.
                    CapturedFrame freshComplete = new ScreenTileEncoder().Encode(screen, "high");
                    using (Bitmap fresh = new Bitmap(2560, 1440, PixelFormat.Format24bppRgb)) {
                        using (DecodedTiles decodedFresh = DecodedTiles.Decode(freshComplete.Tiles, freshComplete.Bytes, 2560, 1440)) {
                            decodedFresh.Apply(fresh);
                            bool identical = true;
                            // Sampling every 7th pixel on both axes compares 366 x 206 = 75,396
                            // points instead of all 3.7 million.
                            for (int y = 0; y < 1440; y += 7)
                                for (int x = 0; x < 2560; x += 7)
                                    if (fresh.GetPixel(x, y) != client.GetPixel(x, y)) identical = false;
                            check(identical, "Incremental screen matches a fresh complete tile render without stale pixels");
                        }
                    }
                    // The viewer is built without an engine, so it only composes and displays what
                    // is handed to it.
                    using (ViewerWindow viewer = new ViewerWindow((Engine)null, null, null)) {
                        bool rejected = false;
                        using (DecodedTiles partial = DecodedTiles.Decode(text.Tiles, text.Bytes, 2560, 1440)) {
                            // A sequence-2 partial update arriving before any complete image must
                            // throw IOException instead of being drawn.
                            try {
                                viewer.DisplayTiles(new ViewInfo { state = "Active", width = 2560, height = 1440, sequence = 2 },
                                    partial);
                            } catch (IOException) { rejected = true; }
                        }
                        check(rejected, "Viewer rejects partial data before its initial image");
                        // Sequence 1 supplies the complete base grid; the sequence-2 partial that
                        // follows is laid on top of it.
                        using (DecodedTiles initialTiles = DecodedTiles.Decode(first.Tiles, first.Bytes, 2560, 1440))
                            viewer.DisplayTiles(new ViewInfo { state = "Active", width = 2560, height = 1440, sequence = 1 },
                                initialTiles);
                        using (DecodedTiles textTiles = DecodedTiles.Decode(text.Tiles, text.Bytes, 2560, 1440))
                            viewer.DisplayTiles(new ViewInfo { state = "Active", width = 2560, height = 1440, sequence = 2 },
                                textTiles);
                        // A frame carrying only info, with the same sequence and no image, must
                        // leave the composed picture in place.
                        viewer.Display(new ViewFrame { info = new ViewInfo { state = "Active",
                            peer = "Synthetic changed-area test", width = 2560, height = 1440, sequence = 2 } });
                        check(viewer.HasImage, "Viewer composes initial and partial updates");
                        viewer.Preview(Path.Combine(output, "ui-tile-viewer.png"));
                        // The Ended state must discard the composed image.
                        viewer.Display(new ViewFrame { info = new ViewInfo { state = "Ended" } });
                        check(!viewer.HasImage, "Session end removes composed screen");
                    }
                    // The navy rectangle spans x 600..1020 and y 300..480, which the test expects
                    // to touch exactly two sections.
                    using (Graphics g = Graphics.FromImage(screen))
                        g.FillRectangle(Brushes.Navy, 600, 300, 420, 180);
                    CapturedFrame menu = encoder.Encode(screen, "high");
                    check(menu.Tiles.parts.Length == 2, "Opening a context menu updates its affected sections only");
                    // Changing quality changes the output size to 1600x900, so the whole
                    // 28-section grid is resent rather than a difference.
                    CapturedFrame balanced = encoder.Encode(screen, "balanced");
                    check(balanced.Width == 1600 && balanced.Height == 900 && balanced.Tiles.parts.Length == 28,
                        "Quality change replaces the complete screen grid");
                    CapturedFrame high = encoder.Encode(screen, "high");
                    check(high.Tiles.parts.Length == 60, "Returning to high quality restores every section");
                }
            }
            // Dimensions that are not whole multiples of the section size leave partial sections
            // along the right and bottom edges.
            using (Bitmap odd = new Bitmap(513, 259, PixelFormat.Format24bppRgb)) {
                using (Graphics g = Graphics.FromImage(odd)) g.Clear(Color.Teal);
                ScreenTileEncoder encoder = new ScreenTileEncoder();
                CapturedFrame first = encoder.Encode(odd, "high");
                check(first.Tiles.parts.Length == 6, "Odd display dimensions include edge sections");
                // At 24 bits per pixel a 513-pixel row is 1539 bytes, padded to a 1540-byte
                // stride, so the padding byte must not be read as a change.
                check(encoder.Encode(odd, "high").Bytes.Length == 0, "Row padding does not cause false updates");
                // Changing only the bottom-right pixel must mark the last of the six sections,
                // index 5.
                odd.SetPixel(512, 258, Color.Magenta);
                CapturedFrame edge = encoder.Encode(odd, "high");
                check(edge.Tiles.parts.Length == 1 && edge.Tiles.parts[0].i == 5, "Last pixel and partial edge section are tracked");
                bool rejectedEdge = false;
                // The same index listed twice, each claiming the full byte length, adds up to
                // twice the bytes supplied and must be refused with IOException.
                try { using (DecodedTiles.Decode(new TileLayout { parts = new[] {
                    new TilePart { i = 5, n = edge.Bytes.Length }, new TilePart { i = 5, n = edge.Bytes.Length } } },
                    edge.Bytes, 513, 259)) { } } catch (IOException) { rejectedEdge = true; }
                check(rejectedEdge, "Invalid tile lengths and duplicates are refused");
                rejectedEdge = false;
                // Index 6 lies past the six sections of a 513x259 grid.
                try { using (DecodedTiles.Decode(new TileLayout { parts = new[] { new TilePart { i = 6, n = edge.Bytes.Length } } },
                    edge.Bytes, 513, 259)) { } } catch (IOException) { rejectedEdge = true; }
                check(rejectedEdge, "Out-of-screen tile index is refused");
            }
            // The report is written only when every check has passed, because a failure throws
            // before this point.
            File.WriteAllText(Path.Combine(output, "SCREEN-TILE-CHECKS.txt"), report.ToString());
            return checks;
        }
    }
}
