using System.Security.Cryptography;

namespace RentaZa.Core.Security;

public static class DeviceSecurity
{
    /// <summary>9 ondalık hane, ilki sıfır değil.</summary>
    public static string GenerateDeviceId() => RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();

    /// <summary>32 rastgele bayt, Base64.</summary>
    public static string GenerateAuthKey()
    {
        var b = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return Convert.ToBase64String(b);
    }
}
