using System.Runtime.InteropServices;
using RentaZa.Agent.Interop;

namespace RentaZa.Agent.Capture;

/// <summary>
/// Kaynak dikdörtgenini (ekran koordinatı) hedef boyuta DIB'e StretchBlt eder, piksel alır.
/// SetStretchBltMode(HALFTONE) mutlaka.
/// Tek iş parçacığından sürer (sahip sıralı); SRCCOPY ile kopyalar.
/// </summary>
public sealed class GdiFastCapturer : IDisposable
{
    private readonly nint _screenDc;
    private readonly nint _memDc;
    private nint _dib;
    private nint _bits;
    private int _dw, _dh, _srcLeft, _srcTop, _srcW, _srcH;
    private ulong _lastHash;

    public GdiFastCapturer(int srcLeft, int srcTop, int srcW, int srcH)
    {
        _screenDc = Native.GetDC(nint.Zero);
        _memDc = Native.CreateCompatibleDC(_screenDc);
        Native.SetStretchBltMode(_memDc, Native.HALFTONE);
        SetSource(srcLeft, srcTop, srcW, srcH);
    }

    public void SetSource(int left, int top, int w, int h)
    {
        _srcLeft = left; _srcTop = top; _srcW = Math.Max(1, w); _srcH = Math.Max(1, h);
    }

    /// dw*dh piksel; (bgra32, byteStride) veya null (kare alınamadı). forceKey=true hash'e bakmaz.
    public (byte[] bgra, int stride)? Capture(int dw, int dh, bool forceKey)
    {
        EnsureDib(dw, dh);
        // The source rectangle is scaled to dw×dh here; the HALFTONE mode set in the constructor
        // smooths the downscale.
        Native.StretchBlt(_memDc, 0, 0, dw, dh, _screenDc, _srcLeft, _srcTop, _srcW, _srcH, Native.SRCCOPY);
        int stride = dw * 4;
        // A new array is allocated every frame, so a returned buffer is never overwritten by later
        // captures.
        var buf = new byte[stride * dh];
        Marshal.Copy(_bits, buf, 0, buf.Length);
        ulong h = HashBuffer(buf);
        // Equal hashes are taken to mean an unchanged screen. A hash collision would skip a frame
        // that really changed, until a forceKey call.
        if (!forceKey && h == _lastHash) return null;   // statik ekran -> skip
        _lastHash = h;
        return (buf, stride);
    }

    private void EnsureDib(int dw, int dh)
    {
        if (_dib != nint.Zero && dw == _dw && dh == _dh) return;
        var eskiDib = _dib;
        _dw = dw; _dh = dh;
        var bmi = new Native.BITMAPINFO
        {
            biSize = 40, biWidth = dw, biHeight = -dh /* top-down */, biPlanes = 1, biBitCount = 32, biCompression = 0,
        };
        _dib = Native.CreateDIBSection(_memDc, ref bmi, 0, out _bits, nint.Zero, 0);
        // The DIB must be selected into the memory DC so StretchBlt draws into _bits.
        Native.SelectObject(_memDc, _dib);
        // A DIB still selected into a DC cannot be deleted; the old one is out of it now.
        if (eskiDib != nint.Zero) Native.DeleteObject(eskiDib);
    }

    /// FNV-1a 64 sabitleriyle, baytlar 8'erli ulong sözcükler olarak okunur (MemoryMarshal.Cast<byte,ulong>);
    /// 8'e tamamlanmayan son baytlar hesaba katılmaz.
    private static ulong HashBuffer(byte[] buf)
    {
        ulong h = 14695981039346656037UL;
        // Masking with ~7 rounds the length down to a multiple of 8. Example: 30 bytes gives 24
        // bytes, or 3 words, and the last 6 bytes are ignored.
        Span<ulong> u = MemoryMarshal.Cast<byte, ulong>(buf.AsSpan(0, buf.Length & ~7));
        for (int i = 0; i < u.Length; i++)
        {
            h ^= u[i];
            h *= 0x100000001B3UL;
        }
        return h;
    }

    public void Dispose()
    {
        // The DC goes first, so the DIB is no longer selected when it is deleted.
        if (_memDc != nint.Zero) Native.DeleteDC(_memDc);
        if (_dib != nint.Zero) Native.DeleteObject(_dib);
        if (_screenDc != nint.Zero) Native.ReleaseDC(nint.Zero, _screenDc);
    }
}
