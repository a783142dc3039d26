using RentaZa.Agent;
using RentaZa.Agent.Desktop;
using RentaZa.Media;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class StartupPolicyTests
{
    [Fact]
    public void A11_Safe_mode_policy_and_encoder_watchdog_are_kept_in_the_config()
    {
        var c = CalisanAjan.YeniConfig();
        // Sürüm affı: güvenli mod ve sayaç sıfırlanır, el ile olmayan kapatma otomatik sayılır.
        c.GuvenliModAfSurumu = "1.0";
        c.GpuSafeMode = true;
        c.UncleanShutdownCount = 3;
        c.DisableHardwareEncoding = true;
        _ = new AgentClient(c);
        Assert.Equal((false, 0, true, "1.19.89"), (c.GpuSafeMode, c.UncleanShutdownCount, c.HardwareAutoDisabled, c.GuvenliModAfSurumu));
        Assert.False(VideoEncoderFactory.DisableHardware);
        Assert.False(LocalDesktopChannel.DisableDesktopDuplication);

        // Kalıcı güvenli mod: GPU yolları kapalı.
        c.GpuSafeMode = true;
        c.UncleanShutdownCount = 2;
        _ = new AgentClient(c);
        Assert.True(LocalDesktopChannel.DisableDesktopDuplication && LocalDesktopChannel.GpuTamamenKapali && VideoEncoderFactory.DisableHardware);

        // Geçici güvenli mod: bu açılışta yeniden denenir.
        c.UncleanShutdownCount = 1;
        _ = new AgentClient(c);
        Assert.False(c.GpuSafeMode);
        Assert.False(LocalDesktopChannel.GpuTamamenKapali);

        // Eski DXGI-siyah kaydı silinir, tazesi DXGI'yi kapatır.
        c.DesktopDuplicationBlack = true;
        c.DesktopDuplicationBlackUtc = DateTime.UtcNow.AddHours(-7);
        c.DesktopDuplicationBlackSurum = "1.19.89";
        _ = new AgentClient(c);
        Assert.False(c.DesktopDuplicationBlack);
        Assert.False(LocalDesktopChannel.DisableDesktopDuplication);
        c.DesktopDuplicationBlack = true;
        c.DesktopDuplicationBlackUtc = DateTime.UtcNow;
        c.DesktopDuplicationBlackSurum = "1.19.89";
        _ = new AgentClient(c);
        Assert.True(LocalDesktopChannel.DisableDesktopDuplication);

        // Bekçinin olayları ayara yazılır.
        c.DisableHardwareEncoding = false;
        c.HardwareAutoDisabled = false;
        Environment.SetEnvironmentVariable("RENTAZA_STUB_HW_STALL", "1");
        try
        {
            VideoEncoderFactory.DisableHardware = false;
            using (var enc = VideoEncoderFactory.Create(64, 48, 30, 1000, false))
            {
                enc.Encode(new byte[64 * 48 * 3 / 2]);
                Thread.Sleep(1700);
                enc.Encode(new byte[64 * 48 * 3 / 2]);
            }
            Assert.True(AgentConfig.LoadOrCreate().DisableHardwareEncoding);
            Assert.True(c.HardwareAutoDisabled);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENTAZA_STUB_HW_STALL", null);
            VideoEncoderFactory.DisableHardware = false;
            LocalDesktopChannel.DisableDesktopDuplication = false;
            LocalDesktopChannel.GpuTamamenKapali = false;
        }
    }
}
