using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace RentaZa.Core.Security;

/// <summary>
/// SRP-6a: RFC 5054 2048 bit grubu ve SHA-256. Kimlik "pin" yuvası için DeviceId, "perm" yuvası
/// için DeviceId + "|perm" (UTF-8).
/// </summary>
public static class SrpParams
{
    public static Srp6GroupParameters Group => Srp6StandardGroups.rfc5054_2048;

    private static readonly SecureRandom Rastgele = new();

    public static byte[] NewSalt()
    {
        var salt = new byte[16];
        Rastgele.NextBytes(salt);
        return salt;
    }

    public static Srp6VerifierGenerator NewVerifierGenerator()
    {
        var g = new Srp6VerifierGenerator();
        g.Init(Group, new Sha256Digest());
        return g;
    }

    public static Srp6Server NewServer(BigInteger verifier)
    {
        var s = new Srp6Server();
        s.Init(Group, verifier, new Sha256Digest(), new SecureRandom());
        return s;
    }

    public static string ToBase64(byte[] data) => Convert.ToBase64String(data);

    /// <summary>İşaretsiz, büyük-endian baytlar.</summary>
    public static string ToBase64(BigInteger value) => Convert.ToBase64String(value.ToByteArrayUnsigned());

    /// <summary>Bozuk girdide hata fırlatır.</summary>
    public static BigInteger FromBase64ToBigInteger(string base64) => new(1, Convert.FromBase64String(base64));
}
