/*
 * Records one session's outgoing media to a file named by its local start time and session id,
 * writing one record per Yaz call. Records are written under a lock, so the header and body of
 * concurrent callers never interleave. Other processes may read the file while it grows.
 */
using System.Buffers.Binary;
using RentaZa.Core.Protocol;

namespace RentaZa.Agent.Recording;

/// <summary>
/// Gelen oturumun gönderilen görüntü/ses yükünü ConfigDir/Recordings/yyyyMMdd-HHmmss_&lt;sid&gt;.rzr dosyasına yazar:
/// her kayıt [byte tür][long unix ms][int uzunluk][gövde].
/// </summary>
public sealed class SessionRecorder : IDisposable
{
    private static string Klasor => Path.Combine(AgentConfig.ConfigDir, "Recordings");
    private readonly FileStream _dosya;
    private readonly object _kilit = new();

    public SessionRecorder(Guid sid)
    {
        Directory.CreateDirectory(Klasor);
        // CreateNew throws if a file with the same second and session id already exists. The
        // session catches and logs that failure.
        _dosya = new FileStream(Path.Combine(Klasor, $"{DateTime.Now:yyyyMMdd-HHmmss}_{sid}.rzr"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
    }

    /// <summary>Verilen günden eski kayıtları siler.</summary>
    public static void CleanupOldRecordings(int days)
    {
        try
        {
            if (!Directory.Exists(Klasor)) return;
            // Age is judged by last write time in UTC. With days set to 7, a file last written 8
            // days ago is deleted. Errors on one file are skipped so the rest are still checked.
            var sinir = DateTime.UtcNow.AddDays(-days);
            foreach (var f in Directory.EnumerateFiles(Klasor, "*.rzr"))
                try { if (File.GetLastWriteTimeUtc(f) < sinir) File.Delete(f); } catch { }
        }
        catch { }
    }

    public void Yaz(PeerType tur, byte[] body)
    {
        // Only screen, video and audio payload types are recorded. Input, chat, clipboard and file
        // traffic is dropped.
        if (tur is not (PeerType.Info or PeerType.Tile or PeerType.Video or PeerType.Parca or PeerType.AudioPcm)) return;
        // The 13-byte header holds 1 type byte, then 8-byte little-endian unix milliseconds at
        // offset 1, then the 4-byte body length at offset 9.
        var baslik = new byte[13];
        baslik[0] = (byte)tur;
        BinaryPrimitives.WriteInt64LittleEndian(baslik.AsSpan(1), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        BinaryPrimitives.WriteInt32LittleEndian(baslik.AsSpan(9), body.Length);
        lock (_kilit)
        {
            _dosya.Write(baslik, 0, baslik.Length);
            _dosya.Write(body, 0, body.Length);
        }
    }

    public void Dispose()
    {
        lock (_kilit) _dosya.Dispose();
    }
}
