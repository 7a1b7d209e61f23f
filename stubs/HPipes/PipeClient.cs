// Stand-in for H.Pipes (not served on NuGet here): the named pipe client members the SSH credentials
// manager calls, over System.IO.Pipes. As with H.Pipes, the client first connects to the named pipe,
// reads the name of the connection pipe the server made for it, then exchanges messages on that
// pipe, each a 4-byte big-endian length followed by the formatter's bytes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes
{
    public sealed class PipeClient<T> : IDisposable
    {
        private readonly string _pipeName;
        private readonly IFormatter _formatter;
        private NamedPipeClientStream _connection;
        private CancellationTokenSource _reading;

        public PipeClient(string pipeName, IFormatter formatter)
        {
            _pipeName = pipeName;
            _formatter = formatter;
        }

        public event EventHandler<ConnectionMessageEventArgs<T>> MessageReceived;

        public event EventHandler<ExceptionEventArgs> ExceptionOccurred;

        public bool IsConnected => _connection != null && _connection.IsConnected;

        public async Task ConnectAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                string connectionName;
                using (var handshake = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    await handshake.ConnectAsync(cancellationToken).ConfigureAwait(false);
                    connectionName = Encoding.UTF8.GetString(await ReadMessageAsync(handshake, cancellationToken).ConfigureAwait(false) ?? new byte[0]);
                }
                _connection = new NamedPipeClientStream(".", connectionName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await _connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
                _reading = new CancellationTokenSource();
                var token = _reading.Token;
                _ = Task.Run(() => ReadLoopAsync(token));
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(ex));
            }
        }

        public async Task WriteAsync(T value, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bytes = _formatter.Serialize(value);
            var length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length));
            await _connection.WriteAsync(length, 0, length.Length, cancellationToken).ConfigureAwait(false);
            await _connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            await _connection.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task ReadLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var bytes = await ReadMessageAsync(_connection, token).ConfigureAwait(false);
                    if (bytes == null)
                        return;
                    MessageReceived?.Invoke(this, new ConnectionMessageEventArgs<T>(_formatter.Deserialize<T>(bytes)));
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(ex));
            }
        }

        /// <summary>
        /// One length-prefixed message; null when the pipe closed.
        /// </summary>
        private static async Task<byte[]> ReadMessageAsync(Stream stream, CancellationToken token)
        {
            var header = await ReadExactlyAsync(stream, 4, token).ConfigureAwait(false);
            if (header == null)
                return null;
            return await ReadExactlyAsync(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0)), token).ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken token)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = await stream.ReadAsync(buffer, read, count - read, token).ConfigureAwait(false);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        public Task DisposeAsync()
        {
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _reading?.Cancel();
            _connection?.Dispose();
            _connection = null;
        }
    }
}
