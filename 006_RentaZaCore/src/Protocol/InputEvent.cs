using System.Buffers.Binary;
using System.Text;

namespace RentaZa.Core.Protocol;

public enum InputKind : byte
{
    MouseMove = 1,
    MouseButton = 2,
    Wheel = 3,
    Key = 4,
    Text = 5,
}

/// <summary>
/// Viewer'ın giriş olayı: [byte tür] ve türe göre alanlar (little-endian). Koordinatlar etkin
/// monitör üzerinde 0..65535.
/// </summary>
public sealed class InputEvent
{
    public InputKind Kind { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>0 sol, 1 sağ, 2 orta.</summary>
    public byte Button { get; set; }
    public bool Down { get; set; }
    public int Delta { get; set; }
    public ushort VirtualKey { get; set; }
    public string Text { get; set; } = "";

    public byte[] Encode()
    {
        switch (Kind)
        {
            case InputKind.MouseMove:
            {
                var b = new byte[9];
                b[0] = (byte)Kind;
                BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), X);
                BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(5), Y);
                return b;
            }
            case InputKind.MouseButton:
                return [(byte)Kind, Button, Down ? (byte)1 : (byte)0];
            case InputKind.Wheel:
            {
                var b = new byte[5];
                b[0] = (byte)Kind;
                BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), Delta);
                return b;
            }
            case InputKind.Key:
            {
                var b = new byte[4];
                b[0] = (byte)Kind;
                BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(1), VirtualKey);
                b[3] = Down ? (byte)1 : (byte)0;
                return b;
            }
            case InputKind.Text:
            {
                var t = Encoding.UTF8.GetBytes(Text);
                var b = new byte[1 + t.Length];
                b[0] = (byte)Kind;
                t.CopyTo(b, 1);
                return b;
            }
            default:
                throw new InvalidOperationException("Bilinmeyen giriş türü: " + Kind);
        }
    }

    /// <summary>Kısa ya da bilinmeyen bir yük için null döner.</summary>
    public static InputEvent? Decode(ReadOnlySpan<byte> b)
    {
        if (b.Length < 1) return null;
        var e = new InputEvent { Kind = (InputKind)b[0] };
        switch (e.Kind)
        {
            case InputKind.MouseMove when b.Length >= 9:
                e.X = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(1));
                e.Y = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(5));
                return e;
            case InputKind.MouseButton when b.Length >= 3:
                e.Button = b[1];
                e.Down = b[2] != 0;
                return e;
            case InputKind.Wheel when b.Length >= 5:
                e.Delta = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(1));
                return e;
            case InputKind.Key when b.Length >= 4:
                e.VirtualKey = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(1));
                e.Down = b[3] != 0;
                return e;
            case InputKind.Text:
                e.Text = Encoding.UTF8.GetString(b.Slice(1).ToArray());
                return e;
            default:
                return null;
        }
    }
}
