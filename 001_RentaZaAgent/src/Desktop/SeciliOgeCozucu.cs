/*
 * Finds the Explorer window under a remote client's pointer and returns the items selected in it.
 * Coz scales the client's 0–65535 coordinates onto the given monitor. A background STA thread then
 * takes the root window at that pixel, walks Shell.Application's window list for the entry with
 * the same handle, and collects its selected items. The caller waits at most three seconds for
 * that thread.
 */
using System.Runtime.InteropServices;

namespace RentaZa.Agent.Desktop;

/// <summary>Explorer penceresinde seçili bir öğe.</summary>
internal sealed record SeciliOge(string Yol, string Ad, long Boyut, bool Klasor);

/// <summary>
/// Uzak istemcinin imleci (nx,ny) altındaki Explorer penceresinde seçili öğeleri Shell.Windows'tan
/// okur. Çözülemezse boş liste.
/// </summary>
internal static class SeciliOgeCozucu
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    private const uint GA_ROOT = 2;

    public static List<SeciliOge> Coz(int nx, int ny, int monX, int monY, int monW, int monH)
    {
        var sonuc = new List<SeciliOge>();
        // Scales 0–65535 onto the monitor: with monX 0, monW 1920 and nx 32768, 32768*1920/65535
        // is 960, so px is 960; the long product keeps the multiplication from overflowing int.
        int px = monX + (int)((long)Math.Clamp(nx, 0, 65535) * monW / 65535);
        int py = monY + (int)((long)Math.Clamp(ny, 0, 65535) * monH / 65535);
        // Shell.Application COM nesnesi kendi STA iş parçacığında kullanılır.
        var t = new Thread(() =>
        {
            object? app = null;
            // Any failure outside the per-window handling clears whatever was already collected,
            // so partial results are not returned.
            try
            {
                var ust = GetAncestor(WindowFromPoint(new POINT { X = px, Y = py }), GA_ROOT);
                // This handle and each shell window's HWND are both masked to their low 32 bits
                // before comparing; zero means no window was found at the point.
                long ustDurum = ust.ToInt64() & 0xFFFFFFFFL;
                if (ustDurum == 0) return;
                var tur = Type.GetTypeFromProgID("Shell.Application");
                if (tur is null) return;
                app = Activator.CreateInstance(tur);
                dynamic kabuk = app!;
                dynamic pencereler = kabuk.Windows();
                int toplam = (int)pencereler.Count;
                for (int i = 0; i < toplam; i++)
                {
                    dynamic? pencere = null;
                    // A window whose Item call throws is skipped rather than ending the scan.
                    try { pencere = pencereler.Item(i); } catch { }
                    if (pencere is null) continue;
                    try
                    {
                        if (((long)pencere.HWND & 0xFFFFFFFFL) != ustDurum) continue;
                        foreach (dynamic oge in pencere.Document.SelectedItems())
                        {
                            string yol = oge.Path;
                            bool klasor = oge.IsFolder;
                            // Folders get size 0, and their Size is not read.
                            sonuc.Add(new SeciliOge(yol, (string)oge.Name, klasor ? 0 : (long)oge.Size, klasor));
                        }
                        // Only the first window with a matching handle is read.
                        return;
                    }
                    catch { }
                }
            }
            catch { sonuc.Clear(); }
            finally
            {
                if (app is not null) try { Marshal.FinalReleaseComObject(app); } catch { }
            }
        }) { IsBackground = true, Name = "RentaZaSecimCoz" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Süre aşılırsa o ana dek okunanlar değil, boş liste döner.
        return t.Join(3000) ? sonuc : [];
    }
}
