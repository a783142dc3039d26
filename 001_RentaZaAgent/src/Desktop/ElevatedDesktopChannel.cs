using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using RentaZa.Agent.Approval;
using RentaZa.Agent.Capture;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Yükseltilmiş işçinin masaüstü kanalına boru üzerinden vekil: işçinin ittiklerini son Poll/PollVideo'dan
/// beri biriktirir, her komutu işçiye iletir.
/// </summary>
public sealed class ElevatedDesktopChannel : IDesktopChannel
{
    private readonly PipeLink _link;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _kilit = new();
    private List<ScreenTile> _karolar = [];
    private List<VideoPacket> _videolar = [];
    private List<ScreenTile> _parcalar = [];
    private List<MonitorInfo> _monitorler = [];
    private int _etkin, _generation;
    private bool _h264;
    private int _kalite = -1, _maxBoyut;
    private int _istekSayac;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _bekleyen = new();

    public ElevatedDesktopChannel(PipeLink link) => _link = link;

    public int Width => Etkin?.Width ?? 0;
    public int Height => Etkin?.Height ?? 0;
    private MonitorInfo? Etkin => _monitorler.FirstOrDefault(m => m.Index == _etkin);
    public IReadOnlyList<MonitorInfo> Monitors => _monitorler;
    public int ActiveMonitor => _etkin;
    public int Generation => _generation;
    public bool H264 => _h264;
    public double UretimMs => 0;
    public bool PrivacyActive { get; private set; }
    public bool MetinGirisi => false;
    public bool SifreAlani => false;
    public int MetinTikSayaci => 0;
    public int CursorShape { get; private set; }
    public bool IcerikKaydirir => false;

    public event Action<byte[]>? AudioCaptured;
    public event Action<ClipboardCapture>? ClipboardCaptured;
    public event Action<ClipRequestMessage>? ClipboardPullRequested;

    public void Start() => _ = Task.Run(OkumaDongusu);

    private void Yaz(PipeMsg tur, byte[]? govde = null) =>
        _ = _link.WriteAsync(tur, govde ?? [], _cts.Token).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    private async Task OkumaDongusu()
    {
        while (!_cts.IsCancellationRequested)
        {
            var msg = await _link.ReadAsync(_cts.Token).ConfigureAwait(false);
            if (msg is null) break;
            var (tur, govde) = msg.Value;
            try { Isle(tur, govde); }
            catch (Exception ex) { Diagnostics.CaptureLog.Write($"İşçi mesajı işlenemedi ({tur}): {ex.Message.Split('\n')[0]}"); }
        }
        // Kanalı biz bırakmadıysak işçi öldü.
        if (!_cts.IsCancellationRequested) RemoteElevation.KopruKapandi();
        foreach (var t in _bekleyen.Values) t.TrySetResult("");
    }

    private void Isle(PipeMsg tur, byte[] govde)
    {
        switch (tur)
        {
            case PipeMsg.Info:
                var (g, a, m) = InfoCodec.Decode(govde);
                lock (_kilit) { _monitorler = m; _etkin = a; _generation = g; }
                break;
            case PipeMsg.Tile:
                lock (_kilit)
                {
                    _h264 = false;   // işçi karo gönderiyorsa kodlayıcısı yok ya da karo kipinde
                    _karolar.Add(DesktopGovde.KaroOku(govde));
                }
                break;
            case PipeMsg.Video:
                lock (_kilit) { _h264 = true; _videolar.Add(DesktopGovde.VideoOku(govde)); }
                break;
            case PipeMsg.Parca:
                lock (_kilit) _parcalar.Add(DesktopGovde.KaroOku(govde));
                break;
            case PipeMsg.CursorShape: CursorShape = DesktopGovde.IntOku(govde); break;
            case PipeMsg.PrivacyState: PrivacyActive = govde.Length > 0 && govde[0] != 0; break;
            case PipeMsg.AudioPcm: AudioCaptured?.Invoke(govde); break;
            case PipeMsg.InputBlocked: ElevationRequest.Iste(Encoding.UTF8.GetString(govde)); break;
            case PipeMsg.ClipCapture: ClipboardCaptured?.Invoke(ClipPipe.DecodeCapture(govde)); break;
            case PipeMsg.ClipPull: ClipboardPullRequested?.Invoke(RentaZaJson.Deserialize<ClipRequestMessage>(govde)); break;
            case PipeMsg.DropResolved or PipeMsg.SelectionResolved or PipeMsg.WinListResolved:
                var (istek, metin) = DesktopGovde.YanitOku(govde);
                if (_bekleyen.TryRemove(istek, out var tcs)) tcs.TrySetResult(metin);
                break;
        }
    }

    private static List<T> Al<T>(ref List<T> liste)
    {
        var eski = liste;
        liste = [];
        return eski;
    }

    public IReadOnlyList<ScreenTile> Poll(int jpegQuality, bool forceFull)
    {
        if (jpegQuality != _kalite) { _kalite = jpegQuality; KaliteGonder(); }
        if (forceFull) Yaz(PipeMsg.ForceCapture);
        lock (_kilit) return Al(ref _karolar);
    }

    public IReadOnlyList<VideoPacket> PollVideo(bool forceKey, bool forceCapture = false, bool kozmetikKey = false)
    {
        if (forceKey) Yaz(PipeMsg.ForceKey);
        if (forceCapture) Yaz(PipeMsg.ForceCapture);
        if (kozmetikKey) Yaz(PipeMsg.ForceKeyCosmetic);
        lock (_kilit) return Al(ref _videolar);
    }

    public IReadOnlyList<ScreenTile> CekParca()
    {
        lock (_kilit) return Al(ref _parcalar);
    }

    private void KaliteGonder()
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(b, Math.Max(0, _kalite));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), _maxBoyut);
        Yaz(PipeMsg.SetQuality, b);
    }

    public void SelectMonitor(int index) => Yaz(PipeMsg.SelectMonitor, DesktopGovde.Int(index));

    public void SetCodec(bool h264)
    {
        _h264 = h264;
        Yaz(PipeMsg.SetCodec, [h264 ? (byte)1 : (byte)0]);
    }

    public void NotifyFrameConsumed() => Yaz(PipeMsg.VideoAck);

    public void SetMaxDimension(int maxDimension)
    {
        _maxBoyut = maxDimension;
        KaliteGonder();
    }

    public void SetOlculenKapasite(long bitSn)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(b, bitSn);
        Yaz(PipeMsg.SetKapasite, b);
    }

    public void SetAkiciHat(bool on) => Yaz(PipeMsg.SetAkici, [on ? (byte)1 : (byte)0]);
    public void SendInputPayload(ReadOnlyMemory<byte> innerInputPeerPayload) => Yaz(PipeMsg.Input, innerInputPeerPayload.ToArray());
    public void SysCommand(string cmd) => Yaz(PipeMsg.SysCommand, Encoding.UTF8.GetBytes(cmd));
    public void SetAudio(bool on) => Yaz(PipeMsg.SetAudio, [on ? (byte)1 : (byte)0]);
    public void SetFreezeInput(bool on) => Yaz(PipeMsg.SetFreeze, [on ? (byte)1 : (byte)0]);

    public bool SetPrivacy(bool on, string byName, int mode)
    {
        Yaz(PipeMsg.SetPrivacy, RentaZaJson.Serialize(new PrivacyRequest { On = on, ByName = byName, Mode = mode }));
        return true;
    }

    public void ApplyClipboard(ClipboardAnnounceMessage ann, byte[]? eagerData) => Yaz(PipeMsg.ClipApply, ClipPipe.EncodeApply(ann, eagerData));

    public void FeedClipData(Guid clipId, int index, long offset, ReadOnlyMemory<byte> data) =>
        Yaz(PipeMsg.ClipData, ClipPipe.EncodeClipData(clipId, index, offset, data));

    public void DropFiles(DropFilesMessage m) => Yaz(PipeMsg.DropFiles, RentaZaJson.Serialize(m));

    public Task<string?> ResolveDropTargetAsync(int nx, int ny) => Sor(PipeMsg.DropResolve, nx, ny, "");
    public Task<string?> ResolveSelectionAsync(int nx, int ny) => Sor(PipeMsg.SelectionResolve, nx, ny, "[]");
    public Task<string?> ListOpenWindowsJsonAsync() => Sor(PipeMsg.WinListResolve, 0, 0, "[]");

    // İstek kimliğiyle eşlenen yanıt 3,5 sn içinde gelmezse boş yanıt döner.
    private async Task<string?> Sor(PipeMsg tur, int nx, int ny, string bos)
    {
        int istek = Interlocked.Increment(ref _istekSayac);
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _bekleyen[istek] = tcs;
        try
        {
            Yaz(tur, tur == PipeMsg.WinListResolve ? DesktopGovde.Int(istek) : DesktopGovde.Istek(nx, ny, istek));
            return await Task.WhenAny(tcs.Task, Task.Delay(3500)).ConfigureAwait(false) == tcs.Task ? tcs.Task.Result : bos;
        }
        finally { _bekleyen.TryRemove(istek, out _); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _link.Dispose();
    }
}
