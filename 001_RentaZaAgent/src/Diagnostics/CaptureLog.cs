/*
 * Appends timestamped lines to logs/capture.log under the agent's config directory and creates
 * that folder on every call. A static lock keeps writers in this process from mixing their lines,
 * and every exception is swallowed.
 */
namespace RentaZa.Agent.Diagnostics;

/// <summary>Yakalama ve yardımcı süreç günlüğü: ConfigDir/logs/capture.log. Asla hata fırlatmaz.</summary>
public static class CaptureLog
{
    private static readonly object _kilit = new();

    public static void Write(string message)
    {
        try
        {
            var klasor = Path.Combine(AgentConfig.ConfigDir, "logs");
            lock (_kilit)
            {
                Directory.CreateDirectory(klasor);
                File.AppendAllText(Path.Combine(klasor, "capture.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
