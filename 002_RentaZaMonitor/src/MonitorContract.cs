/*
 * Builds and reads the 128-byte EDID block that describes the virtual monitor. Uret fills the
 * header and fixed fields, writes the descriptors at offsets 54, 72, 90 and 108, and writes the
 * checksum last. CDizi renders the preferred mode's block as C array source, and CDizisindenOku
 * parses such text back into bytes. AdOku and SaglamaGecerli inspect an existing block.
 * MonitorCihaz holds the names and modes shared with screen selection.
 */
using System.Globalization;
using System.Text;

namespace RentaZa.Monitor;

public readonly record struct MonitorKip(int Genislik, int Yukseklik, int Hertz);

public static class MonitorCihaz
{
    public const string Uretici = "Taldavo Bilisim";
    public const string CihazAdi = "RentaZa Monitor";
    public const string EdidAdi = "RentaZaMonitor";
    public const string DonanimId = @"Root\RentaZaMonitor";
    public const string ServisAdi = "RentaZaMonitor";
    public const string DllAdi = "RentaZaMonitor.dll";
    public const string InfAdi = "RentaZaMonitor.inf";
    /// <summary>
    /// Tercih equals Kipler[0]. YazDetayliZaman compares a mode to it by record value equality to
    /// choose the fixed pixel clock.
    /// </summary>
    public static readonly MonitorKip Tercih = new(1920, 1080, 60);
    public static readonly MonitorKip[] Kipler =
    [
        new(1920, 1080, 60),
        new(1600, 900, 60),
        new(1280, 720, 60)
    ];
}

public static class EdidUretici
{
    public static byte[] Uret(MonitorKip kip, string ad = MonitorCihaz.EdidAdi)
    {
        var e = new byte[128];
        e[0] = 0x00;
        // Bytes 0-7 form the standard EDID header pattern 00 FF FF FF FF FF FF 00.
        for (var i = 1; i <= 6; i++) e[i] = 0xFF;
        e[7] = 0x00;
        // Each letter is stored as 1-26 in one of three 5-bit fields, and the result is then
        // written high byte first.
        var ur = (ushort)((('M' - 'A' + 1) << 10) | (('L' - 'A' + 1) << 5) | ('M' - 'A' + 1));
        e[8] = (byte)(ur >> 8);
        e[9] = (byte)ur;
        e[10] = 0x01; e[11] = 0x00;
        e[12] = 0x01; e[13] = 0x00; e[14] = 0x00; e[15] = 0x00;
        e[16] = 0x01; e[17] = 0x22;
        e[18] = 0x01; e[19] = 0x04;
        e[20] = 0xA5; e[21] = 0x34; e[22] = 0x1D; e[23] = 0x78;
        e[24] = 0x02; e[25] = 0xEE; e[26] = 0x91; e[27] = 0xA3;
        e[28] = 0x54; e[29] = 0x4C; e[30] = 0x99; e[31] = 0x26;
        e[32] = 0x0F; e[33] = 0x50; e[34] = 0x54; e[35] = 0x21;
        e[36] = 0x08; e[37] = 0x00; e[38] = 0xD1; e[39] = 0xC0;
        // Fills the standard timing slots with 0x01 0x01 pairs, which mark them unused.
        for (var i = 40; i <= 53; i++) e[i] = 0x01;

        YazDetayliZaman(e, 54, kip);
        YazAd(e, 72, ad);
        YazAralik(e, 90, kip);
        // The fourth descriptor gets tag 0x10 with an otherwise zero body, so AdOku passes over
        // it.
        e[108] = 0x00; e[109] = 0x00; e[110] = 0x00; e[111] = 0x10;
        // Must run after every other byte is written, because it sums bytes 0-126.
        e[127] = Saglama(e);
        return e;
    }

    /// <summary>
    /// Only the first 128 bytes are summed, and shorter input is rejected. A valid block's total is
    /// a multiple of 256.
    /// </summary>
    public static bool SaglamaGecerli(ReadOnlySpan<byte> edid)
    {
        if (edid.Length < 128) return false;
        var toplam = 0;
        for (var i = 0; i < 128; i++) toplam += edid[i];
        return (toplam & 0xFF) == 0;
    }

    /// <summary>
    /// Prints 16 bytes per row, with a comma after every byte except the last.
    /// </summary>
    public static string CDizi()
    {
        var b = Uret(MonitorCihaz.Tercih);
        var sb = new StringBuilder();
        sb.AppendLine("static const BYTE kRentaZaEdid[128] = {");
        for (var i = 0; i < b.Length; i++)
        {
            if (i % 16 == 0) sb.Append("    ");
            sb.Append($"0x{b[i]:X2}");
            if (i < b.Length - 1) sb.Append(",");
            if (i % 16 == 15) sb.AppendLine();
            else sb.Append(' ');
        }
        sb.AppendLine("};");
        return sb.ToString();
    }

    /// <summary>
    /// Each piece after a "0x" contributes its first two characters if they parse as hex. Text
    /// before the first "0x", such as the declaration line CDizi prints, is skipped because it
    /// fails to parse. Exactly 128 parsed bytes are required, otherwise null is returned.
    /// </summary>
    public static byte[]? CDizisindenOku(string kaynak)
    {
        var parcalar = kaynak.Split(new[] { "0x" }, StringSplitOptions.RemoveEmptyEntries);
        var liste = new List<byte>(128);
        foreach (var p in parcalar)
        {
            if (p.Length < 2) continue;
            if (byte.TryParse(p.AsSpan(0, 2), NumberStyles.HexNumber, null, out var b))
                liste.Add(b);
        }
        return liste.Count == 128 ? liste.ToArray() : null;
    }

    public static string? AdOku(ReadOnlySpan<byte> edid)
    {
        if (edid.Length < 128) return null;
        // Checks the four 18-byte descriptors at 54, 72, 90 and 108 for the name tag 0xFC.
        for (var o = 54; o <= 108; o += 18)
        {
            if (edid[o] == 0x00 && edid[o + 1] == 0x00 && edid[o + 2] == 0x00 && edid[o + 3] == 0xFC)
            {
                var ham = Encoding.ASCII.GetString(edid.Slice(o + 5, 13).ToArray());
                var ayirici = ham.IndexOf('\n');
                // Cuts at the 0x0A terminator that YazAd writes, and Trim drops the space padding.
                if (ayirici >= 0) ham = ham.Substring(0, ayirici);
                return ham.Trim();
            }
        }
        return null;
    }

    private static byte Saglama(ReadOnlySpan<byte> e)
    {
        var toplam = 0;
        for (var i = 0; i < 127; i++) toplam += e[i];
        // For example, a sum of 0x1234 gives 256 - 0x34 = 0xCC. The outer mask turns a low byte of
        // 0 into 0 rather than 256.
        return (byte)((256 - (toplam & 0xFF)) & 0xFF);
    }

    private static void YazDetayliZaman(byte[] e, int o, MonitorKip kip)
    {
        var dikeyBos = 45;
        var yatayBos = 280;
        // Clock is in 10 kHz units; the preferred mode uses 14850 (148.5 MHz), other modes
        // (width+blanking)*(height+blanking)*hertz/10000, e.g. 1280x720x60 gives 7160, with a floor of 1.
        var clock = kip == MonitorCihaz.Tercih
            ? 14850
            : Math.Max(1, (kip.Genislik + yatayBos) * (kip.Yukseklik + dikeyBos) * kip.Hertz / 10000);
        e[o] = (byte)clock;
        e[o + 1] = (byte)(clock >> 8);
        // Each size is split into a low byte and an upper nibble. For 1920 (0x780) with 280
        // blanking (0x118), this gives 0x80, 0x18 and 0x71. For 1080 (0x438) with 45 blanking, it
        // gives 0x38, 0x2D and 0x40.
        e[o + 2] = (byte)(kip.Genislik & 0xFF);
        e[o + 3] = (byte)(yatayBos & 0xFF);
        e[o + 4] = (byte)((((kip.Genislik >> 8) & 0x0F) << 4) | ((yatayBos >> 8) & 0x0F));
        e[o + 5] = (byte)(kip.Yukseklik & 0xFF);
        e[o + 6] = (byte)(dikeyBos & 0xFF);
        e[o + 7] = (byte)((((kip.Yukseklik >> 8) & 0x0F) << 4) | ((dikeyBos >> 8) & 0x0F));
        e[o + 8] = 88;
        e[o + 9] = 44;
        e[o + 10] = 0x45;
        e[o + 11] = 0x00;
        e[o + 12] = 80;
        e[o + 13] = 29;
        e[o + 14] = 0x00;
        e[o + 15] = 0x00;
        e[o + 16] = 0x00;
        e[o + 17] = 0x1E;
    }

    private static void YazAd(byte[] e, int o, string ad)
    {
        e[o] = 0x00;
        e[o + 1] = 0x00;
        e[o + 2] = 0x00;
        e[o + 3] = 0xFC;
        e[o + 4] = 0x00;
        // Names longer than 13 characters are truncated. A 13-character name fills the field with
        // no 0x0A terminator. Non-ASCII characters become '?' under Encoding.ASCII.
        var kesilmis = ad.Length > 13 ? ad.Substring(0, 13) : ad;
        var bytes = Encoding.ASCII.GetBytes(kesilmis);
        for (var i = 0; i < 13; i++)
        {
            if (i < bytes.Length)
                e[o + 5 + i] = bytes[i];
            else if (i == bytes.Length)
                e[o + 5 + i] = 0x0A;
            else
                e[o + 5 + i] = 0x20;
        }
    }

    private static void YazAralik(byte[] e, int o, MonitorKip kip)
    {
        e[o] = 0x00;
        e[o + 1] = 0x00;
        e[o + 2] = 0x00;
        e[o + 3] = 0xFD;
        e[o + 4] = 0x00;
        e[o + 5] = 30;
        // The vertical upper limit is never below 60, so a 60 Hz mode gives 60. The other limits
        // are fixed.
        e[o + 6] = (byte)Math.Max(kip.Hertz, 60);
        e[o + 7] = 30;
        e[o + 8] = 140;
        e[o + 9] = 25;
        e[o + 10] = 0x01;
        for (var i = 11; i < 18; i++) e[o + i] = 0x0A;
    }
}
