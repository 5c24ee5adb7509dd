/*
 * Holds the settings that the text-image control and the image handler read: cache limits and
 * lifetimes, where images, the engine and fonts live, the URL extension of generated images,
 * output switches, and named themes. Each theme is a list of named styles that fix font, colors,
 * size, layout and decoration for one rendered image.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace bATR.Config
{
	public class bATRConfig
	{
        public bool CachingEnabled { get; set; }
        public int CachedItemsLimit { get; set; }        
        /// <summary>
        /// Minutes; the handler uses it as each cached image's sliding expiration.
        /// </summary>
        public int CacheExpiration { get; set; }
         /// <summary>
         /// Days; the handler tells clients they may keep an image this long.
         /// </summary>
         public int ClientCacheExpiration { get; set; }
        /// <summary>
        /// Fixed key under which the handler keeps its dictionary of tracked cache entries in the
        /// application cache.
        /// </summary>
        public static string CachedItemsCacheKey
        {
            get { return "bATRCachedObjects"; }
        }
		public string ImagePath{ get; set; }
		public System.Uri EnginePath{ get; set; }
        public string FontPath {get; set; }		
        /// <summary>
        /// Appended straight after the last URL field with no separator, and it also closes the
        /// handler's request pattern.
        /// </summary>
        public string ImageExtension {get; set;}
        public bool EnablebATRHeaderInfo {get; set; }
        public bool ReplaceImagesOnPrint {get; set; }
        
		public List<bATRTheme> Themes{ get; set; }
		
		public bATRAdmin Admin{ get; set; }
    }
    
    public class bATRAdmin
    {
		public string Username{ get; set; }
		public string Password{ get; set; }
    }
    
	public class bATRTheme
	{
		public string Name{ get; set; }
		public List<bATRStyle> Styles{ get; set; }
    }

	public class bATRStyle
	{
		public string Name{ get; set; }
		public string FontName{ get; set; }
		public string HeaderHtmlTag {get; set; }

		public FontStyle FontStyle{ get; set; }
		public FontWeight FontWeight{ get; set; }
		public FontStretch FontStretch{ get; set; }
		public double FontSize{ get; set; }
		public double LineHeight{ get; set; }
		
        public double CharacterSpacing{ get; set; }
        public double CharacterSpacingSpaceSize{ get; set; }
		
		public Color FontColor{ get; set; }
		public Color BackgroundColor{ get; set; }
		
		public Point TextStartPoint{ get; set; }
		
		public string InlineImage{ get; set; }
		public Rect InlineImageRect{ get; set; }
		
		/// <summary>
		/// When both flags are set, the handler applies only upper case.
		/// </summary>
		public bool TextToUpper{ get; set; }
		public bool TextToLower{ get; set; }
		
		public int RenderedImageWidth{ get; set; }
		public int RenderedImageHeight{ get; set; }
		
		public Color? GradientColor { get; set; }
		public double? GradientAngle { get; set; }

        public bool HasTextDecorationPen { get; set; }
        public Pen TextDecorationPen { get; set; }
        public double TextDecorationPenOffset { get; set; }
        public TextDecorationLocation TextDecorationLocation { get; set; }
    }    
}
