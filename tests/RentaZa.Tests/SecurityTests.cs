using System.Text;
using RentaZa.Core.Security;
using Xunit;

namespace RentaZa.Tests;

public class SecurityTests
{
    [Fact]
    public void PeerCipher_round_trip_and_tampering()
    {
        var sid = Guid.NewGuid();
        var veri = Encoding.UTF8.GetBytes("ekran karesi");
        var sifreli = new PeerCipher("482913", sid).Encrypt(veri);
        Assert.Equal(12 + veri.Length + 16, sifreli.Length);
        Assert.Equal(veri, new PeerCipher("482913", sid).Decrypt(sifreli));

        var bozuk = (byte[])sifreli.Clone();
        bozuk[20] ^= 1;
        Assert.ThrowsAny<Exception>(() => new PeerCipher("482913", sid).Decrypt(bozuk));
        Assert.ThrowsAny<Exception>(() => new PeerCipher("482913", Guid.NewGuid()).Decrypt(sifreli));
        Assert.ThrowsAny<Exception>(() => new PeerCipher("000000", sid).Decrypt(sifreli));
    }
}
