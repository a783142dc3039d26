using System.Diagnostics;

namespace RentaZa.Tests;

/// <summary>Testlerin başlattığı relay stand-in'i (RENTAZA_SERVER_URL'deki portta).</summary>
sealed class RelayOrtami : IDisposable
{
    public static readonly string Url = Environment.GetEnvironmentVariable("RENTAZA_SERVER_URL")!;
    public static readonly int UdpPort = TestOrtam.BosPort();
    readonly List<string> _satirlar = [];
    Process? _relay;

    public RelayOrtami() => Baslat();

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
        _relay.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (_satirlar) _satirlar.Add(e.Data);
            if (e.Data.Contains("relay dinliyor")) hazir.Set();
        };
        _relay.BeginOutputReadLine();
        if (!hazir.Wait(30_000)) throw new InvalidOperationException("Relay başlamadı.");
    }

    public void Durdur()
    {
        try { _relay?.Kill(); _relay?.WaitForExit(5000); } catch { }
        _relay = null;
    }

    public void Dispose() => Durdur();
}
