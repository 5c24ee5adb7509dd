/*
 * Loads the XML file named by the 'batrConfigFile' app setting into a bATRConfig object and
 * answers style lookups against it. The constructor resolves the virtual path through the current
 * HTTP request, then LoadConfig checks for admin and theme elements and builds the whole object
 * graph in one LINQ query. Attribute values pass through small parse helpers, most of which fall
 * back to a default on a missing, empty or unparsable value, while parseRequiredString and
 * parseUri throw ApplicationException instead. Decoration pens hand a flag back through the
 * hasDecorationPen field, so the order of style property assignments matters.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using System.Configuration;

namespace bATR.Config
{
    public class bATRConfigLogic
    {
        /// <summary>
        /// Needs System.Web.HttpContext.Current, so the object can only be built while a web
        /// request is being handled; a missing or empty 'batrConfigFile' setting throws before any
        /// file access.
        /// </summary>
        public bATRConfigLogic()
        {
            if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["batrConfigFile"]))
            {
                throw new ApplicationException("appsetting 'batrConfigFile' not found!");

            } else
            {
                // MapPath turns the configured virtual path, such as one starting with '~', into a
                // physical file path for XDocument.Load.
                ConfigFile = System.Web.HttpContext.Current.Server.MapPath(ConfigurationManager.AppSettings["batrConfigFile"]);
            }

            // Loading happens eagerly, so a malformed file or a missing required value surfaces as
            // an exception from the constructor itself.
            LoadConfig();
        }
        public string ConfigFile { get; set; }

        public bATRConfig Config { get; set; }

        /// <summary>
        /// Compares theme and style names with ==, which is exact and case-sensitive, and takes the
        /// first match of each, so a later duplicate name is never returned; a missing theme and a
        /// missing style produce the same exception.
        /// </summary>
        public bATRStyle GetStyle(string themeName, string styleName)
        {
            var theme = Config.Themes.Where(t => t.Name == themeName).FirstOrDefault();
            var style = theme == null ? null : theme.Styles.Where(s => s.Name == styleName).FirstOrDefault();
            if (style == null)
                throw new ApplicationException("style '" + styleName + "' could not be found for theme '" + themeName + "'");
            return style;
        }

        /// <summary>
        /// Written by parseDecorationPen as a side result and read right after it for
        /// HasTextDecorationPen; object initializer assignments run in written order, so
        /// TextDecorationPen must stay before HasTextDecorationPen or a style would get the
        /// previous style's flag.
        /// </summary>
        private bool hasDecorationPen;
        private void LoadConfig()
        {

            var xd = XDocument.Load(this.ConfigFile);
            // Both checks search the whole document, not only under the bATRConfig root, and test
            // presence only.
            if (xd.Descendants("admin").Count() == 0)
            {
                throw new ApplicationException("admin section missing");
            }
            if (xd.Descendants("theme").Count() == 0)
            {
                throw new ApplicationException("theme section missing");
            }



            // Only a root element named bATRConfig is matched and FirstOrDefault takes it; with a
            // differently named root the query yields nothing and Config becomes null rather than
            // throwing.
            Config = (from conf in xd.Elements("bATRConfig")
                     select new bATRConfig
                     {
                         CacheExpiration = parseInt(conf.Attribute("cacheExpiration"), 300),
                         CachedItemsLimit = parseInt(conf.Attribute("cachedItemsLimit"), 100),
                         CachingEnabled = parseBool(conf.Attribute("caching"), true),
                         ClientCacheExpiration = parseInt(conf.Attribute("clientCacheExpiration"), 7),
                         EnablebATRHeaderInfo = parseBool(conf.Attribute("enablebATRHeaderInfo"), true),
                         EnginePath = parseUri(conf.Attribute("bATREnginePath")),
                         FontPath = new Uri(parseUri(conf.Attribute("bATREnginePath")), "fonts").AbsoluteUri + "/#",
                         ImageExtension = ".png",
                         ImagePath = parseRequiredString(conf.Attribute("imagePath")),
                         ReplaceImagesOnPrint = parseBool(conf.Attribute("replaceImagesOnPrint"), true),
                         Admin = new bATRAdmin
                         {
                             Username = parseRequiredString(conf.Descendants("admin").Descendants("username").First()),
                             Password = parseRequiredString(conf.Descendants("admin").Descendants("password").First())
                         },
                         Themes = (from theme in conf.Descendants("theme")
                                   select new bATRTheme
                                   {
                                       // A theme without a name attribute throws
                                       // NullReferenceException here, since Value is read
                                       // directly.
                                       Name = theme.Attribute("name").Value,
                                       Styles = (from style in theme.Descendants("style")
                                                 select new bATRStyle
                                                 {
                                                     // Font name, stretch, style and weight fall back
                                                     // first to the theme's default attribute, then to a
                                                     // fixed value: fontWeight="Bold" on the style wins
                                                     // over defaultFontWeight, otherwise the theme's
                                                     // value applies. defaultFontName is required on
                                                     // every theme even when each style sets fontName,
                                                     // because the fallback argument is evaluated first.
                                                     // GradientColor and GradientAngle stay null when not
                                                     // given.
                                                     CharacterSpacing = parseDouble(style.Attribute("characterSpacing"), 0),
                                                     CharacterSpacingSpaceSize = parseDouble(style.Attribute("spaceSize"), 5),
                                                     FontColor = parseColor(style.Attribute("fontColor"), Colors.Black),
                                                     BackgroundColor = parseColor(style.Attribute("bgColor"), Colors.Black),
                                                     FontName = parseString(style.Attribute("fontName"), parseRequiredString(theme.Attribute("defaultFontName"))),
                                                     FontSize = parseDouble(style.Attribute("fontSize"), 10.2),
                                                     FontStretch = parseFontStretch(style.Attribute("fontStretch"), parseFontStretch(theme.Attribute("defaultFontStretch"), FontStretches.Normal)),
                                                     FontStyle = parseFontStyle(style.Attribute("fontStyle"), parseFontStyle(theme.Attribute("defaultFontStyle"), FontStyles.Normal)),
                                                     FontWeight = parseFontWeight(style.Attribute("fontWeight"), parseFontWeight(theme.Attribute("defaultFontWeight"), FontWeights.Normal)),
                                                     HeaderHtmlTag = parseString(style.Attribute("headerHtmlTag"), string.Empty),
                                                     InlineImage = parseString(style.Attribute("inlineImage"), string.Empty),
                                                     InlineImageRect = parseRect(style.Attribute("inlineImageRect"), new Rect()),
                                                     LineHeight = parseDouble(style.Attribute("lineHeight"), 0),
                                                     Name = parseRequiredString(style.Attribute("name")),
                                                     TextStartPoint = parsePoint(style.Attribute("textStartPoint"), new Point(0, 0)),
                                                     TextToLower = parseBool(style.Attribute("textToLower"), false),
                                                     TextToUpper = parseBool(style.Attribute("textToUpper"), false),
                                                     RenderedImageWidth = parseInt(style.Attribute("renderedImageWidth"), 0),
                                                     RenderedImageHeight = parseInt(style.Attribute("renderedImageHeight"), 0),
                                                     GradientColor = parseColor(style.Attribute("gradientColor")),
                                                     GradientAngle = parseDouble(style.Attribute("gradientAngle")),
                                                     TextDecorationPen = parseDecorationPen(style),
                                                     HasTextDecorationPen = hasDecorationPen,
                                                     TextDecorationPenOffset = parseDouble(style.Attribute("decorationOffSet"), 3),
                                                     TextDecorationLocation = parseTextDecorationLocation(style.Attribute("decorationStyle")),
                                                 }).ToList()
                                   }).ToList()
                     }).FirstOrDefault();
        }

        /// <summary>
        /// Matches enum names case-insensitively, so "strikethrough" yields Strikethrough; an empty
        /// or unknown value yields Underline.
        /// </summary>
        private TextDecorationLocation parseTextDecorationLocation(XAttribute valueToParse)
        {
            if ( valueToParse == null || valueToParse.Value.Length == 0)
            {
                return TextDecorationLocation.Underline;
            }

            try
            {
                return (TextDecorationLocation)Enum.Parse(typeof(TextDecorationLocation), valueToParse.Value, true);
            }
            catch
            {
                return TextDecorationLocation.Underline;
            }
        }
        /// <summary>
        /// A pen is built only when both decorationColor and decorationThickness exist; a thickness
        /// that does not parse makes .Value throw on the null result, and the catch returns an
        /// empty Pen with hasDecorationPen false.
        /// </summary>
        private Pen parseDecorationPen(XElement element)
        {
            try
            {
                if (element.Attribute("decorationColor") != null && element.Attribute("decorationThickness") != null)
                {
                    var pen = new Pen(parseBrush(element.Attribute("decorationColor")), parseDouble(element.Attribute("decorationThickness")).Value);
                    // The gradient replaces the solid brush only when decorationColor,
                    // decorationGradient and decorationGardientAngle all parse;
                    // LinearGradientBrush reads the angle in degrees.
                    if (parseColor(element.Attribute("decorationColor")).HasValue
                        && parseColor(element.Attribute("decorationGradient")).HasValue
                        && parseDouble(element.Attribute("decorationGardientAngle")).HasValue)
                    {
                        pen.Brush = new LinearGradientBrush(parseColor(element.Attribute("decorationColor")).Value,
                                                            parseColor(element.Attribute("decorationGradient")).Value,
                                                            parseDouble(element.Attribute("decorationGardientAngle")).Value);
                    }
                    // The flag is assigned on every return path, so no style inherits the value
                    // from the one parsed before it.
                    hasDecorationPen = true;
                    return pen;
                }

                hasDecorationPen = false;
                return new Pen();
            }
            catch
            {
                hasDecorationPen = false;
                return new Pen();
            }
        }
        /// <summary>
        /// A value starting with '~' is mapped to a physical path first, so it becomes a file URI;
        /// any other value must already be an absolute URI. Any failure, including a missing
        /// attribute, is rethrown as ApplicationException naming the attribute.
        /// </summary>
        private Uri parseUri(XAttribute valueToParse)
        {
            try
            {
                if (valueToParse.Value.StartsWith("~"))
                    return new Uri(System.Web.HttpContext.Current.Server.MapPath(valueToParse.Value));
                else
                    return new Uri(valueToParse.Value);
            }
            catch
            {
                throw new ApplicationException("Wrong or missing value for attribute: " + valueToParse?.Name + ".");
            }
        }
        /// <summary>
        /// An empty attribute counts as absent here and yields defaultValue.
        /// </summary>
        private string parseString(XAttribute valueToParse, string defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            return valueToParse.Value;
        }
        /// <summary>
        /// Used for the admin username and password elements; an empty element throws
        /// ApplicationException.
        /// </summary>
        private string parseRequiredString(XElement valueToParse)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                throw new ApplicationException("string attribute '" + valueToParse.Name + "' missing or empty");
            return valueToParse.Value;
        }
        /// <summary>
        /// Used where no default makes sense, such as a style's name or the image path; missing and
        /// empty both throw, with ?. leaving the name blank when the attribute is absent.
        /// </summary>
        private string parseRequiredString(XAttribute valueToParse)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                throw new ApplicationException("string attribute '" + valueToParse?.Name + "' missing or empty");
            return valueToParse.Value;
        }
        /// <summary>
        /// Semicolons become commas before conversion, so "10;20" and "10,20" both give Point(10,
        /// 20); the invariant culture keeps '.' as the decimal point.
        /// </summary>
        private Point parsePoint(XAttribute valueToParse, Point defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            try
            {
                PointConverter converter = new PointConverter();
                return (Point)converter.ConvertFromInvariantString(valueToParse.Value.Replace(";",","));
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Same separator handling as parsePoint with four values read as x, y, width and height,
        /// e.g. "0;0;50;20".
        /// </summary>
        private Rect parseRect(XAttribute valueToParse, Rect defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            try
            {
                RectConverter converter = new RectConverter();
                return (Rect)converter.ConvertFromInvariantString(valueToParse.Value.Replace(";", ","));
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// FontWeightConverter accepts names such as "Bold"; anything it rejects falls back to
        /// defaultValue.
        /// </summary>
        private FontWeight parseFontWeight(XAttribute valueToParse, FontWeight defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            try
            {
                FontWeightConverter converter = new FontWeightConverter();
                return (FontWeight)converter.ConvertFromString(valueToParse.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Same pattern as parseFontWeight, with names such as "Italic".
        /// </summary>
        private FontStyle parseFontStyle(XAttribute valueToParse, FontStyle defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            try
            {
                FontStyleConverter converter = new FontStyleConverter();
                return (FontStyle)converter.ConvertFromString(valueToParse.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Same pattern again, with names such as "Condensed".
        /// </summary>
        private FontStretch parseFontStretch(XAttribute valueToParse, FontStretch defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            try
            {
                FontStretchConverter converter = new FontStretchConverter();
                return (FontStretch)converter.ConvertFromString(valueToParse.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// ColorConverter accepts named colors and hex forms such as "#FF0000"; anything else
        /// returns defaultValue.
        /// </summary>
        private Color parseColor(XAttribute valueToParse, Color defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            try
            {
                return (Color)ColorConverter.ConvertFromString(valueToParse.Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns null instead of a default so callers can tell an unset color from a real one;
        /// parseDecorationPen relies on HasValue for this.
        /// </summary>
        private Color? parseColor(XAttribute valueToParse)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return null;
            try
            {
                return (Color)ColorConverter.ConvertFromString(valueToParse.Value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a missing, empty or invalid value, and that null becomes the pen's
        /// brush.
        /// </summary>
        private Brush parseBrush(XAttribute valueToParse)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return null;
            try
            { 
                BrushConverter converter = new BrushConverter();
                return (Brush)converter.ConvertFromString(valueToParse.Value);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// int.Parse uses the current culture; an out-of-range value such as "3000000000" throws
        /// OverflowException and yields defaultValue.
        /// </summary>
        private int parseInt(XAttribute valueToParse, int defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            try
            {
                return int.Parse(valueToParse.Value);
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Parses with the invariant culture, so "10.2" means ten point two whatever the server's
        /// locale.
        /// </summary>
        private double parseDouble(XAttribute valueToParse, double defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            try
            {
                return double.Parse(valueToParse.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Nullable form for optional values such as GradientAngle and the decoration thickness,
        /// giving null instead of a default.
        /// </summary>
        private double? parseDouble(XAttribute valueToParse)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return null;
            try
            {
                return double.Parse(valueToParse.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Compares case-insensitively with "True", so "TRUE" gives true, while any other non-empty
        /// value, e.g. "yes" or "1", gives false rather than defaultValue.
        /// </summary>
        private bool parseBool(XAttribute valueToParse, bool defaultValue)
        {
            if (valueToParse == null || valueToParse.Value.Length == 0)
                return defaultValue;
            return valueToParse.Value.ToLower() == bool.TrueString.ToLower();
        }
    }
}
