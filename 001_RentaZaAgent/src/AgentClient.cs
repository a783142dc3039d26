using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using RentaZa.Agent.Desktop;
using RentaZa.Agent.Direct;
using RentaZa.Agent.Approval;
using RentaZa.Agent.Interop;
using RentaZa.Agent.Recording;
using RentaZa.Agent.Session;
using RentaZa.Core;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using RentaZa.Core.Wire.Nat;
using RentaZa.Media;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Math;

namespace RentaZa.Agent;

public sealed class AgentClient
{
    private readonly AgentConfig _config;
    private readonly Func<IDesktopChannel> _desktopFactory;
    private readonly SharedScreen _shared;
    private readonly IApprovalPrompt _approval;
    private readonly ConcurrentDictionary<Guid, AgentSession> _sessions = new();
    private readonly ConcurrentDictionary<Guid, string> _incomingNames = new();

    // SRP challenge'ına yanıt bekleyen bağlantılar. Bekleyiş ExpiresUtc ile sınırlı;
    // SweepExpiredPendingSrp süresi dolan satırları temizler.
    private readonly ConcurrentDictionary<Guid, PendingSrp> _pendingSrp = new();
    private static readonly TimeSpan SrpChallengeLifetime = TimeSpan.FromSeconds(25);

    // Merkezî sunucunun UDP relay'i (Welcome'dan; relay yapılandırılmamışsa Host boş).
    private string? _udpRelayHost;
    private int _udpRelayPort;

    // Doğrudan TCP (P2P) uç noktalarına gelen istemciler burada oturuma bağlanır.
    private readonly DirectListener _direct;

    // Gelen bağlantının UDP relay çerezi (oturum kurulunca AgentSession'a verilir).
    private readonly ConcurrentDictionary<Guid, string> _udpCerez = new();
    /// <summary>Karşı taraf viewer'ın genel IP'si (NAT delik açma için).</summary>
    private readonly ConcurrentDictionary<Guid, string> _karsiGenelIp = new();

    /// <summary>Gelen oturumlar değiştikçe tetiklenir (tepsi menüsü tazeler).</summary>
    public event Action<IReadOnlyList<string>>? IncomingSessionsChanged;

    /// <summary>Sunucu bağlantı durumu değiştikçe tetiklenir (true=bağlı).</summary>
    public event Action<bool>? ConnectionChanged;
    public bool IsOnline { get; private set; }

    /// <summary>Dosya trafiği (Denetim paneline bildirilir).</summary>
    public event Action<string, string, string>? FileActivity;
    public int ActiveIncomingSessionCount => _sessions.Count;

    // Aktif sunucu bağlantısı — yerelden kapatılan oturumları sunucuya bildirmek için.
    private RentaZaConnection? _activeConn;

    public AgentClient(
        AgentConfig config,
        Func<IDesktopChannel>? desktopFactory = null,
        IApprovalPrompt? approval = null)
    {
        _config = config;
        _desktopFactory = desktopFactory ?? (() => new LocalDesktopChannel(isSecureDesktop: false));
        _shared = new SharedScreen(_desktopFactory);
        // Yönetici yükseltmesi istenirse paylaşılan ekranın kanalını yükseltmek için.
        RemoteElevation.KanalYukseltici = yeniFabrika => _shared.KanaliYukselt(yeniFabrika);
        _approval = approval ?? new LocalApprovalPrompt();

        // Yazılım güncellendikten sonra GPU güvenli mod bir kez affedilir: donanım yolları bu sürümde yeniden denenir.
        if (!string.Equals(_config.GuvenliModAfSurumu, "1.19.89", StringComparison.Ordinal))
        {
            _config.GuvenliModAfSurumu = "1.19.89";
            if (_config.GpuSafeMode || _config.UncleanShutdownCount > 0)
            {
                Console.WriteLine("Sürüm güncellendi → GPU güvenli mod affı: donanım yolları bu sürümde yeniden denenecek.");
                _config.GpuSafeMode = false;
                _config.UncleanShutdownCount = 0;
                if (_config.DisableHardwareEncoding && !_config.HardwareAutoDisabled)
                    _config.HardwareAutoDisabled = true; // OTOMATİK kapatılmış sayılsın ki yeniden denensin.
            }
            // Save failures are swallowed, so the forgiveness still applies in memory for this run
            // even when the settings file is locked.
            try { _config.Save(); } catch { }
        }

        // Temiz kapanmama sayacı 2'nin altındaysa güvenli mod geçicidir: bu açılışta donanım yolları yeniden denenir.
        bool gecici = _config.GpuSafeMode && _config.UncleanShutdownCount < 2;
        if (_config.GpuSafeMode && !gecici)
        {
            LocalDesktopChannel.DisableDesktopDuplication = true;
            LocalDesktopChannel.GpuTamamenKapali = true;   // WGC kapalı → BitBlt
        }
        else
        {
            if (gecici)
            {
                Console.WriteLine("GPU güvenli mod açıktı → bu açılışta yeniden denenecek (gerçekten bozuksa temiz kapanmama sayacı dolup güvenli mod geri gelir).");
                _config.GpuSafeMode = false;
                try { _config.Save(); } catch { }
            }
            // These flags are static and outlive a single run, so both branches must set them
            // explicitly or a value left by an earlier run would still apply.
            LocalDesktopChannel.DisableDesktopDuplication = false;   // önceki oturumdan kapatma kalmasın
            LocalDesktopChannel.GpuTamamenKapali = false;
        }

        // Donanım kodlama otomatik kapatıldıysa bir kez yeniden denenir.
        bool yazilimcaGeri = _config.DisableHardwareEncoding && _config.HardwareAutoDisabled && !_config.GpuSafeMode;
        if (yazilimcaGeri) Console.WriteLine("Donanım kodlama daha önce OTOMATİK kapatılmıştı → bu açılışta yeniden denenecek (bozuksa ~1.5sn'de watchdog yine kapatır).");
        // Example: disabled by hand (auto flag false) gives true; disabled automatically with safe
        // mode off gives false, so hardware is tried once more.
        VideoEncoderFactory.DisableHardware = (_config.DisableHardwareEncoding && !yazilimcaGeri) || _config.GpuSafeMode;

        // Watchdog donanımı kapatınca ya da doğrulayınca ayara yaz.
        VideoEncoderFactory.HardwareDisabled += OnHardwareDisabled;
        VideoEncoderFactory.HardwareProved += OnHardwareProved;

        // DXGI-siyah kaydı yalnız taze (6 saatten yeni) ve bu sürümce yazılmışsa geçerlidir; değilse yeniden denenir.
        bool kayitEski = _config.DesktopDuplicationBlack
            && (_config.DesktopDuplicationBlackUtc is not { } t
                || DateTime.UtcNow - t > TimeSpan.FromHours(6)
                || !string.Equals(_config.DesktopDuplicationBlackSurum, "1.19.89", StringComparison.Ordinal));
        if (_config.DesktopDuplicationBlack && !kayitEski)
        {
            LocalDesktopChannel.DisableDesktopDuplication = true;   // DXGI kapalı → WGC, olmazsa GDI
            Console.WriteLine("Bu makinede DXGI kapkara kare veriyordu (ayarda kayıtlı) → DXGI kapalı; WGC, olmazsa GDI kullanılacak.");
        }
        else if (kayitEski)
        {
            Console.WriteLine("DXGI-siyah kaydı eskimiş ya da başka sürümce yazılmış → bu açılışta yeniden denenecek (hâlâ siyahsa birkaç saniyede GDI'ye geri düşülür).");
            _config.DesktopDuplicationBlack = false;
            _config.DesktopDuplicationBlackUtc = null;
            _config.DesktopDuplicationBlackSurum = null;
            try { _config.Save(); } catch { }
        }

        // Süresi dolmuş oturum kayıtlarını temizle.
        SessionRecorder.CleanupOldRecordings(_config.RecordingRetentionDays);

        // Bu istemci doğrudan TCP hedefi (P2P).
        _direct = new DirectListener(sid => _sessions.TryGetValue(sid, out var s) ? s : null);
        _direct.Start();

        // Yönetici yükseltme akışının bildirimleri tüm oturumlara iletilsin.
        ElevationRequest.Bilgilendir = (tur, metin) => BildirTumOturumlaraAsync(tur, metin);
    }

    // ---- Donanım kodlama watchdog olayları ----

    private void OnHardwareProved()
    {
        // Runs only for an encoder the watchdog had switched off; a manual DisableHardwareEncoding
        // with HardwareAutoDisabled false is left as is.
        if (!_config.DisableHardwareEncoding || !_config.HardwareAutoDisabled) return;
        // Donanım kodlama bu makinede çalışıyor → eski “otomatik kapatıldı” kaydını temizle.
        // Kullanıcının el ile kapattıklarına DOKUNMUYORUZ (HardwareAutoDisabled false ise).
        _config.DisableHardwareEncoding = false;
        _config.HardwareAutoDisabled = false;
        try
        {
            _config.Save();
            Console.WriteLine("Donanım kodlama çalışıyor → eski 'otomatik kapatıldı' kaydı ayardan temizlendi.");
        }
        catch { /* kilitli ayar dosyası */ }
    }

    private void OnHardwareDisabled()
    {
        // Returning early keeps a manual disable from being relabelled as automatic, which would
        // make it retried on the next start.
        if (_config.DisableHardwareEncoding) return;   // zaten kapalı
        _config.DisableHardwareEncoding = true;
        _config.HardwareAutoDisabled = true;           // otomatik kapatıldı: sonraki açılışta bir kez daha denenir.
        try
        {
            _config.Save();
            Console.WriteLine("Donanım kodlama kapatıldı (ayara yazıldı) — bu oturum yazılım/JPEG; sonraki açılışta bir kez yeniden denenir.");
        }
        catch { /* kilitli ayar dosyası — bu oturum için hâlâ kapalı */ }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Called once before the first server connection, ahead of the reconnect loop.
        NatUcu.Ortak.Isit();
        // Hazırda bekle/uyku bitince gelen oturumlar kapatılır (NAT relay bağlantısı ve DXGI yüzeyi bozuluyor).
        using var uyku = new UykuDinleyici();
        uyku.Uyandi += OnUykuBitti;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Every failure, including a clean server close, drops to the same cleanup and
                // 3-second retry; only cancellation ends the loop.
                await ConnectAndServeAsync(ct);
            }
            catch (Exception ex)
            {
                // Hatanın nedenini kök sebebiyle birlikte yaz.
                var kok = ex;
                while (kok.InnerException is { } ic) kok = ic;
                Console.WriteLine($"[Bağlantı hatası] {ex.GetType().Name}: {ex.Message}" +
                    (kok == ex ? "" : $" | kök sebep: {kok.GetType().Name}: {kok.Message}") +
                    $" | sunucu={_config.ServerUrl}");
            }
            IsOnline = false;
            try { ConnectionChanged?.Invoke(false); } catch { }

            // Durduruluyorsa tüm oturumları kapat ve çık.
            if (ct.IsCancellationRequested)
            {
                // On shutdown every session closes, P2P ones included; a plain disconnect only
                // closes relay sessions below.
                CloseAllSessionsForced("stopped");
                try { _direct.Dispose(); } catch { }
                return;
            }

            // Sunucu bağlantısı düştü: P2P (doğrudan hat) olmayan oturumları kapat.
            CloseRelaySessions();

            Console.WriteLine("3 sn sonra yeniden bağlanılıyor...");
            // A cancelled delay counts as shutdown: sessions close as above and the loop ends without
            // another reconnect.
            try { await Task.Delay(3000, ct); }
            catch
            {
                CloseAllSessionsForced("stopped");
                try { _direct.Dispose(); } catch { }
                return;
            }
        }
    }

    private async Task ConnectAndServeAsync(CancellationToken ct)
    {
        using var ws = await SoketKurucu.BaglanAsync(_config.ServerUrl, _config.AllowInsecureTls, ct);

        var conn = new RentaZaConnection(ws);
        // Stored so sessions closed locally can still be reported on whichever connection is
        // current.
        _activeConn = conn;

        // Açık oturumlar yeni sunucu bağlantısına geçirilir.
        foreach (var existing in _sessions.Values)
            existing.SunucuBaglantisiniGuncelle(conn);

        Console.WriteLine($"Sunucuya bağlanıldı: {_config.ServerUrl}");
        IsOnline = true;
        try { ConnectionChanged?.Invoke(true); } catch { }

        // 1) Kimlik doğrulama + kayıt.
        await conn.SendControlAsync(ControlType.Hello, new HelloMessage
        {
            Role = ClientRole.AgentHost,
            DeviceId = _config.DeviceId,
            AuthKey = _config.AuthKey,
            DisplayName = _config.DisplayName,
            Tag = _config.Tag,
            OsVersion = Environment.OSVersion.VersionString,
            Platform = IstemciPlatform.BuMakine(),
            AppVersion = "0.1",
            MacAddress = WakeOnLanSender.GetPrimaryMacAddress(),
            LocalIp = NetworkInfo.GetPrimaryLocalIPv4(),
            LocalIps = NetworkInfo.GetAllUsableLocalIPv4s().ToArray(),
            SupportsSrp = true,
            MachineStamp = _config.MakineDamgasi,
        }, ct);

        // Kalp atışı ve ölü oturum temizliği (10 sn'de bir).
        using var hb = StartHeartbeat(conn, ct);

        while (!ct.IsCancellationRequested)
        {
            var frame = await conn.ReceiveFrameAsync(ct);
            if (frame is null) { Console.WriteLine("Sunucu bağlantısı kapandı."); break; }

            // Tek bir mesajın işlenememesi bağlantıyı düşürmesin.
            try { if (await DispatchAsync(conn, frame.Value, ct)) { break; } }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Console.WriteLine($"[AgentClient] Sunucu mesajı işlenemedi (atlandı): {ex.GetType().Name}: {ex.Message}"); }
        }

        await conn.DisposeAsync();
    }

    private Timer StartHeartbeat(RentaZaConnection conn, CancellationToken ct)
        => new(async _ =>
        {
            // Diskteki cihaz kimliği değiştiyse bağlantıyı kapat; yeni kimlikle yeniden bağlanılır.
            if (_config.KimligiDisktenTazele())
            {
                Console.WriteLine($"[kimlik] Diskteki cihaz kimliği değişti ({_config.DeviceId}) → yeni kimlikle yeniden bağlanılıyor.");
                try { await conn.DisposeAsync(); } catch { }
                return;
            }
            try
            {
                await conn.SendControlAsync(ControlType.Heartbeat, new HeartbeatMessage(), ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Kalp atışı gönderilemiyorsa bağlantı ölü sayılır.
                Console.WriteLine($"[canlılık] Kalp atışı gönderilemedi ({ex.GetType().Name}: {ex.Message}) → bağlantı ölü sayılıyor, yeniden bağlanılacak.");
                try { await conn.DisposeAsync(); } catch { }
                return;
            }
            try { await SweepDeadSessionsAsync(conn, ct); }
            catch { /* temizlik hatası bağlantıyı düşürmesin */ }
        }, null, 10_000, 10_000);

    /// <summary>
    /// 30 sn boyunca kalp atışı gelmeyen viewer oturumlarını kapatır.
    /// </summary>
    private async Task SweepDeadSessionsAsync(RentaZaConnection conn, CancellationToken ct)
    {
        foreach (var kvp in _sessions)
        {
            var s = kvp.Value;
            if (!s.PeerSilent) continue;
            // TryRemove guards against a concurrent close of the same session so Dispose and the
            // SessionClosed notice happen only once.
            if (!_sessions.TryRemove(kvp.Key, out var stale)) continue;
            _incomingNames.TryRemove(kvp.Key, out _);
            try { stale.Dispose(); } catch { }
            Console.WriteLine($"Oturum kapandı: {kvp.Key} (konsol 30sn sessiz — hayalet oturum temizlendi)");
            try
            {
                await conn.SendControlAsync(ControlType.SessionClosed, new SessionClosedMessage
                {
                    SessionId = kvp.Key.ToString(),
                    Reason = "peer-timeout",
                }, ct);
            }
            catch { }
            RaiseIncoming();
        }
    }

    /// <summary>Sunucudan gelen mesajları işler. Bağlantının sonlanması gerekiyorsa <c>true</c> döner.</summary>
    private async Task<bool> DispatchAsync(RentaZaConnection conn, RentaZaFrame frame, CancellationToken ct)
    {
        // Peer frames for an unknown session id are dropped without a reply.
        if (frame.Channel == Channel.Peer)
        {
            if (_sessions.TryGetValue(frame.SessionId, out var s))
                s.HandlePeer(Codec.PeekPeerType(frame.Payload), frame);
            return false;
        }

        switch (Codec.PeekControlType(frame.Payload))
        {
            case ControlType.Welcome:
                var welcome = Codec.DecodeControl<WelcomeMessage>(frame.Payload);
                _udpRelayHost = welcome.UdpRelayHost;
                _udpRelayPort = welcome.UdpRelayPort;
                Console.WriteLine($"Kayıt tamam. Cihaz kimliği: {welcome.DeviceId}");
                break;

            case ControlType.IncomingConnect:
                await HandleIncomingConnectAsync(conn, Codec.DecodeControl<IncomingConnectMessage>(frame.Payload), ct);
                break;

            case ControlType.SrpProof:
                await HandleSrpProofAsync(conn, Codec.DecodeControl<SrpProofMessage>(frame.Payload), ct);
                break;

            case ControlType.SessionClosed:
                var closed = Codec.DecodeControl<SessionClosedMessage>(frame.Payload);
                // A malformed or unknown SessionId is ignored.
                if (Guid.TryParse(closed.SessionId, out var closedSid)
                    && _sessions.TryGetValue(closedSid, out var dying))
                {
                    // P2P'de doğrudan hat açıksa viewer'ın sunucudan kopması oturumu kapatmaz.
                    if (dying.P2pKalici && closed.Reason == "peer-disconnected")
                    {
                        Console.WriteLine($"Oturum sunucudan koptu, P2P sürüyor: {closedSid}");
                        break;
                    }
                    if (_sessions.TryRemove(closedSid, out var s))
                    {
                        s.Dispose();
                        _incomingNames.TryRemove(closedSid, out _);
                        RaiseIncoming();
                        Console.WriteLine($"Oturum kapandı: {closedSid} ({closed.Reason})");
                    }
                }
                break;

            case ControlType.Error:
                var err = Codec.DecodeControl<ErrorMessage>(frame.Payload);
                Console.WriteLine($"[Sunucu hatası] {err.Code}: {err.Message}");
                // Bu cihaz kimliği başka bir makinede de kullanılıyor (kopyalanmış disk ya da görüntü):
                // kimliği ayır ve bağlantıyı bitir.
                if (string.Equals(err.Code, "id-cloned", StringComparison.Ordinal))
                {
                    // Returning true ends the receive loop so the next connection uses the
                    // separated identity.
                    KlonAyrimi.Zorla(_config);
                    return true;
                }
                break;

            case ControlType.WakeOnLan:
                var wol = Codec.DecodeControl<WakeOnLanMessage>(frame.Payload);
                if (!string.IsNullOrWhiteSpace(wol.MacAddress))
                {
                    Console.WriteLine($"Wake-on-LAN: {wol.MacAddress} için magic packet yayınlanıyor.");
                    try { WakeOnLanSender.SendMagicPacket(wol.MacAddress); }
                    catch { }
                }
                break;
        }
        return false;
    }

    /// <summary>Sunucudan gelen bağlantı isteğini işler. SRP bilgisi varsa iki adımlı kimlik doğrulamayı başlatır.</summary>
    private async Task HandleIncomingConnectAsync(
        RentaZaConnection conn, IncomingConnectMessage msg, CancellationToken ct)
    {
        // Guid.Parse throws on a malformed id; the dispatch loop catches it and skips the message.
        var sid = Guid.Parse(msg.SessionId);

        // UDP relay çerezi: oturum kabul edilince AgentSession'a verilir.
        if (!string.IsNullOrEmpty(msg.UdpRelayCookie))
            _udpCerez[sid] = msg.UdpRelayCookie;
        // NAT delik açma: karşı tarafın (viewer'ın) genel IP'si.
        if (!string.IsNullOrEmpty(msg.PeerPublicIp))
            _karsiGenelIp[sid] = msg.PeerPublicIp;

        // Credentials are reloaded for each request so a password changed on disk counts on the
        // next connection.
        _config.KimlikBilgileriniTazele();   // kimlik bilgilerini diskten tazele

        if (!string.IsNullOrEmpty(msg.SrpA))
        {
            // İstemci SRP yapıyor: challenge gönder.
            await HandleSrpConnectStartAsync(conn, sid, msg, ct);
            return;
        }

        // SRP yok: ham şifre (geriye dönük uyumluluk).
        if (!_config.VerifyAccess(msg.Password))
        {
            await Reject(conn, sid, "wrong-password", ct);
            Console.WriteLine($"Reddedildi (yanlış şifre): {msg.FromName}");
            return;
        }

        // The plain password, not a hash, is handed on to the session for end-to-end encryption.
        await AcceptSessionAsync(conn, sid, msg.FromName, msg.Password ?? string.Empty, srpM2: null, ct);
    }

    private async Task HandleSrpConnectStartAsync(
        RentaZaConnection conn, Guid sid, IncomingConnectMessage msg, CancellationToken ct)
    {
        // The sweep runs only here, so expired entries stay until the next SRP request arrives.
        SweepExpiredPendingSrp();   // her yeni SRP bağlantısı öncesi: süresi dolanları temizle.

        // A parametresini decode et.
        BigInteger clientA;
        // A malformed A is answered with the same "wrong-password" reason as a bad proof, so the
        // viewer cannot tell the cases apart.
        try { clientA = SrpParams.FromBase64ToBigInteger(msg.SrpA!); }
        catch
        {
            await Reject(conn, sid, "wrong-password", ct);
            Console.WriteLine($"Reddedildi (SRP: bozuk A): {msg.FromName}");
            return;
        }

        var servers   = new Dictionary<string, Srp6Server>();
        var passwords = new Dictionary<string, string>();
        var challenge = new SrpChallengeMessage { SessionId = msg.SessionId };

        void Add(string slotId, string? saltB64, string? verifierB64, string plainPassword)
        {
            // A slot with no salt, verifier or password is left out of the challenge instead of
            // being offered.
            if (string.IsNullOrEmpty(saltB64) || string.IsNullOrEmpty(verifierB64)
                || string.IsNullOrEmpty(plainPassword)) return;
            try
            {
                var server = SrpParams.NewServer(SrpParams.FromBase64ToBigInteger(verifierB64));
                var serverB = server.GenerateServerCredentials();
                // The shared secret is computed now so the proof later only needs
                // VerifyClientEvidenceMessage.
                server.CalculateSecret(clientA);
                servers[slotId]   = server;
                passwords[slotId] = plainPassword;
                challenge.Slots.Add(new SrpSlotChallenge { SlotId = slotId, Salt = saltB64, ServerB = SrpParams.ToBase64(serverB) });
            }
            catch { /* bu yuvayı atla */ }
        }

        // Önce tek kullanımlık şifre, sonra kalıcı şifre yuvası.
        Add("pin",  _config.AccessSaltB64,     _config.AccessVerifierB64,     _config.GetPassword());
        // With no permanent password only the "pin" slot can be offered; if neither is usable the
        // request is rejected below.
        if (_config.HasPermanentPassword)
            Add("perm", _config.PermAccessSaltB64, _config.PermAccessVerifierB64, _config.GetPermanentPassword());

        if (servers.Count == 0)
        {
            await Reject(conn, sid, "wrong-password", ct);
            Console.WriteLine($"Reddedildi (SRP: verifier yok): {msg.FromName}");
            return;
        }

        // Viewer'ın kanıtı SrpChallengeLifetime içinde gelmeli; süresi dolan bekleyiş taramayla temizlenir.
        _pendingSrp[sid] = new PendingSrp
        {
            FromName      = msg.FromName,
            ExpiresUtc    = DateTime.UtcNow.Add(SrpChallengeLifetime),
            Servers       = servers,
            SlotPasswords = passwords,
        };
        await conn.SendControlAsync(ControlType.SrpChallenge, challenge, ct);
    }

    private async Task HandleSrpProofAsync(
        RentaZaConnection conn, SrpProofMessage msg, CancellationToken ct)
    {
        if (!Guid.TryParse(msg.SessionId, out var sid)) return;
        // The entry is removed before it is checked, so each challenge accepts at most one proof
        // message, even an expired one.
        if (!_pendingSrp.TryRemove(sid, out var pending) || pending.ExpiresUtc < DateTime.UtcNow)
        {
            await Reject(conn, sid, "wrong-password", ct);
            return;
        }

        foreach (var proof in msg.Proofs)
        {
            // A slot is taken out when its first proof is tried, so each slot checks one proof at
            // most; later proofs for it, and proofs for slots the challenge did not offer, are skipped.
            if (!pending.Servers.Remove(proof.SlotId, out var server)) continue;
            BigInteger m1;
            try { m1 = SrpParams.FromBase64ToBigInteger(proof.ClientM1); }
            catch { continue; }

            // The first slot whose evidence checks out wins; its password, not another slot's,
            // goes on to the session.
            if (server.VerifyClientEvidenceMessage(m1))
            {
                var m2 = server.CalculateServerEvidenceMessage();
                // M2 is returned to the viewer so it can check that the agent holds the same
                // verifier.
                await AcceptSessionAsync(conn, sid, pending.FromName, pending.SlotPasswords[proof.SlotId],
                    SrpParams.ToBase64(m2), ct);
                Console.WriteLine($"SRP ile bağlantı kabul edildi: {pending.FromName} (oturum {sid}, slot {proof.SlotId})");
                return;
            }
        }

        await Reject(conn, sid, "wrong-password", ct);
        Console.WriteLine($"Reddedildi (SRP kanıtı yanlış): {pending.FromName}");
    }

    /// <summary>
    /// Süresi dolmuş SRP bekleyişlerini ve onlara ait UDP çerezi / genel IP kayıtlarını temizler.
    /// </summary>
    private void SweepExpiredPendingSrp()
    {
        var now = DateTime.UtcNow;
        foreach (var kvp in _pendingSrp)
        {
            if (kvp.Value.ExpiresUtc >= now) continue;
            if (_pendingSrp.TryRemove(kvp.Key, out _))
            {
                _udpCerez.TryRemove(kvp.Key, out _);
                _karsiGenelIp.TryRemove(kvp.Key, out _);
            }
        }
    }

    private async Task AcceptSessionAsync(
        RentaZaConnection conn, Guid sid, string fromName, string accessPasswordForE2E,
        string? srpM2, CancellationToken ct)
    {
        if (!_config.UnattendedAllowed)
        {
            Console.WriteLine($"Onay isteniyor: {fromName}");
            // The viewer waits during this prompt; the 30 passed here is the prompt's limit and a
            // false result means rejection.
            bool ok = await _approval.RequestAsync(fromName, 30);
            if (!ok)
            {
                await Reject(conn, sid, "rejected", ct);
                Console.WriteLine($"Reddedildi (kullanıcı onayı yok): {fromName}");
                return;
            }
        }

        // Failures while warming the shared screen are ignored so they cannot block accepting the
        // session.
        try { _shared.Isit(); } catch { }
        _udpCerez.TryRemove(sid, out var udpCookie);
        _karsiGenelIp.TryRemove(sid, out var peerPubIp);
        var session = new AgentSession(sid, conn, accessPasswordForE2E, _shared, _config.RecordIncomingSessions, udpCookie, _udpRelayHost, _udpRelayPort, peerPubIp);

        // Dosya/klasör transferi trafiğini Denetim paneline bildir.
        session.FileActivity += (t, n, p) =>
        {
            FileActivity?.Invoke(t, n, p);
        };
        // The session is registered before ConnectAccept is sent so peer frames arriving right
        // after acceptance find it.
        _sessions[sid] = session;

        await conn.SendControlAsync(ControlType.ConnectAccept, new ConnectAcceptMessage
        {
            SessionId = sid.ToString(),
            Accepted  = true,
            SrpM2     = srpM2,
        }, ct);

        // Start runs only after the accept message, once the viewer knows the session exists.
        session.Start();
        _incomingNames[sid] = string.IsNullOrWhiteSpace(fromName) ? "Bilinmeyen" : fromName;
        RaiseIncoming();
        Console.WriteLine($"Bağlantı kabul edildi: {fromName} (oturum {sid})");
    }

    /// <summary>Verilen bildirimi tüm gelen oturumlara gönderir.</summary>
    public Task BildirTumOturumlaraAsync(string tur, string metin)
    {
        var gorevler = new List<Task>();
        foreach (var s in _sessions.Values)
        {
            try { gorevler.Add(s.BildirAsync(tur, metin)); } catch { /* kapanmakta olan oturumu atla */ }
        }
        return gorevler.Count == 0 ? Task.CompletedTask : Task.WhenAll(gorevler);
    }


    private void RaiseIncoming()
    {
        var isimler = _incomingNames.Values.ToList();
        // A failing subscriber must not stop the approval cancel and wallpaper steps below.
        try { IncomingSessionsChanged?.Invoke(isimler); } catch { }
        // Hiç bağlantı kalmadıysa bekleyen yönetici-onay penceresini de kapat (karşı taraf bağlantıyı kesti).
        if (isimler.Count == 0)
        {
            try { ElevationRequest.IptalEt(); } catch { }
        }
        // Uzak bağlantı varken duvar kâğıdı gizlensin, oturumlar kapanınca geri gelsin.
        try
        {
            // An empty list always restores the wallpaper, even with HideWallpaperOnConnect turned
            // off.
            if (_config.HideWallpaperOnConnect && isimler.Count > 0) Wallpaper.Hide(_config);
            else if (isimler.Count == 0) Wallpaper.Restore(_config);
        }
        catch { }
    }

    // ===== Sohbet =====

    /// <summary>Tüm oturumlarda sohbet penceresini açar.</summary>
    public void SohbetiAc()
    {
        foreach (var s in _sessions.Values)
        {
            try { s.SohbetiAc(); } catch { }
        }
    }

    /// <summary>Yerel sohbet metnini tüm açık oturumlara gönderir.</summary>
    public Task SohbetYayinla(string text)
    {
        var gorevler = new List<Task>();
        foreach (var s in _sessions.Values)
        {
            try { gorevler.Add(s.SohbetGonder(text)); }
            catch { }
        }
        return gorevler.Count == 0 ? Task.CompletedTask : Task.WhenAll(gorevler);
    }

    /// <summary>Tüm gelen oturumları yerelden kapatır ve sunucuya bildirir.</summary>
    public async Task CloseIncomingSessionsAsync()
    {
        // A snapshot is iterated so sessions can be removed during the loop.
        foreach (var kvp in _sessions.ToArray())
        {
            if (_sessions.TryRemove(kvp.Key, out var s))
            {
                try
                {
                    // When no connection exists the session is still disposed; the server is
                    // simply not told.
                    if (_activeConn is not null)
                        await _activeConn.SendControlAsync(ControlType.SessionClosed, new SessionClosedMessage
                        {
                            SessionId = kvp.Key.ToString(),
                            Reason = "local-ended",
                        }, CancellationToken.None);
                }
                catch { /* bildirim gitmese de oturum kapatılır */ }
                s.Dispose();
            }
        }
        _incomingNames.Clear();
        RaiseIncoming();
    }

    private Task Reject(RentaZaConnection conn, Guid sid, string reason, CancellationToken ct)
    {
        _udpCerez.TryRemove(sid, out _);
        _karsiGenelIp.TryRemove(sid, out _);
        return conn.SendControlAsync(ControlType.ConnectAccept, new ConnectAcceptMessage
        {
            SessionId = sid.ToString(),
            Accepted  = false,
            Reason    = reason,
        }, ct);
    }

    private void OnUykuBitti()
    {
        if (_sessions.IsEmpty) return;
        Console.WriteLine("[uyku] hazırda bekle/uyku bitti — gelen oturumlar kapatılıyor (NAT/DXGI öldü).");
        CloseAllSessionsForced("sleep");
    }

    /// <summary>Tüm oturumları zorla kapatır (uyku sonrası ya da durdurulurken).</summary>
    private void CloseAllSessionsForced(string reason)
    {
        foreach (var kvp in _sessions.ToArray())
        {
            if (!_sessions.TryRemove(kvp.Key, out var s)) continue;
            try
            {
                // The send is not awaited, so this sync path cannot block on a dead connection
                // while disposing sessions.
                if (_activeConn is not null)
                    _activeConn.SendControlAsync(ControlType.SessionClosed, new SessionClosedMessage
                    {
                        SessionId = kvp.Key.ToString(),
                        Reason = reason,
                    }, CancellationToken.None);
            }
            catch { }
            try { s.Dispose(); } catch { }
            _incomingNames.TryRemove(kvp.Key, out _);
        }
        // The UI is told the list is empty directly, without RaiseIncoming's approval cancel
        // step.
        try { IncomingSessionsChanged?.Invoke(Array.Empty<string>()); } catch { }
        try { Wallpaper.Restore(_config); } catch { }
    }

    /// <summary>
    /// Sunucu bağlantısı kapandığında P2P'de olmayan oturumları kapatır; doğrudan hattaki oturumlar sürer.
    /// </summary>
    private void CloseRelaySessions()
    {
        // Sessions with P2pKalici set keep running over the direct link and are handed the next
        // server connection on reconnect.
        foreach (var kvp in _sessions)
        {
            if (kvp.Value.P2pKalici)
            {
                Console.WriteLine($"[p2p] sunucu koptu — oturum {kvp.Key} doğrudan hatta sürüyor.");
                continue;
            }
            if (_sessions.TryRemove(kvp.Key, out var s))
            {
                try { s.Dispose(); } catch { }
                _incomingNames.TryRemove(kvp.Key, out _);
            }
        }
        if (_sessions.IsEmpty)
        {
            try { IncomingSessionsChanged?.Invoke(Array.Empty<string>()); } catch { }
            try { Wallpaper.Restore(_config); } catch { }
        }
        else
        {
            RaiseIncoming();
        }
    }

    /// <summary>SRP challenge mesajının cevabını bekleyen bağlantılar.</summary>
    private sealed class PendingSrp
    {
        public required string FromName;
        public required DateTime ExpiresUtc;   // viewer 25 sn içinde cevap vermezse artık dikkate alınmaz.
        public required Dictionary<string, Srp6Server> Servers;
        public required Dictionary<string, string> SlotPasswords;  // slotId → düz şifre (E2E için)
    }
}
