/*
 * Turns values into UTF-8 JSON bytes and back; JSON that decodes to null, such as the literal
 * null, raises JsonException naming the target type instead of returning null.
 */
using System.Text.Json;

namespace RentaZa.Core.Wire;

/// <summary>Protokolün JSON'u: varsayılan seçenekler, özellik adları tanımlandığı gibi.</summary>
public static class RentaZaJson
{
    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);

    public static T Deserialize<T>(byte[] utf8Json) =>
        JsonSerializer.Deserialize<T>(utf8Json) ?? throw new JsonException("Boş JSON: " + typeof(T).Name);
}
