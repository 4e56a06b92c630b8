/*
 * Wraps the server's version-2 HTTP API for exporting documents, importing a new document and
 * uploading a diagnostic file. Each public method builds its URL through UrlForApiCall and adds
 * bearer-token and device headers. It then starts an asynchronous WebClient request and reports
 * the outcome only through its callback. The callback comes from the completion event, or from the
 * catch blocks when starting the request throws WebException or NotSupportedException. Export
 * sends a GET with arguments in the query string, or a gzipped form POST when document HTML is
 * supplied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using CefSharp;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.UI;
using System.Xml.Linq;

namespace Desktop
{
    class Api
    {
        /// <summary>
        /// Builds Host.ApiBaseUrl + "/2/" + the call, putting the secret first as the s parameter
        /// before Strings.AddQueryString adds extraArgs; e.g. apiCall "pdf/abc" with secretPath
        /// "xyz" gives "pdf/abc?s=xyz" as the base.
        /// </summary>
        private static string UrlForApiCall(
            string apiCall,
            string secretPath = null,
            Dictionary<string, string> extraArgs = null)
        {
            var base_str = (secretPath == null) ? apiCall : String.Format("{0}?s={1}", apiCall, secretPath);
            var url = Desktop.Host.ApiBaseUrl + "/2/" + Strings.AddQueryString(base_str, extraArgs);
            return url;
        }

        /// <summary>
        /// Compresses the whole buffer as one gzip stream; the GZipStream is closed before ToArray
        /// so its final block and trailer are written into the MemoryStream, whose ToArray still
        /// works after it is closed.
        /// </summary>
        private static byte[] GzippedData(byte[] data)
        {
            using (var outputStream = new MemoryStream()) {
                using (var gzipStream = new GZipStream(outputStream, CompressionMode.Compress)) {
                    gzipStream.Write(data, 0, data.Length);
                    gzipStream.Close();
                    return outputStream.ToArray();
                }
            }
        }

        private static void AddAuthorizationAndDeviceHeaders(
            WebClient client,
            string authToken)
        {
            client.Headers.Add("Authorization", String.Format("Bearer {0}", authToken));
            client.Headers.Add("User-Agent", Build.GetMiscUserAgent());
            client.Headers.Add("X-Jaltetra-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
        }

        /// <summary>
        /// Exports documentId as filetype and reports (success, error message, bytes) through
        /// callback; extraArgs must not be null because it is read before the try block.
        /// </summary>
        public static void ConvertToFileType(
            string authToken,
            string filetype, string documentId, string secretPath,
            Dictionary<string,string> extraArgs,
            Action<bool, string, byte[]> callback)
        {
            // A non-empty document_html switches the request to a POST body, while an empty or
            // missing value keeps the GET path.
            var hasDocumentHtml = extraArgs.ContainsKey("document_html") && extraArgs["document_html"].Length > 0;
            try {
                using (var client = IoUtils.CreateWebClient()) {
                    var url = UrlForApiCall(
                        filetype + "/" + documentId, secretPath,
                        hasDocumentHtml ? null : extraArgs);
                    AddAuthorizationAndDeviceHeaders(client, authToken);
                    if (hasDocumentHtml) {
                        var requestParams = new System.Collections.Specialized.NameValueCollection();
                        foreach (var kvp in extraArgs) {
                            requestParams.Add(kvp.Key, kvp.Value);
                        }
                        client.UploadDataCompleted += (sender, e) =>
                        {
                            if (e.Cancelled || e.Error != null) {
                                callback(false, "Fetch error.", null);
                                return;
                            }
                            callback(true, null, e.Result);
                        };
                        // Both headers must match the body built below, which is form-encoded text
                        // that is then gzipped.
                        client.Headers.Add("Content-Encoding", "gzip");
                        client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                        // Form encoding is built by hand, e.g. key "a" with value "x y" becomes
                        // "a=x+y", and pairs are joined with &.
                        var reqString = String.Join("&", requestParams.AllKeys.Select(key => HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(requestParams[key])));

                        client.UploadDataAsync(new Uri(url), GzippedData(Encoding.UTF8.GetBytes(reqString)));
                    } else {
                        client.DownloadDataCompleted += (sender, e) =>
                        {
                            if (e.Cancelled || e.Error != null) {
                                callback(false, "Fetch error.", null);
                                return;
                            }
                            callback(true, null, e.Result);
                        };
                        client.DownloadDataAsync(new Uri(url));
                    }
                }
            }
            catch (WebException e) {
                // Only errors thrown while starting the request land here; failures after it
                // starts arrive through the completion handlers as "Fetch error.".
                callback(false, "File export downloading " + documentId + " failed: " + e.Message, null);
            } catch (NotSupportedException e) {
                callback(false, "File export downloading " + documentId + " failed: " + e.Message, null);
            }
        }

        /// <summary>
        /// Uploads a local file as a new document; callback gets the response bytes with a null
        /// message, or null bytes with a message.
        /// </summary>
        public static void ImportFile(
            string authToken,
            string filePath,
            string folderId,
            Action<byte[], string> callback)
        {
            if (string.IsNullOrEmpty(filePath)) {
                callback(null, "Empty file path.");
                return;
            }
            Uri fileUri = null;
            try {
                // An absolute path is required here, because a relative name such as "notes.txt"
                // throws UriFormatException and is reported instead of uploaded.
                fileUri = new Uri(filePath);
            } catch (UriFormatException) {
                callback(null, "Invalid file name: " + filePath);
                return;
            }
            // Absolute URIs with any other scheme, e.g. http, are rejected so that only local
            // files are sent.
            if (fileUri.Scheme.Equals(Uri.UriSchemeFile) == false) {
                callback(null, "Cannot import non-local file: " + filePath);
                return;
            }

            try {
                using (var client = IoUtils.CreateWebClient()) {
                    var extraArgs = new Dictionary<string, string> {
                        { "folder_id", string.IsNullOrEmpty(folderId) ? "" : folderId },
                        { "source", "" },
                        { "api", "2" }
                    };
                    var url = UrlForApiCall("upload-new-document", null, extraArgs);
                    AddAuthorizationAndDeviceHeaders(client, authToken);
                    client.UploadFileCompleted += (sender, e) =>
                    {
                        if (e.Cancelled || e.Error != null) {
                            callback(null, "Failure uploading to Jaltetra");
                            return;
                        }
                        callback(e.Result, null);
                    };
                    client.UploadFileAsync(new Uri(url), "POST", filePath);
                }
            } catch (WebException e) {
            callback(null, e.Message);
            } catch (NotSupportedException e) {
                callback(null, e.Message);
            }
        }

        /// <summary>
        /// Posts a diagnostic file; callback receives null on success or an error message on
        /// failure.
        /// </summary>
        public static void UploadDiagnostic(
            string authToken,
            string filePath,
            Action<string> callback)
        {
            // An empty path throws from Check.True instead of calling back, and the catch blocks
            // below do not handle that exception.
            Check.True(!string.IsNullOrEmpty(filePath));
            try {
                using (var client = IoUtils.CreateWebClient()) {
                    var extraArgs = new Dictionary<string, string> {
                        { "api", "2" }
                    };
                    var url = UrlForApiCall("win-diagnostic", null, extraArgs);
                    AddAuthorizationAndDeviceHeaders(client, authToken);
                    client.UploadFileCompleted += (sender, e) =>
                    {
                        if (e.Cancelled || e.Error != null) {
                            callback("Failure uploading to Jaltetra");
                            return;
                        }

                        callback(null);
                    };
                    client.UploadFileAsync(new Uri(url), "POST", filePath);
                }
            } catch (WebException e) {
                callback(e.Message);
            } catch (NotSupportedException e) {
                callback(e.Message);
            }
        }
    }
}
