using System.Buffers.Binary;
using System.Text;
using RentaZa.Agent.Capture;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Masaüstü gövdeleri: eş hattında ve servis–işçi borusunda aynı kodlama (little-endian).
/// Karo [int X][int Y][int W][int H][JPEG]; video [byte anahtar][int W][int H][veri];
/// çözüm yanıtı [int istek][UTF-8 metin]; çözüm isteği [int nx][int ny][int istek].
/// </summary>
internal static class DesktopGovde
{
    public static byte[] Karo(ScreenTile t)
    {
        var b = new byte[16 + t.Jpeg.Length];
        BinaryPrimitives.WriteInt32LittleEndian(b, t.X);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), t.Y);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), t.Width);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(12), t.Height);
        t.Jpeg.CopyTo(b, 16);
        return b;
    }

    public static ScreenTile KaroOku(byte[] b) => new(
        BinaryPrimitives.ReadInt32LittleEndian(b), BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(4)),
        BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(8)), BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(12)),
        b.AsSpan(16).ToArray());

    public static byte[] Video(VideoPacket p)
    {
        var b = new byte[9 + p.Data.Length];
        b[0] = p.KeyFrame ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), p.Width);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(5), p.Height);
        p.Data.CopyTo(b, 9);
        return b;
    }

    public static VideoPacket VideoOku(byte[] b) => new(b.AsSpan(9).ToArray(), b[0] != 0,
        BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(1)), BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(5)));

    public static byte[] Yanit(int istek, string? metin)
    {
        var m = Encoding.UTF8.GetBytes(metin ?? "");
        var b = new byte[4 + m.Length];
        BinaryPrimitives.WriteInt32LittleEndian(b, istek);
        m.CopyTo(b, 4);
        return b;
    }

    public static (int Istek, string Metin) YanitOku(byte[] b) =>
        (BinaryPrimitives.ReadInt32LittleEndian(b), Encoding.UTF8.GetString(b, 4, b.Length - 4));

    public static byte[] Istek(int nx, int ny, int istek)
    {
        var b = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(b, nx);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), ny);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), istek);
        return b;
    }

    public static (int Nx, int Ny, int Istek) IstekOku(byte[] b) => (BinaryPrimitives.ReadInt32LittleEndian(b),
        BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(4)), BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(8)));

    public static byte[] Int(int v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, v);
        return b;
    }

    public static int IntOku(byte[] b) => BinaryPrimitives.ReadInt32LittleEndian(b);

    /// <summary>
    /// Oturumun ve işçinin ortak masaüstü komutları (PeerType ve PipeMsg kodları aynı); çözüm
    /// yanıtları yanit'a gider; tanınmayan komut yok sayılır.
    /// </summary>
    public static void KomutUygula(IDesktopChannel k, PipeMsg tur, byte[] govde, Action<PipeMsg, byte[]> yanit)
    {
        switch (tur)
        {
            case PipeMsg.Input: k.SendInputPayload(govde); break;
            case PipeMsg.SelectMonitor: k.SelectMonitor(IntOku(govde)); break;
            case PipeMsg.SetCodec: k.SetCodec(govde.Length > 0 && govde[0] == 1); break;
            case PipeMsg.VideoAck: k.NotifyFrameConsumed(); break;
            case PipeMsg.SetKapasite: k.SetOlculenKapasite(BinaryPrimitives.ReadInt64LittleEndian(govde)); break;
            case PipeMsg.SetAkici: k.SetAkiciHat(govde[0] != 0); break;
            case PipeMsg.SetFreeze: k.SetFreezeInput(govde[0] != 0); break;
            case PipeMsg.SysCommand: k.SysCommand(Encoding.UTF8.GetString(govde)); break;
            case PipeMsg.ClipData when govde.Length >= 28:
                var (cid, idx, off, veri) = ClipPipe.DecodeClipData(govde);
                k.FeedClipData(cid, idx, off, veri);
                break;
            case PipeMsg.DropResolve or PipeMsg.SelectionResolve:
                var (nx, ny, istek) = IstekOku(govde);
                _ = Task.Run(async () => yanit(tur == PipeMsg.DropResolve ? PipeMsg.DropResolved : PipeMsg.SelectionResolved,
                    Yanit(istek, tur == PipeMsg.DropResolve ? await k.ResolveDropTargetAsync(nx, ny) : await k.ResolveSelectionAsync(nx, ny))));
                break;
            case PipeMsg.WinListResolve:
                int liste = IntOku(govde);
                _ = Task.Run(async () => yanit(PipeMsg.WinListResolved, Yanit(liste, await k.ListOpenWindowsJsonAsync())));
                break;
        }
    }
}
