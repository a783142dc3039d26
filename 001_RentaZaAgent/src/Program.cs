using System.Diagnostics;
using System.ServiceProcess;
using RentaZa.Agent.Approval;
using RentaZa.Agent.Desktop;
using RentaZa.Agent.Diagnostics;
using RentaZa.Agent.Surucu;
using RentaZa.Agent.Transfer;
using RentaZa.Core.Clipboard;

namespace RentaZa.Agent;

public static class Program
{
    public static int Main(string[] args)
    {
        string kip = args.Length > 0 ? args[0] : "";
        string? deger = args.Length > 1 ? args[1] : null;
        switch (kip)
        {
            case "--pano-yardimci" when deger is not null:
                return PanoYardimcisi.YardimciCalistir(deger);
            case "--elevated-worker" when deger is not null:
                return ElevatedWorker.Calistir(deger);
            case "--transfer-ui" when deger is not null:
                return AktarimBildirimi.YardimciCalistir(deger);
            case "--fix-acl":
                return AgentConfig.ErisimiOnar() ? 0 : 1;
            case "--install":
                return Kur();
            case "--service":
                ServiceBase.Run(new AjanServisi());
                return 0;
            case "--elevated-restart" when int.TryParse(deger, out var pid):
                EskiSureciBekle(pid);
                break;
        }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        return Calistir(cts.Token, konsol: true);
    }

    // Yükseltme öncesi süreç kapanana dek (en çok 10 sn) beklenir; Mono'da WaitForExit çocuk olmayan süreci beklemez.
    private static void EskiSureciBekle(int pid)
    {
        try
        {
            using var eski = Process.GetProcessById(pid);
            var sure = Stopwatch.StartNew();
            while (!eski.HasExited && sure.ElapsedMilliseconds < 10_000) Thread.Sleep(100);
        }
        catch { }
    }

    /// <summary>Ajanı iptal edilene dek çalıştırır.</summary>
    internal static int Calistir(CancellationToken dis, bool konsol)
    {
        var config = AgentConfig.LoadOrCreate();
        AjanDil.Dil = config.Language;
        ClipboardSync.Log = ShellDrop.Log = CaptureLog.Write;

        // Temiz kapanmama koruması: iki kez üst üste temiz kapanmadıysa GPU güvenli mod.
        config.UncleanShutdownCount++;
        if (config.UncleanShutdownCount >= 2) config.GpuSafeMode = true;
        try { config.Save(); } catch { }
        DxgiSiyahKaydet(config);
        // Konsol çalışması etkileşimli sayılır: aktarım penceresi bu süreçte açılır.
        if (konsol) { AktarimBildirimi.Etkilesimli = true; AktarimPenceresi.YardimciKipiAc(); }

        Console.WriteLine($"Cihaz kimliği: {config.DeviceId}");
        Console.WriteLine($"Tek kullanımlık şifre: {config.GetPassword()}");
        Console.WriteLine($"Sunucu: {config.ServerUrl}");
        Console.WriteLine(MonitorSurucu.DurumMetni());
        Console.WriteLine(SesSurucu.DurumMetni());

        var client = new AgentClient(config);
        client.ConnectionChanged += bagli => Console.WriteLine(bagli ? "[durum] çevrimiçi" : "[durum] çevrimdışı");
        client.IncomingSessionsChanged += adlar => Console.WriteLine($"[oturumlar] {adlar.Count}: {string.Join(", ", adlar)}");
        client.FileActivity += (tur, ad, yol) => Console.WriteLine($"[dosya] {tur}: {ad} ({yol})");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(dis);
        ElevationRequest.KapatmaIstegi = () => cts.Cancel();
        if (konsol) new Thread(() => KonsolOku(client, cts.Token)) { IsBackground = true, Name = "RentaZaKonsol" }.Start();

        client.RunAsync(cts.Token).GetAwaiter().GetResult();

        config.UncleanShutdownCount = 0;
        try { config.Save(); } catch { }
        Console.WriteLine("Ajan durdu.");
        return 0;
    }

    /// <summary>DXGI'nin siyah kare verdiği ayara yazılır (ajan ve yükseltilmiş işçi aynı yoldan).</summary>
    internal static void DxgiSiyahKaydet(AgentConfig config) => LocalDesktopChannel.DxgiSiyah = () =>
    {
        config.DesktopDuplicationBlack = true;
        config.DesktopDuplicationBlackUtc = DateTime.UtcNow;
        config.DesktopDuplicationBlackSurum = "1.19.89";
        try { config.Save(); } catch { }
    };

    // Ev sahibinin komutları: sohbet <metin>, sohbet-ac, kapat, yetki.
    private static void KonsolOku(AgentClient client, CancellationToken ct)
    {
        string? satir;
        while (!ct.IsCancellationRequested && (satir = Console.ReadLine()) is not null)
        {
            satir = satir.Trim();
            try
            {
                if (satir.StartsWith("sohbet ", StringComparison.Ordinal)) client.SohbetYayinla(satir.Substring(7)).Wait();
                else if (satir == "sohbet-ac") client.SohbetiAc();
                else if (satir == "kapat") client.CloseIncomingSessionsAsync().Wait();
                else if (satir == "yetki") Console.WriteLine(ElevationRequest.IsteManuel() ? "Yetki istendi." : "Yetki istemi uygulanamaz.");
                else if (satir.Length > 0) Console.WriteLine("Komutlar: sohbet <metin> | sohbet-ac | kapat | yetki");
            }
            catch (Exception ex) { Console.WriteLine("Komut hatası: " + ex.Message); }
        }
    }

    // Kurulumcunun çağırdığı kip: Windows hizmetini kaydeder ve başlatır.
    private static int Kur()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "RentaZaAgent.exe");
        int kod = Sc($"create RentaZaAgent binPath= \"\\\"{exe}\\\" --service\" start= auto");
        if (kod != 0) return kod;
        return Sc("start RentaZaAgent");
    }

    private static int Sc(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            Console.WriteLine("sc.exe çalıştırılamadı: " + ex.Message);
            return 1;
        }
    }
}

/// <summary>Windows hizmeti: OnStart ajanı çalıştırır, OnStop iptal eder.</summary>
internal sealed class AjanServisi : ServiceBase
{
    private CancellationTokenSource? _cts;
    private Task? _gorev;

    public AjanServisi() => ServiceName = "RentaZaAgent";

    protected override void OnStart(string[] args)
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _gorev = Task.Run(() => Program.Calistir(token, konsol: false));
    }

    protected override void OnStop()
    {
        _cts?.Cancel();
        try { _gorev?.Wait(15_000); } catch { }
    }
}
