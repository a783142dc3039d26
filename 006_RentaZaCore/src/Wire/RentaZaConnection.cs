using System.Net.WebSockets;
using RentaZa.Core.Protocol;

namespace RentaZa.Core.Wire;

/// <summary>Sunucuyla tek WebSocket bağlantısı; her ikili mesaj bir <see cref="RentaZaFrame"/>.</summary>
public sealed class RentaZaConnection
{
    private readonly WebSocket _ws;
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);
    private int _kapandi;

    public RentaZaConnection(WebSocket ws) => _ws = ws;

    public Task SendControlAsync<T>(ControlType type, T message, CancellationToken ct) =>
        SendFrameAsync(new RentaZaFrame(Channel.Control, Guid.Empty, Codec.EncodeControl(type, message)), ct);

    public Task SendPeerAsync(Guid sessionId, byte[] payload, CancellationToken ct) =>
        SendFrameAsync(new RentaZaFrame(Channel.Peer, sessionId, payload), ct);

    private async Task SendFrameAsync(RentaZaFrame frame, CancellationToken ct)
    {
        var veri = Codec.EncodeFrame(frame);
        await _gonderKilidi.WaitAsync(ct).ConfigureAwait(false);
        // Süren bir gönderimi iptal etmek bütün soketi düşürür; iptal yalnız sıra beklerken geçerlidir.
        try { await _ws.SendAsync(new ArraySegment<byte>(veri), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false); }
        finally { _gonderKilidi.Release(); }
    }

    /// <summary>Bağlantı kapandığında null döner; parçalı mesajları birleştirir.</summary>
    public async Task<RentaZaFrame?> ReceiveFrameAsync(CancellationToken ct)
    {
        var tampon = new byte[64 * 1024];
        using var mesaj = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult r;
            try { r = await _ws.ReceiveAsync(new ArraySegment<byte>(tampon), ct).ConfigureAwait(false); }
            catch when (Volatile.Read(ref _kapandi) != 0) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            mesaj.Write(tampon, 0, r.Count);
            if (!r.EndOfMessage) continue;
            // Metin mesajları protokolde yok; atlanır.
            if (r.MessageType == WebSocketMessageType.Binary) return Codec.DecodeFrame(mesaj.ToArray());
            mesaj.SetLength(0);
        }
    }

    /// <summary>Bağlantıyı kapatır; birden çok çağrı zararsızdır.</summary>
    public async Task DisposeAsync()
    {
        if (Interlocked.Exchange(ref _kapandi, 1) != 0) return;
        try
        {
            using var cts = new CancellationTokenSource(2000);
            await _gonderKilidi.WaitAsync(cts.Token).ConfigureAwait(false);
            try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token).ConfigureAwait(false); }
            finally { _gonderKilidi.Release(); }
        }
        catch { }
        try { _ws.Abort(); } catch { }
        try { _ws.Dispose(); } catch { }
    }
}
