/*
 * Turns clipboard chunk requests into blocking calls. Pull registers a pending completion keyed by
 * clip id, index and offset, sends a ClipRequestMessage, and waits up to a timeout. Feed completes
 * the matching entry with the received bytes, while Cancel and CancelAll complete entries with
 * null. On exit, Pull removes the entry only if it still holds its own completion, so a newer Pull
 * under the same key stays registered.
 */
using System.Collections.Concurrent;
using RentaZa.Core.Protocol;

namespace RentaZa.Core.Clipboard;

/// <summary>
/// Dosya panosu parçalarını karşı taraftan ister: <see cref="Pull"/> isteği gönderir ve o parça
/// <see cref="Feed"/> ile gelene dek bekler.
/// </summary>
public sealed class ClipPullBroker
{
    private readonly Func<ClipRequestMessage, Task> _send;
    private readonly ConcurrentDictionary<(Guid ClipId, int Index, long Offset), TaskCompletionSource<byte[]?>> _bekleyen = new();

    public ClipPullBroker(Func<ClipRequestMessage, Task> send) => _send = send;

    /// <summary>Zaman aşımında ya da iptalde null.</summary>
    public byte[]? Pull(Guid clipId, int index, long offset, int length, int timeoutMs)
    {
        var anahtar = (clipId, index, offset);
        var tcs = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The indexer replaces any entry already waiting under the same key.
        _bekleyen[anahtar] = tcs;
        try
        {
            _send(new ClipRequestMessage { ClipId = clipId.ToString(), Index = index, Offset = offset, Length = length })
                .ContinueWith(_ => tcs.TrySetResult(null), TaskContinuationOptions.NotOnRanToCompletion);
            // Wait returns false on timeout, which yields null.
            return tcs.Task.Wait(timeoutMs) ? tcs.Task.Result : null;
        }
        catch (Exception ex)
        {
            ClipboardSync.Log?.Invoke($"parça istenemedi ({index}@{offset}): {ex.Message}");
            return null;
        }
        finally
        {
            ((ICollection<KeyValuePair<(Guid, int, long), TaskCompletionSource<byte[]?>>>)_bekleyen)
                .Remove(new KeyValuePair<(Guid, int, long), TaskCompletionSource<byte[]?>>(anahtar, tcs));
        }
    }

    public void Feed(Guid clipId, int index, long offset, ReadOnlyMemory<byte> data)
    {
        // TryRemove makes a chunk that arrives after a timeout, after a cancel, or twice into a
        // no-op. The bytes are copied out of the incoming buffer.
        if (_bekleyen.TryRemove((clipId, index, offset), out var tcs)) tcs.TrySetResult(data.ToArray());
    }

    public void Cancel(Guid clipId)
    {
        // Keys is a snapshot, and TryRemove skips entries that Feed or Pull's cleanup has already
        // removed.
        foreach (var k in _bekleyen.Keys)
            if (k.ClipId == clipId && _bekleyen.TryRemove(k, out var tcs)) tcs.TrySetResult(null);
    }

    public void CancelAll()
    {
        foreach (var k in _bekleyen.Keys)
            if (_bekleyen.TryRemove(k, out var tcs)) tcs.TrySetResult(null);
    }
}
