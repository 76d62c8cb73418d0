using System;
using System.Web;

namespace obsaLin.ITSMPortal.Helpers
{
    /// <summary>
    /// Mime types of downloaded attachments, from the file extension (the framework's own map).
    /// </summary>
    public static class MimeTypeMap
    {
        /// <summary>
        /// The extension with or without its dot; an unknown one gives application/octet-stream.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            return MimeMapping.GetMimeMapping("file." + extension.TrimStart('.'));
        }

        /// <summary>
        /// Whether a browser shows this type itself (the attachment is sent inline) rather than
        /// saving it. HTML and scripts are always sent as a download.
        /// </summary>
        public static bool IsInlineMimeType(string mimeType)
        {
            return mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || mimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
                || mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
                || mimeType.Equals("text/plain", StringComparison.OrdinalIgnoreCase)
                || mimeType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase);
        }
    }
}
