/*
 * Renders a piece of text as a server-generated image inside a web form. Settings live in view
 * state. During PreRender the control builds an image URL that encodes theme, style, text, width
 * and colors, and the image handler later parses that URL to draw the picture. The style's header
 * tag, a link URL, or an attached Click or Command handler decides whether the image sits in a
 * heading, an anchor, an inner LinkButton or directly in the control. Once per page it also adds a
 * stylesheet that controls heading text on screen and in print.
 */
using System;
using System.ComponentModel;
using System.Text;

using System.Windows;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using bATR.Config;

namespace bATR.Controls
{
    public class bATRImage : UserControl, IButtonControl
    {
		private bATRConfig _bATRConfig;
		
		/// <summary>
		/// Created only in OnPreRender when the style names a header tag; the placement steps test
		/// it for null.
		/// </summary>
		HtmlGenericControl textHeader;
		/// <summary>
		/// Carries Click and Command; it joins the control tree only when one of those events gets
		/// a handler.
		/// </summary>
		LinkButton _btn;
		
        private bool _hasCommandEvent;
        private bool _hasClickEvent;
		
		/// <summary>
		/// Set only by the LinkUrl setter, so the event accessors can refuse a handler when a link
		/// was assigned first.
		/// </summary>
		private bool _createAnchor;
		
		public bATRImage()
		{
			bATRConfigLogic bATRConfigLogic = new bATRConfigLogic();
			_bATRConfig = bATRConfigLogic.Config;
			
			_btn = new LinkButton();
		}
		
		#region Public Properties
		
		[Category("Behavior")]	
		[Description("")]
		[Browsable(true)]
		public string LinkUrl
		{
			get { return ((string)this.ViewState["LinkUrl"]); }
			set 
			{ 
				this.ViewState["LinkUrl"] = value;
				_createAnchor = !string.IsNullOrEmpty(value);
			}
		}
		
		[Category("Behavior")]	
		[Description("")]
		[Browsable(true)]
		public string Text
		{
			get {
				if (this.ViewState["Text"] == null)
				{
					return (string.Empty);
				}
				else
				{
					return ((string)this.ViewState["Text"]);
				}
			}
			set 
			{ 
				this.ViewState["Text"] = value;
				_btn.ToolTip = value;
			}
		}
		
		[Category("Behavior")]	
		[Description("")]
		[Browsable(true)]
		public string Theme
		{
			get {
				if (this.ViewState["Theme"] == null ||
					this.ViewState["Theme"].ToString().Length == 0)
				{
					// Null and empty both fall back to "default", so the URL never carries an
					// empty theme.
					return ("default");
				}
				else
				{
					return ((string)this.ViewState["Theme"]);
				}
			}
			set { this.ViewState["Theme"] = value; }
		}
		
		[Category("Behavior")]	
		[Description("")]
		[Browsable(true)]
		public string Style
		{
			get { return ((string)this.ViewState["Style"]); }
			set { this.ViewState["Style"] = value; }
		}
		
		[Category("Behavior")]	
		[Description("")]
		[Browsable(true)]
		public string StyleOnMouseOver
		{
			get { return ((string)this.ViewState["StyleOnMouseOver"]); }
			set { this.ViewState["StyleOnMouseOver"] = value; }
		}
		
		[Category("Behavior")]	
		[Description("")]
		[Browsable(true)]
		public int MaxWidth
		{
			get 
			{
				if (this.ViewState["MaxWidth"] == null)
				{
					return (0);
				}
				else
				{
					return ((int)this.ViewState["MaxWidth"]);
				}
			}
			set { this.ViewState["MaxWidth"] = value; }
		}
		
		[Category("Behavior")]	
		[Description("")]
		[Browsable(true)]
		public string FontColor
		{
			get 
			{
				if (this.ViewState["FontColor"] == null)
				{
					// "0" means no override: the handler applies a color only when the field has
					// exactly six characters. "#FF0000" is sent as "FF0000" and replaces the style
					// color, while "0" keeps the style color.
					return ("0");
				}
				else
				{
					return ((string)this.ViewState["FontColor"]);
				}
			}
			set { this.ViewState["FontColor"] = value; }
		}
		
		[Category("Behavior")]	
		[Description("")]
		[Browsable(true)]
		public string BackgroundColor
		{
			get
			{
				if (this.ViewState["BackgroundColor"] == null)
				{
					return ("0");
				}
				else
				{
					return ((string)this.ViewState["BackgroundColor"]);
				}
			}
			set { this.ViewState["BackgroundColor"] = value; }
		}
	
		#endregion Public Properties
		
        protected override void OnLoad(EventArgs e)
        {
        	// Add Stylesheet
        	RegisterbATRStyleSheet();
        	
        	// Add Info (when needed to config)
        	if (_bATRConfig.EnablebATRHeaderInfo)  RegisterbATRInfo();
        	
        	base.OnLoad(e);
        }
        
		protected override void OnPreRender (EventArgs e)
		{

			// Absolute http paths are kept as they are. App-relative ones such as "~/images"
			// become "/images" for an application at the site root. A trailing slash is then added
			// in either case.
			string imageFolder = _bATRConfig.ImagePath;
			if (!_bATRConfig.ImagePath.StartsWith("http"))
			{
				imageFolder = System.Web.VirtualPathUtility.ToAbsolute(_bATRConfig.ImagePath);
			}
			if (!imageFolder.EndsWith("/"))
			{
				imageFolder = imageFolder + "/";
			}
			
			// Check if print header is needed
			bATRConfigLogic bATRConfigLogic = new bATRConfigLogic();
			bATRStyle bATRStyle = bATRConfigLogic.GetStyle(this.Theme, this.Style);
			
			string htmlTag = bATRStyle.HeaderHtmlTag;

			HtmlGenericControl textHolder = null;
			
			// Header text behind image as H1 or H2
			if (!string.IsNullOrEmpty(htmlTag))
			{
				// The text also sits in a span inside the element named by the style. The span
				// gets class bATR_Hdr_NP, or bATR_Hdr_P when print replacement is on. The screen
				// stylesheet hides both, and the print stylesheet shows only the latter.
				textHeader = new HtmlGenericControl(htmlTag);
				
				textHolder = new HtmlGenericControl("span");
				textHolder.InnerText = this.Text;
				
				textHolder.Attributes.Add("class","bATR_Hdr_NP");
				
				if (_bATRConfig.ReplaceImagesOnPrint && !string.IsNullOrEmpty(htmlTag))
				{
					textHolder.Attributes["class"] = "bATR_Hdr_P";
				}

				// With an event handler attached, the heading goes inside the inner button so the
				// whole heading is clickable.
				if (_hasClickEvent || _hasCommandEvent)
				{
					_btn.Controls.Add(textHeader);
				}
				else
				{
					this.Controls.Add(textHeader);
				}
			}
			
			HtmlImage imageControl = new HtmlImage();
			// Comma-separated fields in the order the handler's pattern expects. Example: theme
			// "default", style "h1", text "Hi there", width 0, colors "0" and "#FF0000", and
			// extension ".png" give "/images/default,h1,SGkrdGhlcmU=,0,0,FF0000.png". With caching
			// off, a "?t=" tick count makes every URL distinct.
			imageControl.Src = imageFolder + 
								this.Theme + "," + 
								this.Style + "," +
								EncodeTo64(this.Text) + "," +
								this.MaxWidth.ToString() + "," +
								this.FontColor.Replace("#", "") + "," +
								this.BackgroundColor.Replace("#", "") +
								_bATRConfig.ImageExtension +
								((!_bATRConfig.CachingEnabled) ? "?t=" + System.DateTime.Now.Ticks.ToString() : string.Empty);
	
			imageControl.Alt = this.Text;
			imageControl.Attributes["title"] = this.Text;
			
			// No heading gives class bATR_Img. A heading with print replacement gives bATR_Img_NP,
			// which the print CSS hides. A heading without print replacement gets no class.
			if (string.IsNullOrEmpty(htmlTag))
			{
				imageControl.Attributes["class"] = "bATR_Img";
			}
			else if (_bATRConfig.ReplaceImagesOnPrint && !string.IsNullOrEmpty(htmlTag))
			{
				imageControl.Attributes["class"] = "bATR_Img_NP";
			}
			
			// Same URL fields but with the mouse-over style, so the handler renders a second
			// image.
			if (!string.IsNullOrEmpty(this.StyleOnMouseOver))
            {
				// Add mouseover image data
				string hoverSrc = imageFolder + 
									this.Theme + "," + 
									this.StyleOnMouseOver + "," +
									EncodeTo64(this.Text) + "," +
									this.MaxWidth.ToString() + "," +
									this.FontColor.Replace("#", "") + "," +
									this.BackgroundColor.Replace("#", "") +
									_bATRConfig.ImageExtension +
									((!_bATRConfig.CachingEnabled) ? "?t=" + System.DateTime.Now.Ticks.ToString() : string.Empty);
	
				// A fresh GUID per render names the global script variables, so several controls
				// on one page keep separate preloaded images.
				string randomId = Guid.NewGuid().ToString("N");
								 
				string jsSwap = @"
				imgSrc{0} = new Image();
				imgSrc{0}.src = '{1}';
				imgSrcHov{0} = new Image();
				imgSrcHov{0}.src = '{2}';
				";
				
                // Both Image objects are created when the script runs, so both pictures are
                // fetched before the first hover; the mouse handlers then only swap src.
                jsSwap = string.Format(jsSwap, randomId, imageControl.Src, hoverSrc);

                ScriptManager.RegisterClientScriptBlock(this, this.GetType(), string.Format("{0}_js",this.UniqueID), jsSwap, true);

				imageControl.Attributes.Add("onMouseOver", @"this.src=imgSrcHov" + randomId + ".src;");
                imageControl.Attributes.Add("onMouseOut", @"this.src=imgSrc" + randomId + ".src;");
            }

			// Placement order: a link URL first, then a heading, then the inner button, then the
			// control itself. The anchor holds the span (if any) and the image, and it sits inside
			// the heading when one exists.
			if (!string.IsNullOrEmpty(this.LinkUrl))
			{
				var anchorControl = new HtmlAnchor();
				
				anchorControl.HRef = this.LinkUrl;
				if (textHolder != null)
				{
					anchorControl.Controls.Add(textHolder);
				}
				anchorControl.Controls.Add(imageControl);
				
				if (textHeader != null)
				{
					textHeader.Controls.Add(anchorControl);
				}
				else
				{
					this.Controls.Add(anchorControl);		
				}
			}
			else if (textHeader != null)
			{
				textHeader.Controls.Add(textHolder);
				textHeader.Controls.Add(imageControl);
			}
			else if (_hasClickEvent || _hasCommandEvent)
			{
				// The button was already added to Controls when its handler was attached.
				_btn.Controls.Add(imageControl);
			}
			else
			{
				this.Controls.Add(imageControl);
			}

            base.OnPreRender(e);

		}
		
		/// <summary>
		/// URL-encodes the text, takes its ASCII bytes and Base64-encodes them. For example, "Hi
		/// there" becomes "Hi+there" and then "SGkrdGhlcmU="; the handler reverses these steps.
		/// </summary>
		private static string EncodeTo64(string toEncode) 
		{
			toEncode = System.Web.HttpUtility.UrlEncode(toEncode);
			byte[] toEncodeAsBytes = System.Text.Encoding.ASCII.GetBytes(toEncode);

			return System.Convert.ToBase64String(toEncodeAsBytes);
		}
		
		private void RegisterbATRStyleSheet()
		{
			// Render base stylesheet
			if (!Page.ClientScript.IsClientScriptBlockRegistered(this.GetType(), "bATRStyle"))
			{
				// The empty client script block serves only as a per-page marker under
				// "bATRStyle", so many instances add one stylesheet between them.
				var styleSheet = new System.Web.UI.WebControls.Literal();
				styleSheet.ID = "bATRStyle";
				styleSheet.Text = @"
<style type=""text/css"" media=""screen"">
	.bATR_Hdr_P { display: none; } 
	.bATR_Hdr_NP { display: none; } 
</style>";
				// Add print stylesheet
				if (_bATRConfig.ReplaceImagesOnPrint)
				{
					// These rules show the span marked for print and hide images marked
					// not-for-print, so a printed page shows text where the image was.
					styleSheet.Text = styleSheet.Text + @"
<style type=""text/css"" media=""print"">
	.bATR_Hdr_P { display: block; } 
	.bATR_Img_NP { display: none; } 
</style>
";
				}

				Page.ClientScript.RegisterClientScriptBlock(this.GetType(),"bATRStyle",string.Empty,false);
				AddToHeader(styleSheet);
			}
		}

		private void RegisterbATRInfo()
		{
			if (!Page.ClientScript.IsClientScriptBlockRegistered(this.GetType(), "bATRInfo"))
			{
				var info = new System.Web.UI.WebControls.Literal();
				info.ID = "bATRInfo";
				info.Text = @"
<!--
This page uses the bATR(sams Anti-aliased Text Replacer) to present smooth
looking text. The bATR is an easy to implement opensource .NET library, more 
information can be found at http://batr.example/

bATR is developed by Sam Example@Example Company
-->
";
				Page.ClientScript.RegisterClientScriptBlock(this.GetType(),"bATRInfo",string.Empty,false);
				// Any exception while adding the comment or the response header is ignored, and
				// rendering goes on without them.
				try
				{
					AddToHeader(info);
					Page.Response.Headers.Add("X-Powered-By","Better be bATR: Text Image generator, for using custom smooth fonts in websites (C) by Sam Example@Example Company");
				}
				catch (Exception)
				{
					
				}
			}
		}
		
		/// <summary>
		/// Needs a server-side head element; without one it throws ApplicationException.
		/// </summary>
		private void AddToHeader(Control controlToAdd)
		{
			if (Page.Header == null)
			{
				throw new ApplicationException("no page header found");
			}
			Page.Header.Controls.Add(controlToAdd);
		}

		#region IButtonControl Members

        /// <summary>
        /// These members pass straight through to the inner button, which is in the tree only once
        /// Click or Command is wired.
        /// </summary>
        public bool CausesValidation
        {
            get { return _btn.CausesValidation; }
            set { _btn.CausesValidation = value; }
        }

        public event EventHandler Click
        {
            add
            {
                // A link and a handler exclude each other, as do Click and Command. The link check
                // works only when LinkUrl is set before the handler is attached.
                if (_createAnchor)
                {
                    throw new Exception(string.Format("We can't use both a LinkUrl and Click-event for bATR:'{0}'", ID));
                }
                if (_hasCommandEvent)
                {
                    throw new Exception(string.Format("We can't use both a Command-event and Click-event for bATR:'{0}'", ID));
                }

                // The inner button takes this control's ID and becomes a child; the image or the
                // heading is later placed inside it.
                _btn.Click += value;
                _btn.ID = ID;
                _hasClickEvent = true;
                this.Controls.Add(_btn);
            }
            remove
            {
                _btn.Click -= value;
            }
        }

        public event CommandEventHandler Command
        {
            add
            {
                if (_createAnchor)
                {
                    throw new Exception(string.Format("We can't use both a LinkUrl and Command-event for bATR:'{0}'", ID));
                }
                if (_hasClickEvent)
                {
                    throw new Exception(string.Format("We can't use both a Click-event and Command-event for bATR:'{0}'", ID));
                }

                _btn.Command += value;
                _btn.ID = ID;
                _hasCommandEvent = true;
                this.Controls.Add(_btn); 
            }
            remove
            {
                _btn.Command -= value;
            }
        }

        public string CommandArgument
        {
            get { return _btn.CommandArgument; }
            set { _btn.CommandArgument = value; }
        }

        public string CommandName
        {
            get { return _btn.CommandName; }
            set { _btn.CommandName = value; }
        }

        public string PostBackUrl
        {
            get { return _btn.PostBackUrl; }
            set { _btn.PostBackUrl = value; }
        }

        public string ValidationGroup
        {
            get { return _btn.ValidationGroup; }
            set { _btn.ValidationGroup = value; }
        }

        #endregion
    }
}
