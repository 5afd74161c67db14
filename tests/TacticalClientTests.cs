/*
 * Tests TacticalClient against a local HttpListener that answers two requests. A POST to /agents/
 * gets JSON and is used to check the key header, the body and the path lookups of Str. Any other
 * path gets a 404, which must surface as an exception with the status and body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace NiimbotBt.Tests
{
    public class TacticalClientTests
    {
        [Fact]
        public void CallSendsTheKeyAndBodyParsesJsonAndReportsHttpErrors()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            // Binding port 0 yields a free port; the listener is stopped again so that
            // HttpListener can take it.
            port.Start(); int p = ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
            using (var http = new HttpListener())
            {
                http.Prefixes.Add("http://127.0.0.1:" + p + "/");
                http.Start();
                string key = null, body = null;
                var server = new Thread(() =>
                {
                    // Exactly two requests are served, the POST and the failing GET, so
                    // server.Join returns after both.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext c = http.GetContext();
                        key = c.Request.Headers["X-API-KEY"];
                        body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        bool found = c.Request.Url.AbsolutePath == "/agents/";
                        c.Response.StatusCode = found ? 200 : 404;
                        byte[] b = Encoding.UTF8.GetBytes(found ? "[{\"hostname\":\"PC-042\",\"disks\":[[{\"size\":1.5}]]}]" : "no such path");
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                });
                server.Start();
                var client = new TacticalClient("http://127.0.0.1:" + p + "/", "secret");
                object agents = client.Call("POST", "/agents/", new { limit = 1 });
                Assert.Equal("secret", key);
                Assert.Equal("{\"limit\":1}", body);
                Assert.Equal("PC-042", TacticalClient.Str(agents, "hostname"));
                // The path walks through the nested arrays under "disks" and turns the number 1.5
                // into "1.5".
                Assert.Equal("1.5", TacticalClient.Str(agents, "disks", "size"));
                // A key that is missing gives an empty string, not null or an exception.
                Assert.Equal("", TacticalClient.Str(agents, "hostname", "x"));
                Assert.Null(TacticalClient.First(TacticalClient.Parse("[]")));
                // "missing" is not the /agents/ path, so the server answers 404 with a plain-text
                // body.
                Exception e = Assert.Throws<Exception>(() => client.Call("GET", "missing"));
                Assert.Equal("Tactical GET missing: HTTP 404 no such path", e.Message);
                server.Join();
            }
        }
    }
}
