/*
 * Checks the SRP login steps and the session cipher. Yuva builds a server-side slot for an
 * identity and password with a fresh salt, and passes the verifier through the Base64 helpers. One
 * SrpIstemci then proves against the slots, and some proofs are expected to fail. PeerCipher is
 * checked for round trip, output size, and rejection of altered data, a different session id or a
 * different PIN.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using RentaZa.Core.Security;
using RentaZa.Viewer;
using Xunit;

namespace RentaZa.Tests;

public class SecurityTests
{
    static (byte[] Salt, Srp6Server Server, BigInteger B) Yuva(string kimlik, string parola)
    {
        var salt = SrpParams.NewSalt();
        var v = SrpParams.NewVerifierGenerator().GenerateVerifier(salt, Encoding.UTF8.GetBytes(kimlik), Encoding.UTF8.GetBytes(parola));
        var server = SrpParams.NewServer(SrpParams.FromBase64ToBigInteger(SrpParams.ToBase64(v)));
        return (salt, server, server.GenerateServerCredentials());
    }

    [Fact]
    public void A2_Srp_one_client_A_serves_pin_and_perm_slots()
    {
        var pin = Yuva("123456789", "482913");
        var perm = Yuva("123456789|perm", "kalici-parola");
        var istemci = new SrpIstemci();
        // A goes through Base64 and back, and the same A is given to both servers, so one client
        // handshake can be tried against either slot.
        var a = SrpParams.FromBase64ToBigInteger(SrpParams.ToBase64(istemci.A));
        pin.Server.CalculateSecret(a);
        perm.Server.CalculateSecret(a);

        var (m1, s) = istemci.Kanit(pin.Salt, "123456789", "482913", pin.B);
        Assert.True(pin.Server.VerifyClientEvidenceMessage(m1));
        var g = SrpParams.Group;
        // The client recomputes M2 with SHA-256 from its side, and it has to equal the server's
        // evidence message.
        Assert.Equal(pin.Server.CalculateServerEvidenceMessage(), Srp6Utilities.CalculateM2(new Sha256Digest(), g.N, istemci.A, m1, s));

        // The PIN proved against the permanent slot's identity and salt has to be rejected.
        var (yanlis, _) = istemci.Kanit(perm.Salt, "123456789|perm", "482913", perm.B);
        Assert.False(perm.Server.VerifyClientEvidenceMessage(yanlis));

        Assert.ThrowsAny<Exception>(() => SrpParams.FromBase64ToBigInteger("bozuk*A"));
    }

    [Fact]
    public void PeerCipher_round_trip_and_tampering()
    {
        var sid = Guid.NewGuid();
        var veri = Encoding.UTF8.GetBytes("ekran karesi");
        var sifreli = new PeerCipher("482913", sid).Encrypt(veri);
        // The output is 12 bytes longer before and 16 bytes longer after the plaintext: the
        // 12-byte text gives 40 bytes.
        Assert.Equal(12 + veri.Length + 16, sifreli.Length);
        Assert.Equal(veri, new PeerCipher("482913", sid).Decrypt(sifreli));

        var bozuk = (byte[])sifreli.Clone();
        // Flipping a single bit in the output has to make decryption throw.
        bozuk[20] ^= 1;
        Assert.ThrowsAny<Exception>(() => new PeerCipher("482913", sid).Decrypt(bozuk));
        // The key depends on both the PIN and the session id, so changing either one makes
        // decryption fail.
        Assert.ThrowsAny<Exception>(() => new PeerCipher("482913", Guid.NewGuid()).Decrypt(sifreli));
        Assert.ThrowsAny<Exception>(() => new PeerCipher("000000", sid).Decrypt(sifreli));
    }
}
