/*
 * Provides a pair of in-memory WebSocket ends for tests. Each send copies its data into the peer's
 * queue as one piece. A receive takes pieces from its own queue and splits a piece across calls
 * when the caller's buffer is smaller. Closing only queues a Close message for the peer and
 * changes the local state.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace RentaZa.Tests;

/// <summary>Bellekte birbirine bağlı iki WebSocket ucu; gönderilen her parça karşıda aynen okunur.</summary>
sealed class BellekSoketi : WebSocket
{
    /// <summary>
    /// Holds the pieces sent by the peer, in order. Take blocks until one arrives or the token is
    /// cancelled.
    /// </summary>
    readonly BlockingCollection<(WebSocketMessageType Tur, byte[] Veri, bool Son)> _gelen = new();
    (WebSocketMessageType Tur, byte[] Veri, bool Son)? _kalan;
    BellekSoketi _karsi = null!;
    WebSocketState _durum = WebSocketState.Open;

    public static (BellekSoketi, BellekSoketi) Cift()
    {
        var a = new BellekSoketi();
        var b = new BellekSoketi();
        a._karsi = b;
        b._karsi = a;
        return (a, b);
    }

    public override WebSocketCloseStatus? CloseStatus => null;
    public override string? CloseStatusDescription => null;
    public override WebSocketState State => _durum;
    public override string? SubProtocol => null;

    public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
    {
        _karsi._gelen.Add((messageType, buffer.ToArray(), endOfMessage));
        return Task.CompletedTask;
    }

    public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // The unread rest of a piece is served before the queue. For example, 10 bytes read into a
        // 4-byte buffer come out as 4, 4 and 2 bytes.
        var (tur, veri, son) = _kalan ?? _gelen.Take(cancellationToken);
        int n = Math.Min(veri.Length, buffer.Count);
        Array.Copy(veri, 0, buffer.Array!, buffer.Offset, n);
        _kalan = n < veri.Length ? (tur, veri.Skip(n).ToArray(), son) : null;
        // EndOfMessage is reported only with the last part of the final piece, so a split piece
        // still reads as one message.
        return new WebSocketReceiveResult(n, tur, son && _kalan is null);
    });

    public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken)
    {
        _durum = WebSocketState.CloseSent;
        _karsi._gelen.Add((WebSocketMessageType.Close, [], true));
        return Task.CompletedTask;
    }

    public override Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken) =>
        CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

    public override void Abort() => _durum = WebSocketState.Aborted;
    public override void Dispose() => _durum = WebSocketState.Closed;
}
