/*
 * Writes the device id and display name as a JSON object to rentaza.json in the OTORITE folder
 * under CommonApplicationData. Does nothing when that folder is absent, and write errors propagate
 * to the caller.
 */
using System.Text.Json;

namespace RentaZa.Agent;

/// <summary>OTORITE ajanı kuruluysa (CommonApplicationData/OTORITE) cihaz kimliğini ona bildirir.</summary>
public static class OtoriteKopru
{
    public static void Yaz(AgentConfig config)
    {
        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OTORITE");
        if (!Directory.Exists(klasor)) return;
        File.WriteAllText(Path.Combine(klasor, "rentaza.json"),
            JsonSerializer.Serialize(new { config.DeviceId, config.DisplayName }));
    }
}
