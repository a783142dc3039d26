#nullable enable
// What the Polyfill package lacks and the first commit uses on net48.
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;

static class RentaZaPolyfills
{
    static readonly Stopwatch Saat = Stopwatch.StartNew();

    extension(Environment)
    {
        public static long TickCount64 => Saat.ElapsedMilliseconds;
        public static int ProcessId => Process.GetCurrentProcess().Id;
        // Polyfill's version names the host process, which under Mono is the mono binary: the program is the entry assembly.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(Guid guid)
    {
        public bool TryWriteBytes(Span<byte> destination)
        {
            if (destination.Length < 16) return false;
            guid.ToByteArray().CopyTo(destination);
            return true;
        }
    }
}

namespace System.IO.Pipes
{
    static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity? pipeSecurity)
            => new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize, pipeSecurity);
    }
}
