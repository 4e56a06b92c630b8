/*
 * Drives the Api calls for export, import and diagnostic upload against the shared test server.
 * Each call takes a completion callback, and ServerFixture.Await turns that callback into a return
 * value so the results can be asserted in order. The test server's answers show what reached it:
 * exports echo the type and document id, and uploads land in files under its folder. The checks
 * cover a user's token being accepted and an empty one refused. They also cover local paths being
 * the only ones ImportFile takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Desktop.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection do not run in parallel with each other, so these tests
    /// never overlap on the shared server.
    /// </summary>
    [Collection("Server")]
    public class ApiTests
    {
        private readonly ServerFixture _fixture;

        public ApiTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Every export asks for the same document id and password string, so only the token, the
        /// file type and the extra arguments differ between tests.
        /// </summary>
        private (bool, string, byte[]) Export(string token, string filetype, Dictionary<string, string> extraArgs)
        {
            return ServerFixture.Await<(bool, string, byte[])>(done => Api.ConvertToFileType(
                token, filetype, "docuA000001", "secret", extraArgs, (ok, message, data) => done((ok, message, data))));
        }

        [Fact]
        public void ExportGetsTheServersExport()
        {
            var (ok, message, data) = Export(_fixture.User.AuthToken, "pdf", new Dictionary<string, string> { { "page_size", "a4" } });

            Assert.True(ok, message);
            // The test server answers with the type and document id, so this shows the page_size
            // request reached it as a pdf export of that document.
            Assert.Equal("pdf export of docuA000001\n", Encoding.UTF8.GetString(data));
        }

        [Fact]
        public void ExportWithDocumentHtmlPostsItGzipped()
        {
            // Ampersand, equals sign, semicolon and non-ASCII letters check that the posted HTML
            // survives gzip and encoding byte for byte; the server appends it after its header
            // line.
            var html = "<p>a & b = c; ünï</p>";
            var (ok, message, data) = Export(_fixture.User.AuthToken, "html",
                new Dictionary<string, string> { { "document_html", html }, { "title", "T" } });

            Assert.True(ok, message);
            Assert.Equal("html export of docuA000001\n" + html, Encoding.UTF8.GetString(data));
        }

        [Fact]
        public void ExportRefusedByTheServerFails()
        {
            // An empty token is refused on both paths, a pdf export without HTML and an html
            // export that posts document_html, and both must give the same generic message and
            // null data.
            var get = Export("", "pdf", new Dictionary<string, string>());
            var post = Export("", "html", new Dictionary<string, string> { { "document_html", "<p/>" } });

            Assert.Equal((false, "Fetch error.", (byte[]) null), get);
            Assert.Equal((false, "Fetch error.", (byte[]) null), post);
        }

        [Fact]
        public void ImportUploadsTheFileIntoItsFolder()
        {
            var name = Guid.NewGuid().ToString("N") + ".txt";
            var path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, "imported text\n");
            try
            {
                var (data, message) = ServerFixture.Await<(byte[], string)>(done => Api.ImportFile(
                    _fixture.User.AuthToken, path, _fixture.User.DesktopFolderId, (d, m) => done((d, m))));

                Assert.Null(message);
                Assert.Contains($"\"folder_id\":\"{_fixture.User.DesktopFolderId}\"", Encoding.UTF8.GetString(data));
                Assert.Equal("imported text\n",
                    File.ReadAllText(Path.Combine(_fixture.Server.Folder, "uploads", _fixture.User.DesktopFolderId, name)));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ImportRefusesWhatIsNotALocalFile()
        {
            // Checking called right after ImportFile returns requires the callback to run before
            // ImportFile returns, so each of these paths must fail without any request.
            foreach (var (path, expected) in new[] {
                ("", "Empty file path."),
                ("relative.txt", "Invalid file name: relative.txt"),
                (_fixture.Server.BaseUrl + "/file.txt", "Cannot import non-local file: " + _fixture.Server.BaseUrl + "/file.txt") })
            {
                var called = false;
                Api.ImportFile(_fixture.User.AuthToken, path, _fixture.User.DesktopFolderId, (data, message) =>
                {
                    called = true;
                    Assert.Null(data);
                    Assert.Equal(expected, message);
                });
                Assert.True(called, path);
            }
        }

        [Fact]
        public void DiagnosticReportReachesTheServer()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-diagnostic.txt");
            File.WriteAllText(path, "diagnostic report\n");
            try
            {
                var error = ServerFixture.Await<string>(done => Api.UploadDiagnostic(_fixture.User.AuthToken, path, done));

                Assert.Null(error);
                // The leading "*" lets the server add a prefix to the stored name, and
                // Assert.Single demands exactly one file ending in this random name.
                var kept = Directory.GetFiles(Path.Combine(_fixture.Server.Folder, "diagnostics"), "*" + Path.GetFileName(path));
                Assert.Equal("diagnostic report\n", File.ReadAllText(Assert.Single(kept)));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
