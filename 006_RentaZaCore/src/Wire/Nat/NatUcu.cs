using System.Net;
using System.Net.Sockets;

namespace RentaZa.Core.Wire.Nat;

/// <summary>
/// Oturumların paylaştığı tek UDP ucu: relay çerezi ve NAT delik açma aynı yerel porttan gider.
/// </summary>
public sealed class NatUcu
{
    public static NatUcu Ortak { get; } = new();

    private readonly object _kilit = new();
    private UdpClient? _soket;

    /// <summary>Soketi bir kez 0 numaralı porta bağlar; sonraki çağrılar bir şey yapmaz.</summary>
    public void Isit()
    {
        lock (_kilit)
            _soket ??= new UdpClient(new IPEndPoint(IPAddress.Any, 0));
    }

    public UdpClient Soket
    {
        get
        {
            Isit();
            return _soket!;
        }
    }
}
