/*
 * Reads the bATRConfig section of the application configuration and turns its raw attributes into
 * typed settings: cache lifetimes, image and engine paths, on/off switches, and a collection of
 * themes. Most getters parse the stored value on each read and return a fixed fallback when
 * parsing fails. GetFontStyleByName walks the themes and their styles, copies theme defaults into
 * any font attribute the matched style leaves unset, and returns that style element. EnginePath,
 * and FontPath through it, need a current HTTP request.
 */
using System;
using System.Configuration;
using System.Web;

namespace bATR.Config
{
    public class bATRConfigurationSection : ConfigurationSection
    {

        public static bATRConfigurationSection GetConfig()
        {

            // The as cast yields null when no section named bATRConfig is registered or it has
            // another type.
            return ConfigurationManager.GetSection("bATRConfig") as bATRConfigurationSection;

        }

        [ConfigurationProperty("themes")]
        public bATRConfigurationThemeCollection Themes
        {
            get
            {
                return this["themes"] as bATRConfigurationThemeCollection;
            }
        }

       
        [ConfigurationProperty("caching", DefaultValue = true, IsRequired = false)]
        public bool CachingEnabled
        {
            get
            {
                // Matches "true" in any casing; any other text, such as "yes" or "1", disables
                // caching.
                return this["caching"].ToString().ToLower() == System.Boolean.TrueString.ToLower();
            }
        }


        [ConfigurationProperty("cacheExpiration", IsRequired = true)]
        public int CacheExpiration
        {
            get
            {
                try
                {
                    // Any value int.Parse rejects, such as "5m", yields 300 instead of an error.
                    return int.Parse(this["cacheExpiration"].ToString());
                }
                catch
                {
                    return 300;
                }
            }
        }

        [ConfigurationProperty("clientCacheExpiration", DefaultValue = 7, IsRequired = false)]
        public int ClientCacheExpiration
        {
            get
            {
                try
                {
                    return int.Parse(this["clientCacheExpiration"].ToString());
                }
                catch
                {
                    return 7;
                }
            }
        }

        
        [ConfigurationProperty("imagePath", IsRequired = true)]
        public string ImagePath
        {
            get
            {
                string path= this["imagePath"].ToString();
                // Ensures a trailing slash so a file name can be appended directly, e.g.
                // "~/images" becomes "~/images/".
                if (!path.EndsWith("/"))
                    path += "/";
                return path;
            }
        }


        [ConfigurationProperty("bATREnginePath", IsRequired = true)]
        public Uri EnginePath
        {
            get
            {
                string ePath = this["bATREnginePath"].ToString();
                // MapPath turns the configured virtual path into a physical one under the current
                // request's application.
                return new Uri(HttpContext.Current.Server.MapPath(ePath));
            }
        }

        public string FontPath
        {
            get
            {
                return new Uri(this.EnginePath,@"fonts").AbsoluteUri + "/#";
            }
        }

        public string ImageExtension
        {
            get
            {
                return ".png";
            }
        }

        public bool EnablebATRHeaderInfo
        {
            get
            {
                // This attribute is not declared with ConfigurationProperty; if reading or
                // comparing it throws, the result is true.
                try
                {

                    return this["enablebATRHeaderInfo"].ToString().ToLower() == System.Boolean.TrueString.ToLower();
                }
                catch
                {
                    return true;
                }
            }
        }

       
        public bool ReplaceImagesOnPrint
        {
            get
            {
                try
                {

                    return this["replaceImagesOnPrint"].ToString().ToLower() == System.Boolean.TrueString.ToLower();
                }
                catch
                {
                    return true;
                }
            }
        }

        public bATRConfigurationStyle GetFontStyleByName(string themeName, string styleName)
        {

            // Uses the section ConfigurationManager returns rather than this instance; names match
            // case-insensitively and the first match wins.
            foreach (bATRConfigurationTheme theme in bATRConfigurationSection.GetConfig().Themes)
            {
                if (theme.Name.ToLower() != themeName.ToLower())
                    continue;

                foreach (bATRConfigurationStyle style in theme.FontStyles)
                {


                    if (style.Name.ToLower() == styleName.ToLower())
                    {

                        // The Has checks read raw attributes, so a style's own configured values
                        // are kept and only gaps are filled from the theme.
                        if (!style.HasFontStyle())
                            style.FontStyle = theme.DefaultFontStyle;

                        if (!style.HasFontWeight())
                            style.FontWeight = theme.DefaultFontWeight;

                        if (!style.HasFontName())
                            style.FontName = theme.DefaultFontName;

                        if(!style.HasFontStretch())
                            style.FontStretch = theme.DefaultFontStretch;

                        return style;
                    }

                }

            }


            // Reached when no theme matches or the theme has no such style; the message holds only
            // the lower-cased style name.
            throw new ApplicationException("style not found: " + styleName.ToLower());
        }
    }
}
