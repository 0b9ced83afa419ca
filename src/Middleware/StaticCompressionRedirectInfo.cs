using System.IO;

namespace TsmWebService.Middleware
{
    /// <summary>
    /// StaticCompressionRedirect stores gzip info from StaticCompressionRedirect middleware.
    /// </summary>
    public class StaticCompressionRedirectInfo
    {
        /// <summary>
        /// Path to original *.js or *.css.
        /// </summary>
        public FileInfo OriginalFileInfo { get; set; }
    }
}
