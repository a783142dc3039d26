/*
 * Accepts direct TCP connections on a port the system picks and hands each one to the session
 * whose 16-byte id arrives first. Start binds the listener, publishes the port through the static
 * Port property and starts an accept loop. Each client is handled on its own task, which reads
 * exactly 16 bytes and looks the Guid up through the supplied function. It then either passes the
 * stream to that session or disposes the client. Dispose clears the listener field, and that ends
 * the loop.
 */
using System.Net;
using System.Net.Sockets;
using RentaZa.Agent.Session;

namespace RentaZa.Agent.Direct;

/// <summary>
/// Doğrudan TCP hattı (P2P): istemci 16 bayt oturum kimliği, sonra [int uzunluk][eş yükü] çerçeveleri gönderir.
/// Bilinmeyen oturum kapatılır.
/// </summary>
public sealed class DirectListener : IDisposable
{
    private readonly Func<Guid, AgentSession?> _oturumBul;
    private TcpListener? _dinleyici;

    /// <summary>Dinlenen port (DirectEndpoint mesajında bildirilir).</summary>
    public static int Port { get; private set; }

    public DirectListener(Func<Guid, AgentSession?> oturumBul) => _oturumBul = oturumBul;

    public void Start()
    {
        // Port 0 makes the system choose a free port, which is read back right after Start.
        _dinleyici = new TcpListener(IPAddress.Any, 0);
        _dinleyici.Start();
        Port = ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
        _ = Task.Run(KabulDongusu);
    }

    private async Task KabulDongusu()
    {
        while (_dinleyici is { } d)
        {
            TcpClient istemci;
            try { istemci = await d.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                var akis = istemci.GetStream();
                try
                {
                    var kimlik = new byte[16];
                    for (int o = 0; o < 16;)
                    {
                        int n = await akis.ReadAsync(kimlik, o, 16 - o);
                        if (n == 0) throw new EndOfStreamException();
                        o += n;
                    }
                    // On a match the client is not disposed here, because the stream now belongs
                    // to the session. A short read, an exception or an unknown id all fall through
                    // to the Dispose below.
                    if (_oturumBul(new Guid(kimlik)) is { } s) { istemci.NoDelay = true; s.DogrudanBagla(akis); return; }
                }
                catch { }
                istemci.Dispose();
            });
        }
    }

    public void Dispose()
    {
        // The field is nulled before Stop, so the loop's pattern check fails. The accept that Stop
        // aborts throws into the catch that returns.
        var d = _dinleyici;
        _dinleyici = null;
        try { d?.Stop(); } catch { }
    }
}
