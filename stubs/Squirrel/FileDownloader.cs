// Stand-in for Squirrel's FileDownloader (updater): downloads through the WebClient it is given, with that client's headers and proxy.
using System.Net;
using System.Threading.Tasks;

namespace Squirrel
{
    public class FileDownloader
    {
        private readonly WebClient _client;

        public FileDownloader(WebClient providedClient)
        {
            _client = providedClient;
        }

        public Task<byte[]> DownloadUrl(string url)
        {
            return _client.DownloadDataTaskAsync(url);
        }
    }
}
