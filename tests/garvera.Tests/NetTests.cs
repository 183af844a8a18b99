/*
 * Checks that GetText returns the body sent by a one-shot local HTTP listener, and returns "" once
 * nothing is listening on that port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TordeLio.Tests {
    public class NetTests {
        [Fact]
        public void GetTextReadsBodyOrGivesEmpty() {
            // Binding port 0 lets the system pick a free port. The probe is stopped so
            // HttpListener can take the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (HttpListener l = new HttpListener()) {
                l.Prefixes.Add(url);
                l.Start();
                Task.Run(() => {
                    HttpListenerContext c = l.GetContext();
                    byte[] b = Encoding.UTF8.GetBytes("build=20261220.1\nnote=新版");
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                });
                // The listener answers any path under its prefix, so the file name in the URL is
                // not checked.
                Assert.Equal("build=20261220.1\nnote=新版", Net.GetText(url + "zip_update.txt", 6000));
            }
            // The listener is disposed by now, so the connection is refused and the failure
            // becomes "".
            Assert.Equal("", Net.GetText(url + "zip_update.txt", 2000));   // 没人监听
        }
    }
}
