using System.Runtime.InteropServices;
using System.Windows.Forms;
using RentaZa.Monitor;

namespace RentaZa.Agent.Capture;

public static class Monitors
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    /// <summary>Screen.AllScreens'ten adaylar; görünen ad monitörün adı, okunamazsa aygıt adı.</summary>
    public static IReadOnlyList<EkranAdayi> EnumerateAday()
    {
        var ekranlar = Screen.AllScreens;
        var liste = new List<EkranAdayi>(ekranlar.Length);
        for (int i = 0; i < ekranlar.Length; i++)
        {
            var e = ekranlar[i];
            liste.Add(new EkranAdayi(i, e.Bounds.X, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height, e.Primary, e.DeviceName, MonitorAdi(e.DeviceName)));
        }
        return liste;
    }

    private static string MonitorAdi(string cihazAdi)
    {
        try
        {
            var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            if (EnumDisplayDevices(cihazAdi, 0, ref dd, 0) && !string.IsNullOrWhiteSpace(dd.DeviceString))
                return dd.DeviceString;
        }
        catch { }
        return cihazAdi;
    }
}
