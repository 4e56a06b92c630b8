using System;
using System.IO;
using System.Linq;
using System.Web;
using CefSharp;

namespace Desktop.Handlers
{
    /// <summary>
    /// Hands each request of the signed-in window a MainResourceRequestHandler, carrying a
    /// resource handler where the content is served locally. An Elements URL is
    /// https://(elements host)/(element_config_id)/(version)/(path), an element frame is
    /// https://(elements host)/-/frame?element_config_id=...&amp;version=..., and with the embedded
    /// editor the Elements API files /-/element/api/(name) come from Web/element/api under
    /// Host.EmbeddedWebDir.
    /// </summary>
    internal class ResourceHandlerFactory : IResourceRequestHandlerFactory
    {
        private const string FramePath = "/-/frame";
        private const string EmbeddedApiPath = "/-/element/api/";

        public LoginDelegate LoginDelegate;

        private readonly Syncer _syncer;
        private readonly bool _useEmbeddedEditor;

        public ResourceHandlerFactory(Syncer syncer, bool useEmbeddedEditor)
        {
            _syncer = syncer;
            _useEmbeddedEditor = useEmbeddedEditor;
        }

        public bool HasHandlers => true;

        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return new MainResourceRequestHandler(_syncer, GetResourceHandler(new Uri(request.Url))) { LoginDelegate = LoginDelegate };
        }

        /// <summary>
        /// Null lets the request go to the network.
        /// </summary>
        private IResourceHandler GetResourceHandler(Uri uri)
        {
            if (_useEmbeddedEditor && uri.AbsolutePath.StartsWith(EmbeddedApiPath))
            {
                return FileHandler(Path.Combine(Host.EmbeddedWebDir, "element", "api", uri.AbsolutePath.Substring(EmbeddedApiPath.Length)));
            }
            if (!Host.IsElementsUrl(uri.AbsoluteUri))
            {
                return null;
            }
            if (uri.AbsolutePath == FramePath)
            {
                var query = HttpUtility.ParseQueryString(uri.Query);
                var args = query.AllKeys.ToDictionary(key => key, key => query[key]);
                // The frame page loads the Elements API from these.
                args["elements_js_url"] = Host.ElementsJsUrl;
                args["elements_module_loader_js_url"] = Host.ElementsModuleLoaderJsUrl;
                args["elements_css_url"] = Host.ElementsCssUrl;
                args["elements_css_retina_url"] = Host.ElementsCssRetinaUrl;
                var page = _syncer.GetElementFrame(args);
                return page == null ? null : ResourceHandler.FromString(page.Item1, mimeType: page.Item2);
            }
            var parts = uri.AbsolutePath.TrimStart('/').Split(new[] { '/' }, 3);
            if (parts.Length < 3)
            {
                return null;
            }
            // A file served for an element lies inside that element's folder.
            var folder = Path.GetFullPath(_syncer.GetElementResourceFilePath(parts[0], parts[1], "")) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(_syncer.GetElementResourceFilePath(parts[0], parts[1], Uri.UnescapeDataString(parts[2])));
            return path.StartsWith(folder, StringComparison.Ordinal) ? FileHandler(path) : null;
        }

        private static IResourceHandler FileHandler(string path)
        {
            return File.Exists(path) ? ResourceHandler.FromFilePath(path, ResourceHandler.GetMimeType(Path.GetExtension(path))) : null;
        }

        public static bool IsElementFrameRequest(IRequest request)
        {
            return Host.IsElementsUrl(request.Url) && new Uri(request.Url).AbsolutePath == FramePath;
        }

        public static bool IsInsideElementFrame(IFrame frame)
        {
            return !string.IsNullOrEmpty(frame.Url) && Host.IsElementsUrl(frame.Url);
        }
    }
}
