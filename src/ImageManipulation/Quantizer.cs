/*
 * Base of the quantizers. Quantize copies the source into a 32bpp ARGB bitmap, hands every pixel
 * to InitialQuantizePixel in a first pass (skipped for a single-pass quantizer), then makes an
 * 8bpp indexed bitmap whose palette comes from GetPalette and whose pixels are the indices that
 * QuantizePixel returns in a second pass.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ImageManipulation
{
	public abstract class Quantizer
	{
		public Quantizer(bool singlePass)
		{
			_singlePass = singlePass;
		}

		public Bitmap Quantize(Image source)
		{
			int width = source.Width;
			int height = source.Height;
			Rectangle bounds = new Rectangle(0, 0, width, height);

			using (Bitmap copy = new Bitmap(width, height, PixelFormat.Format32bppArgb))
			{
				using (Graphics graphics = Graphics.FromImage(copy))
				{
					// Copy the pixels as they are, alpha included, rather than blend them.
					graphics.CompositingMode = CompositingMode.SourceCopy;
					graphics.DrawImage(source, bounds);
				}

				BitmapData sourceData = copy.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				try
				{
					if (!_singlePass)
						FirstPass(sourceData, width, height);

					Bitmap output = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
					output.Palette = GetPalette(output.Palette);
					SecondPass(sourceData, output, width, height, bounds);
					return output;
				}
				finally
				{
					copy.UnlockBits(sourceData);
				}
			}
		}

		private unsafe void FirstPass(BitmapData sourceData, int width, int height)
		{
			for (int row = 0; row < height; row++)
			{
				Color32* pixel = (Color32*)((byte*)sourceData.Scan0 + row * sourceData.Stride);
				for (int col = 0; col < width; col++, pixel++)
					InitialQuantizePixel(pixel);
			}
		}

		private unsafe void SecondPass(BitmapData sourceData, Bitmap output, int width, int height, Rectangle bounds)
		{
			BitmapData outputData = output.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
			try
			{
				for (int row = 0; row < height; row++)
				{
					Color32* pixel = (Color32*)((byte*)sourceData.Scan0 + row * sourceData.Stride);
					byte* destination = (byte*)outputData.Scan0 + row * outputData.Stride;
					for (int col = 0; col < width; col++, pixel++)
						destination[col] = QuantizePixel(pixel);
				}
			}
			finally
			{
				output.UnlockBits(outputData);
			}
		}

		/// <summary>
		/// Override this to look at each pixel in the first pass
		/// </summary>
		unsafe protected virtual void InitialQuantizePixel(Color32* pixel)
		{
		}

		/// <summary>
		/// Returns the palette index for a pixel in the second pass
		/// </summary>
		unsafe protected abstract byte QuantizePixel(Color32* pixel);

		/// <summary>
		/// Fills the output bitmap's palette
		/// </summary>
		protected abstract ColorPalette GetPalette(ColorPalette palette);

		private bool _singlePass;
	}

	/// <summary>
	/// One 32bpp ARGB pixel as it lies in memory: its four bytes, or all of them as Color.ToArgb() packs them
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct Color32
	{
		[FieldOffset(0)] public byte Blue;
		[FieldOffset(1)] public byte Green;
		[FieldOffset(2)] public byte Red;
		[FieldOffset(3)] public byte Alpha;
		[FieldOffset(0)] public int ARGB;
	}
}
