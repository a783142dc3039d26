using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using RentaZa.Agent;
using RentaZa.Agent.Transfer;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class ProgramTests
{
    [Fact]
    public void A22_Elevated_restart_starts_the_agent_only_after_the_old_process_ended()
    {
        // Çocuk olmayan bir süreç: kabuk çıkınca uyku init'e kalır.
        using var kabuk = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 3 >/dev/null 2>&1 & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        int pid = int.Parse(kabuk.StandardOutput.ReadLine()!);
        var exe = Path.Combine(AppContext.BaseDirectory, "RentaZaAgent.exe");
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" --elevated-restart {pid}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.EnvironmentVariables["RENTAZA_CONFIG_DIR"] = TestOrtam.YeniKlasor();
        using var ajan = Process.Start(psi)!;
        try
        {
            var ilk = ajan.StandardOutput.ReadLine();
            Assert.StartsWith("Cihaz kimliği", ilk);
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }
        finally { if (!ajan.HasExited) ajan.Kill(); }
    }

    [Fact]
    public void A22_Fix_acl_returns_its_exit_code()
    {
        // Bu makinede Windows ACL'i yok: onarım başarısız, çıkış kodu 1.
        Assert.Equal(1, Program.Main(["--fix-acl"]));
    }

    [Fact]
    public void A15_A22_Console_run_shows_the_transfer_window_and_counts_unclean_starts()
    {
        var config = CalisanAjan.YeniConfig();
        config.GuvenliModAfSurumu = "1.19.89";   // sürüm affı sayacı sıfırlamasın
        config.Save();
        using var cts = new CancellationTokenSource();
        var calisma = Task.Run(() => Program.Calistir(cts.Token, konsol: true));
        Assert.True(TestOrtam.Bekle(() => AgentConfig.LoadOrCreate().UncleanShutdownCount == 1 || calisma.IsCompleted, 10_000));
        Assert.False(calisma.IsCompleted, calisma.Exception?.ToString());

        AktarimBildirimi.Basladi("k1", "rapor.pdf", 1000, gelen: true);
        var form = typeof(AktarimBildirimi).Assembly.GetType("RentaZa.Agent.Transfer.AktarimPenceresi")!
            .GetField("_form", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.True(TestOrtam.Bekle(() => form.GetValue(null) is Form { Visible: true }));
        AktarimBildirimi.Bitti("k1", true);

        cts.Cancel();
        Assert.True(calisma.Wait(15_000));
        Assert.Equal(0, calisma.Result);
        Assert.Equal(0, AgentConfig.LoadOrCreate().UncleanShutdownCount);
    }
}
