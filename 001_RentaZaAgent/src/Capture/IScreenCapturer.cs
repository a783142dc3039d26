/*
 * Defines a disposable capturer exposing screen size and returning tiles per capture call.
 */
namespace RentaZa.Agent.Capture;

public interface IScreenCapturer : IDisposable
{
    int Width { get; }
    int Height { get; }

    IReadOnlyList<ScreenTile> CaptureChanges(int jpegQuality, bool forceFull);
}
