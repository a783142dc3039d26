/*
 * Chooses which screen to use. Each candidate carries its own index, geometry, primary flag and
 * two names. SanalTercih decides whether the RentaZa virtual screen is wanted, and Sec then
 * returns that screen's index, or falls back to the primary or first screen.
 */
namespace RentaZa.Monitor;

public readonly record struct EkranAdayi(
    int Index,
    int X,
    int Y,
    int Genislik,
    int Yukseklik,
    bool Birincil,
    string CihazAdi,
    string GorunenAd);

public static class EkranSecici
{
    /// <summary>
    /// The env value is compared ordinally and exactly. "0" forces false and "1" forces true, while
    /// any other value, including null or " 1", falls back to gorunur.
    /// </summary>
    public static bool SanalTercih(string? env, bool gorunur)
    {
        if (string.Equals(env, "0", StringComparison.Ordinal)) return false;
        if (string.Equals(env, "1", StringComparison.Ordinal)) return true;
        return gorunur;
    }

    public static bool RentaZaMu(string cihazAdi, string gorunenAd)
        => AdRentaZaMu(cihazAdi) || AdRentaZaMu(gorunenAd);

    /// <summary>
    /// A name matches when it contains any of the four device names, ignoring case. For example,
    /// "Generic RentaZa Monitor" matches through CihazAdi. Null, empty or whitespace never matches.
    /// </summary>
    public static bool AdRentaZaMu(string? ad)
    {
        if (string.IsNullOrWhiteSpace(ad)) return false;
        return ad.Contains(MonitorCihaz.EdidAdi, StringComparison.OrdinalIgnoreCase)
            || ad.Contains(MonitorCihaz.CihazAdi, StringComparison.OrdinalIgnoreCase)
            || ad.Contains("RentaZa IDD", StringComparison.OrdinalIgnoreCase)
            || ad.Contains(MonitorCihaz.DonanimId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the candidate's Index field, not its list position, and returns -1 for an empty
    /// list. If no candidate matches the virtual name, the first primary candidate wins, and if
    /// none is primary, the first entry wins.
    /// </summary>
    public static int Sec(IReadOnlyList<EkranAdayi> adaylar, bool sanalTercih)
    {
        if (adaylar.Count == 0) return -1;
        if (sanalTercih)
        {
            foreach (var a in adaylar)
                if (RentaZaMu(a.CihazAdi, a.GorunenAd)) return a.Index;
        }
        foreach (var a in adaylar)
            if (a.Birincil) return a.Index;
        return adaylar[0].Index;
    }
}
