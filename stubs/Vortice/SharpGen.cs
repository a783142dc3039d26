// Stand-in for the SharpGen.Runtime and Vortice COM wrappers (DXGI, Direct3D 11, Media Foundation),
// which load on .NET 8+ only and need Windows. Only the members RentaZa calls, as plain managed
// objects: textures are byte arrays, screens come from Screen.AllScreens and Graphics.CopyFromScreen,
// and the H.264 "codec" passes NV12 frames through in its own small packet format.
namespace SharpGen.Runtime
{
    using System;

    public readonly struct Result
    {
        public static readonly Result Ok = new(0);
        public int Code { get; }
        public Result(int code) => Code = code;
        public bool Success => Code >= 0;
        public bool Failure => Code < 0;
        public void CheckError()
        {
            if (Failure) throw new SharpGenException(this);
        }
    }

    public sealed class SharpGenException : Exception
    {
        public SharpGenException(Result result) : base($"HRESULT 0x{result.Code:X8}") => ResultCode = result;
        public Result ResultCode { get; }
    }

    /// <summary>A COM object; QueryInterface gives this object or one it carries.</summary>
    public abstract class ComObject : IDisposable
    {
        protected virtual object Sorgula(Type tur) => tur.IsInstanceOfType(this) ? this : null;

        public T QueryInterface<T>() where T : class =>
            QueryInterfaceOrNull<T>() ?? throw new SharpGenException(new Result(unchecked((int)0x80004002)));

        public T QueryInterfaceOrNull<T>() where T : class => Sorgula(typeof(T)) as T;

        public virtual void Dispose() { }
    }
}

namespace Vortice
{
    public struct RawRect
    {
        public int Left, Top, Right, Bottom;
        public RawRect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }
}

namespace Vortice.Mathematics
{
    public readonly struct Box
    {
        public Box(int left, int top, int front, int right, int bottom, int back)
        {
            Left = left; Top = top; Front = front; Right = right; Bottom = bottom; Back = back;
        }
        public int Left { get; }
        public int Top { get; }
        public int Front { get; }
        public int Right { get; }
        public int Bottom { get; }
        public int Back { get; }
    }

    public readonly struct Int2
    {
        public Int2(int x, int y) { X = x; Y = y; }
        public int X { get; }
        public int Y { get; }
    }
}
