namespace RentaZa.Audio;

/// <summary>
/// Tarayıcının "Ses Çıkışı" için kullanılacak aygıt dizinini belirler.
/// Sanal aygıt varsa ve tercih ediliyorsa o, yoksa varsayılan aygıt.
/// </summary>
public static class SesSecici
{
    /// <summary>Adından ya da kimliğinden sanal aygıtı tanır.</summary>
    public static bool RentaZaMu(string ad, string? id = null)
        => AdRentaZaMu(ad) || AdRentaZaMu(id);

    /// <summary>
    /// Verilen metin sanal aygıtın adını ya da donanım kimliğini içeriyor mu.
    /// </summary>
    public static bool AdRentaZaMu(string ad)
    {
        // A null or blank id from RentaZaMu lands here and counts as no match, so a device is then
        // judged by its name alone.
        if (string.IsNullOrWhiteSpace(ad)) return false;
        return ad.Contains(SesCihaz.CihazAdi, StringComparison.OrdinalIgnoreCase)
            || ad.Contains(SesCihaz.DonanimId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Aday listesinden çıkış dizini. Sanal tercih ise ilk sanal aday;
    /// yoksa varsayılanlardan ilki; o da yoksa ilk aday. Liste boşsa -1.
    /// </summary>
    public static int Sec(IReadOnlyList<SesAdayi> adaylar,
                          bool sanalTercih)
    {
        // Returns -1 before the fallback below, which would otherwise index an empty list.
        if (adaylar.Count == 0) return -1;
        if (sanalTercih)
        {
            // List order decides: the first virtual candidate wins even when another candidate is
            // the default.
            foreach (var a in adaylar)
                if (RentaZaMu(a.Ad, a.Id)) return a.Index;
        }
        foreach (var a in adaylar)
            if (a.Varsayilan) return a.Index;
        // Reached only when no candidate is marked default, including when the preferred virtual
        // device is absent.
        return adaylar[0].Index;
    }
}
