/*
 * Enumerates the type codes that tag messages on the pipe.
 */
namespace RentaZa.Agent.Desktop;

/// <summary>
/// Backed by byte, so every code fits in a single byte.
/// </summary>
public enum PipeMsg : byte
{
    Info = 1,
    Tile = 2,
    Video = 3,
    /// <summary>
    /// No member uses 4 through 15; codes from 16 follow the first three.
    /// </summary>
    Input = 16,
    SelectMonitor = 17,
    SetCodec = 18,
    VideoAck = 19,
    SetQuality = 20,
    SetPrivacy = 21,
    SetFreeze = 22,
    ClipCapture = 23,
    ClipApply = 24,
    ClipPull = 25,
    ClipData = 26,
    PrivacyState = 27,
    ForceKey = 28,
    SysCommand = 29,
    InputBlocked = 30,
    ForceCapture = 31,
    SetKapasite = 32,
    ForceKeyCosmetic = 33,
    /// <summary>
    /// Each Resolve request and its Resolved reply take adjacent values.
    /// </summary>
    DropResolve = 34,
    DropResolved = 35,
    SelectionResolve = 36,
    SelectionResolved = 37,
    CursorShape = 38,
    DropFiles = 39,
    ImlecGeri = 40,
    SetAudio = 41,
    AudioPcm = 42,
    SetAkici = 43,
    Parca = 44,
    WinListResolve = 45,
    WinListResolved = 46,
    ClipApplied = 47,
}
