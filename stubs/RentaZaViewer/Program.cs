// Stand-in for the WPF viewer RentaZa.exe (see UzakIzleyici.cs): a console that connects to an agent
// through the relay and runs the actions given on the command line, printing what came back.
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using RentaZa.Agent.Desktop;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using RentaZa.Media;

namespace RentaZa.Viewer;

public static class Program
{
    public static int Main(string[] args)
    {
        var a = new Dictionary<string, List<string>>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            var degerler = a[args[i]] = [];
            while (i + 1 < args.Length && !args[i + 1].StartsWith("--")) degerler.Add(args[++i]);
        }
        string? Tek(string ad) => a.TryGetValue(ad, out var d) && d.Count > 0 ? d[0] : null;
        var sunucu = Tek("--server") ?? "ws://127.0.0.1:18080/ws";
        try
        {
            if (a.TryGetValue("--wol", out var wol) && wol.Count == 2)
            {
                using var s = UzakIzleyici.SunucuyaBaglanAsync(sunucu).GetAwaiter().GetResult();
                s.DenetimGonderAsync(ControlType.WakeOnLan, new WakeOnLanMessage { MacAddress = wol[0], TargetDeviceId = wol[1] }).Wait();
                Console.WriteLine($"wake-on-lan sent: {wol[0]} via {wol[1]}");
                Thread.Sleep(500);
                if (!a.ContainsKey("--password")) return 0;
            }
            using var v = UzakIzleyici.BaglanAsync(sunucu, Tek("--device") ?? "", Tek("--password") ?? "", a.ContainsKey("--legacy"))
                .GetAwaiter().GetResult();
            if (!v.Kabul)
            {
                Console.WriteLine($"rejected: {v.RetNedeni}");
                return 2;
            }
            Console.WriteLine($"accepted (session {v.SessionId}, M2 {(a.ContainsKey("--legacy") ? "n/a" : v.M2Dogru ? "ok" : "WRONG")})");
            var info = v.Al(PeerType.Info);
            int nesil = -1;
            if (info is not null)
            {
                var (g, act, mons) = InfoCodec.Decode(info);
                nesil = g;
                Console.WriteLine($"info: generation {g}, active {act}, monitors {string.Join(", ", mons.Select(m => $"{m.Index}:{m.Width}x{m.Height}@{m.X},{m.Y}"))}");
            }
            if (a.ContainsKey("--direct")) Console.WriteLine(v.DogrudanBaglan() ? "direct link up" : "direct link FAILED");
            if (a.ContainsKey("--udp")) Console.WriteLine(v.UdpBaslat(delik: true) ? "udp path requested" : "udp relay not offered");
            if (Tek("--monitor") is { } mon)
            {
                v.Gonder(PeerType.SelectMonitor, BitConverter.GetBytes(int.Parse(mon)));
                var yeni = v.Bekle(PeerType.Info, b => InfoCodec.Decode(b).Generation != nesil);
                Console.WriteLine(yeni is null ? "monitor: no new info" : $"monitor: generation {InfoCodec.Decode(yeni).Generation}, active {InfoCodec.Decode(yeni).Active}");
            }
            if (a.TryGetValue("--input-click", out var tik) && tik.Count == 2)
            {
                var x = int.Parse(tik[0]);
                var y = int.Parse(tik[1]);
                v.Gonder(PeerType.Input, new InputEvent { Kind = InputKind.MouseMove, X = x, Y = y }.Encode());
                v.Gonder(PeerType.Input, new InputEvent { Kind = InputKind.MouseButton, Button = 0, Down = true }.Encode());
                v.Gonder(PeerType.Input, new InputEvent { Kind = InputKind.MouseButton, Button = 0, Down = false }.Encode());
                Console.WriteLine($"input: click at {x},{y} sent");
            }
            if (Tek("--chat") is { } sohbet)
            {
                v.GonderJson(PeerType.Chat, new ChatMessage { From = "viewer", Text = sohbet });
                Console.WriteLine("chat sent: " + sohbet);
            }
            if (Tek("--fileop") is { } islem)
            {
                var p = islem.Split(new[] { ':' }, 3);
                v.GonderJson(PeerType.FileOpRequest, new FileOpRequestMessage { OpId = "1", Op = p[0], Path = p.ElementAtOrDefault(1), NewName = p.ElementAtOrDefault(2) });
                var r = v.Al(PeerType.FileOpResponse);
                Console.WriteLine(r is null ? "fileop: no answer" : "fileop: " + Encoding.UTF8.GetString(r));
            }
            if (a.ContainsKey("--elevate"))
            {
                v.Gonder(PeerType.ElevationRequest, []);
                Console.WriteLine("elevation requested");
            }
            if (Tek("--privacy") is { } gizlilik)
            {
                v.GonderJson(PeerType.SetPrivacy, new PrivacyRequest { On = gizlilik == "on", ByName = "viewer" });
                var d = v.Al(PeerType.PrivacyState);
                Console.WriteLine(d is null ? "privacy: no answer" : $"privacy: {(d[0] != 0 ? "on" : "off")}");
            }
            if (Tek("--freeze") is { } dondur)
            {
                v.Gonder(PeerType.SetFreeze, [dondur == "on" ? (byte)1 : (byte)0]);
                Console.WriteLine("freeze: " + dondur);
            }
            if (a.ContainsKey("--audio"))
            {
                v.Gonder(PeerType.SetAudio, [1]);
                var pcm = v.Al(PeerType.AudioPcm, 5000);
                Console.WriteLine(pcm is null ? "audio: nothing captured" : $"audio: {pcm.Length} bytes of PCM");
            }
            if (Tek("--clip-text") is { } pano)
            {
                v.Gonder(PeerType.ClipApply, ClipPipe.EncodeApply(new ClipboardAnnounceMessage { ClipId = Guid.NewGuid().ToString(), Kind = "text" }, Encoding.UTF8.GetBytes(pano)));
                Console.WriteLine("clipboard text sent: " + pano);
            }
            if (a.ContainsKey("--winlist"))
            {
                v.Gonder(PeerType.WinListResolve, BitConverter.GetBytes(1));
                var r = v.Al(PeerType.WinListResolved);
                Console.WriteLine(r is null ? "winlist: no answer" : "winlist: " + DesktopGovde.YanitOku(r).Metin);
            }
            if (Tek("--drop") is { } birak) Birak(v, birak, Tek("--to"));
            if (Tek("--upload") is { } yukle) Aktarim.Yukle(v, yukle, Tek("--to"));
            if (Tek("--download") is { } indir) Aktarim.Indir(v, indir, Tek("--out") ?? ".");
            if (a.ContainsKey("--video")) Video(v, Tek("--out") ?? ".");
            else if (Tek("--frames") is { } kare) Kareler(v, int.Parse(kare), Tek("--out") ?? ".");
            if (Tek("--wait") is { } bekle) Thread.Sleep(int.Parse(bekle) * 1000);
            var notlar = new List<string>();
            while (v.Al(PeerType.Chat, 0) is { } c) notlar.Add("chat from agent: " + Encoding.UTF8.GetString(c));
            while (v.Al(PeerType.Notify, 0) is { } n) notlar.Add("notify: " + Encoding.UTF8.GetString(n));
            while (v.Al(PeerType.ClipCapture, 0) is { } c) notlar.Add("agent clipboard: " + PanoMetni(c));
            int bolge = 0;
            while (v.Al(PeerType.Parca, 0) is not null) bolge++;
            if (a.ContainsKey("--video")) notlar.Add($"region tiles: {bolge}");
            if (a.ContainsKey("--udp") || a.ContainsKey("--direct"))
                notlar.Add("paths: " + string.Join(", ", v.Yol.Select(y => $"{y.Key}={y.Value}")));
            notlar.ForEach(Console.WriteLine);
            if (v.KapanmaNedeni is { } neden) Console.WriteLine("session closed: " + neden);
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("error: " + ex.Message);
            return 1;
        }
    }

    private static string PanoMetni(byte[] govde)
    {
        var (ann, eager) = ClipPipe.DecodeApply(govde);
        return ann.Kind == "files" ? "files " + string.Join(", ", ann.Files.Select(f => f.Name)) : $"{ann.Kind} {(ann.Kind == "text" ? Encoding.UTF8.GetString(eager ?? []) : $"{eager?.Length} bytes")}";
    }

    // Dosyayı ajan ekranının ortasına bırakır: önce hedef klasör sorulur, sonra parçalar istendikçe verilir.
    private static void Birak(UzakIzleyici v, string dosya, string? hedef)
    {
        v.Gonder(PeerType.DropResolve, DesktopGovde.Istek(32768, 32768, 7));
        var r = v.Al(PeerType.DropResolved);
        Console.WriteLine(r is null ? "drop target: no answer" : $"drop target: '{DesktopGovde.YanitOku(r).Metin}'");
        var clip = Guid.NewGuid();
        var veri = File.ReadAllBytes(dosya);
        v.GonderJson(PeerType.DropFiles, new DropFilesMessage
        {
            TargetFolder = hedef ?? (r is null ? null : DesktopGovde.YanitOku(r).Metin),
            Announce = new ClipboardAnnounceMessage { ClipId = clip.ToString(), Kind = "files", Files = [new() { Name = Path.GetFileName(dosya), Size = veri.Length }] },
        });
        long gonderilen = 0;
        while (gonderilen < veri.Length && v.Al(PeerType.ClipPull) is { } istek)
        {
            var q = RentaZaJson.Deserialize<ClipRequestMessage>(istek);
            int n = (int)Math.Min(q.Length, veri.Length - q.Offset);
            v.Gonder(PeerType.ClipData, ClipPipe.EncodeClipData(clip, q.Index, q.Offset, veri.AsMemory((int)q.Offset, n)));
            gonderilen = q.Offset + n;
        }
        Console.WriteLine($"drop: {gonderilen} of {veri.Length} bytes pulled");
    }

    // Karolar JPEG olarak kaydedilir, birleşik ekran PNG olarak.
    private static void Kareler(UzakIzleyici v, int adet, string klasor)
    {
        Directory.CreateDirectory(klasor);
        Bitmap? ekran = null;
        int sayi = 0;
        for (; sayi < adet; sayi++)
        {
            var b = v.Al(PeerType.Tile);
            if (b is null) break;
            var t = DesktopGovde.KaroOku(b);
            File.WriteAllBytes(Path.Combine(klasor, $"tile-{sayi:D3}-{t.X}-{t.Y}.jpg"), t.Jpeg);
            if (ekran is null || (t.X == 0 && t.Y == 0 && (t.Width != ekran.Width || t.Height != ekran.Height) && t.Width >= ekran.Width))
            {
                ekran?.Dispose();
                ekran = new Bitmap(Math.Max(1, t.X + t.Width), Math.Max(1, t.Y + t.Height));
            }
            using var img = Image.FromStream(new MemoryStream(t.Jpeg));
            using var g = Graphics.FromImage(ekran);
            g.DrawImage(img, t.X, t.Y, t.Width, t.Height);
        }
        Console.WriteLine($"frames: {sayi} tiles");
        if (ekran is null) return;
        var yol = Path.Combine(klasor, "screen.png");
        ekran.Save(yol, ImageFormat.Png);
        Console.WriteLine($"saved {yol} ({ekran.Width}x{ekran.Height})");
        ekran.Dispose();
    }

    private static void Video(UzakIzleyici v, string klasor)
    {
        Directory.CreateDirectory(klasor);
        v.Gonder(PeerType.SetCodec, [1]);
        H264Decoder? dec = null;
        DecodedFrame? son = null;
        int paket = 0;
        for (int i = 0; i < 3; i++)
        {
            var b = v.Al(PeerType.Video, i == 0 ? 10_000 : 3000);
            if (b is null) break;
            v.Gonder(PeerType.VideoAck, []);
            var p = DesktopGovde.VideoOku(b);
            paket++;
            Console.WriteLine($"video packet {p.Width}x{p.Height}{(p.KeyFrame ? " key" : "")}, {p.Data.Length} bytes");
            if (dec is null || dec.Width != p.Width || dec.Height != p.Height) { dec?.Dispose(); dec = new H264Decoder(p.Width, p.Height); }
            foreach (var f in dec.Decode(p.Data)) son = f;
            // Durağan ekranda yeni kare gelmez; bir anahtar kare istenir.
            v.Gonder(PeerType.ForceKey, []);
        }
        Console.WriteLine($"video: {paket} packets");
        if (son is null) return;
        var yol = Path.Combine(klasor, "video.png");
        Nv12Png(son, yol);
        Console.WriteLine($"saved {yol} ({son.Width}x{son.Height})");
        dec?.Dispose();
    }

    private static void Nv12Png(DecodedFrame f, string yol)
    {
        using var bmp = new Bitmap(f.Width, f.Height, PixelFormat.Format32bppArgb);
        var bgra = new byte[f.Width * f.Height * 4];
        int uv = f.Width * f.Height;
        for (int y = 0; y < f.Height; y++)
        {
            for (int x = 0; x < f.Width; x++)
            {
                int c = f.Data[y * f.Width + x] - 16, u = f.Data[uv + (y / 2) * f.Width + (x & ~1)] - 128, w = f.Data[uv + (y / 2) * f.Width + (x & ~1) + 1] - 128;
                int o = (y * f.Width + x) * 4;
                bgra[o] = Sinirla((298 * c + 516 * u + 128) >> 8);
                bgra[o + 1] = Sinirla((298 * c - 100 * u - 208 * w + 128) >> 8);
                bgra[o + 2] = Sinirla((298 * c + 409 * w + 128) >> 8);
                bgra[o + 3] = 255;
            }
        }
        var d = bmp.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < f.Height; y++) Marshal.Copy(bgra, y * f.Width * 4, d.Scan0 + y * d.Stride, f.Width * 4);
        bmp.UnlockBits(d);
        bmp.Save(yol, ImageFormat.Png);
    }

    private static byte Sinirla(int v) => (byte)Math.Max(0, Math.Min(255, v));
}
