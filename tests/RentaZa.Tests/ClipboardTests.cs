using System.Net;
using System.Net.Sockets;
using RentaZa.Core;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class ClipboardTests
{
    [Fact]
    public void Pull_broker_waits_for_feed_times_out_and_cancels()
    {
        var istekler = new List<ClipRequestMessage>();
        ClipPullBroker? broker = null;
        broker = new ClipPullBroker(r =>
        {
            lock (istekler) istekler.Add(r);
            if (r.Index == 0) Task.Run(() => { Thread.Sleep(50); broker!.Feed(Guid.Parse(r.ClipId), r.Index, r.Offset, new byte[] { 1, 2, 3 }); });
            return Task.CompletedTask;
        });
        var clip = Guid.NewGuid();
        Assert.Equal(new byte[] { 1, 2, 3 }, broker.Pull(clip, 0, 65536, 3, 5000));
        Assert.Equal(65536, istekler[0].Offset);

        Assert.Null(broker.Pull(clip, 1, 0, 10, 200));

        var iptal = Task.Run(() => broker.Pull(clip, 2, 0, 10, 10_000));
        Assert.True(TestOrtam.Bekle(() => { lock (istekler) return istekler.Count == 3; }));
        broker.Cancel(clip);
        Assert.True(iptal.Wait(2000));
        Assert.Null(iptal.Result);
    }

    static byte[] Icerik(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public void Shell_drop_writes_pulled_files_and_removes_a_partial_one()
    {
        var kaynak = new[] { Icerik(0), Icerik(0), Icerik(150_000), Icerik(10) };
        var dosyalar = new List<ClipFileInfo>
        {
            new() { Name = "klasor", IsDir = true },
            new() { Name = "bos.txt", Size = 0 },
            new() { Name = "klasor/buyuk.bin", Size = 150_000 },
            new() { Name = "klasor/kucuk.bin", Size = 10 },
        };
        byte[]? Cek(int i, long ofset, int boy) => kaynak[i].Skip((int)ofset).Take(boy).ToArray();

        var hedef = TestOrtam.YeniKlasor();
        var sonuc = new TaskCompletionSource<int>();
        ShellDrop.Baslat(hedef, dosyalar, Cek, hr => sonuc.TrySetResult(hr));
        Assert.True(sonuc.Task.Wait(5000));
        Assert.Equal(0, sonuc.Task.Result);
        Assert.Equal(kaynak[2], File.ReadAllBytes(Path.Combine(hedef, "klasor", "buyuk.bin")));
        Assert.Equal(kaynak[3], File.ReadAllBytes(Path.Combine(hedef, "klasor", "kucuk.bin")));
        Assert.True(File.Exists(Path.Combine(hedef, "bos.txt")));

        var hedef2 = TestOrtam.YeniKlasor();
        var sonuc2 = new TaskCompletionSource<int>();
        ShellDrop.Baslat(hedef2, dosyalar, (i, ofset, boy) => ofset == 0 ? Cek(i, ofset, boy) : null, hr => sonuc2.TrySetResult(hr));
        Assert.True(sonuc2.Task.Wait(5000));
        Assert.NotEqual(0, sonuc2.Task.Result);
        Assert.False(File.Exists(Path.Combine(hedef2, "klasor", "buyuk.bin")));
    }
}

[Collection("Ayar")]
public class WakeOnLanTests
{
    [Fact]
    public void A9_Magic_packet_reaches_the_configured_target()
    {
        using var alici = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)alici.Client.LocalEndPoint!).Port;
        var onceki = Environment.GetEnvironmentVariable("RENTAZA_WOL_HEDEF");
        Environment.SetEnvironmentVariable("RENTAZA_WOL_HEDEF", "127.0.0.1:" + port);
        try { WakeOnLanSender.SendMagicPacket("AA-BB-CC-01-02-03"); }
        finally { Environment.SetEnvironmentVariable("RENTAZA_WOL_HEDEF", onceki); }
        alici.Client.ReceiveTimeout = 3000;
        IPEndPoint? uzak = null;
        var paket = alici.Receive(ref uzak);
        Assert.Equal(102, paket.Length);
        Assert.All(paket.Take(6), b => Assert.Equal(0xFF, b));
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 1, 2, 3 }, paket.Skip(96));
    }
}
