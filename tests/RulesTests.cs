/*
 * Checks the URL rules in Urls and ProxyUrls, which hosts DownloadWindow sends the token to,
 * localization lookup and formatting, build-number packing and the per-user temp folder. Tests
 * that depend on hosts set Host.Instance.ProtoHost directly and reset it in finally, because the
 * singleton outlives each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using Xunit;

namespace Desktop.Tests
{
    public class RulesTests
    {
        [Fact]
        public void UrlsClassifyLoginIllegalDeveloperToolsAndEmbeddedUrls()
        {
            // Login completion needs the /complete path; the plain login page gives false.
            Assert.True(Urls.IsLoginCompleteUrl("https://apphost.example/account/desktop-login/complete?next=1"));
            Assert.False(Urls.IsLoginCompleteUrl("https://apphost.example/account/desktop-login"));
            Assert.True(Urls.IsIllegalUrl("https://team.slack.com/messages/C1"));
            Assert.False(Urls.IsIllegalUrl("https://slack.com/help"));
            Assert.True(Urls.IsDeveloperToolsUrl("devtools://devtools/inspector.html"));
            // The devtools scheme must begin the URL; the same text inside a path gives false, and
            // null gives false rather than throwing.
            Assert.False(Urls.IsDeveloperToolsUrl("https://apphost.example/devtools://"));
            Assert.False(Urls.IsDeveloperToolsUrl(null));

            // The localized HTML page's file URI counts as embedded with or without a fragment; a
            // web page of a similar name does not.
            var page = new Uri(Localization.GetHtmlPath()).AbsoluteUri;
            Assert.True(Urls.IsEmbeddedResourceUrl(page));
            Assert.True(Urls.IsEmbeddedResourceUrl(page + "#thread"));
            Assert.False(Urls.IsEmbeddedResourceUrl("https://apphost.example/desktop.html"));
        }

        [Fact]
        public void ShouldProxyOnlyWebAndApiOriginsWithTheProxyParameter()
        {
            Host.Instance.ProtoHost = null;
            try
            {
                // Proxying needs the proxy_request_in_native query parameter, https, and the web
                // or API origin. An explicit :443 equals the default port and passes, while 8443,
                // http, the CDN host, or the name appearing only in the path fail.
                Assert.True(ProxyUrls.ShouldProxy("https://apphost.example/x?proxy_request_in_native=1"));
                Assert.True(ProxyUrls.ShouldProxy("https://api.apphost.example/2/x?a=b&proxy_request_in_native=1"));
                Assert.True(ProxyUrls.ShouldProxy("https://apphost.example:443/x?proxy_request_in_native=1"));
                Assert.False(ProxyUrls.ShouldProxy("https://apphost.example:8443/x?proxy_request_in_native=1"));
                Assert.False(ProxyUrls.ShouldProxy("http://apphost.example/x?proxy_request_in_native=1"));
                Assert.False(ProxyUrls.ShouldProxy("https://cdnhost.example/x?proxy_request_in_native=1"));
                Assert.False(ProxyUrls.ShouldProxy("https://apphost.example/proxy_request_in_native"));

                // With a proto host set, its web and API bases become the proxied origins: the API
                // base port 8124 passes and 8125 fails.
                Host.Instance.ProtoHost = new Dictionary<string, string>
                {
                    ["web_base_url"] = "http://127.0.0.1:8123",
                    ["api_base_url"] = "http://127.0.0.1:8124",
                };
                Assert.True(ProxyUrls.ShouldProxy("http://127.0.0.1:8124/2/x?proxy_request_in_native=1"));
                Assert.False(ProxyUrls.ShouldProxy("http://127.0.0.1:8125/2/x?proxy_request_in_native=1"));
            }
            finally
            {
                Host.Instance.ProtoHost = null;
            }
        }

        [Fact]
        public void DownloadWindowSendsTheTokenOnlyToTheApiHost()
        {
            Host.Instance.ProtoHost = null;
            var user = new User("u1", "token-u1", "", "", "", false, false);
            // Builds a DownloadWindow, reads the Authorization header from its private _webClient
            // field through reflection, then disposes the window.
            string Authorization(string url)
            {
                using (var window = new DownloadWindow(user, "1", url, "file.pdf"))
                {
                    var client = (WebClient) typeof(DownloadWindow).GetField("_webClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
                    return client.Headers["Authorization"];
                }
            }

            Assert.Equal("Bearer token-u1", Authorization("https://api.apphost.example/2/blob/threadA1/hash"));
            // A host that only begins with the API host name gets no header, so the bearer token
            // stays off it.
            Assert.Null(Authorization("https://api.apphost.example.org/file.pdf"));
        }

        [Fact]
        public void UntranslatedMessageLosesOnlyItsTrailingCode()
        {
            // Without a translation, a trailing bracketed code is removed, and text with no code
            // comes back unchanged.
            Assert.Equal("Open Link", Localization._("Open Link [menu item]"));
            Assert.Equal("Open Link", Localization._("Open Link"));
        }

        [Fact]
        public void FormatReplacesNamedPlaceholders()
        {
            // Placeholders are filled from the anonymous object's properties: count gives 3, the
            // null name gives an empty string, and place, having no property, stays as written.
            Assert.Equal("3 new from  in %(place)s",
                Localization.Format("%(count)s new from %(name)s in %(place)s", new { count = 3, name = (string) null }));
        }

        [Fact]
        public void BuildNumberPacksTwoDigitsPerPartAndRejectsLargerParts()
        {
            Assert.Equal(1020304, Build.GetBuildNumber(new Version(1, 2, 3, 4)));
            Assert.Equal(99999999, Build.GetBuildNumber(new Version(99, 99, 99, 99)));
            Assert.ThrowsAny<Exception>(() => Build.GetBuildNumber(new Version(100, 0, 0, 0)));
            Assert.ThrowsAny<Exception>(() => Build.GetBuildNumber(new Version(1, 100, 0, 0)));
            Assert.ThrowsAny<Exception>(() => Build.GetBuildNumber(new Version(1, 0, 100, 0)));
            Assert.ThrowsAny<Exception>(() => Build.GetBuildNumber(new Version(1, 0, 0, 100)));
        }

        [Fact]
        public void TempFolderForPrintedDocumentsIsThere()
        {
            // The folder for a fresh user id must exist once the path is returned; the test
            // deletes it afterwards.
            var path = IoUtils.GetTempFolderPath("user" + Guid.NewGuid().ToString("N"));
            Assert.True(Directory.Exists(path));
            Directory.Delete(path);
        }
    }
}
