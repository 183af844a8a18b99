/*
 * Fetches a URL as UTF-8 text and folds every failure into an empty string, so callers can test
 * for "" and never handle exceptions.
 */
using System.IO;
using System.Net;
using System.Text;

namespace TordeLio {
    internal static class Net {
        // 取网址内容（UTF-8）；失败或超时返回 ""
        public static string GetText(string url, int timeoutMs) {
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // Timeout bounds getting the response and ReadWriteTimeout bounds each read of the
                // body. HTTP error statuses also throw in GetResponse and therefore also give "".
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch { return ""; }
        }
    }
}
