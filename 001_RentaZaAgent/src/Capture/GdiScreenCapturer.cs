using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RentaZa.Agent.Diagnostics;

namespace RentaZa.Agent.Capture;

/// <summary>
/// GDI+ tabanlı ekran yakalayıcı. Ham BGRA kare (H.264 yolu) ya da değişen
/// karoları JPEG olarak üretir.
/// <para>
/// Performans notu: yakalama → JPEG iki komponent arasında her kare için
/// yeni bir <see cref="Bitmap"/> ayıran kopya (Clone) yok. Her çağrı
/// mevcut <c>_bitmap</c>'e ekranı kopyalar, JPEG'e kodlar ve döner.
/// Boyut değişirse <see cref="Configure"/> yeniden çalışır.
/// </para>
/// </summary>
public sealed class GdiScreenCapturer : IScreenCapturer, IDisposable
{
    private const int TileSize = 128;

    private int _left;
    private int _top;
    private Bitmap? _bitmap;
    private Graphics? _graphics;
    private int _tilesX;
    private int _tilesY;
    private ulong _lastRawHash;
    private bool _loggedFirstTile;
    // Kesinti (masaüstü / çözünürlük / DWM değişimi) sonrası yeniden kur işaretçisi.
    private bool _yenidenKurGerek;
    private long _sonKurmaDenemesiTick;
    // Ardışık yakalama hatası sayacı + sınırlı log (her 100 ms'lik
    // kare başına değil — aksi halde log diski doldurur).
    private int _hataArdisik;
    private long _sonHataLogTick;
    private const int YenidenKurmaAralikMs = 300;

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(nint hdcDest, int x, int y, int cx, int cy,
        nint hdcSrc, int x1, int y1, uint rop);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hdc);

    public const uint SrcCopy = 0x00CC0020;
    public const uint CaptureBlt = 0x40000000;

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Ardışık yakalama hata sayısı (0 = sağlıklı).</summary>
    public int ArdisikHata => _hataArdisik;

    /// <summary>Tam kare BGRA; kare değişmediyse ve anahtar kare istenmediyse null.</summary>
    public (byte[] Bgra, int Stride)? CaptureRaw(bool forceKey) => CaptureRaw(forceKey, false);

    public (byte[] Bgra, int Stride)? CaptureRaw(bool forceKey, bool katmanli)
    {
        GerekirseYenidenKur();
        try
        {
            EkraniKopyala(katmanli);
            var rect = new Rectangle(0, 0, Width, Height);
            var data = _bitmap!.LockBits(rect, ImageLockMode.ReadOnly,
                PixelFormat.Format32bppPArgb);
            var stride = data.Stride;
            var size = stride * Height;
            byte[] buf;
            if (EskiTampon)
            {
                // V0 davranışı: her karede yeni dizi.
                buf = new byte[size];
            }
            else
            {
                if (_rawBuf.Length != size) _rawBuf = new byte[size];
                // The same array is returned on every call and overwritten by the next capture.
                // The caller must finish with it before capturing again.
                buf = _rawBuf;
            }
            // Copies exactly stride*Height bytes. The stride comes from LockBits, so any row
            // padding is included, and the hash and the consumer must use this stride, not
            // Width*4.
            Marshal.Copy(data.Scan0, buf, 0, size);
            _bitmap.UnlockBits(data);
            Toparlandi("h264-yakalama");

            // The hash covers the whole locked buffer, padding included. A hash match is taken as
            // an identical frame, so a rare collision would drop one changed frame.
            var hash = HashBuffer(buf);
            // When forceKey is true the frame is always returned, even if it matches the previous
            // one, so a key frame can be produced on demand.
            if (!forceKey && hash == _lastRawHash) return null; // birebir aynı kare
            _lastRawHash = hash;
            return (buf, stride);
        }
        catch (Exception ex)
        {
            HataKaydet("h264-yakalama", ex);
            return null;
        }
    }

    private void EkraniKopyala(bool katmanli)
    {
        if (!katmanli)
        {
            _graphics!.CopyFromScreen(_left, _top, 0, 0, new Size(Width, Height), CopyPixelOperation.SourceCopy);
            return;
        }
        var ekranDc = GetDC(nint.Zero);
        if (ekranDc == nint.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        nint hedefDc;
        try { hedefDc = _graphics!.GetHdc(); }
        catch { ReleaseDC(nint.Zero, ekranDc); throw; }
        try
        {
            // CaptureBlt is added to SrcCopy so the copy can include layered windows. The screen
            // DC and the target HDC are released in finally, even when BitBlt fails.
            if (!BitBlt(hedefDc, 0, 0, Width, Height, ekranDc, _left, _top, SrcCopy | CaptureBlt))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            _graphics.ReleaseHdc(hedefDc);
            ReleaseDC(nint.Zero, ekranDc);
        }
    }

    /// <summary>
    /// Yakalama değiştiğinde yeniden kur. Hata sonrası kalıcı flag'le işaretli;
    /// 300 ms aralıklı deneme, Bitmap/Graphics bozulmuşsa Dispose+yeniden aç.
    /// Eskiler Dispose edilip null'lanıyor.
    /// </summary>
    private void GerekirseYenidenKur()
    {
        if (!_yenidenKurGerek) return;
        var simdi = Environment.TickCount64;
        // Rebuild attempts are throttled to one per 300 ms. Until a rebuild succeeds, each capture
        // runs on the old or null objects, throws, and records another error.
        if (simdi - _sonKurmaDenemesiTick < YenidenKurmaAralikMs) return;
        _sonKurmaDenemesiTick = simdi;
        try
        {
            try { _graphics?.Dispose(); }
            catch { }
            try { _bitmap?.Dispose(); }
            catch { }
            _graphics = null;
            _bitmap = null;
            // Configure is called with the current rectangle. Because _graphics and _bitmap are
            // already null here, its own Dispose calls do nothing.
            Configure(_left, _top, Width, Height);
            _lastRawHash = 0;
            // Clearing the tile hashes makes almost every tile count as changed after a rebuild,
            // so the next JPEG capture resends the screen.
            Array.Clear(_tileHashes);
            // This flag is cleared only after Configure succeeds. If Configure throws, the flag
            // stays set and the next attempt waits for the interval.
            _yenidenKurGerek = false;
        }
        catch
        {
            // Yeniden kurma bile başarısız olursa, bir sonraki 300 ms denemesinde dene.
        }
    }

    private void HataKaydet(string nereden, Exception ex)
    {
        _yenidenKurGerek = true;
        _hataArdisik++;
        var simdi = Environment.TickCount64;
        // Ardışık hatalarda log spam'ini önle — 5 sn'de en fazla 1 satır.
        if (_hataArdisik == 1 || simdi - _sonHataLogTick >= 5000)
        {
            _sonHataLogTick = simdi;
            // Only the first line of the message is kept, so each log entry stays on one line.
            var mesaj = $"[{nereden} HATA] {ex.GetType().Name}: {ex.Message.Split('\n')[0]} " +
                        $"(ardışık {_hataArdisik}; kaynaklar yeniden kurulacak)";
            Console.WriteLine(mesaj);
            try { CaptureLog.Write(mesaj); } catch { }
        }
    }

    private void Toparlandi(string nereden)
    {
        // Recovery is logged once per series of failures, and the counter returns to zero here.
        if (_hataArdisik == 0) return;
        var mesaj = $"[{nereden}] TOPARLANDI ({_hataArdisik} başarısız denemeden sonra görüntü geri geldi).";
        Console.WriteLine(mesaj);
        try { CaptureLog.Write(mesaj); } catch { }
        _hataArdisik = 0;
    }

    private static ulong HashBuffer(byte[] buf)
    {
        ulong hash = 14695981039346656037UL;
        // Only whole 8-byte words are hashed, so a tail of up to 7 bytes is ignored. Example: a
        // 1001-byte buffer hashes its first 1000 bytes.
        var span = MemoryMarshal.Cast<byte, ulong>(buf.AsSpan(0, buf.Length & ~7));
        foreach (var v in span)
        {
            hash ^= v;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    /// <summary>
    /// Yakalama dikdörtgenini güncelle; boyut ya da konum değiştiyse
    /// kaynakları yeniden kurar.
    /// </summary>
    public void SetRegion(int left, int top, int width, int height)
    {
        if (left == _left && top == _top && width == Width && height == Height) return;
        Configure(left, top, width, height);
    }

    /// <summary>
    /// Masaüstü geçişi (UAC/Secure Desktop → kullanıcı oturumu) sonrası
    /// GDI <c>CopyFromScreen</c> çağrılarının sessizce siyah kare üretme
    /// olasılığına karşı: Graphics/Bitmap nesnelerini bırakır ve bir sonraki
    /// yakalamada hemen yeniden kurulmalarını sağlar.
    /// </summary>
    public void MasaustuSifirla()
    {
        try { _graphics?.Dispose(); } catch { }
        try { _bitmap?.Dispose(); } catch { }
        _graphics = null;
        _bitmap = null;
        _lastRawHash = 0;
        if (_tileHashes.Length > 0) Array.Clear(_tileHashes);
        _yenidenKurGerek = true;
        // A tick of zero makes the interval check pass at once, so the next capture rebuilds
        // without the 300 ms wait.
        _sonKurmaDenemesiTick = 0; // hemen yeniden dene
    }

    /// <summary>Ardışık kareler için yeniden kullanılan kaynak tamponu.</summary>
    private byte[] _rawBuf = Array.Empty<byte>();

    private ulong[] _tileHashes = Array.Empty<ulong>();

    public GdiScreenCapturer(int left, int top, int width, int height)
    {
        Configure(left, top, width, height);
    }

    private void Configure(int left, int top, int width, int height)
    {
        _left = left;
        _top = top;
        // Width and Height are clamped to at least 1, because a Bitmap cannot have zero size.
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);

        _graphics?.Dispose();
        _bitmap?.Dispose();
        _bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        _graphics = Graphics.FromImage(_bitmap);
        _lastRawHash = 0;

        // This is a ceiling division. Example: Width 1920 gives 15 tiles across, and Height 1080
        // gives 9 tiles down (8.4 rounded up), so edge tiles can be smaller than 128.
        _tilesX = (Width + TileSize - 1) / TileSize;
        _tilesY = (Height + TileSize - 1) / TileSize;
        _tileHashes = new ulong[_tilesX * _tilesY];
    }

    /// <summary>
    /// This looks up the JPEG encoder once for the whole class. First() throws if no JPEG encoder
    /// is installed.
    /// </summary>
    private static readonly ImageCodecInfo JpegCodec =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>
    /// Performans karşılaştırması için: "1" ise ham yakalamada her karede
    /// yeni tampon ayrılır (eski davranış).
    /// </summary>
    private static readonly bool EskiTampon = Environment.GetEnvironmentVariable("RENTAZA_ESKI_TAMPON") == "1";

    /// <summary>
    /// Değişmiş tile'ları JPEG olarak döner. forceFull=true ise tüm ekranı
    /// tek tile olarak gönderir (ilk kare / ağ kaybı sonrası).
    /// </summary>
    public IReadOnlyList<ScreenTile> CaptureChanges(int jpegQuality, bool forceFull)
    {
        GerekirseYenidenKur();
        try
        {
            // Doğrudan mevcut bitmap'e kopyala (Clone yok).
            _graphics!.CopyFromScreen(_left, _top, 0, 0, new Size(Width, Height),
                CopyPixelOperation.SourceCopy);

            var rect = new Rectangle(0, 0, Width, Height);
            var data = _bitmap!.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            var stride = data.Stride;
            var size = stride * Height;
            if (_rawBuf.Length != size) _rawBuf = new byte[size];
            var buf = _rawBuf;
            Marshal.Copy(data.Scan0, buf, 0, size);
            _bitmap.UnlockBits(data);
            Toparlandi("jpeg-yakalama");

            var changed = new List<int>();
            for (int ty = 0; ty < _tilesY; ty++)
            {
                for (int tx = 0; tx < _tilesX; tx++)
                {
                    int idx = ty * _tilesX + tx;
                    // Edge tiles are clipped to what remains of the image. Example: the last row
                    // at Height 1080 is 1080-1024 = 56 pixels high.
                    int tw = Math.Min(TileSize, Width - tx * TileSize);
                    int th = Math.Min(TileSize, Height - ty * TileSize);
                    var h = HashTile(buf, stride, tx * TileSize, ty * TileSize, tw, th);
                    // With forceFull every tile is marked as changed and its stored hash
                    // refreshed, so the next differential capture compares against this frame.
                    if (forceFull || h != _tileHashes[idx])
                    {
                        _tileHashes[idx] = h;
                        changed.Add(idx);
                    }
                }
            }

            // An empty list means no tile changed, and no JPEG is encoded.
            if (changed.Count == 0) return Array.Empty<ScreenTile>();

            if (!_loggedFirstTile)
            {
                _loggedFirstTile = true;
                Console.WriteLine(
                    $"[jpeg-yakalama] ilk karo üretildi ({Width}x{Height}, değişen={changed.Count}/{_tileHashes.Length}).");
            }

            // Çoğu tile değiştiyse (sahne kesmesi/tam boyalı video) tile başına
            // ayrı JPEG + header yerine tek full-frame JPEG daha küçük ve daha az
            // CPU (en kötü durum). Eşik: değişen oran > %40.
            bool fullFrame = forceFull || changed.Count > (_tileHashes.Length * 2) / 5;
            if (fullFrame)
            {
                var fullJpeg = JpegBolge(buf, stride, 0, 0, Width, Height, jpegQuality);
                return new[] { new ScreenTile(0, 0, Width, Height, fullJpeg) };
            }

            var result = new List<ScreenTile>(changed.Count);
            foreach (var idx in changed)
            {
                // Tile indices are row-major, matching idx = ty*_tilesX + tx in the hashing loop
                // above.
                int tx = idx % _tilesX, ty = idx / _tilesX;
                int x = tx * TileSize, y = ty * TileSize;
                int w = Math.Min(TileSize, Width - x);
                int h = Math.Min(TileSize, Height - y);
                result.Add(new ScreenTile(x, y, w, h, JpegBolge(buf, stride, x, y, w, h, jpegQuality)));
            }
            return result;
        }
        catch (Exception ex)
        {
            HataKaydet("jpeg-yakalama", ex);
            return Array.Empty<ScreenTile>();
        }
    }

    /// <summary>O buffer anlık görüntüsünden (x,y,w,h) bölgesini JPEG'e kodlar.</summary>
    public static byte[] JpegBolge(byte[] bgra, int stride, int x, int y, int w, int h, int quality)
    {
        // The byte the region needs last is at (y+h-1)*stride + (x+w)*4. If the buffer is shorter,
        // an empty array is returned instead of reading past the end.
        if (w < 1 || h < 1 || bgra.Length < (y + h - 1) * stride + (x + w) * 4)
            return Array.Empty<byte>(); // stride/Width tutarsızlığına karşı taşma koruması
        // Bölgeyi, orijinal stride'ı hesaba katarak boş bir bitmap'e kopyala.
        using var region = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        var rd = region.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly,
            PixelFormat.Format32bppPArgb);
        try
        {
            for (int row = 0; row < h; row++)
                Marshal.Copy(bgra, (y + row) * stride + x * 4, rd.Scan0 + row * rd.Stride, w * 4);
        }
        finally
        {
            region.UnlockBits(rd);
        }

        using var ms = new MemoryStream();
        using var ep = new EncoderParameters(1);
        // The Quality parameter must be a long. The value is passed as given, without clamping.
        ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        region.Save(ms, JpegCodec, ep);
        return ms.ToArray();
    }

    private static ulong HashTile(byte[] buf, int stride, int x, int y, int w, int h)
    {
        ulong hash = 14695981039346656037UL;
        int bytesPerRow = w * 4;
        for (int row = 0; row < h; row++)
        {
            int off = (y + row) * stride + x * 4;
            // Each 4-byte pixel is hashed as one uint, so row padding beyond w*4 bytes never
            // affects the tile hash.
            var span = MemoryMarshal.Cast<byte, uint>(buf.AsSpan(off, bytesPerRow));
            foreach (var px in span)
            {
                hash ^= px;
                hash *= 1099511628211UL;
            }
        }
        return hash;
    }

    public void Dispose()
    {
        try { _graphics?.Dispose(); }
        catch { }
        try { _bitmap?.Dispose(); }
        catch { }
    }
}
