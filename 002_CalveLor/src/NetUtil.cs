/*
 * Opens the TLS connections to the central server and observes fire-and-forget tasks. The server's
 * endpoint is named by each caller; the CALVELOR_SERVER setting (host:port) points every connection
 * at another server, such as a test server on this machine.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLor
{
    internal sealed class TlsConnection : IDisposable
    {
        public TlsConnection(TcpClient client, Stream stream) { Client = client; Stream = stream; }
        public TcpClient Client { get; }
        public Stream Stream { get; }

        public void Dispose()
        {
            try { Stream.Dispose(); } catch { }
            try { Client.Close(); } catch { }
        }
    }

    internal static class NetUtil
    {
        public static async Task<TlsConnection> ConnectTlsAsync(string host, int port, CancellationToken token)
        {
            ApplyServerSetting(ref host, ref port);
            var client = new TcpClient { NoDelay = true };
            try
            {
                // ConnectAsync takes no token on net48, so cancellation closes the socket instead.
                using (token.Register(() => client.Close()))
                {
                    await client.ConnectAsync(host, port).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    var ssl = new SslStream(client.GetStream(), false);
                    await ssl.AuthenticateAsClientAsync(host).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    return new TlsConnection(client, ssl);
                }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                client.Close();
                throw new OperationCanceledException(token);
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        /// <summary>CALVELOR_SERVER=host:port, when set, replaces the endpoint a caller names.</summary>
        public static void ApplyServerSetting(ref string host, ref int port)
        {
            string setting = Environment.GetEnvironmentVariable("CALVELOR_SERVER");
            int colon = string.IsNullOrEmpty(setting) ? -1 : setting.LastIndexOf(':');
            if (colon > 0)
            {
                host = setting.Substring(0, colon);
                port = int.Parse(setting.Substring(colon + 1));
            }
        }

        public static void Ignore(Task task)
        {
            if (task == null) return;
            task.ContinueWith(t => AppLog.Error("백그라운드 작업 실패", t.Exception.GetBaseException()),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
