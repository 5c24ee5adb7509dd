/*
 * Serves PNG images of styled text for URLs built by the image control. A request either reuses a
 * MemoryStream cached under its raw URL, or parses the URL into theme, style, text, width and
 * colors. It then applies color overrides to the looked-up style and has the text image engine
 * draw a bitmap saved as PNG. New images go into the application cache with a sliding expiration
 * and are recorded in a shared tracking dictionary. That dictionary caps how many images are
 * cached, and the removal callback drops entries from it.
 */
using System;
using System.IO;
using System.Web;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;

using System.Web.Caching;

using System.Drawing;
using System.Drawing.Imaging;

namespace bATR.Handlers
{
    /// <summary>
    /// ImageHandlerBase is a generic HttpHandler for rendering rich text as images.
    /// </summary>
    public class ImageHandlerBase : IHttpHandler
    {
    	#region Private fields

		/// <summary>
		/// Reloaded at the start of each request; IsReusable returns true, so one instance may
		/// serve many requests.
		/// </summary>
		private Config.bATRConfig _bATRConfig;
	    private System.Web.Caching.CacheItemRemovedCallback onRemove;
		
		#endregion Private fields
		
        #region IHttpHandler Members

        public void ProcessRequest(HttpContext context)
        {
            // initialize cache object if not exists
            if (HttpRuntime.Cache[Config.bATRConfig.CachedItemsCacheKey] == null)
            {
                CachedItems = new Dictionary<string, CacheMonitor.CacheEntry>();
            }

            // Sets the thread's culture to en-US, so parsing and formatting in this request do not
            // depend on the server's culture.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");


			Config.bATRConfigLogic bATRConfigLogic = new Config.bATRConfigLogic();
			_bATRConfig = bATRConfigLogic.Config;

            string rawUrl = context.Request.RawUrl;

            MemoryStream ms = new MemoryStream();
            
            // A cached stream is used only while caching is on; with caching off, the control's
            // "?t=" suffix also makes each raw URL new.
            if (context.Cache[rawUrl] != null && _bATRConfig.CachingEnabled)
            {
                ms = (MemoryStream)context.Cache[rawUrl];
            }
            else
            {
            	string themeName;
				string styleName;
				string imageText;
				string imageTextBase64;
				Config.bATRStyle fontStyle;
				int maxWidth;
				string fontColor;
				string backgroundColor;

				parseRequest(rawUrl,
				                    out themeName,
									out styleName,
				                    out imageText,
				                    out imageTextBase64,
									out fontStyle,
				                    out maxWidth,
				                    out fontColor,
									out backgroundColor);
				
				// Apply background color
				if (backgroundColor.Length == 6)
				{
					// For example, "FF0000" becomes "#FF0000" and replaces the style color, while
					// the control's default "0" is too short and leaves it alone.
					fontStyle.BackgroundColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + backgroundColor);
				}
				
				// Apply custom color
				if (fontColor.Length == 6)
				{
					fontStyle.FontColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + fontColor);
				}

                Engines.TextImageEngine textImageEngine = new Engines.TextImageEngine();
				Bitmap bitmap = textImageEngine.GenerateTextImage(fontStyle, imageText, maxWidth);
				
				// Save image
                bitmap.Save(ms, ImageFormat.Png);

	            // Cache image
	            if (_bATRConfig.CachingEnabled && CachedItems.Count < _bATRConfig.CachedItemsLimit) 
                {
	                // Caches only while the tracked count is below CachedItemsLimit. With a limit
	                // of 100, every further distinct URL is rendered on each request until entries
	                // expire. The entry uses high priority and a callback that keeps the tracking
	                // dictionary in step on eviction.
	                this.onRemove = new CacheItemRemovedCallback(this.RemovedCallback);
	                HttpRuntime.Cache.Add(				        
                        rawUrl	                        
                        , ms
	                    , null /* no dependencies */
	                    , Cache.NoAbsoluteExpiration
	                    , new TimeSpan(0, _bATRConfig.CacheExpiration, 0)
	                    , CacheItemPriority.High
	                    , this.onRemove);
                    AddToCache(new CacheMonitor.CacheEntry(rawUrl, _bATRConfig.CacheExpiration, ms.Length));
	            }
	            else
	            {
	                // Not cached, so any earlier copy under this URL and its tracking entry are
	                // removed.
	                RemoveFromCache(rawUrl);
	                context.Cache.Remove(rawUrl);
	            }
                
                bitmap.Dispose();
            }        

            // Browsers and proxies may keep the PNG for ClientCacheExpiration days, whether or not
            // it came from the server cache.
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Public);
            context.Response.Cache.SetExpires(DateTime.Now.AddDays(_bATRConfig.ClientCacheExpiration));
            context.Response.ContentType = "image/png";
            
            // WriteTo copies the whole buffer regardless of stream position, so a cached stream
            // can be written again on later requests.
            ms.WriteTo(context.Response.OutputStream);
        }
		
		private void parseRequest(
                    string stringToParse,
                    out string themeName,
					out string styleName,
                    out string imageText,
                    out string imageTextBase64,
					out Config.bATRStyle fontStyle,
                    out int maxWidth,
		            out string fontColor,
					out string backgroundColor
        )
        {
        	// The pattern is the image path without "~/", a slash, six comma-separated fields and
        	// the extension. It is unanchored, so it matches inside a longer raw URL. Base64 text
        	// has no commas, so "/images/default,h1,SGkrdGhlcmU=,0,0,FF0000.png" splits into theme
        	// "default" through background "FF0000".
        	Regex newRequest = new Regex(_bATRConfig.ImagePath.Replace("~/","") + 
            													 "/(?<themeName>.*)," +
									                    		 "(?<styleName>.*)," +
																 "(?<imageText>.*)," +
															     "(?<maxWidth>.*)," +
															     "(?<fontColor>.*)," +
															     "(?<backgroundColor>.*)" + 
        														 _bATRConfig.ImageExtension,
															RegexOptions.IgnoreCase | RegexOptions.Singleline);

        	Match validRequest = newRequest.Match(stringToParse);
        	
        	
        	if (!validRequest.Success)
        	{
                // Old type of request
                Regex oldRequest = new Regex(_bATRConfig.ImagePath.Replace("~/","") + 
            													 "/(?<themeName>.*)__" +
									                    		 "(?<styleName>.*)__" +
																 "(?<imageText>.*)__" +
															     "(?<maxWidth>.*)" + 
        														 _bATRConfig.ImageExtension,
															RegexOptions.IgnoreCase | RegexOptions.Singleline);

                Match oldValidRequest = oldRequest.Match(stringToParse);

                // The older double-underscore format gets a 404 with a message and the response is
                // ended; other unmatched URLs reach the exception below.
                if (oldValidRequest.Success)
                {
                    System.Web.HttpContext.Current.Response.Write("The requested image is called using an old formatted URL");
                    System.Web.HttpContext.Current.Response.StatusCode = 404;
                    System.Web.HttpContext.Current.Response.End();
                }

        		throw new ApplicationException("The requested image is not a valid bATR request.");
        	}
        	
			themeName = validRequest.Result("${themeName}");
			if (string.IsNullOrEmpty(themeName))
        	{
        		throw new ApplicationException("themeName undefined");
        	}

			styleName = validRequest.Result("${styleName}");
			if (string.IsNullOrEmpty(styleName))
        	{
        		throw new ApplicationException("styleName undefined");
        	}

			Config.bATRConfigLogic bATRConfigLogic = new Config.bATRConfigLogic();
			fontStyle = bATRConfigLogic.GetStyle(themeName, styleName);
			
			imageTextBase64 = validRequest.Result("${imageText}");
			// Reverses the control's encoding: Base64 to bytes, bytes to a string, then URL
			// decoding. An empty result becomes "no text defined".
			imageText = HttpContext.Current.Server.UrlDecode(System.Text.Encoding.Default.GetString(Convert.FromBase64String(imageTextBase64)));
			if (string.IsNullOrEmpty(imageText))
        	{
        		imageText = "no text defined";
        	}

			// Upper case wins when both flags are set.
			if (fontStyle.TextToUpper)
			{
                imageText = imageText.ToUpper();
			}
			else if(fontStyle.TextToLower)
			{
				imageText = imageText.ToLower();
			}
			
			// A non-numeric width becomes 0.
			if (!int.TryParse(validRequest.Result("${maxWidth}"), out maxWidth))
        	{
        		maxWidth = 0;
        	}

			fontColor = validRequest.Result("${fontColor}");
			backgroundColor = validRequest.Result("${backgroundColor}");
						
			if (!int.TryParse(validRequest.Result("${maxWidth}"), out maxWidth))
        	{
        		maxWidth = 0;
        	}
		}        
        
        /// <summary>
        /// Eviction callback registered with each cached image; it keeps the tracking dictionary
        /// from counting images that are gone.
        /// </summary>
        public void RemovedCallback(string key, object value, CacheItemRemovedReason reason) {
            // Remove the item from the monitoring cache.
            RemoveFromCache(key);
        }
        
        public void RemoveFromCache(string key) {
            Dictionary<string, CacheMonitor.CacheEntry> newCachedItems;
            // The dictionary is locked while it is changed, then written back under its key, so
            // the cache holds it even if it was evicted meanwhile.
            newCachedItems = CachedItems;
            lock (newCachedItems)
                newCachedItems.Remove(key);
            CachedItems = newCachedItems;
        }
        
        /// <summary>
        /// Indexer assignment replaces an existing entry for the same URL, so re-caching a URL does
        /// not raise the count.
        /// </summary>
        public void AddToCache(CacheMonitor.CacheEntry entryToCache) {
            Dictionary<string, CacheMonitor.CacheEntry> newCachedItems;
            newCachedItems = CachedItems;
            lock (newCachedItems)
                newCachedItems[entryToCache.Key] = entryToCache;
            CachedItems = newCachedItems;
        }
        
        /// <summary>
        /// A missing dictionary is created empty on read, so callers never receive null.
        /// </summary>
        public Dictionary<string, CacheMonitor.CacheEntry> CachedItems 
		{
            get 
			{
                if (HttpRuntime.Cache[Config.bATRConfig.CachedItemsCacheKey] == null)
				{
                	HttpRuntime.Cache[Config.bATRConfig.CachedItemsCacheKey] = new Dictionary<string, CacheMonitor.CacheEntry>();
				}
                return ((Dictionary<string, CacheMonitor.CacheEntry>)HttpRuntime.Cache[Config.bATRConfig.CachedItemsCacheKey]);
            }
            set { HttpRuntime.Cache[Config.bATRConfig.CachedItemsCacheKey] = value; }
        }
        
        public bool IsReusable
        {
            get { return true; }
        }

        #endregion
    }
}
