using RentaZa.Monitor;
using Xunit;

namespace RentaZa.Tests;

public class MonitorTests
{
    [Fact]
    public void M1_Edid_checksum_name_and_c_array()
    {
        var edid = EdidUretici.Uret(MonitorCihaz.Tercih);
        Assert.Equal(128, edid.Length);
        Assert.True(EdidUretici.SaglamaGecerli(edid));
        Assert.Equal("RentaZaMonito", EdidUretici.AdOku(edid));
        Assert.Equal("Kisa", EdidUretici.AdOku(EdidUretici.Uret(MonitorCihaz.Tercih, "Kisa")));

        var bozuk = (byte[])edid.Clone();
        bozuk[30]++;
        Assert.False(EdidUretici.SaglamaGecerli(bozuk));

        Assert.Equal(edid, EdidUretici.CDizisindenOku(EdidUretici.CDizi()));
        Assert.True(EdidUretici.SaglamaGecerli(EdidUretici.Uret(new MonitorKip(1280, 720, 60))));

        // Ayrıntılı zaman bloğu: saat (10 kHz birimi) etkin artı boş piksellere bölününce 60 Hz.
        foreach (var kip in MonitorCihaz.Kipler)
        {
            var z = EdidUretici.Uret(kip).AsSpan(54);
            int saat = z[0] | z[1] << 8;
            int yatay = (z[2] | (z[4] >> 4) << 8) + (z[3] | (z[4] & 0xF) << 8);
            int dikey = (z[5] | (z[7] >> 4) << 8) + (z[6] | (z[7] & 0xF) << 8);
            Assert.Equal(60, Math.Round(saat * 10_000.0 / (yatay * dikey)));
        }
    }

    static EkranAdayi Aday(int i, bool birincil) => new(i, 0, 0, 800, 600, birincil, "DISPLAY" + i, "Generic");

    [Fact]
    public void M2_Screen_choice_prefers_virtual_then_primary_then_first()
    {
        var sanal = new EkranAdayi(7, 0, 0, 1920, 1080, false, "\\\\.\\DISPLAY7", "RentaZa Monitor");
        EkranAdayi[] liste = [Aday(3, false), Aday(4, true), sanal];
        Assert.Equal(7, EkranSecici.Sec(liste, true));
        Assert.Equal(4, EkranSecici.Sec(liste, false));
        Assert.Equal(3, EkranSecici.Sec([Aday(3, false), Aday(5, false)], true));
        Assert.Equal(-1, EkranSecici.Sec([], true));

        Assert.False(EkranSecici.SanalTercih("0", true));
        Assert.True(EkranSecici.SanalTercih("1", false));
        Assert.True(EkranSecici.SanalTercih("yes", true));
        Assert.False(EkranSecici.SanalTercih(null, false));
    }

    [Fact]
    public void M3_Ioctl_codes()
    {
        Assert.Equal(0x222004u, MonitorIoctl.Tak);
        Assert.Equal(0x222008u, MonitorIoctl.Cikar);
        Assert.Equal(0x222004u, MonitorIoctl.Ctl(MonitorIoctl.TakFn));
    }
}
