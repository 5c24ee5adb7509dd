/*
 * Checks the quantizers on tiny bitmaps whose palette indices are read back directly. Each test
 * fills a 32bpp image pixel by pixel, runs Quantize, and then compares the palette entries and
 * each pixel's index, which the Indices helper reads into an array addressed as [x, y].
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ImageManipulation;
using Xunit;

namespace bATR.Tests
{
    public class QuantizerTests
    {
        [Fact]
        public void OctreeKeepsEachColourOfTheTextImageAndSendsTheClearedBackgroundToTheTransparentEntry()
        {
            // As TextImageEngine.DrawText does: a black background made transparent, then OctreeQuantizer(255, 8).
            Color[] colours = { Color.FromArgb(200, 30, 40), Color.FromArgb(10, 220, 90), Color.FromArgb(64, 64, 250), Color.White };
            Bitmap image = new Bitmap(5, 3, PixelFormat.Format32bppArgb);
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 3; y++)
                    image.SetPixel(x, y, x < 4 && y == 1 ? colours[x] : Color.Black);
            // MakeTransparent gives every black pixel alpha zero. The first pass skips those
            // pixels, and QuantizePixel maps them to index 255, the entry that GetPalette sets to
            // Color.Transparent.
            image.MakeTransparent(Color.Black);

            Bitmap quantized = new OctreeQuantizer(255, 8).Quantize(image);

            Assert.Equal(PixelFormat.Format8bppIndexed, quantized.PixelFormat);
            Color[] palette = quantized.Palette.Entries;
            Assert.Equal(0, palette[255].A);
            byte[,] indices = Indices(quantized);
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 3; y++)
                {
                    // Only four colours reach the tree, far below 255 leaves, so nothing is folded
                    // and each leaf's average is exactly its own colour.
                    if (x < 4 && y == 1)
                        Assert.Equal(colours[x].ToArgb(), palette[indices[x, y]].ToArgb());
                    else
                        Assert.Equal(255, indices[x, y]);
                }
        }

        [Fact]
        public void OctreeFoldsMoreColoursThanMaxColorsIntoNearOnes()
        {
            // Four groups of eight reds each: 32 colours for 8 entries.
            Color[] bases = { Color.FromArgb(32, 32, 32), Color.FromArgb(160, 32, 32), Color.FromArgb(32, 160, 32), Color.FromArgb(32, 32, 160) };
            Bitmap image = new Bitmap(8, 4, PixelFormat.Format32bppArgb);
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 4; y++)
                    image.SetPixel(x, y, Color.FromArgb(bases[y].R + x, bases[y].G, bases[y].B));

            Bitmap quantized = new OctreeQuantizer(8, 8).Quantize(image);

            Color[] palette = quantized.Palette.Entries;
            byte[,] indices = Indices(quantized);
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 4; y++)
                {
                    // Folding stops once there are eight leaves or fewer, so every index stays
                    // below 8.
                    Assert.True(indices[x, y] < 8);
                    Color original = image.GetPixel(x, y);
                    Color chosen = palette[indices[x, y]];
                    Assert.Equal(255, chosen.A);
                    // Within a group only the low three bits of red differ, for example 32 to 39.
                    // The groups part at the root, and the root is folded only after every group
                    // has become a single leaf, which leaves four leaves, already under the limit.
                    // So any shared leaf averages reds at most 7 apart and keeps green and blue
                    // exact.
                    Assert.InRange(chosen.R - original.R, -7, 7);
                    Assert.Equal(original.G, chosen.G);
                    Assert.Equal(original.B, chosen.B);
                }
        }

        [Fact]
        public void PaletteQuantizerPicksTheNearestEntryOfASmallPaletteAndIndexZeroForTransparentPixels()
        {
            ArrayList colours = new ArrayList { Color.Transparent, Color.Black, Color.White, Color.Red };
            Color[] pixels = { Color.FromArgb(200, 10, 10), Color.FromArgb(250, 250, 240), Color.FromArgb(20, 20, 20), Color.FromArgb(100, 255, 0, 0) };
            Bitmap image = new Bitmap(4, 1, PixelFormat.Format32bppArgb);
            for (int x = 0; x < 4; x++)
                image.SetPixel(x, 0, pixels[x]);

            Bitmap quantized = new PaletteQuantizer(colours).Quantize(image);

            for (int i = 0; i < 4; i++)
                Assert.Equal(((Color)colours[i]).ToArgb(), quantized.Palette.Entries[i].ToArgb());
            byte[,] indices = Indices(quantized);
            // Traced: (200,10,10) is 3225 from red and farther from the other entries, giving
            // index 3. (250,250,240) is nearest to white, giving 2. (20,20,20) is nearest to
            // black, giving 1. Alpha 100 is below 128, so that pixel takes index 0 without a
            // search.
            Assert.Equal(new byte[] { 3, 2, 1, 0 }, new[] { indices[0, 0], indices[1, 0], indices[2, 0], indices[3, 0] });
        }

        private static byte[,] Indices(Bitmap indexed)
        {
            BitmapData data = indexed.LockBits(new Rectangle(0, 0, indexed.Width, indexed.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            byte[] row = new byte[data.Stride];
            byte[,] indices = new byte[indexed.Width, indexed.Height];
            for (int y = 0; y < indexed.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                // Stride can exceed Width because of row padding, so only the first Width bytes of
                // each row are kept.
                for (int x = 0; x < indexed.Width; x++)
                    indices[x, y] = row[x];
            }
            indexed.UnlockBits(data);
            return indices;
        }
    }
}
