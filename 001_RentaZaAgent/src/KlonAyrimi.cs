using System.Security.Cryptography;
using System.Text;
using RentaZa.Core.Security;

namespace RentaZa.Agent;

/// <summary>
/// Kopyalanmış disk/görüntü ayrımı: makine damgası (MachineName + MachineGuid'in SHA-256'sının ilk 16
/// onaltılık hanesi) ayardakinden farklıysa bu makineye yeni kimlik verilir.
/// </summary>
public static class KlonAyrimi
{
    public static string MakineDamgasi()
    {
        string guid = "";
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        using var sha = SHA256.Create();
        var ozet = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + guid));
        return string.Concat(ozet.Take(8).Select(b => b.ToString("x2")));
    }

    /// <summary>Damga yoksa yazar (true), aynıysa false, farklıysa kimliği ayırır (true). Her değişiklik kaydedilir.</summary>
    public static bool Uygula(AgentConfig config)
    {
        var damga = MakineDamgasi();
        if (string.IsNullOrEmpty(config.MakineDamgasi))
        {
            config.MakineDamgasi = damga;
            config.Save();
            return true;
        }
        if (string.Equals(config.MakineDamgasi, damga, StringComparison.Ordinal)) return false;
        Console.WriteLine($"[kimlik] Makine damgası değişmiş (kopyalanmış disk?) → bu makineye yeni kimlik veriliyor.");
        Zorla(config);
        return true;
    }

    /// <summary>Yeni DeviceId ve AuthKey; şifre doğrulayıcıları yeni kimlikle yeniden üretilir.</summary>
    public static void Zorla(AgentConfig config)
    {
        var sifre = config.GetPassword();
        var kalici = config.GetPermanentPassword();
        config.DeviceId = DeviceSecurity.GenerateDeviceId();
        config.AuthKey = DeviceSecurity.GenerateAuthKey();
        if (!string.IsNullOrEmpty(sifre)) config.SetPassword(sifre);
        if (!string.IsNullOrEmpty(kalici)) config.SetPermanentPassword(kalici);
        config.MakineDamgasi = MakineDamgasi();
        config.Save();
    }
}
