using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using RentaZa.Core.Security;

namespace RentaZa.Tests;

// Viewer tarafı: tek özel a, her yuva için x, S ve M1.
sealed class SrpIstemci
{
    readonly BigInteger _a;
    public BigInteger A { get; }
    public SrpIstemci()
    {
        var g = SrpParams.Group;
        _a = Srp6Utilities.GeneratePrivateValue(new Sha256Digest(), g.N, g.G, new SecureRandom());
        A = g.G.ModPow(_a, g.N);
    }

    public (BigInteger M1, BigInteger S) Kanit(byte[] salt, string kimlik, string parola, BigInteger b)
    {
        var g = SrpParams.Group;
        var d = new Sha256Digest();
        var x = Srp6Utilities.CalculateX(d, g.N, salt, Encoding.UTF8.GetBytes(kimlik), Encoding.UTF8.GetBytes(parola));
        var u = Srp6Utilities.CalculateU(d, g.N, A, b);
        var k = Srp6Utilities.CalculateK(d, g.N, g.G);
        var s = b.Subtract(g.G.ModPow(x, g.N).Multiply(k).Mod(g.N)).Mod(g.N).ModPow(u.Multiply(x).Add(_a), g.N);
        return (Srp6Utilities.CalculateM1(d, g.N, A, b, s), s);
    }
}
