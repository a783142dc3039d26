// Stand-in for the WPF viewer RentaZa.exe, which is not built here (WPF does not run on Mono). It
// speaks the viewer's side of the protocol with the project's own Core code: Hello, Connect with
// SRP (or a plain password), the peer messages of the session, the direct TCP link and the UDP path.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;

namespace RentaZa.Viewer;

/// <summary>Viewer tarafı SRP: tek özel a; her yuva için x, S ve M1.</summary>
public sealed class SrpIstemci
{
    private readonly BigInteger _a;
    public BigInteger A { get; }

    public SrpIstemci()
    {
        var g = SrpParams.Group;
        _a = Srp6Utilities.GeneratePrivateValue(new Sha256Digest(), g.N, g.G, new SecureRandom());
        A = g.G.ModPow(_a, g.N);
    }

    public (BigInteger M1, BigInteger S) Kanit(byte[] salt, string kimlik, string parola, BigInteger b)
    {
        var g = SrpParams.Group;
        var d = new Sha256Digest();
        var x = Srp6Utilities.CalculateX(d, g.N, salt, Encoding.UTF8.GetBytes(kimlik), Encoding.UTF8.GetBytes(parola));
        var u = Srp6Utilities.CalculateU(d, g.N, A, b);
        var k = Srp6Utilities.CalculateK(d, g.N, g.G);
        var s = b.Subtract(g.G.ModPow(x, g.N).Multiply(k).Mod(g.N)).Mod(g.N).ModPow(u.Multiply(x).Add(_a), g.N);
        return (Srp6Utilities.CalculateM1(d, g.N, A, b, s), s);
    }

    public BigInteger M2(BigInteger m1, BigInteger s) => Srp6Utilities.CalculateM2(new Sha256Digest(), SrpParams.Group.N, A, m1, s);
}

/// <summary>Bir ajana bağlanan viewer: bağlantı, oturum mesajları, doğrudan hat ve UDP yolu.</summary>
public sealed class UzakIzleyici : IDisposable
{
    private readonly RentaZaConnection _conn;
    private readonly ConcurrentDictionary<PeerType, BlockingCollection<byte[]>> _gelen = new();
    private readonly ConcurrentDictionary<PeerType, byte> _yolUdp = new();
    private readonly CancellationTokenSource _cts = new();
    private PeerCipher? _sifre;
    private Stream? _dogrudan;
    private UdpClient? _udp;
    private byte[]? _cerez;
    private IPEndPoint? _udpRelay;
    private volatile IPEndPoint? _udpAjan;

    public Guid SessionId { get; private set; }
    public bool Kabul { get; private set; }
    public string? RetNedeni { get; private set; }
    public bool M2Dogru { get; private set; }
    public string? KapanmaNedeni { get; private set; }
    public string? UdpRelayHost { get; private set; }
    public int UdpRelayPort { get; private set; }
    public bool DogrudanHatta => _dogrudan is not null;
    public int UdpPort => _udp is null ? 0 : ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    /// <summary>Bir türün en son hangi yoldan geldiği: "relay", "udp-relay", "udp-direct", "direct".</summary>
    public ConcurrentDictionary<PeerType, string> Yol { get; } = new();

    private UzakIzleyici(RentaZaConnection conn) => _conn = conn;

    public static async Task<UzakIzleyici> SunucuyaBaglanAsync(string sunucu)
    {
        var ws = await SoketKurucu.BaglanAsync(sunucu, false, CancellationToken.None);
        var v = new UzakIzleyici(new RentaZaConnection(ws));
        await v._conn.SendControlAsync(ControlType.Hello, new HelloMessage { Role = ClientRole.Viewer, DisplayName = "viewer" }, default);
        var hos = await v.DenetimBekle(ControlType.Welcome);
        var w = Codec.DecodeControl<WelcomeMessage>(hos);
        v.UdpRelayHost = w.UdpRelayHost;
        v.UdpRelayPort = w.UdpRelayPort;
        return v;
    }

    /// <summary>Bağlanır; SRP'de her yuvanın kanıtını gönderir ve M2'yi denetler.</summary>
    public static async Task<UzakIzleyici> BaglanAsync(string sunucu, string cihaz, string parola, bool duzParola = false,
        string ad = "viewer", TimeSpan? kanitGecikmesi = null, string? bozukA = null)
    {
        var v = await SunucuyaBaglanAsync(sunucu);
        var srp = new SrpIstemci();
        await v._conn.SendControlAsync(ControlType.Connect, new ConnectMessage
        {
            TargetDeviceId = cihaz,
            FromName = ad,
            Password = duzParola ? parola : null,
            SrpA = duzParola ? null : bozukA ?? SrpParams.ToBase64(srp.A),
        }, default);
        var kanitlar = new List<(BigInteger M1, BigInteger S)>();
        while (true)
        {
            var yuk = await v.DenetimBekle(ControlType.SrpChallenge, ControlType.ConnectAccept);
            if (Codec.PeekControlType(yuk) == ControlType.SrpChallenge)
            {
                var ch = Codec.DecodeControl<SrpChallengeMessage>(yuk);
                var proof = new SrpProofMessage { SessionId = ch.SessionId };
                foreach (var slot in ch.Slots)
                {
                    var kimlik = slot.SlotId == "perm" ? cihaz + "|perm" : cihaz;
                    var k = srp.Kanit(Convert.FromBase64String(slot.Salt), kimlik, parola, SrpParams.FromBase64ToBigInteger(slot.ServerB));
                    kanitlar.Add(k);
                    proof.Proofs.Add(new SrpSlotProof { SlotId = slot.SlotId, ClientM1 = SrpParams.ToBase64(k.M1) });
                }
                if (kanitGecikmesi is { } gecikme) await Task.Delay(gecikme);
                await v._conn.SendControlAsync(ControlType.SrpProof, proof, default);
                continue;
            }
            var acc = Codec.DecodeControl<ConnectAcceptMessage>(yuk);
            v.SessionId = Guid.Parse(acc.SessionId);
            v.Kabul = acc.Accepted;
            v.RetNedeni = acc.Reason;
            v.M2Dogru = acc.SrpM2 is { } m2 && kanitlar.Any(k => srp.M2(k.M1, k.S).Equals(SrpParams.FromBase64ToBigInteger(m2)));
            if (!string.IsNullOrEmpty(acc.UdpRelayCookie) && Guid.TryParse(acc.UdpRelayCookie, out var c)) v._cerez = c.ToByteArray();
            if (v.Kabul)
            {
                v._sifre = new PeerCipher(parola, v.SessionId);
                _ = Task.Run(v.OkumaDongusu);
                _ = Task.Run(v.KalpAtisi);
            }
            return v;
        }
    }

    private readonly BlockingCollection<byte[]> _denetim = new();

    private async Task<byte[]> DenetimBekle(params ControlType[] turler)
    {
        while (true)
        {
            if (_denetimOkuyucu is null)
            {
                var f = await _conn.ReceiveFrameAsync(default) ?? throw new IOException("Sunucu bağlantısı kapandı.");
                if (f.Channel == Channel.Control && turler.Contains(Codec.PeekControlType(f.Payload))) return f.Payload;
                if (f.Channel == Channel.Control && Codec.PeekControlType(f.Payload) == ControlType.Error)
                    throw new IOException("Sunucu hatası: " + Codec.DecodeControl<ErrorMessage>(f.Payload).Code);
                continue;
            }
            var yuk = _denetim.Take();
            if (turler.Contains(Codec.PeekControlType(yuk))) return yuk;
        }
    }

    private Task? _denetimOkuyucu;

    private async Task OkumaDongusu()
    {
        _denetimOkuyucu = Task.CompletedTask;
        while (!_cts.IsCancellationRequested)
        {
            RentaZaFrame? f;
            try { f = await _conn.ReceiveFrameAsync(_cts.Token); }
            catch { f = null; }
            if (f is null) { KapanmaNedeni ??= "server-closed"; return; }
            if (f.Value.Channel == Channel.Peer) Isle(f.Value.Payload, "relay");
            else if (Codec.PeekControlType(f.Value.Payload) == ControlType.SessionClosed)
                KapanmaNedeni = Codec.DecodeControl<SessionClosedMessage>(f.Value.Payload).Reason ?? "closed";
            else _denetim.Add(f.Value.Payload);
        }
    }

    private bool Isle(byte[] yuk, string yol)
    {
        if (yuk.Length < 1 || _sifre is null) return false;
        byte[] govde;
        try { govde = _sifre.Decrypt(yuk.AsSpan(1).ToArray()); }
        catch { return false; }
        var tur = (PeerType)yuk[0];
        Yol[tur] = yol;
        Kuyruk(tur).Add(govde);
        return true;
    }

    private BlockingCollection<byte[]> Kuyruk(PeerType tur) => _gelen.GetOrAdd(tur, _ => new BlockingCollection<byte[]>());

    /// <summary>Bu türün sıradaki gövdesi; süre dolarsa null.</summary>
    public byte[]? Al(PeerType tur, int ms = 10_000) => Kuyruk(tur).TryTake(out var b, ms) ? b : null;

    /// <summary>Koşula uyan ilk gövde (uymayanlar atılır); süre dolarsa null.</summary>
    public byte[]? Bekle(PeerType tur, Func<byte[], bool> kosul, int ms = 10_000)
    {
        var son = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < son)
            if (Al(tur, (int)Math.Max(1, (son - DateTime.UtcNow).TotalMilliseconds)) is { } b && kosul(b)) return b;
        return null;
    }

    public void Bosalt(PeerType tur)
    {
        while (Kuyruk(tur).TryTake(out _)) { }
    }

    public void Gonder(PeerType tur, byte[] govde)
    {
        var sifreli = _sifre!.Encrypt(govde);
        var yuk = new byte[1 + sifreli.Length];
        yuk[0] = (byte)tur;
        sifreli.CopyTo(yuk, 1);
        if (_dogrudan is { } hat)
        {
            var b = new byte[4 + yuk.Length];
            BinaryPrimitives.WriteInt32LittleEndian(b, yuk.Length);
            yuk.CopyTo(b, 4);
            lock (hat) { hat.Write(b, 0, b.Length); hat.Flush(); }
            return;
        }
        _conn.SendPeerAsync(SessionId, yuk, default).GetAwaiter().GetResult();
    }

    public void GonderJson<T>(PeerType tur, T mesaj) => Gonder(tur, RentaZaJson.Serialize(mesaj));

    public Task DenetimGonderAsync<T>(ControlType tur, T mesaj) => _conn.SendControlAsync(tur, mesaj, default);

    private async Task KalpAtisi()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { Gonder(PeerType.Heartbeat, []); } catch { }
            try { await Task.Delay(5000, _cts.Token); } catch { return; }
        }
    }

    /// <summary>DirectEndpoint'teki uca TCP ile bağlanır: 16 bayt oturum kimliği, sonra Heartbeat.</summary>
    public bool DogrudanBaglan(int ms = 10_000)
    {
        var govde = Al(PeerType.DirectEndpoint, ms);
        if (govde is null) return false;
        var uc = RentaZaJson.Deserialize<DirectEndpointMessage>(govde);
        foreach (var ip in uc.Ips.Append("127.0.0.1"))
        {
            try
            {
                var tcp = new TcpClient();
                tcp.Connect(ip, uc.Port);
                var akis = tcp.GetStream();
                akis.Write(SessionId.ToByteArray(), 0, 16);
                _dogrudan = akis;
                Gonder(PeerType.Heartbeat, []);
                _ = Task.Run(async () =>
                {
                    byte[]? yuk;
                    while ((yuk = await CerceveOku(akis)) is not null) Isle(yuk, "direct");
                    _dogrudan = null;
                });
                return true;
            }
            catch { }
        }
        return false;
    }

    private static async Task<byte[]?> CerceveOku(Stream s)
    {
        async Task<byte[]?> Oku(int n)
        {
            var b = new byte[n];
            for (int o = 0; o < n;)
            {
                int r;
                try { r = await s.ReadAsync(b, o, n - o); } catch { return null; }
                if (r == 0) return null;
                o += r;
            }
            return b;
        }
        var baslik = await Oku(4);
        return baslik is null ? null : await Oku(BinaryPrimitives.ReadInt32LittleEndian(baslik));
    }

    /// <summary>UDP relay'e çerezle bağlanır; delik=true ise UdpEndpoint ile ajanın delik açmasını ister.</summary>
    public bool UdpBaslat(bool delik)
    {
        if (_cerez is null || string.IsNullOrEmpty(UdpRelayHost)) return false;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        _udpRelay = new IPEndPoint(IPAddress.Parse(UdpRelayHost), UdpRelayPort);
        // Çerezle relay'e bağlanılır, sonra ajana o yoldan bir Heartbeat gider: ajan UDP yolunu açar.
        UdpGonder(_udpRelay, []);
        UdpGonder(_udpRelay, [(byte)PeerType.Heartbeat, .. _sifre!.Encrypt([])]);
        _ = Task.Run(() =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    IPEndPoint? kimden = null;
                    var d = _udp.Receive(ref kimden);
                    if (d.Length < 16) continue;
                    bool relaydan = kimden!.Equals(_udpRelay);
                    if (!relaydan && _udpAjan is null)
                    {
                        // Ajanın delik datagramı: oraya geçerli bir yük ile cevap verilir.
                        _udpAjan = kimden;
                        var hb = _sifre!.Encrypt([]);
                        UdpGonder(kimden, [(byte)PeerType.Heartbeat, .. hb]);
                    }
                    if (d.Length > 16) Isle(d.AsSpan(16).ToArray(), relaydan ? "udp-relay" : "udp-direct");
                }
                catch { return; }
            }
        });
        if (delik) GonderJson(PeerType.UdpEndpoint, new UdpEndpointMessage { Port = UdpPort });
        return true;
    }

    private void UdpGonder(IPEndPoint hedef, byte[] yuk)
    {
        var d = new byte[16 + yuk.Length];
        _cerez!.CopyTo(d, 0);
        yuk.CopyTo(d, 16);
        _udp!.Send(d, d.Length, hedef);
    }

    /// <summary>Yalnız sunucu bağlantısını kapatır (doğrudan hat sürer).</summary>
    public void SunucuyuKapat() => _conn.DisposeAsync().Wait(3000);

    public void Dispose()
    {
        _cts.Cancel();
        try { _dogrudan?.Dispose(); } catch { }
        try { _udp?.Dispose(); } catch { }
        _conn.DisposeAsync().Wait(3000);
    }
}
