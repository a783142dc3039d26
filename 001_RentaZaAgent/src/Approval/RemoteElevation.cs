using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using RentaZa.Agent.Desktop;
using RentaZa.Agent.Diagnostics;

namespace RentaZa.Agent.Approval;

/// <summary>
/// Oturumu koparmadan yerinde yükseltme: yönetici olarak başlatılan işçi süreç boru üzerinden
/// bağlanır ve paylaşılan ekranın kanalı işçi köprüsüne geçirilir.
/// </summary>
public static class RemoteElevation
{
    /// <summary>Paylaşılan ekranın kanal fabrikasını değiştirir (AgentClient atar).</summary>
    public static Action<Func<IDesktopChannel>>? KanalYukseltici;

    private static volatile bool _kopruAcik;

    /// <summary>Bu süreç yönetici yetkisiyle mi çalışıyor.</summary>
    public static bool SurecYukseltilmis
    {
        get
        {
            try
            {
                using var kimlik = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(kimlik).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>Yükseltme gereksiz: süreç zaten yönetici ya da işçi köprüsü kurulu.</summary>
    public static bool UacHazirMi() => SurecYukseltilmis || _kopruAcik;

    /// <summary>İşçi köprüsü koptu: paylaşılan ekran yeniden bu sürecin kendi kanalına döner.</summary>
    internal static void KopruKapandi()
    {
        _kopruAcik = false;
        KanalYukseltici?.Invoke(() => new LocalDesktopChannel(isSecureDesktop: false));
    }

    public static async Task<(bool yukseltildi, bool iptalEdildi)> ElevateViaLocalUacInPlaceAsync()
    {
        NamedPipeServerStream? boru = null;
        try
        {
            var boruAdi = "RentaZaIsci_" + Guid.NewGuid().ToString("N");
            boru = new NamedPipeServerStream(boruAdi, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.ProcessPath,
                    Arguments = "--elevated-worker " + boruAdi,
                    UseShellExecute = true,
                    Verb = "runas",
                })?.Dispose();
            }
            catch (Win32Exception w) when (w.NativeErrorCode == 1223)
            {
                return (false, true);
            }
            // Mono WaitForConnectionAsync'te iptal belirtecini dinlemez: 15 sn sınırı ayrıca beklenir.
            var baglanti = boru.WaitForConnectionAsync();
            if (await Task.WhenAny(baglanti, Task.Delay(TimeSpan.FromSeconds(15))) != baglanti)
                throw new TimeoutException("İşçi 15 sn içinde bağlanmadı.");
            await baglanti;
            var link = new PipeLink(boru);
            boru = null;
            _kopruAcik = true;
            KanalYukseltici?.Invoke(() => new ElevatedDesktopChannel(link));
            return (true, false);
        }
        catch (Exception ex)
        {
            CaptureLog.Write("Yerinde yükseltme yapılamadı: " + ex.Message.Split('\n')[0]);
            return (false, false);
        }
        finally
        {
            boru?.Dispose();
        }
    }
}
