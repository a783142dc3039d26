using System.Buffers.Binary;
using RentaZa.Agent.Capture;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;

namespace RentaZa.Agent.Desktop;

public interface IDesktopChannel : IDisposable
{
    int Width { get; }
    int Height { get; }
    IReadOnlyList<MonitorInfo> Monitors { get; }
    int ActiveMonitor { get; }
    int Generation { get; }

    void Start();
    void SelectMonitor(int index);
    bool H264 { get; }

    double UretimMs { get; }
    void SetCodec(bool h264);
    IReadOnlyList<VideoPacket> PollVideo(bool forceKey, bool forceCapture = false, bool kozmetikKey = false);
    IReadOnlyList<ScreenTile> CekParca();

    void NotifyFrameConsumed();
    void SetMaxDimension(int maxDimension);
    void SetOlculenKapasite(long bitSn);
    void SetAkiciHat(bool on);

    IReadOnlyList<ScreenTile> Poll(int jpegQuality, bool forceFull);

    void SendInputPayload(ReadOnlyMemory<byte> innerInputPeerPayload);

    void SysCommand(string cmd);

    void SetAudio(bool on);
    bool SetPrivacy(bool on, string byName, int mode);
    bool PrivacyActive { get; }
    bool MetinGirisi { get; }
    bool SifreAlani { get; }
    int MetinTikSayaci { get; }

    int CursorShape { get; }
    bool IcerikKaydirir { get; }

    void SetFreezeInput(bool on);

    event Action<byte[]> AudioCaptured;

    event Action<ClipboardCapture>? ClipboardCaptured;

    event Action<ClipRequestMessage>? ClipboardPullRequested;

    void ApplyClipboard(ClipboardAnnounceMessage ann, byte[]? eagerData);

    void FeedClipData(Guid clipId, int index, long offset, ReadOnlyMemory<byte> data);

    void DropFiles(DropFilesMessage m);
    Task<string?> ResolveDropTargetAsync(int nx, int ny);
    Task<string?> ResolveSelectionAsync(int nx, int ny);

    Task<string?> ListOpenWindowsJsonAsync();
}

/// <summary>
/// Encode and Decode must agree on field order and the 21-byte record size; changing one without
/// the other misreads every monitor after the first field.
/// </summary>
public static class InfoCodec
{
    public static byte[] Encode(int generation, int active, IReadOnlyList<MonitorInfo> monitors)
    {
        // Layout is a 12-byte header (generation, active, count as little-endian int32) followed
        // by 21 bytes per monitor; for example, two monitors take 12 + 2 * 21 = 54 bytes.
        var output = new byte[12 + monitors.Count * 21];
        var span = output.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span, generation);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], active);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], monitors.Count);
        int offset = 12;
        foreach (var monitor in monitors)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..], monitor.Index);
            BinaryPrimitives.WriteInt32LittleEndian(span[(offset + 4)..], monitor.X);
            BinaryPrimitives.WriteInt32LittleEndian(span[(offset + 8)..], monitor.Y);
            BinaryPrimitives.WriteInt32LittleEndian(span[(offset + 12)..], monitor.Width);
            BinaryPrimitives.WriteInt32LittleEndian(span[(offset + 16)..], monitor.Height);
            // The last byte of each record holds the primary flag as 0 or 1; Decode treats any
            // nonzero value as primary.
            output[offset + 20] = monitor.Primary ? (byte)1 : (byte)0;
            offset += 21;
        }
        return output;
    }

    public static (int Generation, int Active, List<MonitorInfo> Monitors) Decode(byte[] body)
    {
        var span = body.AsSpan();
        // Needs at least 12 bytes; a shorter body throws here because the header is read without a
        // length check.
        int generation = BinaryPrimitives.ReadInt32LittleEndian(span);
        int active = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        int count = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        // Counts whole 21-byte records actually present, so a header count larger than the body
        // cannot make the list pre-allocate more than the data holds; a negative count gives zero
        // capacity.
        int records = Math.Max(0, (body.Length - 12) / 21);
        var list = new List<MonitorInfo>(Math.Clamp(count, 0, records));
        // Stops at the header count or at the last complete record, whichever comes first, so a
        // short or truncated body yields fewer monitors instead of reading past the end.
        for (int offset = 12, i = 0; i < count && offset + 21 <= body.Length; offset += 21, i++)
        {
            list.Add(new MonitorInfo
            {
                Index = BinaryPrimitives.ReadInt32LittleEndian(span[offset..]),
                X = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 4)..]),
                Y = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 8)..]),
                Width = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 12)..]),
                Height = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 16)..]),
                Primary = body[offset + 20] != 0,
            });
        }
        return (generation, active, list);
    }
}
