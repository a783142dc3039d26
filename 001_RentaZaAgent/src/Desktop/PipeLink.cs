/*
 * Sends and receives framed messages over a stream, each frame being a four-byte little-endian
 * length, one type byte and then the body. Writers share a semaphore so frames from concurrent
 * callers stay whole, while reads build each frame from repeated partial reads.
 */
using System;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;

namespace RentaZa.Agent.Desktop {
    public sealed class PipeLink : IDisposable {
        readonly System.IO.Stream _stream;
        readonly SemaphoreSlim _sendLock = new(1, 1);
        public PipeLink(System.IO.Stream stream) => _stream = stream;

        public async Task WriteAsync(PipeMsg type, ReadOnlyMemory<byte> body, CancellationToken ct = default) {
            var header = new byte[5];
            // The length counts the type byte too, so a 10-byte body is sent with length 11.
            BinaryPrimitives.WriteInt32LittleEndian(header, 1 + body.Length);
            header[4] = (byte)type;
            // Holding the lock across header, body and flush keeps another writer's bytes from
            // landing between them.
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try {
                await _stream.WriteAsync(header, ct).ConfigureAwait(false);
                if (!body.IsEmpty) await _stream.WriteAsync(body, ct).ConfigureAwait(false);
                await _stream.FlushAsync(ct).ConfigureAwait(false);
            } finally { _sendLock.Release(); }
        }

        // null = connection closed
        public async Task<(PipeMsg Type, byte[] Body)?> ReadAsync(CancellationToken ct = default) {
            var header = new byte[5];
            if (!await ReadExactAsync(header, ct).ConfigureAwait(false)) return null;
            int len = BinaryPrimitives.ReadInt32LittleEndian(header);
            var type = (PipeMsg)header[4];
            int bodyLen = len - 1;
            // Negative lengths or bodies over 64 MiB are reported as a closed connection instead
            // of being allocated.
            if (bodyLen < 0 || bodyLen > 64 * 1024 * 1024) return null;
            var body = new byte[bodyLen];
            if (bodyLen > 0 && !await ReadExactAsync(body, ct).ConfigureAwait(false)) return null;
            return (type, body);
        }

        async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken ct) {
            int off = 0;
            while (off < buffer.Length) {
                int n;
                try { n = await _stream.ReadAsync(buffer.AsMemory(off), ct).ConfigureAwait(false); }
                catch { return false; }
                // A zero-byte read means the stream ended partway through the buffer; read
                // exceptions are reported the same way.
                if (n == 0) return false;
                off += n;
            }
            return true;
        }

        /// <summary>
        /// The link owns the stream and disposes it along with the lock.
        /// </summary>
        public void Dispose() { _sendLock.Dispose(); _stream.Dispose(); }
    }
}
