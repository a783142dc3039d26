// Stand-in for Vortice.MediaFoundation (see SharpGen.cs). MFTEnumEx offers a "hardware" and a
// "software" H.264 encoder and one decoder. The encoder's output sample is [int W][int H][NV12],
// marked CleanPoint on the first frame, after CODECAPI_AVEncVideoForceKeyFrame and every GOP; the
// decoder turns it back into NV12. Both answer NEED_MORE_INPUT when they hold nothing.
// With RENTAZA_STUB_HW_STALL=1 the "hardware" encoder takes input and never gives output, as a GPU
// encoder that stalls does.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation
{
    public enum TMessageType
    {
        CommandFlush = 0, CommandDrain = 1, SetD3DManager = 2,
        NotifyBeginStreaming = 0x10000000, NotifyEndStreaming = 0x10000001, NotifyEndOfStream = 0x10000002, NotifyStartOfStream = 0x10000003,
    }

    public static class MediaTypeGuids
    {
        public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    }

    public static class VideoFormatGuids
    {
        public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
        public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    }

    public static class TransformCategoryGuids
    {
        public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
        public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    }

    public struct RegisterTypeInfo { public Guid GuidMajorType; public Guid GuidSubtype; }

    public struct OutputDataBuffer { public int StreamID; public IMFSample Sample; public int Status; }

    public struct OutputStreamInfo { public int Flags; public int Size; public int Alignment; }

    internal static class Anahtar
    {
        public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid SequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
        public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
        public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
        public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
        public const int NeedMoreInput = unchecked((int)0xC00D6D72);
        public const int StreamChange = unchecked((int)0xC00D6D61);
        public const int NoMoreTypes = unchecked((int)0xC00D36B9);
        public const int AttributeNotFound = unchecked((int)0xC00D36E6);
        public const int TypeNotSet = unchecked((int)0xC00D6D60);
    }

    public class IMFAttributes : ComObject
    {
        private readonly Dictionary<Guid, object> _degerler = new();

        public void Set(Guid key, uint value) => _degerler[key] = value;
        public void Set(Guid key, ulong value) => _degerler[key] = value;
        public void Set(Guid key, Guid value) => _degerler[key] = value;
        public void SetBlob(Guid key, byte[] value) => _degerler[key] = value.ToArray();
        public Guid GetGUID(Guid key) => Al<Guid>(key);
        public uint GetUInt32(Guid key) => Al<uint>(key);
        public ulong GetUInt64(Guid key) => Al<ulong>(key);
        public int GetBlobSize(Guid key) => Al<byte[]>(key).Length;
        public byte[] GetBlob(Guid key) => Al<byte[]>(key).ToArray();

        private T Al<T>(Guid key) =>
            _degerler.TryGetValue(key, out var d) && d is T t ? t : throw new SharpGenException(new Result(Anahtar.AttributeNotFound));
    }

    public sealed class IMFMediaType : IMFAttributes { }

    public sealed class IMFMediaBuffer : ComObject
    {
        internal byte[] Veri;
        private GCHandle _sabit;
        internal IMFMediaBuffer(int boy) => Veri = new byte[boy];

        public int CurrentLength { get; set; }

        public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
        {
            if (!_sabit.IsAllocated) _sabit = GCHandle.Alloc(Veri, GCHandleType.Pinned);
            buffer = _sabit.AddrOfPinnedObject();
            maxLength = Veri.Length;
            currentLength = CurrentLength;
        }

        public void Unlock()
        {
            if (_sabit.IsAllocated) _sabit.Free();
        }

        internal byte[] Icerik => Veri.AsSpan(0, CurrentLength).ToArray();
    }

    public sealed class IMFSample : IMFAttributes
    {
        internal readonly List<IMFMediaBuffer> Tamponlar = new();
        public long SampleTime { get; set; }
        public long SampleDuration { get; set; }
        public void AddBuffer(IMFMediaBuffer buffer) => Tamponlar.Add(buffer);

        public IMFMediaBuffer ConvertToContiguousBuffer()
        {
            if (Tamponlar.Count == 1) return Tamponlar[0];
            var hepsi = Tamponlar.SelectMany(t => t.Icerik).ToArray();
            return new IMFMediaBuffer(hepsi.Length) { Veri = hepsi, CurrentLength = hepsi.Length };
        }

        internal byte[] Icerik => ConvertToContiguousBuffer().Icerik;

        // Çıkış örneği: verilen tampona yazılır, sığmazsa yenisi konur.
        internal void Yaz(byte[] veri)
        {
            var t = Tamponlar.Count == 1 && Tamponlar[0].Veri.Length >= veri.Length ? Tamponlar[0] : new IMFMediaBuffer(veri.Length);
            veri.CopyTo(t.Veri, 0);
            t.CurrentLength = veri.Length;
            Tamponlar.Clear();
            Tamponlar.Add(t);
        }
    }

    public static class MediaFactory
    {
        public static Result MFStartup() => Result.Ok;
        public static IMFMediaType MFCreateMediaType() => new();
        public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);
        public static IMFSample MFCreateSample() => new();

        public const uint EnumFlagSyncMft = 0x1, EnumFlagHardware = 0x4, EnumFlagSortAndFilter = 0x40;

        public static IMFActivate[] MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType)
        {
            bool donanim = (flags & EnumFlagHardware) != 0;
            if (category == TransformCategoryGuids.VideoEncoder && outputType?.GuidSubtype == VideoFormatGuids.H264)
                return [new IMFActivate(donanim ? "H.264 donanım kodlayıcı" : "H.264 yazılım kodlayıcı",
                    () => new KodlayiciDonusum(donanim && Environment.GetEnvironmentVariable("RENTAZA_STUB_HW_STALL") == "1"))];
            if (category == TransformCategoryGuids.VideoDecoder && inputType?.GuidSubtype == VideoFormatGuids.H264 && !donanim)
                return [new IMFActivate("H.264 çözücü", () => new CozucuDonusum())];
            return [];
        }
    }

    public sealed class IMFActivate : ComObject
    {
        private readonly Func<IMFTransform> _yap;
        internal IMFActivate(string ad, Func<IMFTransform> yap) { FriendlyName = ad; _yap = yap; }
        public string FriendlyName { get; }
        public T ActivateObject<T>() where T : ComObject => (T)(ComObject)_yap();
    }

    public sealed class ICodecAPI : ComObject
    {
        internal readonly Dictionary<Guid, object> Degerler = new();
        public bool IsSupported(Guid api) => true;
        public Result SetValue(Guid api, object value)
        {
            Degerler[api] = value;
            return Result.Ok;
        }
    }

    public abstract class IMFTransform : ComObject
    {
        protected IMFMediaType Giris, Cikis;
        protected readonly Queue<byte[]> Bekleyen = new();
        public IMFAttributes Attributes { get; } = new();

        public void SetInputType(int streamId, IMFMediaType type, int flags) => Giris = type;
        public void SetOutputType(int streamId, IMFMediaType type, int flags) => Cikis = type;
        public IMFMediaType GetOutputCurrentType(int streamId) => Cikis ?? throw new SharpGenException(new Result(Anahtar.TypeNotSet));
        public virtual IMFMediaType GetOutputAvailableType(int streamId, int typeIndex) => throw new SharpGenException(new Result(Anahtar.NoMoreTypes));
        public OutputStreamInfo GetOutputStreamInfo(int streamId) => new() { Flags = 0, Size = 0, Alignment = 1 };
        public void ProcessMessage(TMessageType message, UIntPtr param)
        {
            if (message == TMessageType.CommandFlush) Bekleyen.Clear();
        }

        public void ProcessInput(int streamId, IMFSample sample, int flags)
        {
            if (Giris is null || Cikis is null) throw new SharpGenException(new Result(Anahtar.TypeNotSet));
            Bekleyen.Enqueue(sample.Icerik);
        }

        public Result ProcessOutput(int flags, int outputBufferCount, ref OutputDataBuffer buffer, out int status)
        {
            status = 0;
            if (Bekleyen.Count == 0) return new Result(Anahtar.NeedMoreInput);
            var r = Uret(Bekleyen.Peek(), out var veri, out bool anahtarKare);
            if (r.Failure) return r;
            Bekleyen.Dequeue();
            buffer.Sample ??= new IMFSample();
            buffer.Sample.Yaz(veri);
            if (anahtarKare) buffer.Sample.Set(Anahtar.CleanPoint, 1u);
            return Result.Ok;
        }

        protected abstract Result Uret(byte[] giris, out byte[] cikis, out bool anahtarKare);

        protected static (int W, int H) Boyut(IMFAttributes t)
        {
            var fs = t.GetUInt64(Anahtar.FrameSize);
            return ((int)(fs >> 32), (int)(fs & 0xFFFFFFFF));
        }
    }

    internal sealed class KodlayiciDonusum(bool takili) : IMFTransform
    {
        private readonly ICodecAPI _codecApi = new();
        private long _kare;

        protected override object Sorgula(Type tur) => tur == typeof(ICodecAPI) ? _codecApi : base.Sorgula(tur);

        protected override Result Uret(byte[] nv12, out byte[] cikis, out bool anahtarKare)
        {
            if (takili)
            {
                // Takılan kodlayıcı: girişi alır, hiç çıkış vermez.
                Bekleyen.Clear();
                cikis = null;
                anahtarKare = false;
                return new Result(Anahtar.NeedMoreInput);
            }
            var (w, h) = Boyut(Cikis);
            if (!Cikis.GetBlobSizeVarMi()) Cikis.SetBlob(Anahtar.SequenceHeader, [0, 0, 0, 1, 0x67, (byte)(w >> 8), (byte)w, (byte)(h >> 8), (byte)h]);
            int gop = _codecApi.Degerler.TryGetValue(Anahtar.GopSize, out var g) ? Convert.ToInt32(g) : 0;
            bool zorla = _codecApi.Degerler.Remove(Anahtar.ForceKeyFrame);
            anahtarKare = zorla || _kare == 0 || (gop > 0 && _kare % gop == 0);
            _kare++;
            cikis = new byte[8 + nv12.Length];
            BinaryPrimitives.WriteInt32LittleEndian(cikis, w);
            BinaryPrimitives.WriteInt32LittleEndian(cikis.AsSpan(4), h);
            nv12.CopyTo(cikis, 8);
            return Result.Ok;
        }
    }

    internal sealed class CozucuDonusum : IMFTransform
    {
        private (int W, int H)? _akis;

        public override IMFMediaType GetOutputAvailableType(int streamId, int typeIndex)
        {
            if (typeIndex > 0) return base.GetOutputAvailableType(streamId, typeIndex);
            var (w, h) = _akis ?? Boyut(Giris);
            var t = new IMFMediaType();
            t.Set(Anahtar.Subtype, VideoFormatGuids.NV12);
            t.Set(Anahtar.FrameSize, ((ulong)w << 32) | (uint)h);
            return t;
        }

        protected override Result Uret(byte[] paket, out byte[] cikis, out bool anahtarKare)
        {
            cikis = null;
            anahtarKare = false;
            if (paket.Length < 8) return new Result(unchecked((int)0xC00D36B4));
            var boyut = (BinaryPrimitives.ReadInt32LittleEndian(paket), BinaryPrimitives.ReadInt32LittleEndian(paket.AsSpan(4)));
            if (boyut != Boyut(Cikis))
            {
                _akis = boyut;
                return new Result(Anahtar.StreamChange);
            }
            cikis = paket.AsSpan(8).ToArray();
            return Result.Ok;
        }
    }

    internal static class NitelikUzanti
    {
        public static bool GetBlobSizeVarMi(this IMFAttributes a)
        {
            try { return a.GetBlobSize(Anahtar.SequenceHeader) > 0; }
            catch (SharpGenException) { return false; }
        }
    }
}
