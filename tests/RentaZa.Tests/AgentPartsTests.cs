using System.Buffers.Binary;
using System.Drawing;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RentaZa.Agent.Capture;
using RentaZa.Agent.Desktop;
using RentaZa.Agent.Surucu;
using RentaZa.Agent.Transfer;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class AgentPartsTests
{
    static FileOpResponseMessage Uygula(string op, string? yol, string? yeniAd = null) =>
        DosyaIslemleri.Uygula(new FileOpRequestMessage { OpId = "op1", Op = op, Path = yol, NewName = yeniAd });

    [Fact]
    public void A14_File_operations_and_their_refusals()
    {
        var kok = TestOrtam.YeniKlasor();
        var klasor = Path.Combine(kok, "yeni");
        var r = Uygula("MKDIR", klasor);
        Assert.True(r.Ok);
        Assert.Equal("op1", r.OpId);
        Assert.True(Directory.Exists(klasor));
        Assert.Equal("exists", Uygula("mkdir", klasor).Error);

        File.WriteAllText(Path.Combine(klasor, "a.txt"), "x");
        Assert.True(Uygula("rename", Path.Combine(klasor, "a.txt"), "b.txt").Ok);
        Assert.True(File.Exists(Path.Combine(klasor, "b.txt")));
        Assert.Equal("badname", Uygula("rename", Path.Combine(klasor, "b.txt"), "../c.txt").Error);
        Assert.Equal("badname", Uygula("rename", Path.Combine(klasor, "b.txt"), "..").Error);
        File.WriteAllText(Path.Combine(klasor, "c.txt"), "y");
        Assert.Equal("exists", Uygula("rename", Path.Combine(klasor, "b.txt"), "c.txt").Error);
        Assert.Equal("notfound", Uygula("rename", Path.Combine(klasor, "yok.txt"), "d.txt").Error);

        Assert.True(Uygula("delete", klasor).Ok);
        Assert.False(Directory.Exists(klasor));
        Assert.Equal("notfound", Uygula("delete", klasor).Error);
        Assert.Equal("rootdenied", Uygula("delete", Path.GetPathRoot(kok)).Error);
        Assert.Equal("badpath", Uygula("delete", " ").Error);
        var bilinmeyen = Uygula("format", kok);
        Assert.False(bilinmeyen.Ok);
        Assert.Equal("unknownop", bilinmeyen.Error);
    }

    [Fact]
    public void A21_Driver_status_on_a_machine_without_the_drivers()
    {
        // Windows'ta sürücü yoksa false; bu makinede kernel32 olmadığından çağrı hata verir. İkisi de "takılmadı".
        bool? takildi;
        try { takildi = MonitorSurucu.Tak(); } catch (EntryPointNotFoundException) { takildi = null; }
        Assert.NotEqual(true, takildi);
        Assert.False(MonitorSurucu.KuruluMu());
        Assert.Equal("RentaZa Monitor yok — DXGI masaüstü yakalama sürüyor.", MonitorSurucu.DurumMetni());
        Assert.Equal("RentaZa Audio yok — WASAPI loopback sürüyor.", SesSurucu.DurumMetni());
    }

    static T Alan<T>(string ad) => (T)typeof(AktarimBildirimi).Assembly.GetType("RentaZa.Agent.Transfer.AktarimPenceresi")!
        .GetField(ad, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void A15_Transfer_ui_helper_shows_the_card_and_hides_when_all_finish()
    {
        var ad = "RentaZaAktarimTest_" + Guid.NewGuid().ToString("N");
        using var boru = new NamedPipeServerStream(ad, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var yardimci = Task.Run(() => AktarimBildirimi.YardimciCalistir(ad));
        boru.WaitForConnection();
        var yaz = new StreamWriter(boru, new UTF8Encoding(false)) { AutoFlush = true };
        yaz.WriteLine("""{"t":"basladi","id":"k1","ad":"rapor.pdf","boyut":1000,"gelen":true}""");
        yaz.WriteLine("""{"t":"ilerleme","id":"k1","bayt":400}""");

        Assert.True(TestOrtam.Bekle(() => Alan<Form?>("_form") is { Visible: true }));
        var satirlar = Alan<System.Collections.IDictionary>("_satirlar");
        Assert.True(satirlar.Contains("k1"));

        yaz.WriteLine("""{"t":"bitti","id":"k1","ok":true}""");
        // Aynı kimlikle yeni dosya, kart sıfırlaması pencere kuyruğunda beklerken biter: kart yine biter.
        Alan<Form>("_form").BeginInvoke(new Action(() => Thread.Sleep(1000)));
        yaz.WriteLine("""{"t":"basladi","id":"k1","ad":"ek.pdf","boyut":10,"gelen":true}""");
        yaz.WriteLine("""{"t":"bitti","id":"k1","ok":true}""");
        Assert.True(TestOrtam.Bekle(() => Alan<Form?>("_form") is not { Visible: true }, 8000));
        Assert.Empty(satirlar);

        boru.Dispose();
        Assert.True(yardimci.Wait(5000));
        Assert.Equal(0, yardimci.Result);
    }

    [Fact]
    public void A23_Gdi_capturer_sends_full_frame_then_only_changed_tiles()
    {
        var ekran = Screen.PrimaryScreen!.Bounds;
        using var cap = new GdiScreenCapturer(ekran.X, ekran.Y, ekran.Width, ekran.Height);
        var tam = Assert.Single(cap.CaptureChanges(80, forceFull: true));
        Assert.Equal((0, 0, ekran.Width, ekran.Height), (tam.X, tam.Y, tam.Width, tam.Height));
        using (var img = Image.FromStream(new MemoryStream(tam.Jpeg)))
            Assert.Equal(ekran.Size, img.Size);
        Assert.Empty(cap.CaptureChanges(80, forceFull: false));
        Assert.NotNull(cap.CaptureRaw(forceKey: false));
        Assert.Null(cap.CaptureRaw(forceKey: false));
        Assert.NotNull(cap.CaptureRaw(forceKey: true));

        // Sol üst köşede 150x60 bir pencere: yalnız (0,0) ve (128,0) karoları değişir.
        using var pencere = new Pencere(new Rectangle(ekran.X, ekran.Y, 150, 60));
        Thread.Sleep(500);
        var karolar = cap.CaptureChanges(80, forceFull: false);
        Assert.Equal(new[] { (0, 0), (128, 0) }, karolar.Select(k => (k.X, k.Y)).OrderBy(p => p.Item1).ToArray());
        Assert.NotNull(cap.CaptureRaw(forceKey: false));
    }

    [Fact]
    public void A23_Desktop_duplication_gives_a_frame_of_the_screen_size()
    {
        var ekran = Screen.PrimaryScreen!;
        using var dup = new DesktopDuplication(ekran.DeviceName);
        Assert.Equal((ekran.Bounds.Width, ekran.Bounds.Height), (dup.Width, dup.Height));
        var kare = dup.Capture(500, forceKey: false, out var kayip);
        Assert.False(kayip);
        Assert.NotNull(kare);
        Assert.Equal(ekran.Bounds.Width * ekran.Bounds.Height * 4, kare!.Value.bgra.Length);
        Assert.True(dup.BolgeBilgisiVar);
        Assert.Throws<InvalidOperationException>(() => new DesktopDuplication(@"\\.\YOK"));
    }

    sealed class Pencere : IDisposable
    {
        readonly Form _form;
        readonly Thread _t;
        public Pencere(Rectangle alan)
        {
            var hazir = new ManualResetEventSlim();
            Form? f = null;
            _t = new Thread(() =>
            {
                f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = alan, BackColor = Color.Magenta, ShowInTaskbar = false, TopMost = true };
                f.Shown += (_, _) => hazir.Set();
                Application.Run(f);
            });
            _t.SetApartmentState(ApartmentState.STA);
            _t.Start();
            hazir.Wait(5000);
            _form = f!;
        }
        public void Dispose()
        {
            _form.BeginInvoke(new Action(_form.Close));
            _t.Join(3000);
        }
    }

    [Fact]
    public void A23_Info_codec_round_trip_and_truncated_body()
    {
        var monitorler = new List<MonitorInfo>
        {
            new() { Index = 0, X = 0, Y = 0, Width = 1920, Height = 1080, Primary = true },
            new() { Index = 1, X = 1920, Y = -200, Width = 1280, Height = 1024 },
        };
        var b = InfoCodec.Encode(7, 1, monitorler);
        Assert.Equal(54, b.Length);
        var (g, a, m) = InfoCodec.Decode(b);
        Assert.Equal((7, 1, 2), (g, a, m.Count));
        Assert.Equal((1920, -200, 1280, 1024, false), (m[1].X, m[1].Y, m[1].Width, m[1].Height, m[1].Primary));
        Assert.True(m[0].Primary);
        Assert.Single(InfoCodec.Decode(b.Take(50).ToArray()).Monitors);
    }

    [Fact]
    public void A23_Clip_pipe_round_trips()
    {
        var ann = new ClipboardAnnounceMessage { ClipId = Guid.NewGuid().ToString(), Kind = "files", Files = [new() { Name = "d/a.txt", Size = 3 }] };
        var c = ClipPipe.DecodeCapture(ClipPipe.EncodeCapture(new ClipboardCapture { Announce = ann, LocalPaths = ["/tmp/d/a.txt"] }));
        Assert.Equal("d/a.txt", c.Announce.Files[0].Name);
        Assert.Equal("/tmp/d/a.txt", Assert.Single(c.LocalPaths));
        Assert.Null(c.EagerData);

        var (ann2, eager) = ClipPipe.DecodeApply(ClipPipe.EncodeApply(new ClipboardAnnounceMessage { Kind = "text" }, [1, 2, 3]));
        Assert.Equal("text", ann2.Kind);
        Assert.Equal(new byte[] { 1, 2, 3 }, eager);

        var id = Guid.NewGuid();
        var (id2, idx, off, veri) = ClipPipe.DecodeClipData(ClipPipe.EncodeClipData(id, 4, 1L << 33, new byte[] { 9, 8 }));
        Assert.Equal((id, 4, 1L << 33), (id2, idx, off));
        Assert.Equal(new byte[] { 9, 8 }, veri.ToArray());
    }

    [Fact]
    public async Task A23_Pipe_link_round_trip_and_truncated_frame()
    {
        var ad = "RentaZaLinkTest_" + Guid.NewGuid().ToString("N");
        using var sunucu = new NamedPipeServerStream(ad, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var istemci = new NamedPipeClientStream(".", ad, PipeDirection.InOut, PipeOptions.Asynchronous);
        var baglan = sunucu.WaitForConnectionAsync();
        istemci.Connect(5000);
        await baglan;
        var yazan = new PipeLink(sunucu);
        var okuyan = new PipeLink(istemci);

        await yazan.WriteAsync(PipeMsg.SelectMonitor, new byte[] { 1, 0, 0, 0 });
        await yazan.WriteAsync(PipeMsg.VideoAck, ReadOnlyMemory<byte>.Empty);
        var m1 = await okuyan.ReadAsync();
        Assert.Equal(PipeMsg.SelectMonitor, m1!.Value.Type);
        Assert.Equal(new byte[] { 1, 0, 0, 0 }, m1.Value.Body);
        Assert.Empty((await okuyan.ReadAsync())!.Value.Body);

        // Başlık 10 baytlık gövde söylüyor, 3 bayt gelip boru kapanıyor.
        var baslik = new byte[5];
        BinaryPrimitives.WriteInt32LittleEndian(baslik, 11);
        baslik[4] = (byte)PipeMsg.Tile;
        sunucu.Write(baslik, 0, 5);
        sunucu.Write(new byte[] { 1, 2, 3 }, 0, 3);
        sunucu.Flush();
        sunucu.Disconnect();
        Assert.Null(await okuyan.ReadAsync());
    }
}
