/*
 * Provides two test fixtures. RelayOrtami starts the relay from the stubs folder as a dotnet child
 * process, on the port from RENTAZA_SERVER_URL and a free UDP port, collects its stdout and blocks
 * until it reports that it is listening. CalisanAjan runs an AgentClient in the background on a
 * given or freshly created config, records its session and file events, and waits until it is
 * online. Each fixture's Dispose stops what it started.
 */
using System.Diagnostics;
using System.Reflection;
using RentaZa.Agent;

namespace RentaZa.Tests;

/// <summary>Testlerin başlattığı relay stand-in'i (RENTAZA_SERVER_URL'deki portta) ve bir ajan.</summary>
sealed class RelayOrtami : IDisposable
{
    /// <summary>
    /// The variable has to hold an absolute URL; only its port is used, to start the relay.
    /// </summary>
    public static readonly string Url = Environment.GetEnvironmentVariable("RENTAZA_SERVER_URL")!;
    /// <summary>
    /// The port is chosen once per run, so every relay started in the run uses the same UDP port.
    /// </summary>
    public static readonly int UdpPort = TestOrtam.BosPort();
    readonly List<string> _satirlar = [];
    Process? _relay;

    public RelayOrtami() => Baslat();

    /// <summary>
    /// Lines are appended on the output event thread, so both sides take the lock on _satirlar.
    /// </summary>
    public string Gunluk { get { lock (_satirlar) return string.Join("\n", _satirlar); } }

    public void Baslat()
    {
        var kok = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(kok, "RentaZa.sln"))) kok = Path.GetDirectoryName(kok)!;
        var dll = Path.Combine(kok, "stubs", "RentaZaRelay", "bin", "Debug", "net10.0", "RentaZaRelay.dll");
        var port = new Uri(Url).Port;
        var hazir = new ManualResetEventSlim();
        _relay = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --udp-port {UdpPort}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // The handler is attached before BeginOutputReadLine so no line is missed. A null Data
        // marks the end of the stream.
        _relay.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (_satirlar) _satirlar.Add(e.Data);
            if (e.Data.Contains("relay dinliyor")) hazir.Set();
        };
        _relay.BeginOutputReadLine();
        // Gives up after 30 seconds without the ready line.
        if (!hazir.Wait(30_000)) throw new InvalidOperationException("Relay başlamadı.");
    }

    public void Durdur()
    {
        // Errors such as killing an already exited process are ignored. Clearing _relay makes a
        // second call do nothing and lets Baslat start a new relay.
        try { _relay?.Kill(); _relay?.WaitForExit(5000); } catch { }
        _relay = null;
    }

    public void Dispose() => Durdur();
}

/// <summary>Süreç içinde çalışan bir AgentClient (RunAsync arka planda).</summary>
sealed class CalisanAjan : IDisposable
{
    public readonly AgentConfig Config;
    public readonly AgentClient Client;
    readonly CancellationTokenSource _cts = new();
    readonly Task _gorev;
    public readonly List<IReadOnlyList<string>> OturumDegisimleri = [];
    public readonly List<(string Tur, string Ad, string Yol)> Dosya = [];

    /// <summary>
    /// Without a given config, the agent deletes the shared settings files and starts fresh. The
    /// constructor blocks for up to 20 seconds waiting for IsOnline.
    /// </summary>
    public CalisanAjan(AgentConfig? config = null, RentaZa.Agent.Approval.IApprovalPrompt? onay = null)
    {
        Config = config ?? YeniConfig();
        Client = new AgentClient(Config, approval: onay);
        // Events arrive on agent threads, so each list is locked while it is written.
        Client.IncomingSessionsChanged += l => { lock (OturumDegisimleri) OturumDegisimleri.Add(l); };
        Client.FileActivity += (t, a, y) => { lock (Dosya) Dosya.Add((t, a, y)); };
        _gorev = Task.Run(() => Client.RunAsync(_cts.Token));
        if (!TestOrtam.Bekle(() => Client.IsOnline, 20_000)) throw new InvalidOperationException("Ajan çevrimiçi olmadı.");
    }

    public static AgentConfig YeniConfig()
    {
        foreach (var f in new[] { "agent.json", "agent.json.bak" }) File.Delete(Path.Combine(AgentConfig.ConfigDir, f));
        return AgentConfig.LoadOrCreate();
    }

    public string Pin => Config.GetPassword();

    /// <summary>
    /// Cancels RunAsync and waits up to ten seconds, then reaches the shared screen's channel
    /// through the private fields _shared and _kanal.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _gorev.Wait(10_000);
        // Süreç bitmediği için paylaşılan ekranın kanalı (ve pano izleyicisi) burada bırakılır.
        const BindingFlags Ozel = BindingFlags.NonPublic | BindingFlags.Instance;
        var ekran = typeof(AgentClient).GetField("_shared", Ozel)!.GetValue(Client);
        (typeof(RentaZa.Agent.Desktop.SharedScreen).GetField("_kanal", Ozel)!.GetValue(ekran) as IDisposable)?.Dispose();
    }
}
