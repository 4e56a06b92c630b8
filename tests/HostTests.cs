/*
 * Checks the Host singleton's base URLs and URL classifiers. With no proto host, the web, API and
 * CDN bases are the production ones. A saved host message, whether through ServerFixture or a
 * proto file, switches them, and a corrupt proto file is deleted when a Syncer initializes. The
 * classifiers need the exact scheme, a match on the domain's label boundary and, for elements, the
 * default port.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Desktop.Tests
{
    public class HostTests
    {
        public HostTests()
        {
            // xUnit builds a new instance for each test, so this clears any proto an earlier test
            // left behind before the production expectations are checked.
            Host.Instance.ClearProto();
        }

        [Fact]
        public void ProductionHostsWithoutProtoHosts()
        {
            Assert.Null(Host.Instance.ProtoHost);
            Assert.Equal("https://apphost.example", Host.WebBaseUrl);
            Assert.Equal("https://api.apphost.example", Host.ApiBaseUrl);
            Assert.Equal("https://cdnhost.example", Host.CdnBaseUrl);
        }

        [Fact]
        public void SignInHostMessageSwitchesEveryBaseUrl()
        {
            // The fixture saves the server's host message and initializes a Syncer, which sets the
            // proto hosts; the web and API bases then both point at the one server BaseUrl.
            using (var fixture = new ServerFixture())
            {
                var server = fixture.Server;

                Assert.Equal(server.BaseUrl, Host.WebBaseUrl);
                Assert.Equal(server.BaseUrl, Host.ApiBaseUrl);
                Assert.Equal(server.CdnBaseUrl, Host.CdnBaseUrl);
                Assert.Equal(server.ElementsBaseHost, Host.ElementsBaseHost);
            }

            // Disposing the fixture cleared the proto, so this saves a base64 message again only
            // to check that the written file's text ends with a closing string tag; it is cleared
            // afterwards so later tests see production hosts.
            Host.Instance.SaveProto(Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")));
            Assert.EndsWith("</string>", File.ReadAllText(Host.ProtoFilePath()), StringComparison.Ordinal);
            Host.Instance.ClearProto();
        }

        [Fact]
        public void CorruptProtoFileIsDeletedAndLeavesProductionHosts()
        {
            // A proto file holding no host message: Initialize must still return Okay, delete the
            // file, and leave ProtoHost and HostData null.
            File.WriteAllText(Host.ProtoFilePath(), "not a host message");
            // The random user id keeps this test's database apart, and it is wiped in the finally
            // block.
            var user = new User("user" + Guid.NewGuid().ToString("N"), "token", "", "ws://127.0.0.1:1/", "ws://127.0.0.1:1/", false, false);
            var syncer = new Syncer(user);
            try
            {
                Assert.Equal(ApplicationBridge.InitStatus.Okay, syncer.Initialize());
                Assert.False(File.Exists(Host.ProtoFilePath()));
                Assert.Null(Host.Instance.ProtoHost);
                Assert.Null(Host.HostData);
                Assert.Equal("https://apphost.example", Host.WebBaseUrl);
            }
            finally
            {
                // Runs even when an assertion fails, so the syncer is shut down and the database
                // removed.
                syncer.ApplicationExiting();
                ApplicationBridge.WipeDatabase(user.UserId, Build.GetBaseDataPath());
            }
        }

        [Fact]
        public void ServiceUrlNeedsTheWebSchemeAndDomain()
        {
            Assert.True(Host.IsQuipUrl("https://apphost.example/doc"));
            Assert.True(Host.IsQuipUrl("https://api.apphost.example/2/x"));
            // Plain http is refused; a longer label that ends in the domain, or an extra suffix
            // after it, also fails.
            Assert.False(Host.IsQuipUrl("http://apphost.example/doc"));
            Assert.False(Host.IsQuipUrl("https://evilapphost.example/doc"));
            Assert.False(Host.IsQuipUrl("https://apphost.example.evil/doc"));
            Assert.False(Host.IsQuipUrl("not a url"));
        }

        [Fact]
        public void IsLocalUrlTakesTheDevelopmentDomain()
        {
            // Both http and https pass, as do subdomains, but other schemes and a label that
            // merely ends with the domain fail.
            Assert.True(Host.IsLocalUrl("https://devhost.example/x"));
            Assert.True(Host.IsLocalUrl("http://api.devhost.example/x"));
            Assert.False(Host.IsLocalUrl("https://otherdevhost.example/x"));
            Assert.False(Host.IsLocalUrl("ftp://devhost.example/x"));
        }

        [Fact]
        public void IsElementsUrlNeedsTheElementsDomainAndPort()
        {
            var elements = Host.ElementsBaseHost;

            Assert.True(Host.IsElementsUrl($"https://{elements}/cfg/1/index.js"));
            Assert.True(Host.IsElementsUrl($"https://frame.{elements}/-/frame"));
            // An explicit non-default port fails even on the right host, as do a prefix glued to
            // the domain and the file scheme.
            Assert.False(Host.IsElementsUrl($"https://{elements}:8443/cfg/1/index.js"));
            Assert.False(Host.IsElementsUrl($"https://x{elements}/cfg/1/index.js"));
            Assert.False(Host.IsElementsUrl($"file:///{elements}/cfg"));
        }

        [Fact]
        public void IsApiBlobUrlAndIsCdnUrlNeedTheirBaseAndPath()
        {
            // Blob URLs need the API base and the /2/blob path, so version 1 or the web base fail;
            // CDN URLs need https and the exact domain.
            Assert.True(Host.IsApiBlobUrl("https://api.apphost.example/2/blob/T/H"));
            Assert.False(Host.IsApiBlobUrl("https://api.apphost.example/1/blob/T/H"));
            Assert.False(Host.IsApiBlobUrl("https://apphost.example/2/blob/T/H"));
            Assert.True(Host.IsCdnUrl("https://cdnhost.example/file.js"));
            Assert.False(Host.IsCdnUrl("https://cdnhost.example.evil/file.js"));
            Assert.False(Host.IsCdnUrl("http://cdnhost.example/file.js"));
        }
    }
}
