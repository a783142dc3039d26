using System;
using System.Collections.Generic;

namespace RentaZa.Media;

/// <summary>Donanim hizlandirmali video encoder'i icin ortak arayuz.
/// Girdi NV12 (UV interleaved) formatindadir; <see cref="Encode"/> cagrisina
/// verilen boyut = <see cref="Width"/> × <see cref="Height"/>.</summary>
public interface IVideoEncoder : IDisposable
{
    /// <summary>
    /// Width and Height are the frame size Encode expects; an NV12 buffer holds Width*Height*3/2
    /// bytes, so 1920×1080 gives 3,110,400 bytes.
    /// </summary>
    int Width { get; }
    /// <summary>
    /// NV12 stores chroma at half resolution in both directions.
    /// </summary>
    int Height { get; }
    /// <summary>Debug logu icin encoder ayarlarinin okunur bir ozeti.</summary>
    string Ayarlar { get; }

    /// <summary>NV12 (Width*Height*3/2) bytearr yolla, uretilen paketleri dondur.</summary>
    List<EncodedPacket> Encode(byte[] nv12);

    /// <summary>Hazir bekleyen output paketlerini geri al.</summary>
    List<EncodedPacket> DrainReady();

    /// <summary>Sonraki frame'lerde zorla keyframe uret.</summary>
    void ForceKeyFrame();

    /// <summary>Yeni bit hizini canli encoder'a uygula.</summary>
    bool BitHiziniAyarla(int bitrate);
}
