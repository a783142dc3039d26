using RentaZa.Core.Protocol;

namespace RentaZa.Core.Wire;

public enum Channel : byte
{
    Control = 0,
    Peer = 1,
}

/// <summary>Bir WebSocket ikili mesajı: [1 bayt kanal][16 bayt oturum kimliği][yük].</summary>
public readonly record struct RentaZaFrame(Channel Channel, Guid SessionId, byte[] Payload);

public static class Codec
{
    private const int BaslikBoyu = 17;

    public static ControlType PeekControlType(byte[] payload) => (ControlType)payload[0];

    public static PeerType PeekPeerType(byte[] payload) => (PeerType)payload[0];

    // Denetim yükü: [1 bayt ControlType][mesajın UTF-8 JSON'u].
    public static byte[] EncodeControl<T>(ControlType type, T message)
    {
        var json = RentaZaJson.Serialize(message);
        var b = new byte[1 + json.Length];
        b[0] = (byte)type;
        json.CopyTo(b, 1);
        return b;
    }

    public static T DecodeControl<T>(byte[] payload) => RentaZaJson.Deserialize<T>(payload.AsSpan(1).ToArray());

    public static byte[] EncodeFrame(RentaZaFrame frame)
    {
        var b = new byte[BaslikBoyu + frame.Payload.Length];
        b[0] = (byte)frame.Channel;
        frame.SessionId.ToByteArray().CopyTo(b, 1);
        frame.Payload.CopyTo(b, BaslikBoyu);
        return b;
    }

    public static RentaZaFrame DecodeFrame(byte[] data)
    {
        if (data.Length < BaslikBoyu) throw new InvalidDataException($"Çerçeve çok kısa: {data.Length} bayt.");
        return new RentaZaFrame((Channel)data[0], new Guid(data.AsSpan(1, 16).ToArray()), data.AsSpan(BaslikBoyu).ToArray());
    }
}
