/*
 * Runs WebTransport against a local HttpListener that answers /moved with a 302 and every other
 * path with a five-byte body. It checks that Read and Download accept only a complete 200
 * response, and that they fail differently when the body is longer or shorter than expected.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TelriZo.Launcher.Tests
{
    public sealed class WebTransportTests : InFolder
    {
        [Fact]
        public async Task ReadAndDownloadTakeOnlyAWholeOkBody()
        {
            // Port 0 makes the system choose a free port, which is read and released so the
            // HttpListener can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                Task serving = Task.Run(async () =>
                {
                    while (server.IsListening)
                    {
                        // GetContextAsync throws once the listener is disposed, and that ends the
                        // serving loop.
                        HttpListenerContext context = await server.GetContextAsync();
                        if (context.Request.Url.AbsolutePath == "/moved")
                        {
                            context.Response.StatusCode = 302;
                            context.Response.RedirectLocation = prefix + "body";
                        }
                        else
                        {
                            byte[] hello = Encoding.UTF8.GetBytes("hello");
                            context.Response.ContentLength64 = hello.Length;
                            context.Response.OutputStream.Write(hello, 0, hello.Length);
                        }
                        context.Response.Close();
                    }
                });
                WebTransport web = new WebTransport();
                Uri body = new Uri(prefix + "body"), moved = new Uri(prefix + "moved");
                Assert.Equal("hello", Encoding.UTF8.GetString(await web.Read(body, 5, CancellationToken.None)));
                // A maximum of 4 below the five-byte body gives InvalidDataException.
                await Assert.ThrowsAsync<InvalidDataException>(() => web.Read(body, 4, CancellationToken.None));
                // The redirect is not followed, and a non-200 status fails with IOException.
                await Assert.ThrowsAsync<IOException>(() => web.Read(moved, 5, CancellationToken.None));

                await web.Download(body, At("whole"), 5, n => { }, CancellationToken.None);
                Assert.Equal("hello", File.ReadAllText(At("whole")));
                // A body longer than the expected 4 bytes is InvalidDataException, while one
                // shorter than the expected 6 is IOException, as for a cut-off transfer.
                await Assert.ThrowsAsync<InvalidDataException>(() => web.Download(body, At("longer"), 4, n => { }, CancellationToken.None));
                await Assert.ThrowsAsync<IOException>(() => web.Download(body, At("shorter"), 6, n => { }, CancellationToken.None));
            }
        }
    }
}
