using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace DorriRo_SDK
{
    public class NetworkUtils
    {
        public static bool IsAutoProxy { get; set; }
        public static bool NetworkFailed { get; set; }

        /// <summary>
        /// Each call gets a new client that decodes text as UTF-8.
        /// </summary>
        private static WebClient CreateClient()
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            // Without auto detection only a manual proxy (App's default WebProxy) is used.
            if (!IsAutoProxy && WebRequest.DefaultWebProxy?.GetType() != typeof(WebProxy))
            {
                client.Proxy = null;
            }
            return client;
        }

        public static void DownloadPage(string url, string file)
        {
            using (WebClient client = CreateClient())
            {
                // An existing file at that path is overwritten.
                client.DownloadFile(url, file);
            }
        }

        // Throws on any failure, an HTTP error status included.
        public static StreamReader ReadPage(string url)
        {
            using (WebClient client = CreateClient())
            {
                // The whole body is read before the client is disposed, so the reader still works
                // after return.
                return new StreamReader(new MemoryStream(client.DownloadData(url)), Encoding.UTF8);
            }
        }

        public static string PostRequest(string url, NameValueCollection values)
        {
            using (WebClient client = CreateClient())
            {
                // Sent as a form post; the reply is decoded as UTF-8.
                return Encoding.UTF8.GetString(client.UploadValues(url, "POST", values));
            }
        }
    }
}
