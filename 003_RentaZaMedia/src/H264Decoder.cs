/*
 * Decodes H.264 packets into raw frames through a Media Foundation transform, which this class
 * owns and releases in Dispose. The constructor sets the H.264 input type, tries to pick an NV12
 * output type, and then sends the begin-streaming and start-of-stream messages. Decode wraps each
 * packet in a sample and feeds it to the transform. DrainInto then pulls frames until the
 * transform asks for more input. A stream change re-runs ConfigureOutput, which can replace _w,
 * _h, _outSize and _providesSamples. Decode, Drain and Dispose all run under _kilit, and after
 * Dispose both Decode and Drain return empty lists.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
namespace RentaZa.Media;

public sealed class H264Decoder : IDisposable
{
    private readonly IMFTransform _mft;
    private int _w, _h, _outSize;
    private bool _providesSamples;
    private bool _disposed;
    private readonly object _kilit = new();

    public int Width => _w;
    public int Height => _h;

    public H264Decoder(int width, int height, byte[]? sequenceHeader = null)
    {
        MFInterop.EnsureStarted();
        // Clearing the low bit rounds each size down to an even number, so 1921x1081 becomes
        // 1920x1080.
        _w = width & ~1; _h = height & ~1;
        // NV12 holds a full-size luma plane plus half as many interleaved chroma bytes, so
        // 1920x1080 needs 1920*1080*3/2 = 3,110,400 bytes.
        _outSize = _w * _h * 3 / 2;
        _mft = MFInterop.CreateH264Decoder();
        try { _mft.Attributes.Set(MFInterop.MF_LOW_LATENCY, 1u); } catch { }

        using var inType = MediaFactory.MFCreateMediaType();
        inType.Set(MFInterop.MF_MT_MAJOR_TYPE, MediaTypeGuids.Video);
        inType.Set(MFInterop.MF_MT_SUBTYPE, VideoFormatGuids.H264);
        inType.Set(MFInterop.MF_MT_FRAME_SIZE, MFInterop.PackSize(_w, _h));
        // Decode never sets a sample time or duration, so this fixed 120/1 rate is the only rate
        // information the transform receives.
        inType.Set(MFInterop.MF_MT_FRAME_RATE, MFInterop.PackRatio(120, 1));
        inType.Set(MFInterop.MF_MT_INTERLACE_MODE, 2u);   // MFVideoInterlace_Progressive
        // An empty header is treated the same as a missing one.
        if (sequenceHeader != null && sequenceHeader.Length > 0)
            inType.SetBlob(MFInterop.MF_MT_MPEG_SEQUENCE_HEADER, sequenceHeader);
        _mft.SetInputType(0, inType, 0);

        // Failures are swallowed here because DrainInto calls ConfigureOutput again when the
        // transform reports a stream change.
        TryConfigureOutput();

        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
    }

    /// <summary>Bir H.264 paketini çözer. Hazır çıkan kareleri döndürür.</summary>
    public List<DecodedFrame> Decode(byte[] packet)
    {
        lock (_kilit)
        {
            if (_disposed) return new();
            var results = new List<DecodedFrame>();
            using var buffer = MediaFactory.MFCreateMemoryBuffer(packet.Length);
            buffer.Lock(out nint dst, out _, out _);
            Marshal.Copy(packet, 0, dst, packet.Length);
            buffer.Unlock();
            // The buffer is created with packet.Length as its maximum, and CurrentLength marks all
            // of those bytes as valid input.
            buffer.CurrentLength = packet.Length;

            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            _mft.ProcessInput(0, sample, 0);
            // One packet can yield zero, one or several frames, depending on what the transform
            // has buffered.
            DrainInto(results);
            return results;
        }
    }

    /// <summary>Drain komutuyla bekleyen kareleri cikarir.</summary>
    public List<DecodedFrame> Drain()
    {
        lock (_kilit)
        {
            if (_disposed) return new();
            var results = new List<DecodedFrame>();
            // The drain command asks the transform to release the frames it is holding back, and
            // DrainInto collects them until it reports that it needs more input.
            _mft.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
            DrainInto(results);
            return results;
        }
    }

    /// <summary>Çıkışta hazır kareleri boşaltır. Hatayı yutmaz, fırlatır.</summary>
    private void DrainInto(List<DecodedFrame> results)
    {
        while (true)
        {
            // Örneği biz ayırıyorsak serbest bırakmak zorundayız.
            IMFSample? provided = _providesSamples ? null : AllocOutputSample();
            var buf = new OutputDataBuffer { StreamID = 0, Sample = provided };
            // When _providesSamples is true, Sample is null and the transform fills buf.Sample
            // itself; otherwise it writes into the sample allocated above.
            var hr = _mft.ProcessOutput(0, 1, ref buf, out _);
            if (hr.Code == unchecked((int)0xC00D6D72))   // NEED_MORE_INPUT
            { provided?.Dispose(); break; }
            if (hr.Code == unchecked((int)0xC00D6D61))   // STREAM_CHANGE
            {
                provided?.Dispose();
                // ConfigureOutput can update _w, _h and _outSize, so the next loop pass allocates
                // its output sample at the new size.
                ConfigureOutput();              // yeni çıkış tipini kur
                continue;
            }
            // Any other failure throws out of Decode or Drain, and frames already added to results
            // during this call are not returned.
            hr.CheckError();
            using var outSample = buf.Sample;
            using var mb = outSample.ConvertToContiguousBuffer();
            mb.Lock(out nint p, out _, out var cur);
            // Rent can return an array longer than cur, so the frame also carries (int)cur as the
            // count of valid bytes.
            var arr = ArrayPool<byte>.Shared.Rent((int)cur);
            Marshal.Copy(p, arr, 0, (int)cur);
            mb.Unlock();
            results.Add(new DecodedFrame(arr, _w, _h, (int)cur));
        }
    }

    private void TryConfigureOutput()
    {
        try { ConfigureOutput(); }
        catch { /* akış değişiminde yeniden denenir */ }
    }

    private void ConfigureOutput()
    {
        // Yalnizca NV12 cikis tipi kabul edilir.
        int i = 0;
        // Output types are probed by index, and the loop ends when GetOutputAvailableType throws
        // at the end of the list or when no types are available yet.
        while (true)
        {
            IMFMediaType mt;
            try { mt = _mft.GetOutputAvailableType(0, i); }
            catch { break; }
            // The first NV12 entry is used, and the remaining types are not inspected.
            if (mt.GetGUID(MFInterop.MF_MT_SUBTYPE) == VideoFormatGuids.NV12)
            {
                _mft.SetOutputType(0, mt, 0);
                UpdateSizeFrom(mt);
                UpdateProvidesSamples();
                mt.Dispose();
                return;
            }
            mt.Dispose();
            i++;
        }
        // Bulunamadiysa NV12 zorla
        using var nv12 = MediaFactory.MFCreateMediaType();
        nv12.Set(MFInterop.MF_MT_MAJOR_TYPE, MediaTypeGuids.Video);
        nv12.Set(MFInterop.MF_MT_SUBTYPE, VideoFormatGuids.NV12);
        nv12.Set(MFInterop.MF_MT_FRAME_SIZE, MFInterop.PackSize(_w, _h));
        _mft.SetOutputType(0, nv12, 0);
        UpdateProvidesSamples();
    }

    private void UpdateProvidesSamples()
    {
        try
        {
            var osi = _mft.GetOutputStreamInfo(0);
            // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
            _providesSamples = (osi.Flags & 0x300) != 0;
        }
        catch { _providesSamples = false; }
    }

    private void UpdateSizeFrom(IMFMediaType t)
    {
        try
        {
            ulong fs = t.GetUInt64(MFInterop.MF_MT_FRAME_SIZE);
            // The frame size packs the width in the high 32 bits and the height in the low 32
            // bits, so 0x00000780_00000438 gives 1920x1080.
            _w = (int)(fs >> 32); _h = (int)(fs & 0xFFFFFFFF);
            _outSize = _w * _h * 3 / 2;
        }
        catch { }
    }

    private IMFSample AllocOutputSample()
    {
        // The buffer is sized to _outSize, so it holds one NV12 frame at the current dimensions.
        var mb = MediaFactory.MFCreateMemoryBuffer(_outSize);
        var s = MediaFactory.MFCreateSample();
        s.AddBuffer(mb);
        // Örnek buffer'a kendi referansını tutar; bizimkini bırakabiliriz.
        try { mb.Dispose(); } catch { }
        return s;
    }

    public void Dispose()
    {
        lock (_kilit)
        {
            // A second call to Dispose returns immediately, and the end messages are best effort
            // because the transform is disposed either way.
            if (_disposed) return;
            _disposed = true;
            try
            {
                _mft.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
                _mft.ProcessMessage(TMessageType.NotifyEndStreaming, UIntPtr.Zero);
            }
            catch { }
            _mft.Dispose();
        }
    }
}
