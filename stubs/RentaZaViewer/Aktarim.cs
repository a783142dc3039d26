// Stand-in for the WPF viewer (see UzakIzleyici.cs): its file transfer, both ways.
using System.Buffers.Binary;
using RentaZa.Core.Protocol;
using RentaZa.Core.Wire;

namespace RentaZa.Viewer;

public static class Aktarim
{
    public const int ParcaBoyu = 64 * 1024;

    public static byte[] Parca(Guid id, long ofset, ReadOnlySpan<byte> veri)
    {
        var b = new byte[24 + veri.Length];
        id.ToByteArray().CopyTo(b, 0);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(16), ofset);
        veri.CopyTo(b.AsSpan(24));
        return b;
    }

    /// <summary>FileStart, 64 KiB parçalar, FileEnd.</summary>
    public static Guid Yukle(UzakIzleyici v, string dosya, string? hedef)
    {
        var id = Guid.NewGuid();
        var veri = File.ReadAllBytes(dosya);
        v.GonderJson(PeerType.FileStart, new FileStartMessage { Id = id, Name = Path.GetFileName(dosya), Size = veri.Length, TargetFolder = hedef });
        for (int o = 0; o < veri.Length; o += ParcaBoyu)
            v.Gonder(PeerType.FileChunk, Parca(id, o, veri.AsSpan(o, Math.Min(ParcaBoyu, veri.Length - o))));
        v.Gonder(PeerType.FileEnd, id.ToByteArray());
        Console.WriteLine($"upload: {veri.Length} bytes of {Path.GetFileName(dosya)} sent");
        return id;
    }

    /// <summary>FileRequest; gelen FileStart/FileChunk/FileEnd klasöre yazılır. Yazılan yol, olmadıysa null.</summary>
    public static string? Indir(UzakIzleyici v, string yol, string klasor)
    {
        var id = Guid.NewGuid();
        v.GonderJson(PeerType.FileRequest, new FileRequestMessage { Id = id, Path = yol });
        var bas = v.Al(PeerType.FileStart);
        if (bas is null) { Console.WriteLine("download: refused"); return null; }
        var m = RentaZaJson.Deserialize<FileStartMessage>(bas);
        Directory.CreateDirectory(klasor);
        var hedef = Path.Combine(klasor, m.Name);
        using (var fs = File.Create(hedef))
        {
            while (fs.Length < m.Size && v.Al(PeerType.FileChunk) is { } p)
            {
                fs.Position = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(16));
                fs.Write(p, 24, p.Length - 24);
            }
        }
        bool bitti = v.Al(PeerType.FileEnd) is not null;
        Console.WriteLine($"download: {new FileInfo(hedef).Length} of {m.Size} bytes → {hedef}{(bitti ? "" : " (no FileEnd)")}");
        return bitti ? hedef : null;
    }
}
