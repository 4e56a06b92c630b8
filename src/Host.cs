/*
 * Decides which servers the desktop client talks to and classifies URLs against them. The active
 * host type comes from ServerType: the local-server setting wins, then a proto host map if one is
 * loaded, then production, and each base-URL property switches on it. The proto host is a base64
 * message saved as an XML-serialized string in the data folder, and one shared lock guards both
 * the in-memory map and that file. User is a plain serializable record of account credentials and
 * connection URLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Desktop.Properties;

namespace Desktop
{
    [Serializable]
    public class User
    {
        public string UserId;
        public string AuthToken;
        public string DesktopFolderId;
        public string WebSocketUrl;
        public string NotifyWebSocketUrl;
        public bool Employee;
        public bool Tester;

        /// <summary>
        /// The empty constructor lets serializers that require a parameterless constructor rebuild
        /// an instance field by field.
        /// </summary>
        public User()
        {
        }

        public User(
            string userId,
            string authToken,
            string desktopFolderId,
            string webSocketUrl,
            string notifyWebSocketUrl,
            bool employee,
            bool tester
        )
        {
            UserId = userId;
            AuthToken = authToken;
            DesktopFolderId = desktopFolderId;
            WebSocketUrl = webSocketUrl;
            NotifyWebSocketUrl = notifyWebSocketUrl;
            Employee = employee;
            Tester = tester;
        }
    }

    internal class Host
    {
        /// <summary>
        /// Resolved once at type initialization from the application's base directory.
        /// </summary>
        public static readonly string EmbeddedWebDir =
            Path.Combine(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory), "Web");

        /// <summary>
        /// Lazy defers construction to the first use of Instance and by default lets only one
        /// thread run the factory.
        /// </summary>
        private static readonly Lazy<Host> Lazy = new Lazy<Host>(() => { return new Host(); });

        // Lock object, that is used to lock the proto host.
        private static readonly object key = new object();

        /// <summary>
        /// The lock only makes the reference swap atomic; readers get the same dictionary object
        /// that was assigned, not a copy.
        /// </summary>
        public Dictionary<string, string> ProtoHost
        {
            get
            {
                lock (key)
                {
                    return _protoHost;
                }
            }
            set
            {
                lock (key)
                {
                    _protoHost = value;
                }
            }
        }


        public const string Localhost = "https://devhost.example";
        public const string LocalBaseUrl = "devhost.example";
        public const string LocalApiHost = "https://api.devhost.example";
        public const string LocalS3Host = "https://public.devhost.example";
        public const string LocalElementsHost = "devhost-elements.example";

        private Dictionary<string, string> _protoHost;

        /// <summary>
        /// Reads the saved proto message and returns its decoded bytes, or null when no file
        /// exists. Any failure in reading, XML parsing or base64 decoding deletes the file and
        /// logs, so the next read finds no file and returns null.
        /// </summary>
        public static byte[] HostData
        {
            get
            {
                lock (key)
                {
                    try
                    {
                        // Load Proto host if any.
                        string path = ProtoFilePath();
                        if (File.Exists(path))
                        {
                            byte[] data = File.ReadAllBytes(path);
                            // The file holds the string wrapped by XmlSerializer, matching what
                            // SaveProto writes.
                            XmlSerializer serializer = new XmlSerializer(typeof(string));
                            using (MemoryStream stream = new MemoryStream(data))
                            {
                                string hostMessage = (string) serializer.Deserialize(stream);

                                // Convert base64 to byte array.
                                return Convert.FromBase64String(hostMessage);
                            }
                        }

                        return null;
                    }
                    catch (Exception ex)
                    {
                        File.Delete(ProtoFilePath());
                        Logging.Error("Failed to load Proto Host: " + ex.Message);
                        return null;
                    }
                }
            }
        }

        public string ProtoDescription
        {
            get
            {
                // Load Proto host if any.
                if (Instance.ProtoHost != null)
                {
                    // Joining a dictionary uses each KeyValuePair's ToString, giving text such as
                    // "[a, 1];[b, 2]".
                    return string.Join(";", Instance.ProtoHost);
                }

                return "Not Available";
            }
        }

        public static Host Instance => Lazy.Value;

        // Proto host is a base64-encoded string that contains the hosts. Store in the
        // base data directory.
        public static string ProtoFilePath()
        {
        	var basePath = Build.GetBaseDataPath();
            return Path.Combine(basePath, "proto.dat");
        }


        /// <summary>
        /// Clears the cached map before writing, so until a new map is assigned ServerType no
        /// longer picks the proto host, even if the write then fails; write errors are logged and
        /// swallowed.
        /// </summary>
        public void SaveProto(string hostMessage)
        {
            lock (key)
            {
                try
                {
                    // Set to null to invalidate.
                    _protoHost = null;

                    // Save to xml file.
                    // base64-encoded byte array => String.
                    MemoryStream stream = new MemoryStream();
                    XmlSerializer serializer = new XmlSerializer(typeof(string));
                    serializer.Serialize(stream, hostMessage);
                    stream.Position = 0;

                    byte[] buffer = stream.ToArray();

                    File.WriteAllBytes(ProtoFilePath(), buffer);
                }
                catch (Exception ex)
                {
                    Logging.Error("Failed to save Proto Host: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Drops both the cached map and the file under the lock; File.Delete does nothing when the
        /// file is already gone.
        /// </summary>
        public void ClearProto()
        {
            lock (key)
            {
                _protoHost = null;
                File.Delete(ProtoFilePath());
            }
        }

        private static bool AreSettingsEnabled()
        {
            return Settings.Default.UseLocalServer;
        }

        private static HostType SettingsServerType => Settings.Default.UseLocalServer
            ? HostType.HostLocal
            : HostType.HostProduction;

        private static HostType ProtoServerType => HostType.HostProto;

        private static HostType DefaultServerType => HostType.HostProduction;

        /// <summary>
        /// Precedence is the local-server setting first, then a loaded proto map, then production.
        /// For example, with the setting off and a map assigned, every base URL comes from the
        /// map's keys.
        /// </summary>
        private static HostType ServerType
        {
            get
            {
                if (AreSettingsEnabled())
                {
                    return SettingsServerType;
                }

                if (Instance.ProtoHost != null)
                {
                    return ProtoServerType;
                }

                return DefaultServerType;
            }
        }

        /// <summary>
        /// Read once when the type initializes, so later changes to the setting are not seen by
        /// this process.
        /// </summary>
        private static readonly ResourcesType EditorType = Settings.Default.UseEmbeddedEditor
            ? ResourcesType.Embedded
            : ResourcesType.Server;

        public static string ReactAppUrl
        {
            get
            {
                switch (EditorType)
                {
                    case ResourcesType.Embedded:
                        return string.Format("file:///{0}", Localization.GetHtmlPath().Replace("\\", "/"));

                    case ResourcesType.Server:
                        return string.Format("{0}/{1}", Localhost, "tools/desktop.html");

                    default:
                        throw new InvalidOperationException("EditorType");
                }
            }
        }

        private static string ElementsUrl(string embeddedName, string serverPath)
        {
            switch (EditorType)
            {
                case ResourcesType.Embedded:
                    // In embedded mode the URL is a site-relative path, so it resolves against
                    // whatever origin loaded the page.
                    return string.Format("/-/element/api/{0}", embeddedName);

                case ResourcesType.Server:
                    return string.Format("{0}/{1}", Localhost, serverPath);

                default:
                    throw new InvalidOperationException("EditorType");
            }
        }

        public static string ElementsJsUrl => ElementsUrl("elements_api.js",
            "-/static-script-files?resource_bundle_name=elements_api");

        public static string ElementsModuleLoaderJsUrl => ElementsUrl("module-loader.js",
            "-/static-script-files?resource_bundle_name=elements_api-module-loader");

        public static string ElementsCssUrl => ElementsUrl("elements_api.css",
            "-/static/less/stylesheet/-?less=elements/elements.less&retina=False&mode=normal");

        public static string ElementsCssRetinaUrl => ElementsUrl("elements_api.css-2x.css",
            "-/static/less/stylesheet/-?less=elements/elements.less&retina=True&mode=normal");

        /// <summary>
        /// Accepts only http and https URLs on the elements host or one of its subdomains, on that
        /// host's default port for the same scheme. A malformed url throws UriFormatException here,
        /// since the constructor call is not guarded.
        /// </summary>
        public static bool IsElementsUrl(string url)
        {
            Uri uri = new Uri(url);
            if (!string.Equals(uri.Scheme, "http") && !string.Equals(uri.Scheme, "https"))
            {
                return false;
            }

            // Building the base Uri with the request's scheme gives that scheme's default port,
            // 443 for https or 80 for http, so https on any other port is rejected.
            Uri baseHost = new Uri(string.Format("{0}://{1}/", uri.Scheme, ElementsBaseHost));
            string baseDomain = baseHost.Host;
            int port = baseHost.Port;

            // The leading dot makes a.b.example match the base b.example while ab.example does
            // not.
            return (string.Equals(uri.Host, baseDomain) ||
                    uri.Host.EndsWith("." + baseDomain)) &&
                   uri.Port == port;
        }

        public static bool IsLocalUrl(string url)
        {
            Uri uri = new Uri(url);
            if (!string.Equals(uri.Scheme, "http") && !string.Equals(uri.Scheme, "https"))
            {
                return false;
            }
            // Any local development URL should be trusted, the base host as well as
            // any of its subdomains (e.g. the api host).
            Uri baseHost = new Uri(string.Format("{0}://{1}/", uri.Scheme, LocalBaseUrl));
            // Unlike IsElementsUrl, no port is compared, so any port on the local base host or its
            // subdomains matches.
            var baseDomain = baseHost.Host;
            return string.Equals(uri.Host, baseDomain) ||
                   uri.Host.EndsWith("." + baseDomain);
        }

        public static string ElementsBaseHost
        {
            get
            {
                // Production and staging use the fixed elements host only for the embedded editor;
                // a server-hosted editor uses the local elements host.
                HostType serverType = ServerType;
                switch (serverType)
                {
                    case HostType.HostProduction:
                    case HostType.HostStaging:
                        switch (EditorType)
                        {
                            case ResourcesType.Embedded:
                                return "elements-host.example";
                            case ResourcesType.Server:
                                return LocalElementsHost;
                            default:
                                throw new InvalidOperationException("EditorType");
                        }

                    case HostType.HostLocal:
                        return LocalElementsHost;

                    case HostType.HostProto:
                        // Proto lookups index the map directly, so a map without this key throws
                        // KeyNotFoundException.
                        return Instance.ProtoHost["elements_base_host"];

                    default:
                        throw new InvalidOperationException("Invalid host type");
                }
            }
        }

        /// <summary>
        /// Unlike the other Is*Url methods, a malformed url returns false instead of throwing. The
        /// scheme must equal the web base URL's scheme and the host must be that host or a
        /// subdomain; ports are not compared.
        /// </summary>
        public static bool IsQuipUrl(string url)
        {
            Uri uri;
            try
            {
                uri = new Uri(url);
            }
            catch (UriFormatException)
            {
                return false;
            }

            Uri baseHost = new Uri(WebBaseUrl);
            var baseDomain = baseHost.Host;

            return string.Equals(uri.Scheme, baseHost.Scheme) &&
                   (string.Equals(uri.Host, baseDomain) ||
                    uri.Host.EndsWith("." + baseDomain));
        }

        public static string WebBaseUrl
        {
            get
            {
                // Each call re-evaluates ServerType, so a proto map assigned or cleared later
                // changes the result.
                HostType serverType = ServerType;
                switch (serverType)
                {
                    case HostType.HostProduction:
                        return "https://apphost.example";

                    case HostType.HostStaging:
                        return "https://staging.apphost.example";

                    case HostType.HostLocal:
                        return Localhost;

                    case HostType.HostProto:
                        return Instance.ProtoHost["web_base_url"];

                    default:
                        throw new InvalidOperationException("Invalid host type");
                }
            }
        }

        public static bool IsApiUrl(string url)
        {
            return url.StartsWith(ApiBaseUrl + "/");
        }

        public static string ApiBaseUrl
        {
            get
            {
                HostType serverType = ServerType;
                switch (serverType)
                {
                    case HostType.HostProduction:
                        return "https://api.apphost.example";

                    case HostType.HostStaging:
                        return "https://api-staging.apphost.example";

                    case HostType.HostLocal:
                        return LocalApiHost;

                    case HostType.HostProto:
                        return Instance.ProtoHost["api_base_url"];

                    default:
                        throw new InvalidOperationException("Invalid host type");
                }
            }
        }

        public static bool IsCdnUrl(string url)
        {
            // Same prefix rule as IsApiUrl, checked against the CDN base URL of the current host
            // type.
            return url.StartsWith(CdnBaseUrl + "/");
        }

        public static string CdnBaseUrl
        {
            get
            {
                HostType serverType = ServerType;
                switch (serverType)
                {
                    case HostType.HostProduction:
                    case HostType.HostStaging:
                        return "https://cdnhost.example";

                    case HostType.HostLocal:
                        return LocalS3Host;

                    case HostType.HostProto:
                        return Instance.ProtoHost["cdn_base_url"];

                    default:
                        throw new InvalidOperationException("Invalid host type");
                }
            }
        }

        public static bool IsApiBlobUrl(string url)
        {
            // Blob URLs are the API URLs under the /2/blob/ path.
            return url.StartsWith(ApiBaseUrl + "/2/blob/");
        }
    }
}
