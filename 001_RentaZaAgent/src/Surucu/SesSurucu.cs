/*
 * Reports whether the virtual audio playback device is installed, meaning a registry key exists
 * under Root, and whether it is visible, meaning SesSecici.RentaZaMu matches a WASAPI candidate,
 * then combines the two into status text.
 */
using RentaZa.Audio;

namespace RentaZa.Agent.Surucu;

/// <summary>RentaZa Audio sanal oynatma aygıtı — ajan tarafı durum kontrolü.</summary>
public static class SesSurucu
{
    /// <summary>
    /// Installation means only that the key exists; any exception reads as not installed.
    /// </summary>
    public static bool KuruluMu()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Enum\Root\RentaZaAudio");
            return k is not null;
        }
        catch { return false; }
    }

    /// <summary>Sanal hoparlörün WASAPI'de listelenip listelenmediği.</summary>
    public static bool GorunurMu()
    {
        try
        {
            // Returns on the first match; enumeration exceptions are swallowed and count as not
            // visible.
            foreach (var aday in Agent.Audio.SesCihazlari.EnumerateAday())
                if (SesSecici.RentaZaMu(aday.Ad, aday.Id)) return true;
        }
        catch { }
        return false;
    }

    public static string DurumMetni()
    {
        var kurulu = KuruluMu();
        var gorunur = GorunurMu();
        // The loopback text appears only when both checks are false.
        if (!kurulu && !gorunur)
            return "RentaZa Audio yok — WASAPI loopback sürüyor.";
        return $"RentaZa Audio kurulu={kurulu} gorunur={gorunur} (Root\\RentaZaAudio).";
    }
}
