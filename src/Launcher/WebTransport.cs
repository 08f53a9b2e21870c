/*
 * Fetches HTTP resources either into memory with a byte cap or to a file whose exact length is
 * known beforehand. Both paths build their request through the same helper and link the caller's
 * token to a 30-second timer. Cancelling that linked token aborts the request. Any response whose
 * status is not 200 is rejected with an IOException.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TelriZo.Launcher
{
    public sealed class WebTransport : ITransport
    {
        private HttpWebRequest Request(Uri url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Both values are milliseconds: Timeout covers getting the response, and
            // ReadWriteTimeout covers each stream read.
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "TelriZoWindowsLauncher/1.0";
            // A redirect is returned rather than followed, so its non-200 status fails the check
            // below.
            request.AllowAutoRedirect = false;
            // Responses are neither served from nor stored in the local cache.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        public async Task<byte[]> Read(Uri url, int maximum, CancellationToken token)
        {
            using(CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The timer is never reset here, so the whole fetch, body included, gets 30
                // seconds.
                linked.CancelAfter(30000);
                token = linked.Token;
                HttpWebRequest request = Request(url);
                // GetResponseAsync takes no token, so aborting the request is the only way
                // cancellation can interrupt it.
                using(token.Register(request.Abort))
                using(HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                using(Stream input = response.GetResponseStream())
                using(MemoryStream output = new MemoryStream())
                {
                    if(response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new IOException("Máy chủ cập nhật chưa sẵn sàng.");
                    }
                    byte[] buffer = new byte[65536];
                    for(int read; (read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0;)
                    {
                        // The cap is checked before writing, so the buffer never exceeds maximum:
                        // with maximum 100000, a second 65536-byte chunk makes 131072 and throws.
                        if(output.Length + read > maximum)
                        {
                            throw new InvalidDataException("Danh sách cập nhật quá lớn.");
                        }
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }

        public async Task Download(Uri url, string output, long length, Action<long> progress, CancellationToken token)
        {
            using(CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                linked.CancelAfter(30000);
                token = linked.Token;
                HttpWebRequest request = Request(url);
                using(token.Register(request.Abort))
                using(HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                using(Stream input = response.GetResponseStream())
                using(FileStream file = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                {
                    if(response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new IOException("Không tải được gói cập nhật.");
                    }
                    byte[] buffer = new byte[131072];
                    long total = 0;
                    for(int read; (read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0;)
                    {
                        total += read;
                        // Extra bytes fail immediately; with length 0, any byte at all throws.
                        if(total > length)
                        {
                            throw new InvalidDataException("Sai kích thước gói cập nhật.");
                        }
                        await file.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        // Progress receives the cumulative byte count, not the size of this chunk.
                        progress(total);
                        // Restarting the timer after each chunk makes it an idle timeout, so long
                        // downloads continue while data keeps arriving.
                        linked.CancelAfter(30000);
                    }
                    // A body that ends early fails here: with length 1000, a stream ending at 800
                    // bytes throws.
                    if(total != length)
                    {
                        throw new IOException("Gói cập nhật chưa tải đủ. Hãy thử lại.");
                    }
                }
            }
        }
    }
}
