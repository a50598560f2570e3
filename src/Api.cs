using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace FenveBex
{
    /// <summary>
    /// Requests to the VPS that serves the home feed.
    /// </summary>
    internal static class Api
    {
        /// <summary>
        /// Asks the VPS to repair its connection to this computer with a POST to "repair" beside the
        /// home feed address of endpoint.txt. Only the request being accepted is checked; the caller
        /// then waits for a fresh heartbeat in the feed.
        /// </summary>
        internal static Task Repair()
        {
            Uri feed = new Uri(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpoint.txt")).Trim());
            if (feed.Scheme != Uri.UriSchemeHttps || feed.Host != "feeds.example" || !feed.AbsolutePath.StartsWith("/emulador-desktop/widget/", StringComparison.Ordinal)) throw new InvalidDataException("url");
            return FeedClient.Send(FeedClient.Create(new Uri(feed, "repair"), "", "POST", ""), Encoding.UTF8.GetBytes("{}"), 10000);
        }
    }
}
