// Stand-in for CefSharp (embedded Chromium): a resource handler that answers a request with bytes and a mime type.
using System.IO;
using System.Text;

namespace CefSharp
{
    public class ResourceHandler : IResourceHandler
    {
        private ResourceHandler(Stream stream, string mimeType)
        {
            Stream = stream;
            MimeType = mimeType;
        }

        public Stream Stream { get; }

        public string MimeType { get; }

        public static ResourceHandler FromString(string text, string mimeType)
        {
            return new ResourceHandler(new MemoryStream(Encoding.UTF8.GetBytes(text)), mimeType);
        }

        public static ResourceHandler FromFilePath(string fileName, string mimeType)
        {
            return new ResourceHandler(new MemoryStream(File.ReadAllBytes(fileName)), mimeType);
        }

        /// <summary>
        /// The extension may be given with or without its dot, in any case.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            switch (extension.ToLowerInvariant())
            {
                case ".html":
                    return "text/html";
                case ".js":
                    return "application/javascript";
                case ".css":
                    return "text/css";
                case ".png":
                    return "image/png";
                case ".svg":
                    return "image/svg+xml";
                case ".json":
                    return "application/json";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
