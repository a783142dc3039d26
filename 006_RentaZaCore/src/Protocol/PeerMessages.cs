namespace RentaZa.Core.Protocol;

/// <summary>
/// Eşler arası yükün ilk baytı. Masaüstü kodları PipeMsg ile aynıdır; tek kodlama hem eş hattına
/// hem servis–işçi borusuna yarar.
/// </summary>
public enum PeerType : byte
{
    Info = 1,
    Tile = 2,
    Video = 3,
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
    DropResolve = 34,
    DropResolved = 35,
    SelectionResolve = 36,
    SelectionResolved = 37,
    CursorShape = 38,
    DropFiles = 39,
    SetAudio = 41,
    AudioPcm = 42,
    SetAkici = 43,
    Parca = 44,
    WinListResolve = 45,
    WinListResolved = 46,
    Heartbeat = 64,
    Chat = 65,
    Notify = 66,
    FileOpRequest = 67,
    FileOpResponse = 68,
    FileStart = 69,
    FileChunk = 70,
    FileEnd = 71,
    FileCancel = 72,
    FilePause = 73,
    FileRequest = 74,
    ElevationRequest = 75,
    DirectEndpoint = 76,
    UdpEndpoint = 77,
}

public sealed class MonitorInfo
{
    public int Index { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Primary { get; set; }
}

public sealed class ClipFileInfo
{
    /// <summary>Klasör içeriğinde "/" ile ayrılmış göreli yol olabilir.</summary>
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public bool IsDir { get; set; }
}

public sealed class ClipboardAnnounceMessage
{
    public string? ClipId { get; set; }
    /// <summary>"text", "image" ya da "files".</summary>
    public string Kind { get; set; } = "";
    public List<ClipFileInfo> Files { get; set; } = new();
}

public sealed class ClipRequestMessage
{
    public string ClipId { get; set; } = "";
    public int Index { get; set; }
    public long Offset { get; set; }
    public int Length { get; set; }
}

public sealed class DropFilesMessage
{
    public ClipboardAnnounceMessage Announce { get; set; } = new();
    public string? TargetFolder { get; set; }
}

public sealed class FileOpRequestMessage
{
    public string OpId { get; set; } = "";
    public string? Op { get; set; }
    public string? Path { get; set; }
    public string? NewName { get; set; }
}

public sealed class FileOpResponseMessage
{
    public string OpId { get; set; } = "";
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Detail { get; set; }
}

public sealed class SelectionEntry
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public bool IsDir { get; set; }
}

public sealed class ChatMessage
{
    public string From { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class NotifyMessage
{
    public string Tur { get; set; } = "";
    public string Metin { get; set; } = "";
}

public sealed class FileStartMessage
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string? TargetFolder { get; set; }
}

public sealed class FileRequestMessage
{
    public Guid Id { get; set; }
    public string Path { get; set; } = "";
}

public sealed class DirectEndpointMessage
{
    public string[] Ips { get; set; } = [];
    public int Port { get; set; }
}

public sealed class UdpEndpointMessage
{
    public int Port { get; set; }
}

public sealed class PrivacyRequest
{
    public bool On { get; set; }
    public string ByName { get; set; } = "";
    public int Mode { get; set; }
}
