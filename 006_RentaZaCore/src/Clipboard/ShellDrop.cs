using RentaZa.Core.Protocol;

namespace RentaZa.Core.Clipboard;

/// <summary>
/// Karşı taraftan bırakılan dosyaları bir klasöre yazar: her dosya 64 KiB'lık parçalar halinde
/// çekilir, klasörler oluşturulur.
/// </summary>
public static class ShellDrop
{
    public const int ParcaBoyu = 64 * 1024;
    public static Action<string>? Log;

    private static int _iptalNesli;

    /// <summary>
    /// Arka planda yazar; bitince bitti(0), hata ya da iptalde bitti(sıfır olmayan) — yarım dosya silinir.
    /// </summary>
    public static void Baslat(string folder, List<ClipFileInfo> files, Func<int, long, int, byte[]?> pull, Action<int> bitti)
    {
        int nesil = Volatile.Read(ref _iptalNesli);
        var t = new Thread(() =>
        {
            int sonuc = 0;
            try { Yaz(folder, files, pull, () => Volatile.Read(ref _iptalNesli) != nesil); }
            catch (Exception ex)
            {
                sonuc = ex is OperationCanceledException ? 2 : 1;
                Log?.Invoke("bırakma başarısız: " + ex.Message);
            }
            try { bitti(sonuc); } catch { }
        }) { IsBackground = true, Name = "RentaZa bırakma" };
        t.Start();
    }

    /// <summary>Süren bütün bırakmaları iptal eder.</summary>
    public static void IptalEtTumu() => Interlocked.Increment(ref _iptalNesli);

    private static void Yaz(string folder, List<ClipFileInfo> files, Func<int, long, int, byte[]?> pull, Func<bool> iptal)
    {
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            var yol = Path.Combine(folder, f.Name.Replace('/', Path.DirectorySeparatorChar));
            if (f.IsDir) { Directory.CreateDirectory(yol); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            try
            {
                using var fs = new FileStream(yol, FileMode.Create, FileAccess.Write);
                long ofset = 0;
                while (ofset < f.Size)
                {
                    if (iptal()) throw new OperationCanceledException("iptal edildi");
                    var parca = pull(i, ofset, (int)Math.Min(ParcaBoyu, f.Size - ofset));
                    if (parca is null || parca.Length == 0) throw new IOException($"'{f.Name}' için {ofset} konumundaki parça gelmedi.");
                    fs.Write(parca, 0, parca.Length);
                    ofset += parca.Length;
                }
            }
            catch
            {
                try { File.Delete(yol); } catch { }
                throw;
            }
            Log?.Invoke($"bırakıldı: {yol} ({f.Size} bayt)");
        }
    }
}
