using System.Buffers.Binary;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Pano yakalamalarını, uygulanacak pano duyurularını ve pano veri parçalarını süreçler arası
/// hat üzerinde taşımak için çerçeveleme: 4 baytlık JSON uzunluğu + JSON + isteğe bağlı ham veri.
/// </summary>
internal static class ClipPipe
{
    // Yakalamanın JSON'a giden kısmı; ham veri (EagerData) çerçevenin kuyruğunda taşınır.
    private sealed record CaptureDto
    {
        public required ClipboardAnnounceMessage Announce { get; init; }
        public string[] LocalPaths { get; init; } = Array.Empty<string>();
    }

    public static byte[] EncodeCapture(ClipboardCapture c) => Compose(
        RentaZaJson.Serialize(new CaptureDto { Announce = c.Announce, LocalPaths = c.LocalPaths }), c.EagerData);

    public static ClipboardCapture DecodeCapture(byte[] body)
    {
        // The JSON prefix is parsed as a capture DTO; the bytes after it become EagerData, which
        // is null when nothing follows.
        var (json, tail) = Split(body);
        var dto = RentaZaJson.Deserialize<CaptureDto>(json);
        return new ClipboardCapture { Announce = dto.Announce, LocalPaths = dto.LocalPaths, EagerData = tail };
    }

    public static byte[] EncodeApply(ClipboardAnnounceMessage ann, byte[]? eager) =>
        Compose(RentaZaJson.Serialize(ann), eager);

    public static (ClipboardAnnounceMessage announce, byte[]? eager) DecodeApply(byte[] body)
    {
        var (json, tail) = Split(body);
        return (RentaZaJson.Deserialize<ClipboardAnnounceMessage>(json), tail);
    }

    // Pano veri parçası: clipId(16) + dizin(4) + ofset(8) + veri.
    public static byte[] EncodeClipData(Guid clipId, int index, long offset, ReadOnlyMemory<byte> data)
    {
        // The fixed header is 28 bytes: 16 for the Guid, 4 for the index and 8 for the offset.
        // Example: 100 data bytes give a 128-byte frame.
        var b = new byte[28 + data.Length];
        clipId.TryWriteBytes(b.AsSpan(0, 16));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(16), index);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(20), offset);
        data.Span.CopyTo(b.AsSpan(28));
        return b;
    }

    /// <summary>
    /// The data is a view over body starting at byte 28, not a copy; the body is expected to hold
    /// at least 28 bytes.
    /// </summary>
    public static (Guid clipId, int index, long offset, ReadOnlyMemory<byte> data) DecodeClipData(byte[] body) =>
        (new Guid(body.AsSpan(0, 16).ToArray()), BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(16)),
         BinaryPrimitives.ReadInt64LittleEndian(body.AsSpan(20)), body.AsMemory(28));

    private static byte[] Compose(byte[] json, byte[]? tail)
    {
        // The frame is a 4-byte little-endian JSON length, then the JSON, then an optional tail.
        // Example: 50 JSON bytes and a 10-byte tail give 64 bytes.
        var b = new byte[4 + json.Length + (tail?.Length ?? 0)];
        BinaryPrimitives.WriteInt32LittleEndian(b, json.Length);
        json.CopyTo(b, 4);
        tail?.CopyTo(b, 4 + json.Length);
        return b;
    }

    private static (byte[] json, byte[]? tail) Split(byte[] body)
    {
        int n = BinaryPrimitives.ReadInt32LittleEndian(body);
        // Returns a null tail when nothing follows the JSON, so an empty tail and a missing tail
        // decode the same way.
        return (body.AsSpan(4, n).ToArray(), body.Length > 4 + n ? body.AsSpan(4 + n).ToArray() : null);
    }
}
