// Stand-in for Vortice.Direct3D11 (see SharpGen.cs): textures are BGRA byte arrays with a row
// pitch of Width * 4; Map pins the array and hands out its address.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11
{
    public enum ResourceUsage { Default = 0, Immutable = 1, Dynamic = 2, Staging = 3 }
    [Flags] public enum BindFlags { None = 0, ShaderResource = 8, RenderTarget = 32 }
    [Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
    [Flags] public enum ResourceOptionFlags { None = 0, Shared = 2 }
    [Flags] public enum DeviceCreationFlags { None = 0, BgraSupport = 0x20 }
    public enum MapMode { Read = 1, Write = 2, ReadWrite = 3 }
    [Flags] public enum MapFlags { None = 0 }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
        public ResourceOptionFlags MiscFlags;
    }

    public struct MappedSubresource
    {
        public IntPtr DataPointer;
        public uint RowPitch;
        public uint DepthPitch;
    }

    public static class D3D11
    {
        /// <summary>
        /// Every argument is ignored and the call always succeeds; the real function can fail for
        /// an unsupported driver type or feature level.
        /// </summary>
        public static Result D3D11CreateDevice(IDXGIAdapter adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            device = new ID3D11Device();
            immediateContext = new ID3D11DeviceContext();
            return Result.Ok;
        }
    }

    public abstract class ID3D11Resource : ComObject { }

    public sealed class ID3D11Texture2D : ID3D11Resource
    {
        internal readonly byte[] Veri;
        internal GCHandle Sabit;
        internal ID3D11Texture2D(Texture2DDescription d, byte[] veri = null)
        {
            Description = d;
            Veri = veri ?? new byte[d.Width * d.Height * 4];
        }
        public Texture2DDescription Description { get; }
        public override void Dispose()
        {
            if (Sabit.IsAllocated) Sabit.Free();
        }
    }

    public sealed class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => new(description);
    }

    public sealed class ID3D11DeviceContext : ComObject
    {
        public void CopyResource(ID3D11Resource dst, ID3D11Resource src)
        {
            var (h, k) = ((ID3D11Texture2D)dst, (ID3D11Texture2D)src);
            // Copies as many bytes as both arrays hold, whatever the two sizes; the real call
            // requires resources of the same type, size and format.
            Array.Copy(k.Veri, h.Veri, Math.Min(k.Veri.Length, h.Veri.Length));
        }

        public void CopySubresourceRegion(ID3D11Resource dst, uint dstSubresource, uint dstX, uint dstY, uint dstZ,
            ID3D11Resource src, uint srcSubresource, Box? srcBox)
        {
            var (h, k) = ((ID3D11Texture2D)dst, (ID3D11Texture2D)src);
            var b = srcBox ?? new Box(0, 0, 0, (int)k.Description.Width, (int)k.Description.Height, 1);
            int kp = (int)k.Description.Width * 4, hp = (int)h.Description.Width * 4;
            int w = Math.Min(b.Right - b.Left, (int)h.Description.Width - (int)dstX);
            for (int y = 0; y < b.Bottom - b.Top && dstY + y < h.Description.Height; y++)
                Array.Copy(k.Veri, (b.Top + y) * kp + b.Left * 4, h.Veri, (dstY + y) * hp + dstX * 4, w * 4);
        }

        /// <summary>
        /// Any texture can be mapped here, whatever its usage or CPU access flags and the mode. The
        /// real call maps only resources created for CPU access, and its row pitch may exceed Width
        /// * 4.
        /// </summary>
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags)
        {
            var t = (ID3D11Texture2D)resource;
            if (!t.Sabit.IsAllocated) t.Sabit = GCHandle.Alloc(t.Veri, GCHandleType.Pinned);
            return new MappedSubresource { DataPointer = t.Sabit.AddrOfPinnedObject(), RowPitch = t.Description.Width * 4, DepthPitch = (uint)t.Veri.Length };
        }

        public void Unmap(ID3D11Resource resource, uint subresource)
        {
            var t = (ID3D11Texture2D)resource;
            if (t.Sabit.IsAllocated) t.Sabit.Free();
        }
    }

    internal static class Doku
    {
        public static Texture2DDescription Tanim(int w, int h) => new()
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
        };

        /// <summary>The bitmap's pixels as BGRA rows of Width * 4 bytes.</summary>
        public static byte[] Baytlar(Bitmap bmp)
        {
            var veri = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var b = new byte[bmp.Width * bmp.Height * 4];
                for (int y = 0; y < bmp.Height; y++)
                    Marshal.Copy(veri.Scan0 + y * veri.Stride, b, y * bmp.Width * 4, bmp.Width * 4);
                return b;
            }
            finally { bmp.UnlockBits(veri); }
        }
    }
}
