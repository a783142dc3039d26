using System.Reflection;
using RentaZa.Agent;
using RentaZa.Viewer;

namespace RentaZa.Tests;

/// <summary>Süreç içinde çalışan bir AgentClient (RunAsync arka planda).</summary>
sealed class CalisanAjan : IDisposable
{
    public readonly AgentConfig Config;
    public readonly AgentClient Client;
    readonly CancellationTokenSource _cts = new();
    readonly Task _gorev;
    public readonly List<IReadOnlyList<string>> OturumDegisimleri = [];
    public readonly List<(string Tur, string Ad, string Yol)> Dosya = [];

    public CalisanAjan(AgentConfig? config = null, RentaZa.Agent.Approval.IApprovalPrompt? onay = null)
    {
        Config = config ?? YeniConfig();
        Client = new AgentClient(Config, approval: onay);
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

    public UzakIzleyici Bagla(string? parola = null, bool duz = false, string ad = "viewer") =>
        UzakIzleyici.BaglanAsync(RelayOrtami.Url, Config.DeviceId, parola ?? Pin, duz, ad).GetAwaiter().GetResult();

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
