using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RentaZa.Agent.Approval;
using RentaZa.Agent.Capture;
using RentaZa.Agent.Desktop;
using RentaZa.Agent.Diagnostics;
using RentaZa.Agent.Direct;
using RentaZa.Agent.Recording;
using RentaZa.Agent.Transfer;
using RentaZa.Core;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using RentaZa.Core.Wire.Nat;

namespace RentaZa.Agent.Session;

/// <summary>
/// Kabul edilmiş bir gelen oturum: eş mesajlarını (şifreli) çözer ve yönlendirir; ekranı,
/// sohbeti, dosya aktarımını ve panoyu viewer'a taşır. Yol: doğrudan hat, UDP ya da sunucu.
/// </summary>
public sealed class AgentSession : IDisposable
{
    private const int UdpSiniri = 60000;
    private const int ParcaBoyu = 64 * 1024;

    private readonly Guid _sid;
    private volatile RentaZaConnection _conn;
    private readonly PeerCipher _sifre;
    private readonly SharedScreen _ekran;
    private readonly bool _kayitIstendi;
    private readonly CancellationTokenSource _cts = new();
    private long _sonDuyulan = Environment.TickCount64;
    private int _kapandi;

    private SessionRecorder? _kaydedici;
    private ChatWindow? _sohbet;

    // Doğrudan hat (TCP): [int uzunluk][eş yükü].
    private volatile Stream? _dogrudan;
    private readonly SemaphoreSlim _dogrudanKilit = new(1, 1);

    // UDP: relay çerezi, relay ucu ve delik açılmış karşı uç.
    private readonly byte[]? _cerez;
    private readonly string? _udpHost;
    private readonly int _udpPort;
    private readonly string? _karsiGenelIp;
    private volatile IPEndPoint? _udpRelay;
    // UDP yolu, viewer'dan o yoldan geçerli bir yük gelince açılır.
    private volatile IPEndPoint? _udpHedef;
    private volatile IPEndPoint? _delikAdayi;
    private Timer? _udpZamanlayici;

    private readonly ConcurrentDictionary<string, string[]> _yerelPanoYollari = new();
    private readonly ConcurrentDictionary<string, byte> _karsiPanolari = new();
    private readonly ConcurrentDictionary<Guid, GelenDosya> _gelen = new();
    private readonly ConcurrentDictionary<Guid, GidenDosya> _giden = new();

    public event Action<string, string, string>? FileActivity;

    public AgentSession(Guid sid, RentaZaConnection conn, string accessPassword, SharedScreen shared, bool record,
        string? udpCookie, string? udpRelayHost, int udpRelayPort, string? peerPublicIp)
    {
        _sid = sid;
        _conn = conn;
        _sifre = new PeerCipher(accessPassword, sid);
        _ekran = shared;
        _kayitIstendi = record;
        if (!string.IsNullOrEmpty(udpCookie) && Guid.TryParse(udpCookie, out var c)) _cerez = c.ToByteArray();
        _udpHost = udpRelayHost;
        _udpPort = udpRelayPort;
        _karsiGenelIp = peerPublicIp;
    }

    /// <summary>Doğrudan hat açık: sunucu koparsa da oturum sürer.</summary>
    public bool P2pKalici => _dogrudan is not null;
    /// <summary>30 sn boyunca viewer'dan hiçbir şey gelmedi.</summary>
    public bool PeerSilent => Environment.TickCount64 - Interlocked.Read(ref _sonDuyulan) > 30_000;
    internal bool SesIstiyor { get; private set; }

    public void Start()
    {
        if (_kayitIstendi)
        {
            try { _kaydedici = new SessionRecorder(_sid); }
            catch (Exception ex) { CaptureLog.Write("Oturum kaydı başlatılamadı: " + ex.Message.Split('\n')[0]); }
        }
        _ekran.Abone(this);
        BilgiGonder();
        Gonder(PeerType.DirectEndpoint, RentaZaJson.Serialize(new DirectEndpointMessage
        {
            Ips = NetworkInfo.GetAllUsableLocalIPv4s().ToArray(),
            Port = DirectListener.Port,
        }));
        UdpBaslat();
    }

    public void SunucuBaglantisiniGuncelle(RentaZaConnection conn) => _conn = conn;

    // ================= Gönderme =================

    private void Gonder(PeerType tur, byte[] govde)
    {
        if (Volatile.Read(ref _kapandi) != 0) return;
        try { _kaydedici?.Yaz(tur, govde); } catch { }
        var sifreli = _sifre.Encrypt(govde);
        var yuk = new byte[1 + sifreli.Length];
        yuk[0] = (byte)tur;
        sifreli.CopyTo(yuk, 1);
        try
        {
            if (_dogrudan is { } hat && DogrudanYaz(hat, yuk)) return;
            if (_udpHedef is { } hedef && _cerez is not null && yuk.Length <= UdpSiniri
                && tur is PeerType.Tile or PeerType.Video or PeerType.Parca or PeerType.AudioPcm)
            {
                UdpGonder(hedef, yuk);
                return;
            }
            _conn.SendPeerAsync(_sid, yuk, _cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CaptureLog.Write($"Oturum {_sid}: {tur} gönderilemedi: {ex.Message.Split('\n')[0]}");
        }
        catch (OperationCanceledException) { }
    }

    private Task GonderAsync(PeerType tur, byte[] govde) => Task.Run(() => Gonder(tur, govde));

    internal void BilgiGonder()
    {
        var k = _ekran.Kanal;
        Gonder(PeerType.Info, InfoCodec.Encode(k.Generation, k.ActiveMonitor, k.Monitors));
    }

    internal void KaroGonder(IReadOnlyList<ScreenTile> karolar)
    {
        foreach (var t in karolar) Gonder(PeerType.Tile, DesktopGovde.Karo(t));
    }

    internal void VideoGonder(IReadOnlyList<VideoPacket> paketler, IReadOnlyList<ScreenTile> parcalar)
    {
        foreach (var p in paketler) Gonder(PeerType.Video, DesktopGovde.Video(p));
        foreach (var t in parcalar) Gonder(PeerType.Parca, DesktopGovde.Karo(t));
    }

    internal void ImlecGonder(int sekil) => Gonder(PeerType.CursorShape, DesktopGovde.Int(sekil));
    internal void GizlilikGonder(bool acik) => Gonder(PeerType.PrivacyState, [acik ? (byte)1 : (byte)0]);
    internal void SesGonder(byte[] pcm) => Gonder(PeerType.AudioPcm, pcm);

    internal void PanoGonder(ClipboardCapture c)
    {
        if (c.Announce.ClipId is { } id && c.LocalPaths.Length > 0) _yerelPanoYollari[id] = c.LocalPaths;
        Gonder(PeerType.ClipCapture, ClipPipe.EncodeApply(c.Announce, c.EagerData));
    }

    internal bool PanoSahibiMi(string clipId) => _karsiPanolari.ContainsKey(clipId);
    internal void PanoCek(ClipRequestMessage r) => Gonder(PeerType.ClipPull, RentaZaJson.Serialize(r));

    public Task BildirAsync(string tur, string metin) =>
        GonderAsync(PeerType.Notify, RentaZaJson.Serialize(new NotifyMessage { Tur = tur, Metin = metin }));

    public Task SohbetGonder(string text) =>
        GonderAsync(PeerType.Chat, RentaZaJson.Serialize(new ChatMessage { From = Environment.MachineName, Text = text }));

    public void SohbetiAc() => Sohbet().OneGetir();

    private ChatWindow Sohbet()
    {
        lock (_cts)
            return _sohbet is { Kapali: false } s ? s : _sohbet = new ChatWindow(metin => _ = SohbetGonder(metin));
    }

    // ================= Alma =================

    public void HandlePeer(PeerType type, RentaZaFrame frame) => Isle(frame.Payload);

    /// <summary>Eş yükünü çözer ve türüne göre yönlendirir; çözülemeyen gövde atılır.</summary>
    private bool Isle(byte[] yuk)
    {
        if (yuk.Length < 1) return false;
        var tur = (PeerType)yuk[0];
        byte[] govde;
        try { govde = _sifre.Decrypt(yuk.AsSpan(1).ToArray()); }
        catch { return false; }
        Interlocked.Exchange(ref _sonDuyulan, Environment.TickCount64);
        try { Yonlendir(tur, govde); }
        catch (Exception ex) { CaptureLog.Write($"Oturum {_sid}: {tur} işlenemedi: {ex.Message.Split('\n')[0]}"); }
        return true;
    }

    private void Yonlendir(PeerType tur, byte[] govde)
    {
        var k = _ekran.Kanal;
        switch (tur)
        {
            case PeerType.Heartbeat: break;
            case PeerType.SetQuality:
                _ekran.KaliteAyarla(BinaryPrimitives.ReadInt32LittleEndian(govde), BinaryPrimitives.ReadInt32LittleEndian(govde.AsSpan(4)));
                break;
            case PeerType.ForceKey: _ekran.AnahtarKareIste(); _ekran.TamKareIste(); break;
            case PeerType.ForceCapture: _ekran.YakalamaIste(); _ekran.TamKareIste(); break;
            case PeerType.ForceKeyCosmetic: _ekran.KozmetikKareIste(); break;
            case PeerType.SetPrivacy:
                GizlilikGonder(_ekran.GizlilikAyarla(RentaZaJson.Deserialize<PrivacyRequest>(govde)));
                break;
            case PeerType.SetAudio:
                SesIstiyor = govde[0] != 0;
                _ekran.SesAyarla();
                break;
            case PeerType.ClipApply:
                var (ann, eager) = ClipPipe.DecodeApply(govde);
                if (ann.ClipId is { } aid) _karsiPanolari[aid] = 0;
                k.ApplyClipboard(ann, eager);
                break;
            case PeerType.ClipPull: PanoParcasiGonder(RentaZaJson.Deserialize<ClipRequestMessage>(govde)); break;
            case PeerType.DropFiles:
                var dm = RentaZaJson.Deserialize<DropFilesMessage>(govde);
                if (dm.Announce.ClipId is { } did) _karsiPanolari[did] = 0;
                k.DropFiles(dm);
                break;
            case PeerType.Chat:
                var sohbet = RentaZaJson.Deserialize<ChatMessage>(govde);
                Sohbet().ShowMessage(sohbet.From, sohbet.Text);
                break;
            case PeerType.FileOpRequest:
                var istekMesaji = RentaZaJson.Deserialize<FileOpRequestMessage>(govde);
                var yanit = DosyaIslemleri.Uygula(istekMesaji);
                Gonder(PeerType.FileOpResponse, RentaZaJson.Serialize(yanit));
                if (yanit.Ok)
                    FileActivity?.Invoke("fileop-" + (istekMesaji.Op ?? "").ToLowerInvariant(), Path.GetFileName(istekMesaji.Path ?? ""), istekMesaji.Path ?? "");
                break;
            case PeerType.ElevationRequest: ElevationRequest.IsteManuel(); break;
            case PeerType.FileStart: GelenBasladi(RentaZaJson.Deserialize<FileStartMessage>(govde)); break;
            case PeerType.FileChunk: GelenParca(govde); break;
            case PeerType.FileEnd: GelenBitti(new Guid(govde.AsSpan(0, 16).ToArray())); break;
            case PeerType.FileCancel: AktarimIptal(new Guid(govde.AsSpan(0, 16).ToArray()), karsiyaBildir: false); break;
            case PeerType.FilePause: AktarimBeklet(new Guid(govde.AsSpan(0, 16).ToArray()), govde[16] != 0, karsiyaBildir: false); break;
            case PeerType.FileRequest: GidenBaslat(RentaZaJson.Deserialize<FileRequestMessage>(govde)); break;
            case PeerType.UdpEndpoint: DelikAc(RentaZaJson.Deserialize<UdpEndpointMessage>(govde).Port); break;
            default:
                // Masaüstü komutları işçiyle ortak (kodlar PipeMsg ile aynı).
                DesktopGovde.KomutUygula(k, (PipeMsg)tur, govde, (t, b) => Gonder((PeerType)t, b));
                if (tur == PeerType.SetCodec) { _ekran.TamKareIste(); _ekran.AnahtarKareIste(); }
                break;
        }
    }

    private void PanoParcasiGonder(ClipRequestMessage r)
    {
        if (!_yerelPanoYollari.TryGetValue(r.ClipId, out var yollar) || r.Index < 0 || r.Index >= yollar.Length
            || !Guid.TryParse(r.ClipId, out var cid)) return;
        var veri = new byte[Math.Max(0, Math.Min(r.Length, ParcaBoyu))];
        int n;
        using (var fs = new FileStream(yollar[r.Index], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            fs.Position = r.Offset;
            n = fs.Read(veri, 0, veri.Length);
        }
        Gonder(PeerType.ClipData, ClipPipe.EncodeClipData(cid, r.Index, r.Offset, veri.AsMemory(0, n)));
    }

    // ================= Dosya aktarımı =================

    private sealed class GelenDosya
    {
        public required string Ad, GeciciYol, Klasor;
        public required FileStream Akis;
        public long Yazilan;
    }

    private sealed class GidenDosya
    {
        public readonly CancellationTokenSource Iptal = new();
        public volatile bool Bekliyor;
    }

    // Yerel pencereden iptal/bekletme: aktarımın sahibi olan oturuma yönlendirilir.
    private static readonly ConcurrentDictionary<Guid, AgentSession> _aktarimSahibi = new();
    private static int _geriCagirmaKuruldu;

    private static void GeriCagirmalariKur()
    {
        if (Interlocked.Exchange(ref _geriCagirmaKuruldu, 1) != 0) return;
        AktarimBildirimi.IptalGeriCagirmasiniAyarla(id =>
        {
            if (Guid.TryParse(id, out var g) && _aktarimSahibi.TryGetValue(g, out var s)) s.AktarimIptal(g, karsiyaBildir: true);
        });
        AktarimBildirimi.BekletGeriCagirmasiniAyarla((id, beklet) =>
        {
            if (Guid.TryParse(id, out var g) && _aktarimSahibi.TryGetValue(g, out var s)) s.AktarimBeklet(g, beklet, karsiyaBildir: true);
        });
    }

    private void GelenBasladi(FileStartMessage m)
    {
        GeriCagirmalariKur();
        var klasor = LocalDesktopChannel.HedefKlasoruCoz(m.TargetFolder);
        Directory.CreateDirectory(klasor);
        var ad = Path.GetFileName(m.Name);
        var gecici = Path.Combine(klasor, $".{m.Id:N}.rentaza-part");
        _gelen[m.Id] = new GelenDosya { Ad = ad, GeciciYol = gecici, Klasor = klasor, Akis = new FileStream(gecici, FileMode.Create, FileAccess.Write) };
        _aktarimSahibi[m.Id] = this;
        AktarimBildirimi.Basladi(m.Id.ToString(), ad, m.Size, gelen: true);
    }

    private void GelenParca(byte[] govde)
    {
        var id = new Guid(govde.AsSpan(0, 16).ToArray());
        if (!_gelen.TryGetValue(id, out var d)) return;
        lock (d)
        {
            d.Akis.Position = BinaryPrimitives.ReadInt64LittleEndian(govde.AsSpan(16));
            d.Akis.Write(govde, 24, govde.Length - 24);
            d.Yazilan += govde.Length - 24;
        }
        AktarimBildirimi.Ilerleme(id.ToString(), d.Yazilan);
    }

    private void GelenBitti(Guid id)
    {
        if (!_gelen.TryRemove(id, out var d)) return;
        _aktarimSahibi.TryRemove(id, out _);
        lock (d) d.Akis.Dispose();
        var hedef = Path.Combine(d.Klasor, d.Ad);
        for (int i = 1; File.Exists(hedef) || Directory.Exists(hedef); i++)
            hedef = Path.Combine(d.Klasor, $"{Path.GetFileNameWithoutExtension(d.Ad)} ({i}){Path.GetExtension(d.Ad)}");
        File.Move(d.GeciciYol, hedef);
        AktarimBildirimi.Bitti(id.ToString(), true);
        FileActivity?.Invoke("upload", Path.GetFileName(hedef), hedef);
    }

    private void GidenBaslat(FileRequestMessage m)
    {
        GeriCagirmalariKur();
        var bilgi = new FileInfo(m.Path);
        if (!bilgi.Exists)
        {
            Gonder(PeerType.FileCancel, m.Id.ToByteArray());
            return;
        }
        var d = new GidenDosya();
        _giden[m.Id] = d;
        _aktarimSahibi[m.Id] = this;
        _ = Task.Run(() =>
        {
            bool tamam = false;
            try
            {
                Gonder(PeerType.FileStart, RentaZaJson.Serialize(new FileStartMessage { Id = m.Id, Name = bilgi.Name, Size = bilgi.Length }));
                AktarimBildirimi.Basladi(m.Id.ToString(), bilgi.Name, bilgi.Length, gelen: false);
                using var fs = new FileStream(bilgi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var tampon = new byte[ParcaBoyu];
                long ofset = 0;
                int n;
                while ((n = fs.Read(tampon, 0, tampon.Length)) > 0)
                {
                    while (d.Bekliyor && !d.Iptal.IsCancellationRequested) Thread.Sleep(100);
                    d.Iptal.Token.ThrowIfCancellationRequested();
                    var parca = new byte[24 + n];
                    m.Id.ToByteArray().CopyTo(parca, 0);
                    BinaryPrimitives.WriteInt64LittleEndian(parca.AsSpan(16), ofset);
                    Array.Copy(tampon, 0, parca, 24, n);
                    Gonder(PeerType.FileChunk, parca);
                    ofset += n;
                    AktarimBildirimi.Ilerleme(m.Id.ToString(), ofset);
                }
                Gonder(PeerType.FileEnd, m.Id.ToByteArray());
                tamam = true;
                FileActivity?.Invoke("download", bilgi.Name, bilgi.FullName);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                CaptureLog.Write($"Dosya gönderilemedi ({bilgi.FullName}): {ex.Message.Split('\n')[0]}");
                Gonder(PeerType.FileCancel, m.Id.ToByteArray());
            }
            finally
            {
                _giden.TryRemove(m.Id, out _);
                _aktarimSahibi.TryRemove(m.Id, out _);
                AktarimBildirimi.Bitti(m.Id.ToString(), tamam);
            }
        });
    }

    private void AktarimIptal(Guid id, bool karsiyaBildir)
    {
        if (_gelen.TryRemove(id, out var d))
        {
            _aktarimSahibi.TryRemove(id, out _);
            lock (d) d.Akis.Dispose();
            try { File.Delete(d.GeciciYol); } catch { }
            AktarimBildirimi.Bitti(id.ToString(), false);
        }
        else if (_giden.TryGetValue(id, out var g)) g.Iptal.Cancel();
        else return;
        if (karsiyaBildir) Gonder(PeerType.FileCancel, id.ToByteArray());
    }

    private void AktarimBeklet(Guid id, bool beklet, bool karsiyaBildir)
    {
        if (_giden.TryGetValue(id, out var g)) g.Bekliyor = beklet;
        else if (!_gelen.ContainsKey(id)) return;
        AktarimBildirimi.Bekletildi(id.ToString(), beklet);
        if (!karsiyaBildir) return;
        var b = new byte[17];
        id.ToByteArray().CopyTo(b, 0);
        b[16] = beklet ? (byte)1 : (byte)0;
        Gonder(PeerType.FilePause, b);
    }

    // ================= Doğrudan hat =================

    private bool DogrudanYaz(Stream hat, byte[] yuk)
    {
        var baslik = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(baslik, yuk.Length);
        _dogrudanKilit.Wait();
        try
        {
            hat.Write(baslik, 0, 4);
            hat.Write(yuk, 0, yuk.Length);
            hat.Flush();
            return true;
        }
        catch
        {
            DogrudanKapat(hat);
            return false;
        }
        finally { _dogrudanKilit.Release(); }
    }

    internal static async Task<byte[]?> CerceveOku(Stream s, CancellationToken ct)
    {
        var baslik = await TamOku(s, 4, ct);
        if (baslik is null) return null;
        int n = BinaryPrimitives.ReadInt32LittleEndian(baslik);
        return n is < 1 or > 64 * 1024 * 1024 ? null : await TamOku(s, n, ct);
    }

    private static async Task<byte[]?> TamOku(Stream s, int n, CancellationToken ct)
    {
        var b = new byte[n];
        for (int o = 0; o < n;)
        {
            int r = await s.ReadAsync(b, o, n - o, ct);
            if (r == 0) return null;
            o += r;
        }
        return b;
    }

    /// <summary>İlk yük çözülebilen bir Heartbeat olmalı; değilse hat kapatılır.</summary>
    public void DogrudanBagla(Stream stream)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var ilk = await CerceveOku(stream, _cts.Token);
                if (ilk is null || ilk[0] != (byte)PeerType.Heartbeat || !Isle(ilk)) { stream.Dispose(); return; }
                var eski = _dogrudan;
                _dogrudan = stream;
                if (eski is not null) eski.Dispose();
                Console.WriteLine($"[p2p] oturum {_sid}: doğrudan hat kuruldu.");
                byte[]? yuk;
                while ((yuk = await CerceveOku(stream, _cts.Token)) is not null) Isle(yuk);
            }
            catch { }
            DogrudanKapat(stream);
        });
    }

    private void DogrudanKapat(Stream hat)
    {
        if (Interlocked.CompareExchange(ref _dogrudan, null, hat) == hat)
            Console.WriteLine($"[p2p] oturum {_sid}: doğrudan hat kapandı.");
        try { hat.Dispose(); } catch { }
    }

    // ================= UDP =================

    private static readonly ConcurrentDictionary<Guid, AgentSession> _udpOturumlari = new();
    private static int _udpDinleniyor;

    private void UdpBaslat()
    {
        if (_cerez is null || string.IsNullOrEmpty(_udpHost) || _udpPort <= 0) return;
        try
        {
            var adres = Dns.GetHostAddresses(_udpHost).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            _udpOturumlari[new Guid(_cerez)] = this;
            UdpDinle();
            _udpRelay = new IPEndPoint(adres, _udpPort);
            _udpZamanlayici = new Timer(_ => UdpGonder(_udpRelay, []), null, 0, 10_000);
        }
        catch (Exception ex) { CaptureLog.Write($"Oturum {_sid}: UDP relay kurulamadı: {ex.Message.Split('\n')[0]}"); }
    }

    private void UdpGonder(IPEndPoint hedef, byte[] yuk)
    {
        var d = new byte[16 + yuk.Length];
        _cerez!.CopyTo(d, 0);
        yuk.CopyTo(d, 16);
        try { NatUcu.Ortak.Soket.Send(d, d.Length, hedef); }
        catch (Exception ex) { CaptureLog.Write($"Oturum {_sid}: UDP gönderilemedi: {ex.Message.Split('\n')[0]}"); }
    }

    // Ortak UDP soketini tek döngü dinler; datagram çerezine göre oturuma verilir.
    private static void UdpDinle()
    {
        if (Interlocked.Exchange(ref _udpDinleniyor, 1) != 0) return;
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    IPEndPoint? kimden = null;
                    var d = NatUcu.Ortak.Soket.Receive(ref kimden);
                    if (d.Length > 16 && _udpOturumlari.TryGetValue(new Guid(d.AsSpan(0, 16).ToArray()), out var s))
                        s.UdpAlindi(kimden!, d.AsSpan(16).ToArray());
                }
                catch (ObjectDisposedException) { return; }
                catch { }
            }
        }) { IsBackground = true, Name = "RentaZaUdp" }.Start();
    }

    private void UdpAlindi(IPEndPoint kimden, byte[] yuk)
    {
        if (!Isle(yuk)) return;
        if (kimden.Equals(_udpRelay))
        {
            if (_udpHedef is null) Console.WriteLine($"[udp] oturum {_sid}: UDP relay yolu açık.");
            _udpHedef ??= kimden;
        }
        // Delik açıldı: geçerli yük doğrudan karşı uçtan geldi, UDP artık oraya gider.
        else if (_delikAdayi is { } aday && aday.Address.Equals(kimden.Address) && !kimden.Equals(_udpHedef))
        {
            _udpHedef = kimden;
            Console.WriteLine($"[udp] oturum {_sid}: delik açıldı → {kimden}");
        }
    }

    private void DelikAc(int port)
    {
        if (_cerez is null || string.IsNullOrEmpty(_karsiGenelIp) || !IPAddress.TryParse(_karsiGenelIp, out var ip)) return;
        var aday = new IPEndPoint(ip, port);
        _delikAdayi = aday;
        _udpOturumlari[new Guid(_cerez)] = this;
        UdpDinle();
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < 10 && !_cts.IsCancellationRequested && !aday.Equals(_udpHedef); i++)
            {
                UdpGonder(aday, []);
                await Task.Delay(200);
            }
        });
    }

    // ================= Kapanış =================

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _kapandi, 1) != 0) return;
        _cts.Cancel();
        _ekran.AboneligiBirak(this);
        try { _sohbet?.Close(); } catch { }
        if (_dogrudan is { } hat) DogrudanKapat(hat);
        _udpZamanlayici?.Dispose();
        if (_cerez is not null) _udpOturumlari.TryRemove(new Guid(_cerez), out _);
        try { _kaydedici?.Dispose(); } catch { }
        foreach (var id in _gelen.Keys) AktarimIptal(id, karsiyaBildir: false);
        foreach (var g in _giden.Values) g.Iptal.Cancel();
    }
}
