// Stand-in for CefSharp (embedded Chromium): a resource handler that answers a request with bytes.
using System.IO;
using System.Text;

namespace CefSharp
{
    public class ResourceHandler : IResourceHandler
    {
        private ResourceHandler(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }

        /// <summary>
        /// The mimeType argument is ignored and only the bytes are kept, unlike CefSharp, whose
        /// handler keeps it as the response's MIME type.
        /// </summary>
        public static ResourceHandler FromString(string text, string mimeType)
        {
            return new ResourceHandler(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        public static ResourceHandler FromFilePath(string fileName, string mimeType)
        {
            return new ResourceHandler(new MemoryStream(File.ReadAllBytes(fileName)));
        }

        /// <summary>
        /// The extension is given with its dot, in any case.
        /// </summary>
        public static string GetMimeType(string extension)
        {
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
