using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace RentaZa.Core.Security;

/// <summary>
/// Eşler arası gövde şifrelemesi: anahtar = PBKDF2-HMAC-SHA256(parola, oturum kimliği, 10000, 32 bayt);
/// çıktı [12 bayt rastgele nonce][AES-256-GCM şifreli metin + etiket].
/// </summary>
public sealed class PeerCipher
{
    private const int NonceBoyu = 12;
    private readonly byte[] _anahtar;
    private readonly SecureRandom _rastgele = new();

    public PeerCipher(string password, Guid sessionId)
    {
        var uretec = new Pkcs5S2ParametersGenerator(new Sha256Digest());
        uretec.Init(Encoding.UTF8.GetBytes(password), sessionId.ToByteArray(), 10000);
        _anahtar = ((KeyParameter)uretec.GenerateDerivedMacParameters(256)).GetKey();
    }

    public byte[] Encrypt(byte[] plain)
    {
        var nonce = new byte[NonceBoyu];
        _rastgele.NextBytes(nonce);
        var gcm = Hazirla(true, nonce);
        var cikti = new byte[NonceBoyu + gcm.GetOutputSize(plain.Length)];
        nonce.CopyTo(cikti, 0);
        int n = gcm.ProcessBytes(plain, 0, plain.Length, cikti, NonceBoyu);
        gcm.DoFinal(cikti, NonceBoyu + n);
        return cikti;
    }

    /// <summary>Etiket doğrulanmazsa hata fırlatır.</summary>
    public byte[] Decrypt(byte[] data)
    {
        if (data.Length < NonceBoyu + 16) throw new InvalidDataException("Şifreli gövde çok kısa.");
        var gcm = Hazirla(false, data.AsSpan(0, NonceBoyu).ToArray());
        var cikti = new byte[gcm.GetOutputSize(data.Length - NonceBoyu)];
        int n = gcm.ProcessBytes(data, NonceBoyu, data.Length - NonceBoyu, cikti, 0);
        gcm.DoFinal(cikti, n);
        return cikti;
    }

    private GcmBlockCipher Hazirla(bool sifrele, byte[] nonce)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(sifrele, new AeadParameters(new KeyParameter(_anahtar), 128, nonce));
        return gcm;
    }
}
