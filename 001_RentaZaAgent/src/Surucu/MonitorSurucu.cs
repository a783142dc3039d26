using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RentaZa.Monitor;

namespace RentaZa.Agent.Surucu;

/// <summary>
/// RentaZa Monitor sanal görüntü kartı — ajan tarafında DXGI aday takma,
/// denetim, durum ve yakalama önceliği.
/// </summary>
public static class MonitorSurucu
{
    #region Win32 işlevleri

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        nint sec, uint disp, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        nint inb, int inLen, nint outb, int outLen, out int ret, nint ovl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle h, byte[] buf, int n, out int written, nint ovl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle h, byte[] buf, int n, out int read, nint ovl);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_Size(ref uint len, ref Guid cls,
        string? filter, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List(ref Guid cls, string? filter,
        char[] buf, uint len, uint flags);

    private const uint GenericReadWrite = 0xC0000000;
    private const uint FileShareReadWrite = 0x00000003;
    private const uint OpenExisting = 3;

    #endregion

    /// <summary>Sanal DXGI yakalama tercihi (RENTAZA_SANAL_YAKALA ve görünürlüğe göre).</summary>
    public static bool YakalamaSanalAcik =>
        EkranSecici.SanalTercih(
            Environment.GetEnvironmentVariable("RENTAZA_SANAL_YAKALA"),
            GorunurMu());

    /// <summary>Sanal monitör cihazı kayıt defterinde kayıtlı mı.</summary>
    public static bool KuruluMu()
    {
        try
        {
            // The device counts as installed when its key under the root-enumerated device list
            // exists; a read failure counts as not installed.
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Enum\Root\RentaZaMonitor");
            return k is not null;
        }
        catch { return false; }
    }

    /// <summary>DXGI aday listesinde sanal ekran (RentaZa) adı var mı.</summary>
    public static bool GorunurMu()
    {
        try
        {
            // Any failure while listing candidates is treated as not visible.
            foreach (var aday in Capture.Monitors.EnumerateAday())
                if (EkranSecici.RentaZaMu(aday.CihazAdi, aday.GorunenAd)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>Sanal monitörü tak (kart görünür hale gelir).</summary>
    public static bool Tak()
    {
        // 0x01 is the pipe command byte and MonitorIoctl.Tak the IOCTL code; both paths in Komut
        // must receive the matching pair for the same action.
        return Komut(cmd: 0x01, MonitorIoctl.Tak);
    }

    /// <summary>Sanal monitörü çıkar.</summary>
    public static bool Cikar()
    {
        // 0x02 pairs with MonitorIoctl.Cikar in the same way for unplugging.
        return Komut(cmd: 0x02, MonitorIoctl.Cikar);
    }

    /// <summary>Tak sonrası PnP gecikmesi — kart DXGI adayı olana kadar örnekle.</summary>
    public static bool GoruneneKadarBekle(int ms)
    {
        // A negative wait becomes zero, so only the final check below runs. The display is polled
        // every 50 ms; for example 2000 ms gives about 40 checks.
        var son = Environment.TickCount64 + Math.Max(0, ms);
        while (Environment.TickCount64 < son)
        {
            if (GorunurMu()) return true;
            Thread.Sleep(50);
        }
        // One last check after the deadline catches a display that appeared during the final
        // sleep.
        return GorunurMu();
    }

    public static string DurumMetni()
    {
        var kurulu = KuruluMu();
        var gorunur = GorunurMu();
        if (!kurulu && !gorunur)
            return "RentaZa Monitor yok — DXGI masaüstü yakalama sürüyor.";
        var tercih = YakalamaSanalAcik ? "sanal yakalama AÇIK" : "yakalama fiziksel";
        return $"RentaZa Monitor kurulu={kurulu} gorunur={gorunur} (Root\\RentaZaMonitor) — {tercih}.";
    }

    #region Denetim

    /// <summary>
    /// Önce doğrudan IOCTL dene; başarısız olursa Named Pipe üzerinden komut gönder.
    /// </summary>
    private static bool Komut(byte cmd, uint ioctl)
    {
        // The pipe is used only when no device path accepted the IOCTL.
        if (IoctlDene(ioctl)) return true;
        return BoruDene(cmd);
    }

    private static bool IoctlDene(uint kod)
    {
        // A fixed device name is tried first; every interface path found for the interface GUID is
        // tried after it.
        if (IoctlYol(MonitorIoctl.SembolikYol, kod)) return true;
        foreach (var yol in ArayuzYollari())
            if (IoctlYol(yol, kod)) return true;
        return false;
    }

    private static bool IoctlYol(string yol, uint kod)
    {
        using var h = CreateFileW(yol, GenericReadWrite, FileShareReadWrite, 0, OpenExisting, 0, 0);
        if (h.IsInvalid) return false;
        // The IOCTL is sent with no input or output buffer; only its success counts.
        return DeviceIoControl(h, kod, 0, 0, 0, 0, out _, 0);
    }

    /// <summary>Named Pipe komutu: 1=tak, 2=çıkar; cevap 0=başarılı.</summary>
    private static bool BoruDene(byte komut)
    {
        // Share mode 0 requests exclusive access to the pipe.
        using var h = CreateFileW(MonitorIoctl.BoruYol, GenericReadWrite, 0, 0, OpenExisting, 0, 0);
        if (h.IsInvalid) return false;
        byte[] gonder = { komut };
        // Exactly one byte must be written and one read back; a short write or read counts as
        // failure.
        if (!WriteFile(h, gonder, 1, out var yazildi, 0) || yazildi != 1) return false;
        byte[] cevap = new byte[1];
        if (!ReadFile(h, cevap, 1, out var okundu, 0) || okundu != 1) return false;
        return cevap[0] == 0;
    }

    /// <summary>Cihaz arayüz GUID'i — yolların sırası garanti değil; tümünü tara.</summary>
    private static IEnumerable<string> ArayuzYollari()
    {
        var guid = MonitorIoctl.Arayuz;
        uint len = 0;
        // A length under 2 cannot hold even one path plus the terminating nulls, so the list is
        // treated as empty.
        if (CM_Get_Device_Interface_List_Size(ref len, ref guid, null, 0) != 0 || len < 2)
            yield break;
        var buf = new char[len];
        if (CM_Get_Device_Interface_List(ref guid, null, buf, len, 0) != 0)
            yield break;
        // Çok-dizeli (double-null sonlu) liste
        for (int i = 0; i < buf.Length && buf[i] != 0; i++)
        {
            // Each path ends at a null character; an empty string, meaning two nulls in a row,
            // ends the list.
            int baslangic = i;
            while (i < buf.Length && buf[i] != 0) i++;
            yield return new string(buf, baslangic, i - baslangic);
        }
    }
    #endregion
}
