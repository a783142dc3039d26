using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using RentaZa.Agent;
using RentaZa.Agent.Approval;
using RentaZa.Agent.Desktop;
using RentaZa.Core.Protocol;
using RentaZa.Core.Security;
using RentaZa.Core.Wire;
using RentaZa.Viewer;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class AgentSessionTests : IDisposable
{
    readonly RelayOrtami _relay = new();
    public void Dispose() => _relay.Dispose();

    sealed class RetEden : IApprovalPrompt
    {
        public string? Soran;
        public Task<bool> RequestAsync(string fromName, int timeoutSeconds) { Soran = fromName; return Task.FromResult(false); }
    }

    [Fact]
    public void A1_Agent_registers_reconnects_and_follows_an_identity_change()
    {
        using var ajan = new CalisanAjan();
        Assert.True(TestOrtam.Bekle(() => _relay.Gunluk.Contains($"ajan kaydoldu: {ajan.Config.DeviceId}")));

        _relay.Durdur();
        Assert.True(TestOrtam.Bekle(() => !ajan.Client.IsOnline));
        _relay.Baslat();
        Assert.True(TestOrtam.Bekle(() => ajan.Client.IsOnline, 15_000));
        Assert.True(TestOrtam.Bekle(() => _relay.Gunluk.Contains($"ajan kaydoldu: {ajan.Config.DeviceId}"), 5000));

        // Başka bir süreç diskteki kimliği değiştirir: ajan yeni kimlikle yeniden bağlanır.
        var disk = AgentConfig.LoadOrCreate();
        KlonAyrimi.Zorla(disk);
        Assert.True(TestOrtam.Bekle(() => _relay.Gunluk.Contains($"ajan kaydoldu: {disk.DeviceId}"), 20_000));
        Assert.Equal(disk.DeviceId, ajan.Config.DeviceId);
    }

    [Fact]
    public async Task A2_Srp_pin_and_permanent_password_refusals_legacy_and_approval()
    {
        var config = CalisanAjan.YeniConfig();
        config.SetPermanentPassword("kalici-sifre");
        config.Save();
        using (var ajan = new CalisanAjan(config))
        {
            var gec = UzakIzleyici.BaglanAsync(RelayOrtami.Url, config.DeviceId, ajan.Pin, kanitGecikmesi: TimeSpan.FromSeconds(26));

            using (var pin = ajan.Bagla()) Assert.True(pin.Kabul && pin.M2Dogru);
            using (var kalici = ajan.Bagla("kalici-sifre")) Assert.True(kalici.Kabul && kalici.M2Dogru);
            using (var yanlis = ajan.Bagla("000000")) Assert.Equal((false, "wrong-password"), (yanlis.Kabul, yanlis.RetNedeni));
            using (var bozuk = await UzakIzleyici.BaglanAsync(RelayOrtami.Url, config.DeviceId, ajan.Pin, bozukA: "bozuk*A"))
                Assert.Equal((false, "wrong-password"), (bozuk.Kabul, bozuk.RetNedeni));
            using (var duz = ajan.Bagla(duz: true)) Assert.True(duz.Kabul);
            using (var duzYanlis = ajan.Bagla("000000", duz: true)) Assert.Equal("wrong-password", duzYanlis.RetNedeni);

            using var gecikmis = await gec;
            Assert.Equal((false, "wrong-password"), (gecikmis.Kabul, gecikmis.RetNedeni));

            // Bir yuva bir kanıtı dener: yanlış parolanınki önce gelince aynı mesajdaki doğrusu sayılmaz.
            using var ws = await SoketKurucu.BaglanAsync(RelayOrtami.Url, false, default);
            var c = new RentaZaConnection(ws);
            async Task<byte[]> Denetim(ControlType tur)
            {
                while (true)
                    if ((await c.ReceiveFrameAsync(default))!.Value is { Channel: Channel.Control } f && Codec.PeekControlType(f.Payload) == tur) return f.Payload;
            }
            await c.SendControlAsync(ControlType.Hello, new HelloMessage { Role = ClientRole.Viewer }, default);
            await Denetim(ControlType.Welcome);
            var srp = new SrpIstemci();
            await c.SendControlAsync(ControlType.Connect, new ConnectMessage { TargetDeviceId = config.DeviceId, FromName = "viewer", SrpA = SrpParams.ToBase64(srp.A) }, default);
            var ch = Codec.DecodeControl<SrpChallengeMessage>(await Denetim(ControlType.SrpChallenge));
            var yuva = ch.Slots.Single(y => y.SlotId == "pin");
            var kanit = new SrpProofMessage { SessionId = ch.SessionId };
            foreach (var parola in new[] { "000000", ajan.Pin })
                kanit.Proofs.Add(new SrpSlotProof { SlotId = "pin", ClientM1 = SrpParams.ToBase64(srp.Kanit(Convert.FromBase64String(yuva.Salt), config.DeviceId, parola, SrpParams.FromBase64ToBigInteger(yuva.ServerB)).M1) });
            await c.SendControlAsync(ControlType.SrpProof, kanit, default);
            Assert.False(Codec.DecodeControl<ConnectAcceptMessage>(await Denetim(ControlType.ConnectAccept)).Accepted);
        }

        config.UnattendedAllowed = false;
        var onay = new RetEden();
        using (var ajan = new CalisanAjan(config, onay))
        using (var v = ajan.Bagla(ad: "Ayşe"))
        {
            Assert.Equal((false, "rejected"), (v.Kabul, v.RetNedeni));
            Assert.Equal("Ayşe", onay.Soran);
        }
    }

    [Fact]
    public void A3_A7_A14_Viewer_gets_the_screen_chats_and_runs_file_operations()
    {
        using var ajan = new CalisanAjan();
        using var v = ajan.Bagla();
        var (_, _, monitorler) = InfoCodec.Decode(v.Al(PeerType.Info)!);
        Assert.Equal(Screen.PrimaryScreen!.Bounds.Width, Assert.Single(monitorler).Width);
        var karo = DesktopGovde.KaroOku(v.Al(PeerType.Tile)!);
        using (var img = System.Drawing.Image.FromStream(new MemoryStream(karo.Jpeg))) Assert.Equal(karo.Width, img.Width);

        v.GonderJson(PeerType.Chat, new ChatMessage { From = "Destek", Text = "merhaba" });
        Assert.True(TestOrtam.Bekle(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == AjanDil.T("Chat_Title"))));
        ajan.Client.SohbetYayinla("size de merhaba").Wait();
        Assert.Equal("size de merhaba", RentaZaJson.Deserialize<ChatMessage>(v.Al(PeerType.Chat)!).Text);

        var klasor = Path.Combine(TestOrtam.YeniKlasor(), "uzaktan");
        v.GonderJson(PeerType.FileOpRequest, new FileOpRequestMessage { OpId = "k1", Op = "mkdir", Path = klasor });
        var yanit = RentaZaJson.Deserialize<FileOpResponseMessage>(v.Al(PeerType.FileOpResponse)!);
        Assert.True(yanit.Ok);
        Assert.Equal("k1", yanit.OpId);
        Assert.True(Directory.Exists(klasor));
        Assert.True(TestOrtam.Bekle(() => { lock (ajan.Dosya) return ajan.Dosya.Contains(("fileop-mkdir", "uzaktan", klasor)); }));
    }

    [Fact]
    public void A4_A18_What_a_session_set_on_the_shared_screen_ends_with_the_last_session()
    {
        using var ajan = new CalisanAjan();
        using (var v = ajan.Bagla())
        {
            v.Gonder(PeerType.SetCodec, [1]);
            Assert.NotNull(v.Al(PeerType.Video));
            v.GonderJson(PeerType.SetPrivacy, new PrivacyRequest { On = true, ByName = "viewer", Mode = 1 });
            Assert.Equal(1, v.Al(PeerType.PrivacyState)![0]);
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.BackColor == System.Drawing.Color.Black && f.Controls[0].Text == AjanDil.T("Privacy_Connected", "viewer"));
        }
        Assert.True(TestOrtam.Bekle(() => ajan.Client.ActiveIncomingSessionCount == 0));
        Assert.True(TestOrtam.Bekle(() => !Application.OpenForms.Cast<Form>().Any(f => f.BackColor == System.Drawing.Color.Black)));
        using var v2 = ajan.Bagla();
        Assert.NotNull(v2.Al(PeerType.Tile));
    }

    [Fact]
    public void A4_Key_frame_asked_while_two_packets_wait_comes_after_the_ack()
    {
        using var ajan = new CalisanAjan();
        using var v = ajan.Bagla();
        v.Gonder(PeerType.SetCodec, [1]);
        Assert.NotNull(v.Al(PeerType.Video));
        v.Gonder(PeerType.ForceCapture, []);
        Assert.NotNull(v.Al(PeerType.Video));
        v.Gonder(PeerType.ForceKey, []);
        Thread.Sleep(500);
        v.Gonder(PeerType.VideoAck, []);
        var paket = v.Al(PeerType.Video, 3000);
        Assert.True(paket is not null && DesktopGovde.VideoOku(paket).KeyFrame);
    }

    [Fact]
    public void A5_Input_freeze_and_system_commands_reach_the_desktop_and_an_unknown_one_is_refused()
    {
        var gunluk = Path.Combine(AgentConfig.ConfigDir, "logs", "capture.log");
        long bas = File.Exists(gunluk) ? new FileInfo(gunluk).Length : 0;
        string Yeni() { using var f = File.OpenRead(gunluk); f.Position = bas; return new StreamReader(f).ReadToEnd(); }
        using var ajan = new CalisanAjan();
        using var v = ajan.Bagla();
        v.Gonder(PeerType.Input, new InputEvent { Kind = InputKind.MouseMove, X = 100, Y = 100 }.Encode());
        v.Gonder(PeerType.SetFreeze, [1]);
        v.Gonder(PeerType.SysCommand, Encoding.UTF8.GetBytes("lock"));
        v.Gonder(PeerType.SysCommand, Encoding.UTF8.GetBytes("format-c"));
        // Bu makinede Windows çağrıları yok: her komut kanala ulaşır ve başarısızlığı günlüğe düşer.
        Assert.True(TestOrtam.Bekle(() => Yeni().Contains("Sistem komutu 'format-c': uygulanamadı.")));
        var g = Yeni();
        Assert.Contains("giriş gönderilemedi", g);
        Assert.Contains("giriş dondurulamadı", g);
        Assert.Contains("Sistem komutu 'lock' hatası", g);
    }

    [Fact]
    public async Task A6_A8_A19_Session_lifecycle_notifications_and_direct_link()
    {
        using var ajan = new CalisanAjan();
        int Oturum() => ajan.Client.ActiveIncomingSessionCount;

        // Relay'den SessionClosed.
        using (var v = ajan.Bagla())
        {
            Assert.Equal(1, Oturum());
            await v.DenetimGonderAsync(ControlType.SessionClosed, new SessionClosedMessage { SessionId = v.SessionId.ToString(), Reason = "viewer-ended" });
            Assert.True(TestOrtam.Bekle(() => Oturum() == 0));
        }

        // İki viewer'a bildirim, sonra yerelden kapatma.
        using (var v1 = ajan.Bagla())
        using (var v2 = ajan.Bagla())
        {
            await ajan.Client.BildirTumOturumlaraAsync("elevation-upgraded", "Yönetici yetkisi etkinleştirildi.");
            foreach (var v in new[] { v1, v2 })
                Assert.Equal("elevation-upgraded", RentaZaJson.Deserialize<NotifyMessage>(v.Al(PeerType.Notify)!).Tur);
            await ajan.Client.CloseIncomingSessionsAsync();
            Assert.Equal(0, Oturum());
            Assert.True(TestOrtam.Bekle(() => v1.KapanmaNedeni == "local-ended" && v2.KapanmaNedeni == "local-ended"));
        }

        // Doğrudan hat: oturumu taşır, viewer'ın sunucudan kopması oturumu kapatmaz; hat da susunca 30 sn taraması kapatır.
        var p2p = ajan.Bagla();
        Assert.True(p2p.DogrudanBaglan());
        p2p.Bosalt(PeerType.Tile);
        p2p.Gonder(PeerType.ForceCapture, []);
        Assert.NotNull(p2p.Al(PeerType.Tile));
        Assert.Equal("direct", p2p.Yol[PeerType.Tile]);
        p2p.SunucuyuKapat();
        Assert.True(TestOrtam.Bekle(() => _relay.Gunluk.Contains($"viewer koptu: oturum {p2p.SessionId}")));
        Thread.Sleep(1000);
        Assert.Equal(1, Oturum());
        p2p.Dispose();
        Assert.True(TestOrtam.Bekle(() => Oturum() == 0, 50_000));

        // Relay düşünce yalnız relay üzerindeki oturumlar kapanır.
        using (var v = ajan.Bagla())
        {
            _relay.Durdur();
            Assert.True(TestOrtam.Bekle(() => Oturum() == 0));
        }
        Assert.True(TestOrtam.Bekle(() => { lock (ajan.OturumDegisimleri) return ajan.OturumDegisimleri.Count(l => l.Count == 0) >= 4; }));
    }

    [Fact]
    public async Task A9_Relayed_wake_on_lan_sends_the_magic_packet()
    {
        using var alici = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Environment.SetEnvironmentVariable("RENTAZA_WOL_HEDEF", "127.0.0.1:" + ((IPEndPoint)alici.Client.LocalEndPoint!).Port);
        try
        {
            using var ajan = new CalisanAjan();
            using var v = await UzakIzleyici.SunucuyaBaglanAsync(RelayOrtami.Url);
            await v.DenetimGonderAsync(ControlType.WakeOnLan, new WakeOnLanMessage { TargetDeviceId = ajan.Config.DeviceId, MacAddress = "10:20:30:40:50:60" });
            alici.Client.ReceiveTimeout = 10_000;
            IPEndPoint? uzak = null;
            var paket = alici.Receive(ref uzak);
            Assert.Equal(new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 }, paket.Skip(6).Take(6));
        }
        finally { Environment.SetEnvironmentVariable("RENTAZA_WOL_HEDEF", null); }
    }

    [Fact]
    public async Task A10_Id_cloned_error_gives_a_new_identity_and_reconnects()
    {
        var config = CalisanAjan.YeniConfig();
        var eskiId = config.DeviceId;
        // Aynı kimlik başka bir makinede çevrimiçi.
        using var ws = await SoketKurucu.BaglanAsync(RelayOrtami.Url, false, default);
        var kopya = new RentaZaConnection(ws);
        await kopya.SendControlAsync(ControlType.Hello, new HelloMessage
        {
            Role = ClientRole.AgentHost, DeviceId = config.DeviceId, AuthKey = config.AuthKey, MachineStamp = "baska-makine",
        }, default);
        Assert.True(TestOrtam.Bekle(() => _relay.Gunluk.Contains($"ajan kaydoldu: {eskiId}")));

        using var ajan = new CalisanAjan(config);
        Assert.True(TestOrtam.Bekle(() => ajan.Config.DeviceId != eskiId && _relay.Gunluk.Contains($"ajan kaydoldu: {ajan.Config.DeviceId}"), 15_000));
        Assert.Equal(ajan.Config.DeviceId, AgentConfig.LoadOrCreate().DeviceId);
        using var v = ajan.Bagla();
        Assert.True(v.Kabul && v.M2Dogru);
    }
}
