using System.IO.Pipes;
using System.Text;
using System.Windows.Forms;
using RentaZa.Agent.Approval;
using RentaZa.Agent.Desktop;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using RentaZa.Media;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class DesktopChannelTests
{
    static LocalDesktopChannel Kanal()
    {
        LocalDesktopChannel.DisableDesktopDuplication = false;
        LocalDesktopChannel.GpuTamamenKapali = false;
        VideoEncoderFactory.DisableHardware = false;
        var k = new LocalDesktopChannel(isSecureDesktop: false);
        k.Start();
        return k;
    }

    [Fact]
    public void A3_Channel_lists_the_screen_and_reselects()
    {
        using var k = Kanal();
        var ekran = Screen.PrimaryScreen!.Bounds;
        var m = Assert.Single(k.Monitors);
        Assert.Equal((ekran.Width, ekran.Height, true), (m.Width, m.Height, m.Primary));
        Assert.Equal((ekran.Width, ekran.Height), (k.Width, k.Height));
        var nesil = k.Generation;
        k.SelectMonitor(m.Index);
        Assert.Equal(nesil + 1, k.Generation);
        k.SelectMonitor(99);
        Assert.Equal(nesil + 1, k.Generation);
    }

    [Fact]
    public void A4_Video_path_starts_with_a_key_frame_and_waits_for_acks()
    {
        using var k = Kanal();
        Assert.Empty(k.PollVideo(forceKey: true));
        k.SetCodec(true);
        Assert.True(k.H264);
        var ilk = Assert.Single(k.PollVideo(forceKey: false, forceCapture: true));
        Assert.True(ilk.KeyFrame);
        Assert.Equal((k.Width & ~1, k.Height & ~1), (ilk.Width, ilk.Height));
        var ikinci = Assert.Single(k.PollVideo(forceKey: false, forceCapture: true));
        Assert.False(ikinci.KeyFrame);
        Assert.Empty(k.PollVideo(forceKey: true, forceCapture: true));
        k.NotifyFrameConsumed();
        Assert.True(Assert.Single(k.PollVideo(forceKey: true, forceCapture: true)).KeyFrame);
        using var dec = new H264Decoder(ilk.Width, ilk.Height);
        Assert.Equal(ilk.Width * ilk.Height * 3 / 2, Assert.Single(dec.Decode(ilk.Data)).Length);
    }

    [Fact]
    public void A4_Dxgi_regions_are_given_once_for_each_frame()
    {
        using var k = Kanal();
        k.SetCodec(true);
        Assert.Single(k.PollVideo(forceKey: true));
        Assert.NotEmpty(k.CekParca());
        Assert.Empty(k.CekParca());
    }

    [Fact]
    public void A13_Worker_bridge_carries_monitors_tiles_and_commands()
    {
        Assert.False(ElevationRequest.IsteManuel());
        ElevationRequest.Iste("regedit");
        Assert.False(ElevationRequest.Uygulanabilir());

        var ad = "RentaZaIsciTest_" + Guid.NewGuid().ToString("N");
        using var boru = new NamedPipeServerStream(ad, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var isci = Task.Run(() => ElevatedWorker.Calistir(ad));
        boru.WaitForConnection();
        var vekil = new ElevatedDesktopChannel(new PipeLink(boru));
        vekil.Start();
        Assert.True(TestOrtam.Bekle(() => vekil.Monitors.Count == 1));
        Assert.Equal(Screen.PrimaryScreen!.Bounds.Width, vekil.Width);
        Assert.True(TestOrtam.Bekle(() => vekil.Poll(70, false).Count > 0));

        var nesil = vekil.Generation;
        vekil.SelectMonitor(vekil.ActiveMonitor);
        Assert.True(TestOrtam.Bekle(() => vekil.Generation > nesil));

        vekil.SetCodec(true);
        IReadOnlyList<VideoPacket> paketler = [];
        Assert.True(TestOrtam.Bekle(() => (paketler = vekil.PollVideo(forceKey: true)).Count > 0));
        Assert.True(paketler[0].KeyFrame);

        vekil.Dispose();
        Assert.True(isci.Wait(5000));
        Assert.Equal(0, isci.Result);
    }

    [Fact]
    public async Task A13_Elevation_gives_up_on_a_worker_that_never_connects()
    {
        // Testlerde ProcessPath test sunucusudur: "--elevated-worker" ile başlar ama boruya bağlanmaz.
        bool yukseltildi = false;
        RemoteElevation.KanalYukseltici = _ => yukseltildi = true;
        var sure = System.Diagnostics.Stopwatch.StartNew();
        var gorev = RemoteElevation.ElevateViaLocalUacInPlaceAsync();
        Assert.Same(gorev, await Task.WhenAny(gorev, Task.Delay(30_000)));
        Assert.Equal((false, false), gorev.Result);
        Assert.InRange(sure.ElapsedMilliseconds, 14_500, 30_000);
        Assert.False(yukseltildi);
    }

    [Fact]
    public void A16_Clipboard_helper_applies_text_and_answers_applied()
    {
        var ad = "RentaZaPanoTest_" + Guid.NewGuid().ToString("N");
        using var boru = new NamedPipeServerStream(ad, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var yardimci = Task.Run(() => PanoYardimcisi.YardimciCalistir(ad));
        boru.WaitForConnection();
        var link = new PipeLink(boru);
        var clipId = Guid.NewGuid().ToString();
        link.WriteAsync(PipeMsg.ClipApply, ClipPipe.EncodeApply(new ClipboardAnnounceMessage { ClipId = clipId, Kind = "text" }, Encoding.UTF8.GetBytes("yardımcıdan"))).Wait();
        (PipeMsg Type, byte[] Body)? m;
        do m = link.ReadAsync().Result; while (m is { Type: not PipeMsg.ClipApplied });
        Assert.Equal(clipId, Encoding.UTF8.GetString(m!.Value.Body));
        Assert.True(TestOrtam.Bekle(() => TestOrtam.PanoMetni() == "yardımcıdan"));
        link.Dispose();
        Assert.True(yardimci.Wait(5000));
        Assert.Equal(0, yardimci.Result);
    }

    [Fact]
    public async Task Approval_prompt_refuses_when_time_runs_out()
    {
        var once = DateTime.UtcNow;
        Assert.False(await new LocalApprovalPrompt().RequestAsync("Ziyaretçi", 1));
        Assert.True(DateTime.UtcNow - once >= TimeSpan.FromSeconds(0.9));
    }
}
