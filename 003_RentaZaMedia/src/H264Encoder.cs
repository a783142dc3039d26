/*
 * Encodes NV12 frames into H.264 packets through a Media Foundation transform that this class
 * owns. The constructor sets the output type first, trying profile 100 and then 77, and then sets
 * the NV12 input type. It next reads the stream info to learn who allocates output samples and how
 * big they are, optionally tunes the codec through ICodecAPI, and starts streaming. Encode stamps
 * each frame with stopwatch time from NextTimestamp, feeds it to the transform, and returns every
 * packet that DrainInto can pull out. Each packet is flagged as a key frame from the sample's
 * CleanPoint attribute.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
namespace RentaZa.Media;

/// <summary>
/// Data is trimmed to the exact packet length, and KeyFrame is true only when the output sample's
/// CleanPoint attribute is present and nonzero.
/// </summary>
public sealed record EncodedPacket(byte[] Data, bool KeyFrame);

public sealed class H264Encoder : IVideoEncoder, IDisposable
{
    private readonly IMFTransform _mft;
    /// <summary>
    /// The frame duration is in 100 ns units, so 30 fps gives 10,000,000 / 30 = 333,333.
    /// </summary>
    private readonly long _frameDurHns;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// A value of -1 means no frame has been stamped yet, which makes NextTimestamp use
    /// _frameDurHns for the first frame.
    /// </summary>
    private long _prevTimeHns = -1;
    private readonly bool _providesSamples;
    private readonly int _outSize;
    private readonly ICodecAPI? _codecApi;

    private static readonly Guid CleanPoint =
        new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a"); // MFSampleExtension_CleanPoint

    public int Width { get; }
    public int Height { get; }
    /// <summary>ICodecAPI'ye uygulanan ayarlar (log/teşhis için).</summary>
    public string Ayarlar { get; } = "";

    public H264Encoder(int width, int height, int fps, int bitrate, bool akici = false)
    {
        MFInterop.EnsureStarted();
        Width = width & ~1; Height = height & ~1;
        // Math.Max prevents division by zero, so an fps of 0 gives a one-second frame duration.
        _frameDurHns = 10_000_000L / Math.Max(1, fps);

        _mft = MFInterop.CreateH264Encoder();
        try { _mft.Attributes.Set(MFInterop.MF_LOW_LATENCY, 1u); } catch { }

        // Çıkış: H.264. Önce High (100) profili, kabul edilmezse Main (77).
        using var outType = MediaFactory.MFCreateMediaType();
        outType.Set(MFInterop.MF_MT_MAJOR_TYPE, MediaTypeGuids.Video);
        outType.Set(MFInterop.MF_MT_SUBTYPE, VideoFormatGuids.H264);
        outType.Set(MFInterop.MF_MT_AVG_BITRATE, (uint)bitrate);
        outType.Set(MFInterop.MF_MT_FRAME_SIZE, MFInterop.PackSize(Width, Height));
        outType.Set(MFInterop.MF_MT_FRAME_RATE, MFInterop.PackRatio(fps, 1));
        outType.Set(MFInterop.MF_MT_INTERLACE_MODE, 2u);   // MFVideoInterlace_Progressive
        outType.Set(MFInterop.MF_MT_PIXEL_ASPECT_RATIO, MFInterop.PackRatio(1, 1));
        try { outType.Set(MFInterop.MF_MT_MPEG2_PROFILE, 100u); _mft.SetOutputType(0, outType, 0); }
        catch { outType.Set(MFInterop.MF_MT_MPEG2_PROFILE, 77u); _mft.SetOutputType(0, outType, 0); }

        // Giriş: NV12
        using var inType = MediaFactory.MFCreateMediaType();
        inType.Set(MFInterop.MF_MT_MAJOR_TYPE, MediaTypeGuids.Video);
        inType.Set(MFInterop.MF_MT_SUBTYPE, VideoFormatGuids.NV12);
        inType.Set(MFInterop.MF_MT_FRAME_SIZE, MFInterop.PackSize(Width, Height));
        inType.Set(MFInterop.MF_MT_FRAME_RATE, MFInterop.PackRatio(fps, 1));
        inType.Set(MFInterop.MF_MT_INTERLACE_MODE, 2u);    // MFVideoInterlace_Progressive
        inType.Set(MFInterop.MF_MT_PIXEL_ASPECT_RATIO, MFInterop.PackRatio(1, 1));
        _mft.SetInputType(0, inType, 0);

        var osi = _mft.GetOutputStreamInfo(0);
        // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
        _providesSamples = (osi.Flags & 0x300) != 0;
        // The output buffer is at least four bytes per pixel: 1920x1080 gives 8,294,400 bytes
        // whenever the transform reports less.
        _outSize = Math.Max(osi.Size, Width * Height * 4);
        // When this is null, ForceKeyFrame does nothing, BitHiziniAyarla returns false, and
        // Ayarlar records "ICodecAPI yok".
        _codecApi = MFInterop.TryGetCodecApi(_mft);
        Ayarlar = _codecApi != null ? MFInterop.ConfigureRealtime(_codecApi, bitrate, fps, akici)
                                    : "ICodecAPI yok";
        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
    }

    /// <summary>Bir sonraki kareyi zorunlu anahtar kare yapar.</summary>
    public void ForceKeyFrame()
    {
        // The result of TrySetUInt is discarded, so a caller cannot tell whether the request took
        // effect.
        if (_codecApi != null)
            MFInterop.TrySetUInt(_codecApi, MFInterop.CODECAPI_AVEncVideoForceKeyFrame, 1u);
    }

    /// <summary>Canlı bit hızı değişimi. Desteklenmiyorsa false.</summary>
    public bool BitHiziniAyarla(int bitrate)
        => _codecApi != null && MFInterop.TrySetBitrate(_codecApi, bitrate);

    /// <summary>Süre damgası: saatten geçen gerçek zaman (100 ns birimi). Süre, önceki kareyle
    /// aradaki farktır; kare süresinin dörtte biri ile 2 saniye arasına sıkıştırılır.</summary>
    private (long time, long dur) NextTimestamp()
    {
        // TimeSpan ticks are exactly 100 ns, so the stopwatch time since construction is used
        // directly as the sample time.
        long now = _clock.Elapsed.Ticks;            // ~100 ns birimiyle gerçek geçen süre
        // At 30 fps, frames 10 ms apart get a duration of 100,000. Frames 1 ms apart are clamped
        // up to 83,333, and a 5 s gap is clamped down to 20,000,000.
        long dur = _prevTimeHns >= 0
            ? Math.Clamp(now - _prevTimeHns, _frameDurHns / 4, 20_000_000)
            : _frameDurHns;
        _prevTimeHns = now;
        return (now, dur);
    }

    /// <summary>SPS+PPS (çıkış tipindeki dizi başlığı).</summary>
    public byte[]? GetSequenceHeader()
    {
        try
        {
            // The header comes from the current output type, and any missing blob or failed call
            // yields null.
            using var t = _mft.GetOutputCurrentType(0);
            return t.GetBlobSize(MFInterop.MF_MT_MPEG_SEQUENCE_HEADER) > 0 ? t.GetBlob(MFInterop.MF_MT_MPEG_SEQUENCE_HEADER) : null;
        }
        catch { return null; }
    }

    public List<EncodedPacket> Encode(byte[] nv12)
    {
        var results = new List<EncodedPacket>();
        // The buffer takes the array's length as is, and nothing here checks it against
        // Width*Height*3/2.
        using var buffer = MediaFactory.MFCreateMemoryBuffer(nv12.Length);
        buffer.Lock(out nint ptr, out _, out _);
        Marshal.Copy(nv12, 0, ptr, nv12.Length);
        buffer.Unlock();
        buffer.CurrentLength = nv12.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // The timestamp records when Encode is called, not when the frame was captured.
        var (t, d) = NextTimestamp();
        sample.SampleTime = t; sample.SampleDuration = d;
        _mft.ProcessInput(0, sample, 0);
        DrainInto(results);
        return results;
    }

    public List<EncodedPacket> Drain()
    {
        var results = new List<EncodedPacket>();
        _mft.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
        DrainInto(results);
        return results;
    }

    /// <summary>Hazır çıkışlar ayrıca yoklanmaz; her zaman boş liste döner.</summary>
    public List<EncodedPacket> DrainReady()
    {
        // Ready output is already collected by DrainInto inside Encode, which is why nothing is
        // pending here.
        return new();
    }

    private void DrainInto(List<EncodedPacket> results)
    {
        while (true)
        {
            // Örneği biz ayırıyorsak serbest bırakmak ZORUNDAYIZ.
            IMFSample? provided = _providesSamples ? null : AllocOutputSample();
            var buf = new OutputDataBuffer { StreamID = 0, Sample = provided };
            var hr = _mft.ProcessOutput(0, 1, ref buf, out _);
            if (hr.Code == unchecked((int)0xC00D6D72))   // NEED_MORE_INPUT
            { provided?.Dispose(); break; }
            if (hr.Code == unchecked((int)0xC00D6D61))   // STREAM_CHANGE
            {
                provided?.Dispose();
                // On a stream change, the first available output type is adopted. If that fails,
                // the loop stops and the packets gathered so far are returned without an error.
                try { _mft.SetOutputType(0, _mft.GetOutputAvailableType(0, 0), 0); }
                catch { break; }
                continue;
            }
            // Any other failure code throws, and packets already added to results during this call
            // are not returned.
            hr.CheckError();

            using var outSample = buf.Sample;            // sahiplenildi: Dispose'ta serbest
            // Çıkışı önce tek parça buffer'a düzleştir, sonra kilitle.
            using var mb = outSample.ConvertToContiguousBuffer();
            mb.Lock(out nint p, out _, out var cur);
            var arr = new byte[(int)cur];                // PER-PACKET EXACT SIZE (no cap)
            Marshal.Copy(p, arr, 0, (int)cur);
            mb.Unlock();
            bool key = false;
            // A missing CleanPoint attribute throws here, and the packet is then reported as not
            // being a key frame.
            try { key = outSample.GetUInt32(CleanPoint) != 0; } catch { }
            results.Add(new EncodedPacket(arr, key));
        }
    }

    /// <summary>Kodlayıcı örnek sağlamıyorsa çıkış örneğini ayırır.</summary>
    private IMFSample AllocOutputSample()
    {
        // _outSize is fixed by the constructor, so every allocated output sample has the same
        // capacity.
        var mb = MediaFactory.MFCreateMemoryBuffer(_outSize);
        var s = MediaFactory.MFCreateSample();
        s.AddBuffer(mb);
        // Örnek buffer'a kendi referansını tutar; bizimkini bırakabiliriz.
        try { mb.Dispose(); } catch { }
        return s;
    }

    public void Dispose()
    {
        // The end-of-stream messages are best effort, and the transform is released even if they
        // fail.
        try
        {
            _mft.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
            _mft.ProcessMessage(TMessageType.NotifyEndStreaming, UIntPtr.Zero);
        }
        catch { }
        _mft.Dispose();
    }
}
