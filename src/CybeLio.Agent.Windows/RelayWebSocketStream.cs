/*
 * Turns an already open ClientWebSocket into a forward-only Stream. Writes are sent as binary
 * messages of at most 64 KiB each. Reads hand out received binary frames through an internal 64
 * KiB buffer. Two separate semaphores allow one read and one write at the same time while
 * serialising calls of each kind. A Close frame, or a socket that is no longer open, reads as end
 * of stream. The synchronous members block on the asynchronous ones, and disposing the stream
 * disposes the socket.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

internal sealed class RelayWebSocketStream: Stream
{
    private readonly ClientWebSocket socket;
    /// <summary>
    /// Index of the next unread byte in the buffer; once it equals available, the buffer is empty.
    /// </summary>
    private int position;
    /// <summary>
    /// Number of bytes the last receive placed in the buffer.
    /// </summary>
    private int available;
    private readonly SemaphoreSlim sendLock = new(1, 1); private readonly SemaphoreSlim receiveLock = new(1, 1);
    /// <summary>
    /// A message larger than this arrives over several receives, and each one is handed out in turn
    /// without regard to message boundaries.
    /// </summary>
    private readonly byte[] buffer = new byte[64 * 1024];
    internal RelayWebSocketStream(ClientWebSocket socket) { this.socket = socket ?? throw new ArgumentNullException(nameof(socket)); if(socket.State != WebSocketState.Open) throw new IOException("Relay WebSocket no conectado."); }
    public override bool CanRead => socket.State == WebSocketState.Open; public override bool CanWrite => socket.State == WebSocketState.Open; public override bool CanSeek => false; public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() {}
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default)
    {
        // A zero-length read returns at once without waiting for the lock or the socket.
        if(destination.Length==0) return 0;
        await receiveLock.WaitAsync(cancellationToken);
        try
        {
            // This loops so that a zero-length binary frame is skipped instead of being reported
            // as end of stream.
            while(position==available) {
                if(socket.State != WebSocketState.Open) return 0;
                ValueWebSocketReceiveResult result=await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
                if(result.MessageType == WebSocketMessageType.Close) return 0;
                if(result.MessageType != WebSocketMessageType.Binary) throw new IOException("Trama relay no binaria.");
                position=0;available=result.Count;
            }
            // With available 1000, position 600 and a 256-byte destination, 256 bytes are copied
            // and position becomes 856.
            int count=Math.Min(destination.Length, available-position);
            buffer.AsMemory(position, count).CopyTo(destination);
            position+=count;
            return count;
        }
        finally{ receiveLock.Release(); }
    }
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            if(socket.State != WebSocketState.Open) throw new IOException("Relay desconectado.");
            if(data.Length==0) return;
            int offset=0;
            while(offset<data.Length)
            {
                // A 150,000-byte write goes out as 65,536, 65,536 and 18,928 bytes, and each chunk
                // is marked as a complete message.
                int count=Math.Min(64*1024,data.Length-offset);
                offset+=count;
                await socket.SendAsync(data.Slice(offset-count,count), WebSocketMessageType.Binary, true, cancellationToken);
            }
        }
        finally{ sendLock.Release(); }
    }
    /// <summary>
    /// The sync-over-async bridge blocks the calling thread until the frame arrives.
    /// </summary>
    public override int Read(byte[] buffer,int offset,int count)=>ReadAsync(buffer.AsMemory(offset,count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer,int offset,int count)=>WriteAsync(buffer.AsMemory(offset,count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken)=>ReadAsync(buffer.AsMemory(offset,count),cancellationToken).AsTask();
    public override Task WriteAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken)=>WriteAsync(buffer.AsMemory(offset,count),cancellationToken).AsTask();
    public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException(); public override void SetLength(long value)=>throw new NotSupportedException();
    protected override void Dispose(bool disposing) { if(disposing) { socket.Dispose(); sendLock.Dispose(); receiveLock.Dispose(); } base.Dispose(disposing); }
}
