using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AldeVel.Transport
{
    /// <summary>One loopback connection to the helper process: a request line, then its reply line or frame packet.</summary>
    sealed class HelperChannel : IDisposable
    {
        readonly TcpClient client;
        readonly byte[] buffer = new byte[65536];
        int start, end;

        HelperChannel(TcpClient client) { this.client = client; }

        public Stream Stream { get { return client.GetStream(); } }

        public static async Task<HelperChannel> Open(int port)
        {
            TcpClient client = new TcpClient { NoDelay = true };
            try { await client.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false); }
            catch (SocketException e) { client.Close(); throw new IOException("The AldeVel helper is not reachable: " + e.Message, e); }
            return new HelperChannel(client);
        }

        public Task WriteLine(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            return Stream.WriteAsync(bytes, 0, bytes.Length);
        }

        public async Task<string> ReadLine(int limit)
        {
            MemoryStream line = new MemoryStream();
            while (true)
            {
                int newline = Array.IndexOf(buffer, (byte)'\n', start, end - start);
                int take = (newline < 0 ? end : newline) - start;
                if (line.Length + take > limit) throw new IOException("The AldeVel helper reply is too large.");
                line.Write(buffer, start, take);
                start += take;
                if (newline >= 0) { start++; return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length); }
                if (!await Fill().ConfigureAwait(false)) throw new IOException("The AldeVel helper closed the connection.");
            }
        }

        /// <summary>A stream that reads what is already buffered first, then the connection.</summary>
        public Stream Reader { get { return new BufferedReader(this); } }

        async Task<bool> Fill()
        {
            start = 0;
            end = await Stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            return end > 0;
        }

        public void Dispose() { client.Close(); }

        sealed class BufferedReader : Stream
        {
            readonly HelperChannel channel;
            public BufferedReader(HelperChannel channel) { this.channel = channel; }
            public override async Task<int> ReadAsync(byte[] target, int offset, int count, System.Threading.CancellationToken token)
            {
                if (channel.start == channel.end && !await channel.Fill().ConfigureAwait(false)) return 0;
                int take = Math.Min(count, channel.end - channel.start);
                Buffer.BlockCopy(channel.buffer, channel.start, target, offset, take);
                channel.start += take;
                return take;
            }
            public override int Read(byte[] target, int offset, int count) { return ReadAsync(target, offset, count).GetAwaiter().GetResult(); }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] source, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
