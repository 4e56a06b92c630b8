// Stand-in for the service the client talks to (web app sign-in, API, update feed, CDN): a small HttpListener on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

/// <summary>
/// Web app and API at http://127.0.0.1:&lt;port&gt; (BaseUrl), CDN at http://localhost:&lt;port&gt;
/// (CdnBaseUrl), both served from Folder:
///   GET  /account/desktop-login[?user=…&amp;token=…]  302 to /account/desktop-login/complete?… (sign-in)
///   GET  /2/&lt;filetype&gt;/&lt;id&gt;, POST the same (gzipped form)  the export of that document
///   POST /2/upload-new-document?folder_id=…  keeps the file in uploads/[&lt;folder_id&gt;/]
///   POST /2/win-diagnostic  keeps the report in diagnostics/
///   GET  /2/blob/&lt;thread&gt;/&lt;hash&gt;  the file blob/&lt;thread&gt;/&lt;hash&gt;
///   GET  any other path  the file at that path (RELEASES, update packages, CDN files)
/// Calls under /2/ need an "Authorization: Bearer &lt;token&gt;" header, else 401.
/// </summary>
public class Server : IDisposable
{
    public string BaseUrl { get; }
    public string CdnBaseUrl { get; }
    public string ElementsBaseHost { get; }
    public string Folder { get; }

    private readonly HttpListener _listener = new HttpListener();
    private readonly bool _ownsFolder;
    private int _counter;

    public Server(int port, string folder = null)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        // The CDN and the Elements host must be other origins than the web app: the client lets
        // every URL under the CDN base through before it looks for the login-complete URL.
        CdnBaseUrl = $"http://localhost:{port}";
        ElementsBaseHost = $"elements.localhost:{port}";
        _ownsFolder = folder == null;
        Folder = Path.GetFullPath(folder ?? Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Folder);
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Prefixes.Add(CdnBaseUrl + "/");
        _listener.Start();
        new Thread(Listen) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The host message of the sign-in redirect: base64 of UTF-8 JSON with the keys web_base_url,
    /// api_base_url, cdn_base_url and elements_base_host.
    /// </summary>
    public string HostMessage => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
        new Dictionary<string, string> {
            { "web_base_url", BaseUrl }, { "api_base_url", BaseUrl },
            { "cdn_base_url", CdnBaseUrl }, { "elements_base_host", ElementsBaseHost }
        })));

    /// <summary>
    /// Puts a file at a path of Folder (e.g. "blob/T/H", "downloads/updater/1.0.0.0/RELEASES") and
    /// returns its full path.
    /// </summary>
    public string PutFile(string path, byte[] content)
    {
        var fullPath = FullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        File.WriteAllBytes(fullPath, content);
        return fullPath;
    }

    public string PutFile(string path, string content)
    {
        return PutFile(path, Encoding.UTF8.GetBytes(content));
    }

    public void Dispose()
    {
        _listener.Close();
        if (_ownsFolder && Directory.Exists(Folder))
        {
            Directory.Delete(Folder, true);
        }
    }

    public static void Main(string[] args)
    {
        using (var server = new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : null))
        {
            Console.WriteLine($"Serving {server.BaseUrl} and {server.CdnBaseUrl} from {server.Folder}; Enter stops.");
            // Without a console to read from (started in the background), run until killed.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    private void Listen()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Handle(context);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is InvalidOperationException)
                {
                    // The client went away, or the answer had already started; nothing left to tell it.
                }
            });
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (path.StartsWith("/2/"))
            {
                var authorization = request.Headers["Authorization"] ?? "";
                if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim().Length == 0)
                {
                    Send(response, 401, "text/plain", "Missing bearer token\n");
                    return;
                }
                var parts = path.Substring(3).Split('/');
                if (parts.Length == 3 && parts[0] == "blob")
                {
                    SendFile(response, Path.Combine("blob", parts[1], parts[2]));
                }
                else if (path == "/2/upload-new-document" && request.HttpMethod == "POST")
                {
                    var upload = ReadUpload(request);
                    var folderId = request.QueryString["folder_id"] ?? "";
                    var documentId = $"docuA{Interlocked.Increment(ref _counter):D6}";
                    PutFile(Path.Combine("uploads", folderId, upload.Name), upload.Data);
                    Send(response, 200, "application/json", JsonConvert.SerializeObject(new Dictionary<string, string> {
                        { "id", documentId },
                        { "title", Path.GetFileNameWithoutExtension(upload.Name) },
                        { "folder_id", folderId }
                    }));
                }
                else if (path == "/2/win-diagnostic" && request.HttpMethod == "POST")
                {
                    var upload = ReadUpload(request);
                    PutFile(Path.Combine("diagnostics", $"{Interlocked.Increment(ref _counter)}-{upload.Name}"), upload.Data);
                    Send(response, 200, "text/plain", "");
                }
                else if (parts.Length == 2)
                {
                    Export(request, response, parts[0], parts[1]);
                }
                else
                {
                    Send(response, 404, "text/plain", "Unknown call\n");
                }
            }
            else if (path == "/account/desktop-login")
            {
                SignIn(request, response);
            }
            else
            {
                SendFile(response, path.TrimStart('/'));
            }
        }
        catch (Exception ex)
        {
            Send(response, 500, "text/plain", ex.Message + "\n");
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>
    /// Redirects to the login-complete URL for the user and token given as query args, or new ones.
    /// </summary>
    private void SignIn(HttpListenerRequest request, HttpListenerResponse response)
    {
        var n = Interlocked.Increment(ref _counter);
        var userId = request.QueryString["user"] ?? $"user{n}";
        var token = request.QueryString["token"] ?? Guid.NewGuid().ToString("N");
        var websocketBase = BaseUrl.Replace("http://", "ws://");
        var query = new Dictionary<string, string> {
            { "user_id", userId },
            { "oauth_token", token },
            { "desktop_folder_id", $"foldO{n:D6}" },
            { "websocket_url", websocketBase + "/websocket" },
            { "notify_websocket_url", websocketBase + "/notify-websocket" },
            { "host", HostMessage }
        };
        var args = string.Join("&", query.Select(arg => arg.Key + "=" + Uri.EscapeDataString(arg.Value)));
        response.Redirect($"{BaseUrl}/account/desktop-login/complete?{args}");
    }

    /// <summary>
    /// The export is a text naming the type and document, followed by the posted document_html.
    /// </summary>
    private void Export(HttpListenerRequest request, HttpListenerResponse response, string filetype, string documentId)
    {
        var documentHtml = "";
        if (request.HttpMethod == "POST")
        {
            var body = request.InputStream;
            if (request.Headers["Content-Encoding"] == "gzip")
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }
            string form;
            using (var reader = new StreamReader(body, Encoding.UTF8))
            {
                form = reader.ReadToEnd();
            }
            var field = form.Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                .FirstOrDefault(pair => pair.Length == 2 && WebUtility.UrlDecode(pair[0]) == "document_html");
            documentHtml = field == null ? "" : WebUtility.UrlDecode(field[1]);
        }
        Send(response, 200, ContentType(filetype), $"{filetype} export of {documentId}\n{documentHtml}");
    }

    private struct Upload { public string Name; public byte[] Data; }

    /// <summary>
    /// Reads the single file part of a multipart/form-data body, as WebClient.UploadFile sends it.
    /// Latin-1 maps each byte to one char, so the part's bytes come back unchanged.
    /// </summary>
    private static Upload ReadUpload(HttpListenerRequest request)
    {
        var latin1 = Encoding.GetEncoding(28591);
        string body;
        using (var reader = new StreamReader(request.InputStream, latin1))
        {
            body = reader.ReadToEnd();
        }
        var boundary = "--" + Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
        var partStart = body.IndexOf(boundary, StringComparison.Ordinal);
        var headersEnd = partStart < 0 ? -1 : body.IndexOf("\r\n\r\n", partStart, StringComparison.Ordinal);
        var dataEnd = headersEnd < 0 ? -1 : body.IndexOf("\r\n" + boundary, headersEnd, StringComparison.Ordinal);
        if (boundary == "--" || dataEnd < 0)
        {
            throw new InvalidDataException("Not a multipart upload");
        }
        var headers = Encoding.UTF8.GetString(latin1.GetBytes(body.Substring(partStart, headersEnd - partStart)));
        var name = Regex.Match(headers, "filename=\"([^\"]*)\"").Groups[1].Value;
        // Only the last segment of the name is kept, whichever separator the sender used.
        name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        var data = latin1.GetBytes(body.Substring(headersEnd + 4, dataEnd - headersEnd - 4));
        return new Upload { Name = name.Length > 0 ? name : "upload", Data = data };
    }

    private string FullPath(string path)
    {
        var fullPath = Path.GetFullPath(Path.Combine(Folder, path));
        if (!fullPath.StartsWith(Folder + Path.DirectorySeparatorChar))
        {
            throw new ArgumentException("Path outside the server folder: " + path);
        }
        return fullPath;
    }

    private void SendFile(HttpListenerResponse response, string path)
    {
        var fullPath = FullPath(path);
        if (!File.Exists(fullPath))
        {
            Send(response, 404, "text/plain", "Not found\n");
            return;
        }
        Send(response, 200, ContentType(Path.GetExtension(fullPath).TrimStart('.')), File.ReadAllBytes(fullPath));
    }

    private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string> {
        { "pdf", "application/pdf" }, { "csv", "text/csv" }, { "html", "text/html" }, { "txt", "text/plain" },
        { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
        { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
        { "js", "application/javascript" }, { "json", "application/json" }, { "css", "text/css" }, { "png", "image/png" }
    };

    private static string ContentType(string extension)
    {
        return ContentTypes.TryGetValue(extension, out var type) ? type : "application/octet-stream";
    }

    private static void Send(HttpListenerResponse response, int status, string contentType, string body)
    {
        var text = contentType.StartsWith("text/") || contentType == "application/json";
        Send(response, status, text ? contentType + "; charset=utf-8" : contentType, Encoding.UTF8.GetBytes(body));
    }

    private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
