// Stand-in for Vortice.DXGI and Vortice.Direct3D11 (see SharpGen.cs): one adapter whose outputs
// are Screen.AllScreens, textures held as BGRA byte arrays, and an output duplication that grabs
// the screen with Graphics.CopyFromScreen.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown = 0, Hardware = 1 }
    public enum FeatureLevel { Level_10_0 = 0xa000, Level_10_1 = 0xa100, Level_11_0 = 0xb000, Level_11_1 = 0xb100 }
}

namespace Vortice.DXGI
{
    public enum Format { Unknown = 0, B8G8R8A8_UNorm = 87 }

    public readonly struct SampleDescription
    {
        public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; }
        public uint Count { get; }
        public uint Quality { get; }
    }

    public struct OutduplFrameInfo { public long LastPresentTime; public uint AccumulatedFrames; }

    public struct OutduplMoveRect { public Int2 SourcePoint; public RawRect DestinationRect; }

    public struct AdapterDescription1 { public string Description; }

    public struct OutputDescription { public string DeviceName; public RawRect DesktopCoordinates; public bool AttachedToDesktop; }

    public static class DXGI
    {
        public const int ErrorNotFound = unchecked((int)0x887A0002);
        public static IDXGIFactory1 CreateDXGIFactory1() => new();
    }

    public sealed class IDXGIFactory1 : ComObject
    {
        /// <summary>
        /// Only index 0 yields an adapter here, whatever the machine has.
        /// </summary>
        public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
        {
            adapter = index == 0 ? new IDXGIAdapter1() : null;
            return adapter is null ? new Result(DXGI.ErrorNotFound) : Result.Ok;
        }
    }

    public class IDXGIAdapter : ComObject { }

    public sealed class IDXGIAdapter1 : IDXGIAdapter
    {
        public AdapterDescription1 Description1 => new() { Description = "GDI ekran bağdaştırıcısı" };

        public Result EnumOutputs(uint index, out IDXGIOutput output)
        {
            var ekranlar = Screen.AllScreens;
            output = index < ekranlar.Length ? new IDXGIOutput1(ekranlar[index]) : null;
            return output is null ? new Result(DXGI.ErrorNotFound) : Result.Ok;
        }
    }

    public class IDXGIOutput : ComObject
    {
        protected readonly Screen Ekran;
        internal IDXGIOutput(Screen ekran) => Ekran = ekran;

        public OutputDescription Description => new()
        {
            DeviceName = Ekran.DeviceName,
            DesktopCoordinates = new RawRect(Ekran.Bounds.Left, Ekran.Bounds.Top, Ekran.Bounds.Right, Ekran.Bounds.Bottom),
            AttachedToDesktop = true,
        };
    }

    public sealed class IDXGIOutput1 : IDXGIOutput
    {
        internal IDXGIOutput1(Screen ekran) : base(ekran) { }
        /// <summary>
        /// The device is ignored here, and the call does not fail; the real call binds duplication
        /// to that Direct3D device and can be refused.
        /// </summary>
        public IDXGIOutputDuplication DuplicateOutput(ComObject device) => new(Ekran.Bounds);
    }

    public sealed class IDXGIResource : ComObject
    {
        private readonly ID3D11Texture2D _doku;
        internal IDXGIResource(ID3D11Texture2D doku) => _doku = doku;
        protected override object Sorgula(Type tur) => tur.IsInstanceOfType(_doku) ? _doku : base.Sorgula(tur);
    }

    /// <summary>
    /// Grabs the output; answers WAIT_TIMEOUT when nothing changed within the timeout, and one dirty
    /// rect covering the changed rows.
    /// </summary>
    public sealed class IDXGIOutputDuplication : ComObject
    {
        private const int WaitTimeout = unchecked((int)0x887A0027);
        private const int InvalidCall = unchecked((int)0x887A0001);
        private const int MoreData = unchecked((int)0x887A0003);
        private readonly Rectangle _alan;
        private byte[] _onceki;
        private RawRect[] _kirli = [];
        private bool _kareTutuluyor;

        internal IDXGIOutputDuplication(Rectangle alan) => _alan = alan;

        public Result AcquireNextFrame(uint timeoutMs, out OutduplFrameInfo info, out IDXGIResource resource)
        {
            info = default;
            resource = null;
            if (_kareTutuluyor) return new Result(InvalidCall);
            var son = Environment.TickCount + (int)timeoutMs;
            while (true)
            {
                var kare = Yakala();
                var (ilk, sonSatir) = DegisenSatirlar(kare);
                if (ilk >= 0)
                {
                    _onceki = kare;
                    _kirli = [new RawRect(0, ilk, _alan.Width, sonSatir + 1)];
                    _kareTutuluyor = true;
                    info.AccumulatedFrames = 1;
                    // Wall-clock ticks are used here; the real field holds a performance-counter
                    // timestamp.
                    info.LastPresentTime = DateTime.UtcNow.Ticks;
                    resource = new IDXGIResource(new ID3D11Texture2D(Doku.Tanim(_alan.Width, _alan.Height), kare));
                    return Result.Ok;
                }
                if (Environment.TickCount - son >= 0) return new Result(WaitTimeout);
                Thread.Sleep(15);
            }
        }

        public Result ReleaseFrame()
        {
            if (!_kareTutuluyor) return new Result(InvalidCall);
            _kareTutuluyor = false;
            return Result.Ok;
        }

        public Result GetFrameDirtyRects(uint bufferSize, RawRect[] rects, out uint required)
        {
            required = (uint)(_kirli.Length * Marshal.SizeOf<RawRect>());
            if (bufferSize < required || rects.Length < _kirli.Length) return new Result(MoreData);
            _kirli.CopyTo(rects, 0);
            return Result.Ok;
        }

        /// <summary>
        /// Always reports no moved regions; the real duplication can report moved regions alongside
        /// dirty ones.
        /// </summary>
        public Result GetFrameMoveRects(uint bufferSize, OutduplMoveRect[] rects, out uint required)
        {
            required = 0;
            return Result.Ok;
        }

        private byte[] Yakala()
        {
            using var bmp = new Bitmap(_alan.Width, _alan.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(_alan.Left, _alan.Top, 0, 0, _alan.Size);
            return Doku.Baytlar(bmp);
        }

        private (int Ilk, int Son) DegisenSatirlar(byte[] kare)
        {
            if (_onceki is null || _onceki.Length != kare.Length) return (0, _alan.Height - 1);
            int satir = _alan.Width * 4, ilk = -1, son = -1;
            for (int y = 0; y < _alan.Height; y++)
            {
                if (new ReadOnlySpan<byte>(kare, y * satir, satir).SequenceEqual(new ReadOnlySpan<byte>(_onceki, y * satir, satir))) continue;
                if (ilk < 0) ilk = y;
                son = y;
            }
            return (ilk, son);
        }
    }
}
