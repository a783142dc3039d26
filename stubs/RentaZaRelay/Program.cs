// Stand-in for the RentaZa relay server, which is not part of this repository. It registers agents,
// relays viewer connections and SRP messages, forwards peer frames by session id and, with
// --udp-port, runs the cookie-bound UDP relay. Its own small frame and JSON code (it cannot load the
// net48 assemblies). Usage: RentaZaRelay --port 18080 [--udp-port 18081]
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

int port = 18080, udpPort = 0;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--udp-port") udpPort = int.Parse(args[i + 1]);
}
var relay = new Relay(udpPort);
await relay.RunAsync(port);

sealed class Baglanti(WebSocket ws, string uzakIp)
{
    public readonly WebSocket Ws = ws;
    public readonly string UzakIp = uzakIp;
    public readonly SemaphoreSlim Kilit = new(1, 1);
    public string? CihazId;
    public bool Ajan;

    public async Task GonderAsync(byte[] veri)
    {
        await Kilit.WaitAsync();
        try { await Ws.SendAsync(veri, WebSocketMessageType.Binary, true, CancellationToken.None); }
        catch { }
        finally { Kilit.Release(); }
    }
}

sealed class Cihaz
{
    public required string AuthKey;
    public string MakineDamgasi = "";
    public Baglanti? Baglanti;
}

sealed class Oturum
{
    public required string CihazId;
    public required Baglanti Viewer;
    public string? Cerez;
}

sealed class Relay(int udpPort)
{
    // ControlType: Hello=1 Welcome Heartbeat Connect IncomingConnect SrpChallenge SrpProof ConnectAccept SessionClosed Error WakeOnLan
    const byte Hello = 1, Welcome = 2, Connect = 4, IncomingConnect = 5, SrpChallenge = 6, SrpProof = 7, ConnectAccept = 8, SessionClosed = 9, Error = 10, WakeOnLan = 11;
    readonly ConcurrentDictionary<string, Cihaz> _cihazlar = new();
    readonly ConcurrentDictionary<Guid, Oturum> _oturumlar = new();
    readonly ConcurrentDictionary<string, IPEndPoint[]> _udpBaglar = new();
    UdpClient? _udp;

    static void Log(string s) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}");

    public async Task RunAsync(int port)
    {
        if (udpPort > 0)
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
            _ = Task.Run(UdpDongusu);
        }
        var dinleyici = new HttpListener();
        dinleyici.Prefixes.Add($"http://127.0.0.1:{port}/ws/");
        dinleyici.Start();
        Log($"relay dinliyor: ws://127.0.0.1:{port}/ws" + (udpPort > 0 ? $" udp={udpPort}" : ""));
        while (true)
        {
            var ctx = await dinleyici.GetContextAsync();
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            _ = Task.Run(async () =>
            {
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                await BaglantiDongusu(new Baglanti(ws, ctx.Request.RemoteEndPoint.Address.ToString()));
            });
        }
    }

    static byte[] Cerceve(byte kanal, Guid oturum, byte[] yuk)
    {
        var b = new byte[17 + yuk.Length];
        b[0] = kanal;
        oturum.ToByteArray().CopyTo(b, 1);
        yuk.CopyTo(b, 17);
        return b;
    }

    static byte[] Denetim(byte tur, JsonObject mesaj)
    {
        var json = Encoding.UTF8.GetBytes(mesaj.ToJsonString());
        var yuk = new byte[1 + json.Length];
        yuk[0] = tur;
        json.CopyTo(yuk, 1);
        return Cerceve(0, Guid.Empty, yuk);
    }

    async Task BaglantiDongusu(Baglanti b)
    {
        var tampon = new byte[64 * 1024];
        using var mesaj = new MemoryStream();
        try
        {
            while (b.Ws.State == WebSocketState.Open)
            {
                var r = await b.Ws.ReceiveAsync(tampon, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                mesaj.Write(tampon, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var veri = mesaj.ToArray();
                mesaj.SetLength(0);
                if (veri.Length < 18) continue;
                try { await Isle(b, veri); }
                catch (Exception ex) { Log($"mesaj işlenemedi: {ex.Message}"); }
            }
        }
        catch { }
        await Koptu(b);
        // Kapanan bağlantının soketi bırakılır (yoksa CLOSE-WAIT'te kalır).
        b.Ws.Dispose();
    }

    async Task Isle(Baglanti b, byte[] veri)
    {
        var oturumId = new Guid(veri.AsSpan(1, 16));
        var yuk = veri.AsSpan(17).ToArray();
        if (veri[0] == 1)
        {
            // Eş çerçevesi: oturumun öbür ucuna aynen.
            if (_oturumlar.TryGetValue(oturumId, out var o) && OburUc(o, b) is { } hedef) await hedef.GonderAsync(veri);
            return;
        }
        var m = JsonNode.Parse(Encoding.UTF8.GetString(yuk, 1, yuk.Length - 1))!.AsObject();
        switch (yuk[0])
        {
            case Hello: await Merhaba(b, m); break;
            case Connect: await Baglan(b, m); break;
            case SrpChallenge or ConnectAccept or SrpProof:
                if (!Guid.TryParse((string?)m["SessionId"], out var sid) || !_oturumlar.TryGetValue(sid, out var ot)) return;
                if (yuk[0] == ConnectAccept)
                {
                    bool kabul = (bool?)m["Accepted"] ?? false;
                    if (ot.Cerez is not null) m["UdpRelayCookie"] = ot.Cerez;
                    if (!kabul) _oturumlar.TryRemove(sid, out _);
                    Log($"oturum {sid}: {(kabul ? "kabul" : "ret: " + (string?)m["Reason"])}");
                }
                if (OburUc(ot, b) is { } obur) await obur.GonderAsync(Denetim(yuk[0], m));
                break;
            case SessionClosed:
                if (Guid.TryParse((string?)m["SessionId"], out var kid) && _oturumlar.TryRemove(kid, out var kapanan))
                {
                    Log($"oturum {kid} kapandı ({(string?)m["Reason"]})");
                    if (OburUc(kapanan, b) is { } karsi) await karsi.GonderAsync(Denetim(SessionClosed, m));
                }
                break;
            case WakeOnLan:
                if (_cihazlar.TryGetValue((string?)m["TargetDeviceId"] ?? "", out var hedefCihaz) && hedefCihaz.Baglanti is { } hb)
                {
                    Log($"wake-on-lan → {(string?)m["TargetDeviceId"]} ({(string?)m["MacAddress"]})");
                    await hb.GonderAsync(Denetim(WakeOnLan, m));
                }
                break;
        }
    }

    Baglanti? OburUc(Oturum o, Baglanti b) =>
        b == o.Viewer ? (_cihazlar.TryGetValue(o.CihazId, out var c) ? c.Baglanti : null) : o.Viewer;

    async Task Merhaba(Baglanti b, JsonObject m)
    {
        var id = (string?)m["DeviceId"] ?? "";
        if ((int?)m["Role"] != 0)
        {
            Log("viewer bağlandı");
            await b.GonderAsync(Denetim(Welcome, new JsonObject { ["DeviceId"] = "", ["UdpRelayHost"] = udpPort > 0 ? "127.0.0.1" : null, ["UdpRelayPort"] = udpPort }));
            return;
        }
        var anahtar = (string?)m["AuthKey"] ?? "";
        var damga = (string?)m["MachineStamp"] ?? "";
        var cihaz = _cihazlar.GetOrAdd(id, _ => new Cihaz { AuthKey = anahtar, MakineDamgasi = damga });
        if (cihaz.AuthKey != anahtar)
        {
            Log($"ajan {id}: yanlış AuthKey");
            await b.GonderAsync(Denetim(Error, new JsonObject { ["Code"] = "bad-auth", ["Message"] = "Kimlik doğrulanamadı." }));
            await b.Ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "bad-auth", CancellationToken.None);
            return;
        }
        if (cihaz.Baglanti is { Ws.State: WebSocketState.Open } && cihaz.MakineDamgasi != damga)
        {
            Log($"ajan {id}: başka makinede de çevrimiçi (klon)");
            await b.GonderAsync(Denetim(Error, new JsonObject { ["Code"] = "id-cloned", ["Message"] = "Bu kimlik başka bir makinede kullanılıyor." }));
            return;
        }
        cihaz.MakineDamgasi = damga;
        cihaz.Baglanti = b;
        b.CihazId = id;
        b.Ajan = true;
        Log($"ajan kaydoldu: {id} ({(string?)m["DisplayName"]}, mac {(string?)m["MacAddress"]})");
        await b.GonderAsync(Denetim(Welcome, new JsonObject
        {
            ["DeviceId"] = id,
            ["UdpRelayHost"] = udpPort > 0 ? "127.0.0.1" : null,
            ["UdpRelayPort"] = udpPort,
        }));
    }

    async Task Baglan(Baglanti viewer, JsonObject m)
    {
        var hedef = (string?)m["TargetDeviceId"] ?? "";
        var sid = Guid.NewGuid();
        if (!_cihazlar.TryGetValue(hedef, out var c) || c.Baglanti is not { } ajan)
        {
            Log($"bağlantı isteği: {hedef} çevrimdışı");
            await viewer.GonderAsync(Denetim(ConnectAccept, new JsonObject { ["SessionId"] = sid.ToString(), ["Accepted"] = false, ["Reason"] = "offline" }));
            return;
        }
        var o = new Oturum { CihazId = hedef, Viewer = viewer, Cerez = udpPort > 0 ? Guid.NewGuid().ToString("N") : null };
        _oturumlar[sid] = o;
        Log($"bağlantı isteği: {(string?)m["FromName"]} → {hedef} (oturum {sid})");
        await ajan.GonderAsync(Denetim(IncomingConnect, new JsonObject
        {
            ["SessionId"] = sid.ToString(),
            ["FromName"] = (string?)m["FromName"] ?? "",
            ["Password"] = (string?)m["Password"],
            ["SrpA"] = (string?)m["SrpA"],
            ["UdpRelayCookie"] = o.Cerez,
            ["PeerPublicIp"] = viewer.UzakIp,
        }));
    }

    async Task Koptu(Baglanti b)
    {
        if (b.Ajan)
        {
            Log($"ajan koptu: {b.CihazId}");
            if (b.CihazId is { } id && _cihazlar.TryGetValue(id, out var c) && c.Baglanti == b) c.Baglanti = null;
            return;
        }
        foreach (var (sid, o) in _oturumlar)
        {
            if (o.Viewer != b || !_oturumlar.TryRemove(sid, out _)) continue;
            Log($"viewer koptu: oturum {sid}");
            if (OburUc(o, b) is { } ajan)
                await ajan.GonderAsync(Denetim(SessionClosed, new JsonObject { ["SessionId"] = sid.ToString(), ["Reason"] = "peer-disconnected" }));
        }
    }

    // [16 bayt çerez][yük]: gönderen o çereze bağlanır; yük, aynı çereze bağlı öbür uca gider.
    async Task UdpDongusu()
    {
        while (true)
        {
            var r = await _udp!.ReceiveAsync();
            if (r.Buffer.Length < 16) continue;
            var cerez = new Guid(r.Buffer.AsSpan(0, 16)).ToString("N");
            var uclar = _udpBaglar.AddOrUpdate(cerez, [r.RemoteEndPoint], (_, eski) =>
                eski.Contains(r.RemoteEndPoint) ? eski : eski.Append(r.RemoteEndPoint).TakeLast(2).ToArray());
            if (r.Buffer.Length == 16) continue;
            foreach (var u in uclar)
                if (!u.Equals(r.RemoteEndPoint)) await _udp.SendAsync(r.Buffer, r.Buffer.Length, u);
        }
    }
}
