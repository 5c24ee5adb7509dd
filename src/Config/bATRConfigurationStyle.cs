/*
 * Describes one text style: font attributes, size, spacing, colours, text placement, an optional
 * inline image and case options, most converted from their raw strings with WPF type converters on
 * each read. Font name, style, weight and stretch can also be assigned in code. The Has methods
 * report only whether the configuration itself supplies a value, which is how callers decide when
 * to apply a theme default. For style, weight and stretch a configured attribute beats an assigned
 * value, because the getter reconverts it and overwrites the field on every read.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Media;

namespace bATR.Config
{
    public class bATRConfigurationStyle : ConfigurationElement
    {

      

        /// <summary>
        /// Hold values assigned in code, and the cached font name.
        /// </summary>
        string _fontName;
        FontStretch _fontStretch;
        FontWeight _fontWeight;
        FontStyle _fontStyle;


        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get
            {
                return this["name"] as string;
            }
        }

        [ConfigurationProperty("fontName", IsRequired = false)]
        public string FontName
        {
            get
            {
                if (this._fontName == null)
                {
                    // Caches on first read; a name assigned before the first read keeps the
                    // attribute from ever being read, and assigning null sends the next read back
                    // to the attribute.
                    this._fontName = (this["fontName"].ToString() ?? "");
                }
                return this._fontName;
            }
            set
            {
                this._fontName = value;
            }
        }

        public bool HasFontName()
        {
            // Reads the attribute directly, so a name assigned through the setter does not count.
            return (this["fontName"].ToString() ?? "").Length > 0;
        }

        [ConfigurationProperty("fontStyle", IsRequired = false)]
        string fStyle
        {
            get
            {
                return this["fontStyle"].ToString() ?? "";
            }
        }



        [ConfigurationProperty("headerHtmlTag", IsRequired = false)]
        public string HeaderHtmlTag
        {
            get
            {
                return this["headerHtmlTag"].ToString() ?? "";
            }
        }

        public bool HasFontStyle()
        {
            return fStyle.Length > 0;
        }
       

        public FontStyle FontStyle
        {
            get
            {
               // A configured value such as "Italic" replaces any assigned value on each read;
               // otherwise the last assigned value, or the field's default, is returned. Text the
               // converter rejects throws here, with no fallback.
               if (HasFontStyle())
                   _fontStyle = (FontStyle)new FontStyleConverter().ConvertFromString(fStyle);
               return _fontStyle;
            }
            set
            {
                _fontStyle = value;
            }
        }

        [ConfigurationProperty("fontWeight", IsRequired = false)]
        string fWeight
        {
            get
            {
                return this["fontWeight"].ToString() ?? "";
            }
        }

        public bool HasFontWeight()
        {
            return fWeight.Length > 0;
        }

        public FontWeight FontWeight
        {
            get
            {
                // Same rule as FontStyle: a configured weight such as "Bold" overrides anything
                // assigned.
                if (HasFontWeight())
                    _fontWeight = (FontWeight)new FontWeightConverter().ConvertFromString(fWeight);
                return _fontWeight;
            }
            set
            {
                _fontWeight = value;
            }
        }

        [ConfigurationProperty("fontStretch", IsRequired = false)]
        string fStretch
        {
            get
            {
                return this["fontStretch"].ToString() ?? "";
            }
        }


        public bool HasFontStretch()
        {
            return fStretch.Length > 0;
        }
        

        public FontStretch FontStretch
        {
            get
            {
                // Same rule again for stretch, e.g. "Condensed".
                if (HasFontStretch())
                    _fontStretch = (FontStretch)new FontStretchConverter().ConvertFromString(fStretch);
                return _fontStretch;
            }
            set
            {
                _fontStretch = value;
            }
        }



        [ConfigurationProperty("fontSize", IsRequired = true)]
        public float FontSize
        {
            get
            {
                // float.Parse uses the current culture, so "12.5" needs a culture with '.' as
                // decimal separator; bad input throws.
                return float.Parse(this["fontSize"].ToString());
            }
        }

        [ConfigurationProperty("lineHeight", IsRequired = false)]
        public double LineHeight
        {
            get
            {
                return double.Parse(this["lineHeight"].ToString()??"0");
            }
        }

        [ConfigurationProperty("letterSpacing", IsRequired = false)]
        public double LetterSpacing
        {
            get
            {
                return double.Parse(this["letterSpacing"].ToString()??"0");
            }
        }

        [ConfigurationProperty("spaceSize", DefaultValue = 5d, IsRequired = false)]
        public double SpaceSize
        {
            get
            {
                // The declared default is 5, so an omitted attribute reads as 5.
                return double.Parse(this["spaceSize"].ToString() ?? "5");
            }
        }

        public System.Windows.Media.Color FontColor
        {
            get
            {
                // Accepts what ColorConverter does, such as "#FF0000" or a named colour;
                // unconvertible text throws.
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(this.fColor);
            }
        }

        
        [ConfigurationProperty("fontColor", IsRequired = true)]
        string fColor
        {
            get
            {
                return this["fontColor"].ToString();
            }
        }



        public System.Windows.Media.Color BackgroundColor
        {
            get
            {
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(this.bColor);
            }
        }

     
        [ConfigurationProperty("bgColor", IsRequired = true)]
        string bColor
        {
            get
            {
                return this["bgColor"].ToString();
            }
        }



        [ConfigurationProperty("textStartPoint", IsRequired = false)]
        public System.Windows.Point TextStartPoint
        {
            get
            {
                try
                {
                    PointConverter converter = new PointConverter();
                    // Semicolons become commas before conversion, so "10;20" gives the point (10,
                    // 20); missing or malformed text gives (0, 0).
                    return (Point)converter.ConvertFromString(this["textStartPoint"].ToString().Replace(";", ","));
                }
                catch
                {
                    return new Point(0, 0);
                }
            }
        }

        [ConfigurationProperty("inlineImage", IsRequired = false)]
        public string InlineImage
        {
            get
            {
                return (this["inlineImage"].ToString() ?? string.Empty);
            }
        }

        [ConfigurationProperty("inlineImageRect", IsRequired = false)]
        public System.Windows.Rect InlineImageRect
        {
            get
            {

                try
                {
                    System.Windows.RectConverter converter = new RectConverter();
                    // Takes four numbers the same way: "0;0;16;16" is a 16 by 16 rectangle at the
                    // origin; failure gives a zero-sized rectangle at the origin.
                    return (Rect)converter.ConvertFromString(this["inlineImageRect"].ToString().Replace(";", ","));
                }
                catch
                {
                    return new Rect();
                }

            }
        }

        [ConfigurationProperty("textToUpper", IsRequired = false)]
        public bool TextToUpper
        {
            get
            {
                try
                {

                    // Only "true" in any casing is true; TextToLower is read independently, so
                    // both flags can be true at once.
                    return this["textToUpper"].ToString().ToLower() == System.Boolean.TrueString.ToLower();
                }
                catch
                {
                    return false;
                }
            }
        }


        [ConfigurationProperty("textToLower", IsRequired = false)]
        public bool TextToLower
        {
            get
            {

                try
                {

                    return this["textToLower"].ToString().ToLower() == System.Boolean.TrueString.ToLower();
                }
                catch
                {
                    return false;
                }
            }
        }

    }
}
