using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using RentaZa.Agent.Diagnostics;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;
using RentaZa.Media;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Yükseltilmiş işçi süreç ("--elevated-worker &lt;boru&gt;"): servisin borusuna istemci olarak bağlanır,
/// kendi LocalDesktopChannel'ını sürer, ürettiklerini iter ve okuduğu komutları uygular.
/// </summary>
public static class ElevatedWorker
{
    private const int AralikMs = 66;

    public static int Calistir(string pipe)
    {
        try
        {
            using var boru = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            boru.Connect(15000);
            using var link = new PipeLink(boru);
            // Ajanın ayarındaki GPU anahtarları işçide de geçerli: güvenli mod ya da DXGI-siyah → yalnız GDI.
            var config = AgentConfig.LoadOrCreate();
            LocalDesktopChannel.DisableDesktopDuplication = config.GpuSafeMode || config.DesktopDuplicationBlack;
            LocalDesktopChannel.GpuTamamenKapali = config.GpuSafeMode;
            VideoEncoderFactory.DisableHardware = config.DisableHardwareEncoding || config.GpuSafeMode;
            Program.DxgiSiyahKaydet(config);
            using var kanal = new LocalDesktopChannel(isSecureDesktop: false);
            using var cts = new CancellationTokenSource();
            kanal.Start();
            void Yaz(PipeMsg tur, byte[] govde) =>
                _ = link.WriteAsync(tur, govde, cts.Token).ContinueWith(t => { if (t.IsFaulted) cts.Cancel(); }, TaskContinuationOptions.OnlyOnFaulted);
            LocalDesktopChannel.GirisEngeli = ad => Yaz(PipeMsg.InputBlocked, Encoding.UTF8.GetBytes(ad));
            kanal.AudioCaptured += pcm => Yaz(PipeMsg.AudioPcm, pcm);
            kanal.ClipboardCaptured += c => Yaz(PipeMsg.ClipCapture, ClipPipe.EncodeCapture(c));
            kanal.ClipboardPullRequested += r => Yaz(PipeMsg.ClipPull, RentaZaJson.Serialize(r));

            var durum = new IsciDurumu();
            var itici = new Thread(() => It(kanal, durum, Yaz, cts.Token)) { IsBackground = true, Name = "RentaZaIsciItici" };
            itici.Start();
            CaptureLog.Write($"İşçi: bağlandı ({pipe}).");
            while (!cts.IsCancellationRequested)
            {
                var msg = link.ReadAsync(cts.Token).GetAwaiter().GetResult();
                if (msg is null) break;
                try { Uygula(kanal, durum, msg.Value.Type, msg.Value.Body, Yaz); }
                catch (Exception ex) { CaptureLog.Write($"İşçi: komut uygulanamadı ({msg.Value.Type}): {ex.Message.Split('\n')[0]}"); }
            }
            cts.Cancel();
            itici.Join(2000);
            CaptureLog.Write("İşçi: boru kapandı → çıkılıyor.");
            return 0;
        }
        catch (Exception ex)
        {
            CaptureLog.Write("İşçi hatası: " + ex.Message.Split('\n')[0]);
            return 1;
        }
    }

    private sealed class IsciDurumu
    {
        public volatile bool TamKare = true, AnahtarKare, Yakalama, KozmetikKare;
        public volatile int Kalite = 70;
    }

    // Saniyede ~15 kez: değişen bilgi, karolar ya da video, imleç ve gizlilik durumu itilir.
    private static void It(LocalDesktopChannel kanal, IsciDurumu d, Action<PipeMsg, byte[]> yaz, CancellationToken ct)
    {
        int sonNesil = -1, sonImlec = -1;
        bool? sonGizlilik = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (kanal.Generation != sonNesil)
                {
                    sonNesil = kanal.Generation;
                    yaz(PipeMsg.Info, InfoCodec.Encode(sonNesil, kanal.ActiveMonitor, kanal.Monitors));
                    d.TamKare = d.AnahtarKare = true;
                }
                if (kanal.H264)
                {
                    var paketler = kanal.PollVideo(d.AnahtarKare, d.Yakalama, d.KozmetikKare);
                    if (paketler.Count > 0) d.AnahtarKare = d.Yakalama = d.KozmetikKare = false;
                    foreach (var p in paketler) yaz(PipeMsg.Video, DesktopGovde.Video(p));
                    foreach (var t in kanal.CekParca()) yaz(PipeMsg.Parca, DesktopGovde.Karo(t));
                }
                else
                {
                    bool tam = d.TamKare;
                    d.TamKare = false;
                    foreach (var t in kanal.Poll(d.Kalite, tam)) yaz(PipeMsg.Tile, DesktopGovde.Karo(t));
                }
                if (kanal.CursorShape is var imlec && imlec != sonImlec) { sonImlec = imlec; yaz(PipeMsg.CursorShape, DesktopGovde.Int(imlec)); }
                if (kanal.PrivacyActive != sonGizlilik) { sonGizlilik = kanal.PrivacyActive; yaz(PipeMsg.PrivacyState, [kanal.PrivacyActive ? (byte)1 : (byte)0]); }
            }
            catch (Exception ex) { CaptureLog.Write("İşçi: yakalama hatası: " + ex.Message.Split('\n')[0]); }
            Thread.Sleep(AralikMs);
        }
    }

    private static void Uygula(LocalDesktopChannel kanal, IsciDurumu d, PipeMsg tur, byte[] govde, Action<PipeMsg, byte[]> yaz)
    {
        switch (tur)
        {
            case PipeMsg.SetQuality:
                d.Kalite = BinaryPrimitives.ReadInt32LittleEndian(govde);
                kanal.SetMaxDimension(BinaryPrimitives.ReadInt32LittleEndian(govde.AsSpan(4)));
                break;
            case PipeMsg.ForceKey: d.AnahtarKare = true; break;
            case PipeMsg.ForceCapture: d.Yakalama = d.TamKare = true; break;
            case PipeMsg.ForceKeyCosmetic: d.KozmetikKare = true; break;
            case PipeMsg.SetAudio: kanal.SetAudio(govde[0] != 0); break;
            case PipeMsg.SetPrivacy:
                var p = RentaZaJson.Deserialize<PrivacyRequest>(govde);
                kanal.SetPrivacy(p.On, p.ByName, p.Mode);
                break;
            case PipeMsg.ClipApply:
                var (ann, eager) = ClipPipe.DecodeApply(govde);
                kanal.ApplyClipboard(ann, eager);
                break;
            case PipeMsg.DropFiles: kanal.DropFiles(RentaZaJson.Deserialize<DropFilesMessage>(govde)); break;
            default:
                DesktopGovde.KomutUygula(kanal, tur, govde, yaz);
                if (tur == PipeMsg.SetCodec) d.TamKare = d.AnahtarKare = true;
                break;
        }
    }
}
