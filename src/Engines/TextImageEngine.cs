/*
 * Builds a WPF text layout from a style and the configured font folder, draws it onto a
 * DrawingVisual over a background rectangle with an optional picture, and renders that to a 32-bit
 * bitmap. The bitmap passes through a BMP stream into a System.Drawing.Bitmap. The background
 * colour is then made transparent and the result is quantized before it is returned.
 * GenerateTextImage is the entry point: it checks the font, lays out the text and sets wrapping,
 * then calls DrawText, which calls CreateFormattedText again for each character when letter
 * spacing is set. The only shared state is the config, read once when the engine is constructed.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using bATR.Config;

namespace bATR.Engines
{
    public class TextImageEngine
    {
        /// <summary>
        /// Only FontPath is read from this config, both to locate font files and to report a
        /// missing font.
        /// </summary>
        private bATRConfig _bATRConfig;

        public TextImageEngine()
        {
            bATRConfigLogic configLoader = new bATRConfigLogic();
            _bATRConfig = configLoader.Config;
        }

        public Bitmap GenerateTextImage(bATRStyle fontStyle, string text, int maxWidth)
        {
            // The font family location is the configured folder with the font name appended
            // directly, with no separator inserted between them.
            Typeface typeFace = new Typeface(new System.Windows.Media.FontFamily(_bATRConfig.FontPath + fontStyle.FontName), fontStyle.FontStyle, fontStyle.FontWeight, fontStyle.FontStretch);

            // When no family name matches, this throws instead of falling back to another font;
            // its bool result is not used.
            CheckHasFont(typeFace, fontStyle);

            FormattedText textFormat = CreateFormattedText(text, typeFace, fontStyle);

            // An explicit maxWidth wins over the style's image width, and zero or less falls
            // through. For example, maxWidth 0 with RenderedImageWidth 300 wraps lines at 300
            // units, while both at zero leave the text unwrapped. Letter-spaced text is drawn in one
            // row, so it is never wrapped and the canvas is measured on that row.
            if (maxWidth > 0 && fontStyle.CharacterSpacing <= 0)
                textFormat.MaxTextWidth = maxWidth;
            else if (fontStyle.RenderedImageWidth > 0 && fontStyle.CharacterSpacing <= 0)
                textFormat.MaxTextWidth = fontStyle.RenderedImageWidth;

            return DrawText(fontStyle, textFormat, new SolidColorBrush(fontStyle.BackgroundColor), typeFace);
        }

        private Bitmap DrawText(bATRStyle fontStyle, FormattedText textFormat, System.Windows.Media.Brush backgroundColor, Typeface typeFace)
        {
            Bitmap finalImage;
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();

            // Width is the laid-out text plus the left offset plus two units of slack. With
            // character spacing, each gap between characters and each space adds more: for "ab c"
            // with spacing 2 and space size 5, that is 3*2 + 1*5 = 11 extra.
            double width = textFormat.Width + fontStyle.TextStartPoint.X + 2;
            if (fontStyle.CharacterSpacing > 0)
                width += (textFormat.Text.Length - 1) * fontStyle.CharacterSpacing + 
                (textFormat.Text.Length - textFormat.Text.Replace(" ","").Length) * fontStyle.CharacterSpacingSpaceSize;

            // Both rendered sizes at zero means the canvas fits the text; otherwise the fixed size
            // is used. The same test picks the bitmap size below, so the background covers the
            // whole canvas.
            if (fontStyle.RenderedImageWidth == 0 && fontStyle.RenderedImageHeight == 0)
                drawingContext.DrawRectangle(backgroundColor, null, new System.Windows.Rect(0, 0, width, textFormat.Height + fontStyle.TextStartPoint.Y));
            else
                drawingContext.DrawRectangle(backgroundColor, null, new System.Windows.Rect(0, 0, fontStyle.RenderedImageWidth, fontStyle.RenderedImageHeight));

            // The picture is drawn after the background and before the text, so the text paints
            // over it.
            if (fontStyle.InlineImage.Length > 0)
                AddImageToDrawing(ref drawingContext, fontStyle);

            if (fontStyle.CharacterSpacing > 0)
                DrawCharacterByCharacter(ref drawingContext, fontStyle, typeFace, textFormat);
            else
                drawingContext.DrawText(textFormat, fontStyle.TextStartPoint);

            // The context must be closed before the visual is rendered, or its drawing content is
            // not committed.
            drawingContext.Close();

            RenderTargetBitmap targetBitmap;
            // At 96 DPI one WPF unit is one pixel; casting to Int32 truncates fractional widths
            // and heights.
            if (fontStyle.RenderedImageWidth == 0 && fontStyle.RenderedImageHeight == 0)
                targetBitmap = new RenderTargetBitmap((Int32)width, (Int32)(textFormat.Height + fontStyle.TextStartPoint.Y), 96, 96, PixelFormats.Pbgra32);
            else
                targetBitmap = new RenderTargetBitmap(fontStyle.RenderedImageWidth, fontStyle.RenderedImageHeight, 96, 96, PixelFormats.Pbgra32);

            targetBitmap.Render(drawingVisual);
            // Encoding to BMP through a memory stream converts the WPF bitmap into a GDI+ Bitmap.
            // The stream is left open, which GDI+ needs while a stream-backed Bitmap is in use.
            MemoryStream ms = new MemoryStream();
            BitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(targetBitmap));
            encoder.Save(ms);

            finalImage = new System.Drawing.Bitmap(ms);

            // Only pixels exactly equal to the background ARGB become transparent; antialiased
            // edge pixels blended with the background keep their colour.
            finalImage.MakeTransparent(System.Drawing.Color.FromArgb(fontStyle.BackgroundColor.A, fontStyle.BackgroundColor.R, fontStyle.BackgroundColor.G, fontStyle.BackgroundColor.B));

            ImageManipulation.OctreeQuantizer quantizer = new ImageManipulation.OctreeQuantizer(255, 8);
            // The quantized image, not finalImage, is what callers receive; finalImage and its
            // stream are released once the quantized copy is made.
            Bitmap quantizedImage = quantizer.Quantize(finalImage);
            finalImage.Dispose();
            ms.Dispose();
            return quantizedImage;
        }

        private bool CheckHasFont(Typeface typeFace, bATRStyle fontStyle)
        {
            // A font family can carry names in several languages, and any one equal to FontName is
            // accepted.
            LanguageSpecificStringDictionary fonts = typeFace.FontFamily.FamilyNames;

            foreach (KeyValuePair<System.Windows.Markup.XmlLanguage,string> font in fonts)
            {
                if (font.Value == fontStyle.FontName)
                    return true;
            }

            // The error message lists all family names joined with no separator.
            String availableFonts = String.Empty;
            foreach (KeyValuePair<System.Windows.Markup.XmlLanguage, string> font in fonts)
            {
                availableFonts += font.Value;
            }
            throw new ApplicationException("Font " + fontStyle.FontName + " in " + _bATRConfig.FontPath + " not found, has :" + availableFonts);
        }

        private void DrawCharacterByCharacter(ref DrawingContext drawingContext, bATRStyle fontStyle, Typeface typeFace, FormattedText textFormat)
        {
            // Each character is laid out on its own and placed at a running X position, starting
            // from the style's text origin. All characters share the same Y, so they form one row.
            double currentPosition = fontStyle.TextStartPoint.X;

            for (int i = 0; i < textFormat.Text.Length; i++)
            {
                FormattedText newFormattedText = CreateFormattedText(textFormat.Text.Substring(i, 1), typeFace, fontStyle);
                drawingContext.DrawText(newFormattedText, new System.Windows.Point(currentPosition, fontStyle.TextStartPoint.Y));
            
                // The position advances by the glyph's own width, then by the space size for a
                // space or by the spacing for any other character. For example, a 10-unit glyph
                // with spacing 2 places the next glyph 12 units to the right.
                currentPosition += newFormattedText.Width;
                if (i < textFormat.Text.Length)
                {
                    if (textFormat.Text.Substring(i, 1) == " ")
                        currentPosition += fontStyle.CharacterSpacingSpaceSize;
                    else
                        currentPosition += fontStyle.CharacterSpacing;
                }
            }
        }

        private void AddImageToDrawing(ref DrawingContext drawingContext, bATRStyle fontStyle)
        {
            // Virtual paths are resolved through HttpContext.Current, so this only works during a
            // web request. A missing file stops rendering with an exception that shows both the
            // virtual and the mapped path.
            if (!File.Exists(HttpContext.Current.Server.MapPath(fontStyle.InlineImage)))
                throw new ApplicationException("inline image not found [" + fontStyle.InlineImage + " -> " + HttpContext.Current.Server.MapPath(fontStyle.InlineImage) + "]");
            
            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri(HttpContext.Current.Server.MapPath(fontStyle.InlineImage));
            // Decoding straight to the target rectangle's size scales the picture while it loads;
            // the casts drop fractions.
            logo.DecodePixelWidth = (int)fontStyle.InlineImageRect.Width;
            logo.DecodePixelHeight = (int)fontStyle.InlineImageRect.Height;
            logo.EndInit();
            drawingContext.DrawImage(logo, fontStyle.InlineImageRect);
        }

        private FormattedText CreateFormattedText(String textToDisplay, Typeface typeFace, bATRStyle fontStyle)
        {
            // A fixed en-US culture and left-to-right flow keep the layout the same whatever the
            // request culture is.
            FormattedText textFormat = new FormattedText(textToDisplay
                                                , new System.Globalization.CultureInfo("en-us")
                                                , System.Windows.FlowDirection.LeftToRight
                                                , typeFace
                                                , fontStyle.FontSize
                                                , new System.Windows.Media.SolidColorBrush(fontStyle.FontColor)
                                                );

            if (fontStyle.HasTextDecorationPen)
            {
                System.Windows.TextDecorationCollection collections = new System.Windows.TextDecorationCollection();
                // Offset and pen thickness are taken in pixels rather than in font-relative units.
                collections.Add(new System.Windows.TextDecoration(fontStyle.TextDecorationLocation,
                                fontStyle.TextDecorationPen,
                                fontStyle.TextDecorationPenOffset,
                                System.Windows.TextDecorationUnit.Pixel,
                                System.Windows.TextDecorationUnit.Pixel
                                ));
                textFormat.SetTextDecorations(collections);
            }

            // The gradient needs both nullable values. It replaces the solid font-colour brush and
            // runs from FontColor to GradientColor at the given angle.
            if (fontStyle.GradientAngle != null && fontStyle.GradientColor != null)
            {
                textFormat.SetForegroundBrush(new LinearGradientBrush(fontStyle.FontColor, fontStyle.GradientColor.Value, fontStyle.GradientAngle.Value));
            }

            // Zero or negative keeps the font's natural line spacing.
            if (fontStyle.LineHeight > 0)
                textFormat.LineHeight = fontStyle.LineHeight;
            
            return textFormat;
        }
    }
}
