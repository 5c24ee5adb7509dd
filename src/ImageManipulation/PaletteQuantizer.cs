/*
 * Maps each pixel to the nearest entry of a fixed colour list by squared RGB distance and returns
 * that same list as the output palette. The result is cached per ARGB value, so each distinct
 * colour is searched only once. Pixels with alpha below 128 go to index 0, and the search starts
 * at index 1, so entry 0 is kept for them. QuantizePixel and GetPalette are overrides of the
 * Quantizer base class.
 */
using System;
using System.Collections;
using System.Drawing;

namespace ImageManipulation
{
	/// <summary>
	/// Same logic as an OctreeQuantizer but with a pre-specified palette.
	/// </summary>
	public class PaletteQuantizer : Quantizer
	{
		/// <summary>
		/// Construct the palette quantizer
		/// </summary>
		/// <param name="palette">The color palette to quantize to</param>
		/// <remarks>
		/// palette quantization only requires a single quantization step
		/// </remarks>
		public PaletteQuantizer(ArrayList palette) : base(true)
		{
			// The cache is keyed by the packed ARGB int and holds the chosen palette index. It
			// lives as long as the instance and grows with each distinct colour seen.
			_colorMap = new Hashtable();

			// ArrayList.CopyTo throws InvalidCastException if any element is not a Color.
			_colors = new Color[palette.Count];
			palette.CopyTo(_colors);
		}

		/// <summary>
		/// Override this to process the pixel in the second pass of the algorithm
		/// </summary>
		/// <param name="pixel">The pixel to quantize</param>
		/// <returns>The quantized value</returns>
		unsafe protected override byte QuantizePixel(Color32* pixel)
		{
            // Have I matched a pixel of this same colour before?
			byte colorIndex = 0;			// used as temp storage as well
            
            // Alpha is part of the key, so the same RGB with different alpha values is cached
            // separately.
            int argb = pixel->ARGB;

            if (_colorMap.ContainsKey(argb))
            {
                
                colorIndex = (byte)(_colorMap[argb]);

            }
            else
            {

                // If pixel is transparent, we set it to colour 0, which is, usually, transparency (or not)
                if (pixel->Alpha < 128)
                {
                    // Mostly transparent pixels take index 0 whatever their colour.
                    colorIndex = 0;
                }
                else
                {
                    // Find the closest match.
                    int leastDistance = int.MaxValue;

                    int red = pixel->Red;
                    int green = pixel->Green;
                    int blue = pixel->Blue;

                    // Because the comparison is strict, a tie keeps the earlier index. For
                    // example, pixel (10,10,10) is 300 from (0,0,0) at index 1 and 300 from
                    // (20,20,20) at index 2, so index 1 stays.
                    for (int index = 1; index < _colors.Length; index++)
                    {
                        Color paletteColor = _colors[index];

                        int redDistance = paletteColor.R - red;
                        int greenDistance = paletteColor.G - green;
                        int blueDistance = paletteColor.B - blue;

                        int distance = (redDistance * redDistance) +
                                       (greenDistance * greenDistance) +
                                       (blueDistance * blueDistance);

                        if (distance < leastDistance)
                        {
                            colorIndex = (byte)(index);
                            leastDistance = distance;

                            // And if it's an exact match, exit the loop
                            if (distance == 0)
                            {
                                // A distance of zero cannot be beaten, so the search stops.
                                break;
                            }
                        }
                    }
                }

                // Save colour matching value for faster lookup later
                _colorMap.Add(argb, colorIndex);
            }	
            
			return colorIndex;
		}

		/// <summary>
		/// Retrieve the palette for the quantized image
		/// </summary>
		/// <param name="palette">Any old palette, this is overrwritten</param>
		/// <remarks>Because we know the colors in the palette, we don't have to process the image again.
		/// We just need to return the palette that was passed in the constructor</remarks>
		/// <returns>The new color palette</returns>
		protected override System.Drawing.Imaging.ColorPalette GetPalette(System.Drawing.Imaging.ColorPalette palette)
		{
            for (int i = 0; i < _colors.Length; i++)
            {
                // ColorPalette.Entries returns the palette's own array, so these writes change the
                // palette that is returned.
                palette.Entries[i] = _colors[i];
            }

            return palette;
		}

		/// <summary>
		/// The color palette passed in the constructor
		/// </summary>
		private Color[]		_colors;

		/// <summary>
		/// Used to improve the speed of quantization by caching palette loopups
		/// </summary>
		private Hashtable	_colorMap;
	}
}
