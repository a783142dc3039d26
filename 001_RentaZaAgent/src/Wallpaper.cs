/*
 * Hides the desktop wallpaper by saving its current path into AgentConfig and then setting an
 * empty wallpaper, and later puts it back from that saved path. A non-empty WallpaperBackupPath is
 * the shared state that marks the wallpaper as hidden between Hide and Restore.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RentaZa.Agent;

/// <summary>Uzak bağlantı sırasında masaüstü duvar kâğıdını gizler, sonra geri koyar.</summary>
public static class Wallpaper
{
    private const uint SPI_GETDESKWALLPAPER = 0x0073, SPI_SETDESKWALLPAPER = 0x0014;
    private const uint SPIF_UPDATEINIFILE = 0x01, SPIF_SENDCHANGE = 0x02;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, StringBuilder value, uint winIni);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, string value, uint winIni);

    public static void Hide(AgentConfig config)
    {
        // Zaten gizliyse yedeğin üzerine boş yol yazılmasın.
        if (!string.IsNullOrEmpty(config.WallpaperBackupPath)) return;
        var sb = new StringBuilder(520);
        // The buffer's capacity is passed as the number of characters the call may write, and a
        // failed call is raised as a Win32Exception.
        if (!SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0)) throw new System.ComponentModel.Win32Exception();
        if (sb.Length == 0) return;
        config.WallpaperBackupPath = sb.ToString();
        // The path is saved before the wallpaper is cleared, so it can still be recovered if a
        // later step fails.
        config.Save();
        SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, "", SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
    }

    public static void Restore(AgentConfig config)
    {
        if (string.IsNullOrEmpty(config.WallpaperBackupPath)) return;
        if (!SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, config.WallpaperBackupPath, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE))
            throw new System.ComponentModel.Win32Exception();
        // The backup is cleared only after a successful set, so a failing Restore keeps the path,
        // and Hide can run again afterwards.
        config.WallpaperBackupPath = "";
        config.Save();
    }
}
