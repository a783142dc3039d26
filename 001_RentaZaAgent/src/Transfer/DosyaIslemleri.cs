/*
 * Applies a remote file-system request (mkdir, delete or rename) to the local disk and returns a
 * response that carries the request's OpId. Uygula picks a handler from the lowercased Op and
 * turns thrown exceptions into the error codes "denied" or "io"; the "io" detail keeps only the
 * message's first line. Each handler checks its input first, logs successes through CaptureLog,
 * and builds its reply with Tamam or Hata.
 */
using RentaZa.Agent.Diagnostics;
using RentaZa.Core.Protocol;

namespace RentaZa.Agent.Transfer;

/// <summary>
/// Uzak masaüstünden gelen dosya sistemi işlemleri (mkdir/sil/yeniden adlandır).
/// </summary>
internal static class DosyaIslemleri
{
    public static FileOpResponseMessage Uygula(FileOpRequestMessage istek)
    {
        try
        {
            // A null Op becomes an empty string, so it reaches "unknownop" instead of throwing;
            // matching ignores letter case, so "Delete" also works.
            switch ((istek.Op ?? "").ToLowerInvariant())
            {
                case "mkdir": return KlasorOlustur(istek);
                case "delete": return Sil(istek);
                case "rename": return YenidenAdlandir(istek);
                default: return Hata(istek, "unknownop");
            }
        }
        catch (UnauthorizedAccessException) { return Hata(istek, "denied"); }
        catch (Exception ex) { return Hata(istek, "io", ex.Message.Split('\n')[0].Trim()); }
    }

    private static FileOpResponseMessage KlasorOlustur(FileOpRequestMessage i)
    {
        if (string.IsNullOrWhiteSpace(i.Path)) return Hata(i, "badpath");
        // Files count too: a file already at the path yields "exists" rather than creating a
        // folder.
        if (Directory.Exists(i.Path) || File.Exists(i.Path)) return Hata(i, "exists");
        Directory.CreateDirectory(i.Path);
        CaptureLog.Write($"Uzaktan klasör oluşturuldu: {i.Path}");
        return Tamam(i);
    }

    private static FileOpResponseMessage Sil(FileOpRequestMessage i)
    {
        if (string.IsNullOrWhiteSpace(i.Path)) return Hata(i, "badpath");
        var tam = Path.GetFullPath(i.Path);
        // Kök sürücü koruması: "C:\" gibi kökler silinemez.
        var kok = Path.GetPathRoot(tam)?.TrimEnd('\\', '/');
        // Both sides are trimmed of separators before comparing: for "C:\" the full path and the
        // root both become "C:", so it is refused, while "C:\Temp" stays different and may be
        // deleted.
        if (kok is not null && tam.TrimEnd('\\', '/').Equals(kok, StringComparison.OrdinalIgnoreCase))
            return Hata(i, "rootdenied");

        if (Directory.Exists(tam)) { Directory.Delete(tam, recursive: true); CaptureLog.Write($"Uzaktan klasör silindi: {tam}"); }
        else if (File.Exists(tam)) { File.Delete(tam); CaptureLog.Write($"Uzaktan dosya silindi: {tam}"); }
        else return Hata(i, "notfound");
        return Tamam(i);
    }

    private static FileOpResponseMessage YenidenAdlandir(FileOpRequestMessage i)
    {
        if (string.IsNullOrWhiteSpace(i.Path) || string.IsNullOrWhiteSpace(i.NewName))
            return Hata(i, "badpath");
        var yeniAd = i.NewName.Trim();
        // Separators and "."/".." are rejected so the new name can only point inside the same
        // parent folder.
        if (yeniAd.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || yeniAd.Contains('/') || yeniAd.Contains('\\') || yeniAd == "." || yeniAd == "..")
            return Hata(i, "badname");

        var eski = Path.GetFullPath(i.Path);
        var ustKlasor = Path.GetDirectoryName(eski);
        // A root such as "C:\" has no parent folder, so it cannot be renamed.
        if (string.IsNullOrEmpty(ustKlasor)) return Hata(i, "badpath");
        var yeni = Path.Combine(ustKlasor, yeniAd);
        // An existing target is reported as "exists" instead of being overwritten; the item itself
        // under a name that differs only in letter case is not another target.
        if ((Directory.Exists(yeni) || File.Exists(yeni)) && !string.Equals(eski, yeni, StringComparison.OrdinalIgnoreCase)) return Hata(i, "exists");

        if (Directory.Exists(eski)) Directory.Move(eski, yeni);
        else if (File.Exists(eski)) File.Move(eski, yeni);
        else return Hata(i, "notfound");

        CaptureLog.Write($"Uzaktan yeniden adlandırıldı: {eski} → {yeniAd}");
        return Tamam(i);
    }

    private static FileOpResponseMessage Tamam(FileOpRequestMessage i) => new() { OpId = i.OpId, Ok = true };

    private static FileOpResponseMessage Hata(FileOpRequestMessage i, string kod, string? ayrinti = null) =>
        new() { OpId = i.OpId, Ok = false, Error = kod, Detail = ayrinti };
}
