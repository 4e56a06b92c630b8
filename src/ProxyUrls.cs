using System;
using System.Linq;
using System.Web;

namespace Desktop
{
  class ProxyUrls
  {

    private const String ProxyRequestInNativeParam = "proxy_request_in_native";

    /**
     * Returns whether the url supplied should be proxied
     * (i.e. it points at the web or api origin and the
     * proxy_request_in_native querystring param is present)
     */
    public static bool ShouldProxy(String url)
    {
      Uri uri = new Uri(url);

      String urlOrigin = uri.Scheme + "://" + uri.Host;
      if (uri.Port > -1 && !uri.IsDefaultPort)
        urlOrigin += ":" + uri.Port;

      // A substring test, so the name matches anywhere in the query, even inside another
      // parameter's name or value.
      return (urlOrigin.Equals(Host.WebBaseUrl) ||
        urlOrigin.Equals(Host.ApiBaseUrl)) &&
        uri.Query.Contains(ProxyRequestInNativeParam);

    }

    /**
 * Returns the proxied version of the url.
 */
    public static String GetProxiedUrl(String url)
    {
      if (!ShouldProxy(url))
      {
        Logging.Error("Tried to proxy non-proxiable url: " + url);
        return url;
      }

      return url;
    }

  }

}
