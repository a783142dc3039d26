using RentaZa.Core.Protocol;

namespace RentaZa.Core.Clipboard;

/// <summary>Yerel panodan yakalanan içerik: duyuru, dosyaların yerel yolları ve hemen gönderilen veri.</summary>
public sealed class ClipboardCapture
{
    public required ClipboardAnnounceMessage Announce { get; init; }
    /// <summary>Announce.Files ile aynı sırada yerel yollar.</summary>
    public string[] LocalPaths { get; init; } = [];
    public byte[]? EagerData { get; init; }
}

public static class ClipboardSync
{
    /// <summary>Pano sınıflarının günlük satırları.</summary>
    public static Action<string>? Log;
}
