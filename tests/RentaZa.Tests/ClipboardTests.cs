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
    public void Shell_drop_that_cannot_pull_a_piece_fails_and_removes_the_partial_file()
    {
        var kaynak = new[] { Icerik(0), Icerik(150_000) };
        var dosyalar = new List<ClipFileInfo>
        {
            new() { Name = "klasor", IsDir = true },
            new() { Name = "klasor/buyuk.bin", Size = 150_000 },
        };
        var hedef = TestOrtam.YeniKlasor();
        var sonuc = new TaskCompletionSource<int>();
        ShellDrop.Baslat(hedef, dosyalar, (i, ofset, boy) => ofset == 0 ? kaynak[i].Skip((int)ofset).Take(boy).ToArray() : null, hr => sonuc.TrySetResult(hr));
        Assert.True(sonuc.Task.Wait(5000));
        Assert.NotEqual(0, sonuc.Task.Result);
        Assert.False(File.Exists(Path.Combine(hedef, "klasor", "buyuk.bin")));
    }
}
