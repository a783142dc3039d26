using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using RentaZa.Core.Protocol;
using WinClipboard = System.Windows.Forms.Clipboard;

namespace RentaZa.Core.Clipboard;

/// <summary>
/// Yerel panoyu kendi STA iş parçacığında saniyede iki kez yoklar: kendi yazmadığı bir değişiklik
/// <see cref="Captured"/> olayını doğurur; <see cref="Apply"/> karşıdan gelen içeriği panoya yazar.
/// </summary>
public sealed class ClipboardHost : IDisposable
{
    private readonly BlockingCollection<Action> _isler = new();
    private readonly Thread _izlek;
    private volatile bool _bitti;
    private string? _sonImza;

    public event Action<ClipboardCapture>? Captured;

    public ClipboardHost(bool isElevatedProcess)
    {
        _izlek = new Thread(Dongu) { IsBackground = true, Name = "RentaZa pano" };
        _izlek.SetApartmentState(ApartmentState.STA);
        _izlek.Start();
        ClipboardSync.Log?.Invoke($"pano izleniyor (yükseltilmiş={isElevatedProcess}).");
    }

    /// <summary>
    /// Metin/görseli hemen yazar; "files" için her dosyayı pull ile geçici klasöre çekip dosya
    /// listesini panoya koyar. Yazım bitince applied çağrılır.
    /// </summary>
    public void Apply(ClipboardAnnounceMessage ann, byte[]? eager, Func<int, long, int, byte[]?>? pull, Action applied)
    {
        if (ann.Kind == "files")
        {
            if (pull is null) { ClipboardSync.Log?.Invoke("dosya panosu veri kaynağı olmadan geldi; atlandı."); return; }
            var klasor = Path.Combine(Path.GetTempPath(), "RentaZaPano", Guid.TryParse(ann.ClipId, out var g) ? g.ToString("N") : Guid.NewGuid().ToString("N"));
            ShellDrop.Baslat(klasor, ann.Files, pull, hr =>
            {
                if (hr != 0) { ClipboardSync.Log?.Invoke($"dosya panosu çekilemedi (kod {hr})."); return; }
                var liste = new StringCollection();
                foreach (var f in ann.Files)
                    if (!f.Name.Contains('/')) liste.Add(Path.Combine(klasor, f.Name));
                Sirala(() => Yaz(() => WinClipboard.SetFileDropList(liste), applied));
            });
            return;
        }
        Sirala(() => Yaz(() =>
        {
            if (ann.Kind == "image" && eager is { Length: > 0 })
            {
                using var img = Image.FromStream(new MemoryStream(eager));
                WinClipboard.SetImage(img);
            }
            else if (ann.Kind == "text")
            {
                var metin = Encoding.UTF8.GetString(eager ?? []);
                if (metin.Length == 0) { WinClipboard.Clear(); return; }
                // Yalnız metin biçimleri: SetText'in eklediği "System.String" biçimiyle Mono başka
                // programların panodaki metnini bir daha okuyamaz.
                var veri = new System.Windows.Forms.DataObject();
                veri.SetData(System.Windows.Forms.DataFormats.UnicodeText, false, metin);
                veri.SetData(System.Windows.Forms.DataFormats.Text, false, metin);
                WinClipboard.SetDataObject(veri, true);
            }
        }, applied, ann.Kind == "text" && eager is { Length: > 0 } ? "t:" + Ozet(eager) : null));
    }

    private void Sirala(Action islem)
    {
        try { _isler.Add(islem); } catch (InvalidOperationException) { }
    }

    // Yazdıktan sonra panonun yeni imzası alınır ki kendi yazımımız yakalama sayılmasın. Metnin imzası
    // yazılandan bilinir: hemen geri okumak pano sahipliği henüz geçmediyse eskisini verebilir.
    private void Yaz(Action yazim, Action applied, string? imza = null)
    {
        try
        {
            yazim();
            _sonImza = imza ?? Oku(yakala: false).Imza;
        }
        catch (Exception ex) { ClipboardSync.Log?.Invoke("panoya yazılamadı: " + ex.Message); return; }
        try { applied(); } catch { }
    }

    private void Dongu()
    {
        while (!_bitti)
        {
            try
            {
                if (_isler.TryTake(out var islem, 500)) { islem(); continue; }
                Yokla();
            }
            catch (InvalidOperationException) when (_isler.IsAddingCompleted) { break; }
            catch (Exception ex) { ClipboardSync.Log?.Invoke("pano yoklanamadı: " + ex.Message); }
        }
    }

    private void Yokla()
    {
        var (imza, yakalama) = Oku(yakala: true);
        if (imza == _sonImza) return;
        // İlk yoklama yalnız başlangıç durumunu kaydeder.
        bool ilk = _sonImza is null;
        _sonImza = imza;
        if (!ilk && yakalama is not null) Captured?.Invoke(yakalama);
    }

    // Önce metin; bir biçimin okunamaması ötekileri ve yoklamayı durdurmaz.
    private (string Imza, ClipboardCapture? Yakalama) Oku(bool yakala)
    {
        // Boş metin duyurulmaz.
        if (Dene(() => WinClipboard.ContainsText() ? WinClipboard.GetText() : null) is { Length: > 0 } metin)
        {
            var b = Encoding.UTF8.GetBytes(metin);
            return ("t:" + Ozet(b), Yeni("text", b));
        }
        if (Dene(() => WinClipboard.ContainsFileDropList() ? WinClipboard.GetFileDropList().Cast<string>().ToArray() : null) is { Length: > 0 } yollar)
        {
            var imza = "f:" + string.Join("|", yollar);
            return (imza, yakala ? DosyaYakala(yollar) : null);
        }
        if (Dene(() => WinClipboard.ContainsImage() ? WinClipboard.GetImage() : null) is { } img)
        {
            using (img)
            {
                using var ms = new MemoryStream();
                img.Save(ms, ImageFormat.Png);
                var png = ms.ToArray();
                return ("i:" + Ozet(png), Yeni("image", png));
            }
        }
        return ("", null);
    }

    private string? _sonHata;

    // Aynı hata her yoklamada yeniden yazılmaz.
    private T? Dene<T>(Func<T?> oku) where T : class
    {
        try { return oku(); }
        catch (Exception ex)
        {
            var hata = ex.GetType().Name + ": " + ex.Message.Split('\n')[0];
            if (hata != _sonHata) ClipboardSync.Log?.Invoke("pano okunamadı: " + hata);
            _sonHata = hata;
            return null;
        }
    }

    private static ClipboardCapture Yeni(string tur, byte[] veri) => new()
    {
        Announce = new ClipboardAnnounceMessage { ClipId = Guid.NewGuid().ToString(), Kind = tur },
        EagerData = veri,
    };

    // Klasörler içerikleriyle, "/" ile ayrılmış göreli adlarla açılır; LocalPaths Files ile aynı sırada.
    private static ClipboardCapture DosyaYakala(string[] yollar)
    {
        var dosyalar = new List<ClipFileInfo>();
        var yerel = new List<string>();
        void Ekle(string yol, string ad)
        {
            if (Directory.Exists(yol))
            {
                dosyalar.Add(new ClipFileInfo { Name = ad, IsDir = true });
                yerel.Add(yol);
                foreach (var alt in Directory.EnumerateFileSystemEntries(yol))
                    Ekle(alt, ad + "/" + Path.GetFileName(alt));
            }
            else if (File.Exists(yol))
            {
                dosyalar.Add(new ClipFileInfo { Name = ad, Size = new FileInfo(yol).Length });
                yerel.Add(yol);
            }
        }
        foreach (var y in yollar) Ekle(y, Path.GetFileName(y.TrimEnd('\\', '/')));
        return new ClipboardCapture
        {
            Announce = new ClipboardAnnounceMessage { ClipId = Guid.NewGuid().ToString(), Kind = "files", Files = dosyalar },
            LocalPaths = yerel.ToArray(),
        };
    }

    private static string Ozet(byte[] veri)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(veri));
    }

    public void Dispose()
    {
        _bitti = true;
        _isler.CompleteAdding();
        _izlek.Join(2000);
    }
}
