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
}
