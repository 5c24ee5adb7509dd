/*
 * Describes one theme: its name, default font name, style, weight and stretch, and its styles. The
 * three default font attributes are read as strings and converted with WPF converters, falling
 * back to Normal when the text is empty or cannot be converted, so these defaults never throw.
 * bATRConfigurationSection.GetFontStyleByName copies them into any style that leaves the matching
 * attribute unset.
 */
using System.Configuration;
using System.Windows;

namespace bATR.Config
{
    public class bATRConfigurationTheme : ConfigurationElement
    {
          [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get
            {
                return this["name"] as string;
            }
        }

        [ConfigurationProperty("defaultFontName", IsRequired = false)]
        public string DefaultFontName
        {
            get
            {
                // Null when absent because of the as cast; copied into a style, null makes that
                // style's FontName read its own attribute instead.
                return this["defaultFontName"] as string;
            }
        }

        [ConfigurationProperty("defaultFontStyle", IsRequired = true)]
        string defaultfStyle
        {
            get
            {
                return this["defaultFontStyle"].ToString() ?? "";
            }
        }

        public FontStyle DefaultFontStyle
        {
            get
            {

                // Empty text returns Normal without calling the converter; text the converter
                // rejects also lands on Normal through the catch.
                if (this.defaultfStyle == string.Empty)
                    return System.Windows.FontStyles.Normal;

                try
                {
                    System.Windows.FontStyleConverter converter = new FontStyleConverter();
                    return (FontStyle)converter.ConvertFromString(this.defaultfStyle);
                }
                catch
                {
                    return System.Windows.FontStyles.Normal;
                }
            }
        }

        [ConfigurationProperty("defaultFontWeight", IsRequired = true)]
        string defaultfWeight
        {
            get
            {
                return this["defaultFontWeight"].ToString() ?? "";
            }
        }

        public FontWeight DefaultFontWeight
        {
            get
            {

                // Same scheme: "Bold" gives FontWeights.Bold, empty or unrecognised text gives
                // Normal.
                if (this.defaultfWeight == string.Empty)
                    return System.Windows.FontWeights.Normal;

                try
                {
                    System.Windows.FontWeightConverter converter = new FontWeightConverter();
                    return (FontWeight)converter.ConvertFromString(this.defaultfWeight);
                }
                catch
                {
                    return System.Windows.FontWeights.Normal;
                }

            }
        }



        [ConfigurationProperty("defaultFontStretch", IsRequired = true)]
        string defaultfStretch
        {
            get
            {
                return this["defaultFontStretch"].ToString() ?? "";
            }
        }

        public FontStretch DefaultFontStretch
        {
            get
            {

                // Same scheme for stretch, e.g. "Condensed" gives FontStretches.Condensed.
                if (this.defaultfStretch == string.Empty)
                    return System.Windows.FontStretches.Normal;

                try
                {
                    System.Windows.FontStretchConverter converter = new FontStretchConverter();
                    return (FontStretch)converter.ConvertFromString(this.defaultfStretch);
                }
                catch
                {
                    return System.Windows.FontStretches.Normal;
                }

            }
        }



        [ConfigurationProperty("fontStyles")]
        public bATRConfigurationStyleCollection FontStyles
        {
            get
            {
                // Each theme has its own collection, so style names need only be unique within one
                // theme.
                return this["fontStyles"] as bATRConfigurationStyleCollection;
            }
        }
 
    }
}
