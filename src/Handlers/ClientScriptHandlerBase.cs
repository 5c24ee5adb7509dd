using System.IO;
using System.Web;
using System.Web.UI;
using System.IO.Compression;
using bATR.Config;

namespace bATR.Handlers
{
    /// <summary>
    /// bATR Client-side Script Handler
    /// </summary>
    public class ClientScriptHandlerBase : IHttpHandler
    {
        private bATRConfig _bATRConfig;

        /// <summary>
        /// Processes the request.
        /// </summary>
        /// <param name="context">The context.</param>
        public void ProcessRequest(HttpContext context)
        {
            var bATRConfigLogic = new bATRConfigLogic();
            _bATRConfig = bATRConfigLogic.Config;

            CompressPage();

            context.Response.ContentType = "application/x-javascript";
            context.Response.Write(formatScript());
        }

        /// <summary>
        /// Compresses the output
        /// </summary>
        private static void CompressPage()
        {
            var response = HttpContext.Current.Response;
            var encodings = HttpContext.Current.Request.Headers["Accept-Encoding"];
            if (!string.IsNullOrEmpty(encodings) && encodings.Contains("gzip"))
            {
                response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
                response.AppendHeader("Content-Encoding", "gzip");
                return;
            }
            if (!string.IsNullOrEmpty(encodings) && encodings.Contains("deflate"))
            {
                response.Filter = new DeflateStream(response.Filter, CompressionMode.Compress);
                response.AppendHeader("Content-Encoding", "deflate");
            }
        }

        /// <summary>
        /// Formats the script output.
        /// </summary>
        /// <returns></returns>
        private string formatScript()
        {
            string outputScript = string.Format(
                "var cache = {0}; var imagePath = '{1}'; var imageExtension = '{2}'; ",
                _bATRConfig.CachingEnabled.ToString().ToLower(),
                VirtualPathUtility.ToAbsolute(_bATRConfig.ImagePath),
                _bATRConfig.ImageExtension);

            outputScript += ReadFromFile("resources/functions_source.js");

            return outputScript;
        }

        /// <summary>
        /// Reads from file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        private static string ReadFromFile(string filename)
        {
            var sr = File.OpenText(HttpContext.Current.Server.MapPath(filename));
            string output = sr.ReadToEnd();
            sr.Close();
            return output;
        }

         /// <summary>
        /// Gets a value indicating whether another request can use the <see cref="T:System.Web.IHttpHandler"/> instance.
        /// </summary>
        /// <value></value>
        /// <returns>true if the <see cref="T:System.Web.IHttpHandler"/> instance is reusable; otherwise, false.
        /// </returns>
        public bool IsReusable
        {
            get { return true; }
        }
    }
}
