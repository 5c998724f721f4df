/*
 * Downloads one URL and returns the whole body, as bytes or as text decoded with Encoding.Default;
 * every overload ends in Get(url, headers), which applies the headers, waits up to 30 seconds and
 * copies the response stream into memory.
 */
namespace IxteTix.Replay {
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    /// <summary>
    /// GETs a URL and returns the body only. Headers are "Name: value" strings.
    /// </summary>
    public class HTTPClient {
        public static byte[] Get(string url) {
            return Get(url, new string[0]);
        }

        public static byte[] Get(string url, string[] headers) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            foreach (string header in headers) {
                // Each header needs a colon: without one, IndexOf gives -1 and Substring throws;
                // only the first colon splits, so a value may contain more colons.
                string name = header.Substring(0, header.IndexOf(':'));
                string value = header.Substring(header.IndexOf(':') + 1).Trim();
                // HttpWebRequest rejects User-Agent and Accept in its Headers collection, so those
                // two are set through their properties; the name match ignores case.
                switch (name.ToLower()) {
                    case "user-agent": request.UserAgent = value; break;
                    case "accept": request.Accept = value; break;
                    default: request.Headers[name] = value; break;
                }
            }
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream()) {
                MemoryStream body = new MemoryStream();
                stream.CopyTo(body);
                return body.ToArray();
            }
        }

        public static string GetAsString(string url) {
            return Encoding.Default.GetString(Get(url));
        }

        public static string GetAsString(string url, string[] headers) {
            return Encoding.Default.GetString(Get(url, headers));
        }
    }
}
