/*
 * Tests the CefSharp request handlers by calling them directly with small fakes instead of a
 * running browser. WebDialogResourceRequestHandler is checked for adding auth and device-version
 * headers to proxied API requests and the session cookie to web requests. ResourceHandlerFactory
 * is checked for serving element frames, element files from the syncer's folders and files from
 * the embedded web folder, and for refusing anything else. The Resource helper runs a URL through
 * the factory's two steps, first the request handler and then its resource handler, and returns
 * the served stream or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CefSharp;
using Desktop.Handlers;
using Xunit;

namespace Desktop.Tests
{
    [Collection("Server")]
    public class HandlerTests
    {
        /// <summary>
        /// One object serves as both browser and cookie manager and records every cookie set;
        /// VisitAllCookies throws, so a handler that tried to enumerate cookies would fail the
        /// test.
        /// </summary>
        private class Browser : IWebBrowser, ICookieManager
        {
            public readonly List<(string Url, Cookie Cookie)> Cookies = new List<(string, Cookie)>();

            public ICookieManager GetCookieManager() => this;

            public void SetCookie(string url, Cookie cookie) => Cookies.Add((url, cookie));

            public void VisitAllCookies(ICookieVisitor visitor) => throw new NotSupportedException();
        }

        /// <summary>
        /// Only the frame's URL is needed to decide whether a request comes from inside an element
        /// frame.
        /// </summary>
        private class Frame : IFrame
        {
            public string Url { get; set; }
        }

        private readonly ServerFixture _fixture;

        public HandlerTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void WebDialogHandlerAddsHeadersToProxiedUrlsAndTheSessionCookieToServiceUrls()
        {
            // The three requests cover an API URL carrying proxy_request_in_native=1, a plain web
            // page and a foreign host carrying the same flag; every one must let loading continue.
            IResourceRequestHandler handler = new WebDialogResourceRequestHandler(_fixture.Syncer);
            var browser = new Browser();
            var proxied = new Request { Url = Host.ApiBaseUrl + "/2/threads?proxy_request_in_native=1" };
            var service = new Request { Url = Host.WebBaseUrl + "/docuA000001" };
            var other = new Request { Url = "https://elsewhere.example/?proxy_request_in_native=1" };

            foreach (var request in new[] { proxied, service, other })
            {
                Assert.Equal(CefReturnValue.Continue, handler.OnBeforeResourceLoad(browser, null, null, request, null));
            }

            var headers = proxied.Headers;
            Assert.Equal("Bearer " + _fixture.User.AuthToken, headers["Authorization"]);
            // The header is found by its -Device-Version suffix, and Single requires exactly one
            // such header.
            Assert.Equal(DeviceVersion.Instance().GetDeviceVersion(), headers[headers.AllKeys.Single(key => key.EndsWith("-Device-Version"))]);
            Assert.Empty(service.Headers);
            Assert.Empty(other.Headers);
            var (url, cookie) = Assert.Single(browser.Cookies);
            Assert.Equal(service.Url, url);
            Assert.Equal(("_api_session", _fixture.User.AuthToken, new Uri(Host.WebBaseUrl).Host), (cookie.Name, cookie.Value, cookie.Domain));
            // The cookie must expire between now and about a minute ahead, which gives the session
            // cookie a short lifetime.
            Assert.InRange(cookie.Expires.Value, DateTime.UtcNow, DateTime.UtcNow.AddSeconds(61));

            // Without a syncer there is no token, so no cookie is added and loading still
            // continues.
            IResourceRequestHandler syncerless = new WebDialogResourceRequestHandler(null);
            Assert.Equal(CefReturnValue.Continue, syncerless.OnBeforeResourceLoad(browser, null, null, new Request { Url = service.Url }, null));
            Assert.Single(browser.Cookies);
        }

        /// <summary>
        /// Null means the request handler returned no resource handler; the cast assumes any
        /// resource handler returned is a ResourceHandler.
        /// </summary>
        private static Stream Resource(IResourceRequestHandlerFactory factory, string url)
        {
            var request = new Request { Url = url };
            var disableDefaultHandling = false;
            var handler = factory.GetResourceRequestHandler(null, null, null, request, true, false, null, ref disableDefaultHandling);
            return ((ResourceHandler) handler.GetResourceHandler(null, null, null, request))?.Stream;
        }

        private static string Read(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ResourceHandlerFactoryServesElementFramesElementFilesAndEmbeddedFiles()
        {
            var factory = new ResourceHandlerFactory(_fixture.Syncer, true);
            var elements = "http://" + Host.ElementsBaseHost;
            var config = "cfg" + Guid.NewGuid().ToString("N");
            // A random config id keeps this element file apart from any other run's files.
            var elementFile = _fixture.Syncer.GetElementResourceFilePath(config, "1", "js/index.js");
            Directory.CreateDirectory(Path.GetDirectoryName(elementFile));
            File.WriteAllText(elementFile, "element file");
            var outsideName = Guid.NewGuid().ToString("N") + ".js";
            // Climbing two levels out of <config>/<version> and resolving with GetFullPath places
            // this file beside the config folders; the last assertion checks that an encoded ..%2F
            // path cannot reach it.
            var outsideFile = Path.GetFullPath(_fixture.Syncer.GetElementResourceFilePath(config, "1", "../../" + outsideName));
            File.WriteAllText(outsideFile, "outside file");
            var embeddedName = Guid.NewGuid().ToString("N") + ".js";
            var embeddedFile = Path.Combine(Host.EmbeddedWebDir, "element", "api", embeddedName);
            Directory.CreateDirectory(Path.GetDirectoryName(embeddedFile));
            File.WriteAllText(embeddedFile, "embedded file");
            try
            {
                // The generated frame page must load this config's index.js and the shared
                // elements script and stylesheet.
                var frame = Read(Resource(factory, $"{elements}/-/frame?element_config_id={config}&version=1"));
                Assert.Contains($"/{config}/1/index.js", frame);
                Assert.Contains($"src=\"{Host.ElementsJsUrl}\"", frame);
                Assert.Contains($"href=\"{Host.ElementsCssUrl}\"", frame);
                Assert.Equal("element file", Read(Resource(factory, $"{elements}/{config}/1/js/index.js")));
                Assert.Equal("embedded file", Read(Resource(factory, $"{Host.WebBaseUrl}/-/element/api/{embeddedName}")));
                Assert.Null(Resource(factory, Host.WebBaseUrl + "/docuA000001"));
                Assert.Null(Resource(factory, $"{elements}/{config}/1/missing.js"));
                // A frame request without a version gets no page.
                Assert.Null(Resource(factory, $"{elements}/-/frame?element_config_id={config}"));
                Assert.Null(Resource(factory, $"{elements}/{config}/1/..%2F..%2F{outsideName}"));
            }
            finally
            {
                File.Delete(embeddedFile);
                File.Delete(outsideFile);
            }
        }

        [Fact]
        public void ElementFrameRequestsAndFramesAreRecognised()
        {
            var elements = "http://" + Host.ElementsBaseHost;

            // A request counts as an element frame only on the elements host with the /-/frame
            // path, so the same path on the web host does not; an empty frame URL is not inside
            // one.
            Assert.True(ResourceHandlerFactory.IsElementFrameRequest(new Request { Url = elements + "/-/frame?version=1" }));
            Assert.False(ResourceHandlerFactory.IsElementFrameRequest(new Request { Url = elements + "/cfg/1/index.js" }));
            Assert.False(ResourceHandlerFactory.IsElementFrameRequest(new Request { Url = Host.WebBaseUrl + "/-/frame" }));
            Assert.True(ResourceHandlerFactory.IsInsideElementFrame(new Frame { Url = elements + "/-/frame?version=1" }));
            Assert.False(ResourceHandlerFactory.IsInsideElementFrame(new Frame { Url = Host.WebBaseUrl + "/docuA000001" }));
            Assert.False(ResourceHandlerFactory.IsInsideElementFrame(new Frame { Url = "" }));
        }
    }
}
