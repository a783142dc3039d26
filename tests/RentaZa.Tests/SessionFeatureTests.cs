using System.Buffers.Binary;
using System.Reflection;
using System.Text;
using RentaZa.Agent;
using RentaZa.Agent.Desktop;
using RentaZa.Agent.Recording;
using RentaZa.Agent.Transfer;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using RentaZa.Viewer;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class SessionFeatureTests : IDisposable
{
    readonly RelayOrtami _relay = new();
    public void Dispose() => _relay.Dispose();

    static byte[] Rastgele(int n)
    {
        var b = new byte[n];
        new Random(n).NextBytes(b);
        return b;
    }

    static T GeriCagirma<T>(string ad) => (T)typeof(AktarimBildirimi).GetField(ad, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void A15_Upload_download_and_cancel_or_pause_from_either_side()
    {
        using var ajan = new CalisanAjan();
        using var v = ajan.Bagla();
        var hedef = TestOrtam.YeniKlasor();
        var kaynak = Path.Combine(TestOrtam.YeniKlasor(), "rapor.bin");
        File.WriteAllBytes(kaynak, Rastgele(150_000));

        Aktarim.Yukle(v, kaynak, hedef);
        var yuklenen = Path.Combine(hedef, "rapor.bin");
        Assert.True(TestOrtam.Bekle(() => File.Exists(yuklenen)));
        Assert.Equal(File.ReadAllBytes(kaynak), File.ReadAllBytes(yuklenen));
        Assert.True(TestOrtam.Bekle(() => { lock (ajan.Dosya) return ajan.Dosya.Contains(("upload", "rapor.bin", yuklenen)); }));

        var indirilen = Aktarim.Indir(v, kaynak, TestOrtam.YeniKlasor());
        Assert.Equal(File.ReadAllBytes(kaynak), File.ReadAllBytes(indirilen!));
        Assert.True(TestOrtam.Bekle(() => { lock (ajan.Dosya) return ajan.Dosya.Contains(("download", "rapor.bin", kaynak)); }));

        string Yarim(Guid id) => Path.Combine(hedef, $".{id:N}.rentaza-part");
        Guid Baslat(string ad)
        {
            var id = Guid.NewGuid();
            v.GonderJson(PeerType.FileStart, new FileStartMessage { Id = id, Name = ad, Size = 200_000, TargetFolder = hedef });
            v.Gonder(PeerType.FileChunk, Aktarim.Parca(id, 0, new byte[1000]));
            Assert.True(TestOrtam.Bekle(() => File.Exists(Yarim(id))));
            return id;
        }

        // Viewer iptal eder: yarım dosya silinir.
        var iptal = Baslat("yarim.bin");
        v.Gonder(PeerType.FileCancel, iptal.ToByteArray());
        Assert.True(TestOrtam.Bekle(() => !File.Exists(Yarim(iptal))));
        Assert.False(File.Exists(Path.Combine(hedef, "yarim.bin")));

        // Yerel pencereden bekletme ve iptal viewer'a gider.
        var yerel = Baslat("yerel.bin");
        GeriCagirma<Action<string, bool>>("_bekletGeriCagirma")(yerel.ToString(), true);
        var bekle = v.Al(PeerType.FilePause)!;
        Assert.Equal((yerel, (byte)1), (new Guid(bekle.Take(16).ToArray()), bekle[16]));
        GeriCagirma<Action<string>>("_iptalGeriCagirma")(yerel.ToString());
        Assert.Equal(yerel, new Guid(v.Al(PeerType.FileCancel)!));
        Assert.True(TestOrtam.Bekle(() => !File.Exists(Yarim(yerel))));

        // Olmayan dosya istenirse iptal gelir.
        var yok = Guid.NewGuid();
        v.GonderJson(PeerType.FileRequest, new FileRequestMessage { Id = yok, Path = Path.Combine(hedef, "yok.bin") });
        Assert.Equal(yok, new Guid(v.Al(PeerType.FileCancel)!));
    }

    [Fact]
    public void A16_A17_A18_Clipboard_drop_window_list_and_privacy()
    {
        using var ajan = new CalisanAjan();
        using var v = ajan.Bagla();

        // Başka bir programın kopyaladığı metin, ajan panoya yazmadan önce ve sonra.
        Thread.Sleep(1200);
        TestOrtam.DisaridanKopyala("dışarıdan");
        Assert.NotNull(v.Bekle(PeerType.ClipCapture, b => ClipPipe.DecodeApply(b) is { announce.Kind: "text", eager: { } e } && Encoding.UTF8.GetString(e) == "dışarıdan"));
        v.Gonder(PeerType.ClipApply, ClipPipe.EncodeApply(new ClipboardAnnounceMessage { ClipId = Guid.NewGuid().ToString(), Kind = "text" }, Encoding.UTF8.GetBytes("viewer'dan")));
        Assert.True(TestOrtam.Bekle(() => TestOrtam.PanoMetni() == "viewer'dan", 10_000));
        Assert.Null(v.Bekle(PeerType.ClipCapture, b => Encoding.UTF8.GetString(ClipPipe.DecodeApply(b).eager ?? []) == "viewer'dan", 1500));
        TestOrtam.DisaridanKopyala("ajandan");
        Assert.NotNull(v.Bekle(PeerType.ClipCapture, b => ClipPipe.DecodeApply(b) is { announce.Kind: "text", eager: { } e } && Encoding.UTF8.GetString(e) == "ajandan"));

        // Dosya panosu ve bırakma: ajan parçaları 64 KiB'lık isteklerle çeker.
        var veri = Rastgele(150_000);
        int Cevapla(Guid clip)
        {
            int istek = 0;
            for (long alinan = 0; alinan < veri.Length && v.Al(PeerType.ClipPull) is { } b; istek++)
            {
                var q = RentaZaJson.Deserialize<ClipRequestMessage>(b);
                Assert.Equal(alinan, q.Offset);
                int n = (int)Math.Min(q.Length, veri.Length - q.Offset);
                v.Gonder(PeerType.ClipData, ClipPipe.EncodeClipData(clip, q.Index, q.Offset, veri.AsMemory((int)q.Offset, n)));
                alinan += n;
            }
            return istek;
        }
        var panoId = Guid.NewGuid();
        v.Gonder(PeerType.ClipApply, ClipPipe.EncodeApply(new ClipboardAnnounceMessage { ClipId = panoId.ToString(), Kind = "files", Files = [new() { Name = "pano.bin", Size = veri.Length }] }, null));
        Assert.Equal(3, Cevapla(panoId));
        var panoDosyasi = Path.Combine(Path.GetTempPath(), "RentaZaPano", panoId.ToString("N"), "pano.bin");
        Assert.True(TestOrtam.Bekle(() => File.Exists(panoDosyasi) && new FileInfo(panoDosyasi).Length == veri.Length));

        v.Gonder(PeerType.DropResolve, DesktopGovde.Istek(32768, 32768, 41));
        Assert.Equal(41, DesktopGovde.YanitOku(v.Al(PeerType.DropResolved)!).Istek);
        var hedef = TestOrtam.YeniKlasor();
        var dropId = Guid.NewGuid();
        v.GonderJson(PeerType.DropFiles, new DropFilesMessage { TargetFolder = hedef, Announce = new() { ClipId = dropId.ToString(), Kind = "files", Files = [new() { Name = "birak.bin", Size = veri.Length }] } });
        Assert.Equal(3, Cevapla(dropId));
        Assert.True(TestOrtam.Bekle(() => File.Exists(Path.Combine(hedef, "birak.bin")) && new FileInfo(Path.Combine(hedef, "birak.bin")).Length == veri.Length));

        v.Gonder(PeerType.WinListResolve, DesktopGovde.Int(9));
        var (istekNo, _) = DesktopGovde.YanitOku(v.Al(PeerType.WinListResolved)!);
        Assert.Equal(9, istekNo);

        v.GonderJson(PeerType.SetPrivacy, new PrivacyRequest { On = true, ByName = "Destek" });
        Assert.Equal(1, v.Al(PeerType.PrivacyState)![0]);
        v.GonderJson(PeerType.SetPrivacy, new PrivacyRequest { On = false, ByName = "Destek" });
        Assert.NotNull(v.Bekle(PeerType.PrivacyState, b => b[0] == 0));
    }

    [Fact]
    public void A19_Tiles_take_the_udp_relay_then_the_punched_path()
    {
        using var ajan = new CalisanAjan();
        using var v = ajan.Bagla();
        Assert.True(v.UdpBaslat(delik: false));
        bool Yoldan(string yol) => TestOrtam.Bekle(() =>
        {
            v.Gonder(PeerType.ForceCapture, []);
            return v.Yol.TryGetValue(PeerType.Tile, out var y) && y == yol;
        }, 10_000);
        Assert.True(Yoldan("udp-relay"));
        v.GonderJson(PeerType.UdpEndpoint, new UdpEndpointMessage { Port = v.UdpPort });
        Assert.True(Yoldan("udp-direct"));
    }

    [Fact]
    public void A20_Recording_holds_the_sent_frames_and_old_ones_are_cleaned()
    {
        var config = CalisanAjan.YeniConfig();
        config.RecordIncomingSessions = true;
        config.Save();
        var klasor = Path.Combine(AgentConfig.ConfigDir, "Recordings");
        Directory.CreateDirectory(klasor);
        var eski = Path.Combine(klasor, "20200101-000000_eski.rzr");
        File.WriteAllBytes(eski, [1]);
        File.SetLastWriteTimeUtc(eski, DateTime.UtcNow.AddDays(-40));

        using (var ajan = new CalisanAjan(config))
        {
            Assert.False(File.Exists(eski));
            using var v = ajan.Bagla();
            Assert.NotNull(v.Al(PeerType.Tile));
        }
        var kayit = Directory.GetFiles(klasor, $"*.rzr").Select(f => new FileInfo(f)).OrderBy(f => f.LastWriteTimeUtc).Last();
        Assert.Matches(@"^\d{8}-\d{6}_[0-9a-f-]{36}\.rzr$", kayit.Name);
        var b = File.ReadAllBytes(kayit.FullName);
        var turler = new List<PeerType>();
        for (int o = 0; o + 13 <= b.Length; o += 13 + BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o + 9)))
            turler.Add((PeerType)b[o]);
        Assert.Equal(PeerType.Info, turler[0]);
        Assert.Contains(PeerType.Tile, turler);
        Assert.DoesNotContain(PeerType.DirectEndpoint, turler);

        SessionRecorder.CleanupOldRecordings(0);
        Assert.Empty(Directory.GetFiles(klasor));
    }
}
