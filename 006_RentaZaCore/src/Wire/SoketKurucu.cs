using System.Net;
using System.Net.WebSockets;

namespace RentaZa.Core.Wire;

public static class SoketKurucu
{
    /// <summary>Bağlı bir WebSocket döner; allowInsecureTls ile sunucu sertifikası denetlenmez.</summary>
    public static async Task<ClientWebSocket> BaglanAsync(string url, bool allowInsecureTls, CancellationToken ct)
    {
        if (allowInsecureTls)
            ServicePointManager.ServerCertificateValidationCallback = (_, _, _, _) => true;
        var ws = new ClientWebSocket();
        try
        {
            await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
            return ws;
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }
}
