/*
 * Works out which file-system folder a drop on the remote session lands in. Normalized cursor
 * coordinates are mapped to screen pixels, and the window under that point is found. That point is
 * then resolved to a folder in one of two ways: for a desktop window, a list of desktop
 * directories; otherwise, the folder of a matching Shell.Windows Explorer window. Finally, the
 * accessibility object under the cursor is checked, and if it is a list item whose name is an
 * existing subfolder of a candidate, that subfolder is returned. Every failure ends in null or an
 * empty string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using Accessibility;
using RentaZa.Agent.Interop;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Uzak istemcide bırakılan öğenin hangi klasöre düştüğünü gerçek Explorer durumundan
/// çözer. İstemci imleci (nx,ny) ve panel kendi monitöründeki kare-yüzde-boyutuyla
/// gönderir; bu sınıf sorgu anındaki Shell.Windows durumunu okur.
/// Çözülemezse boş döner.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DropHedefCozucu {
    [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
    private static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder buf, int max);
    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder buf, int max);
    [DllImport("user32.dll", EntryPoint = "IsChild")]
    private static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("oleacc.dll", EntryPoint = "AccessibleObjectFromPoint")]
    private static extern int AccessibleObjectFromPoint(POINT pt,
        [MarshalAs(UnmanagedType.Interface)] out IAccessible acc,
        [MarshalAs(UnmanagedType.Struct)] out object child);
    private const int ROLE_SYSTEM_LISTITEM = 0x22;
    private const int CHILDID_SELF = 0;
    private const uint GA_ROOT = 2;

    /// <summary>
    /// Maps 0..65535 coordinates onto the given monitor rectangle; the long cast keeps 65535*monW
    /// from overflowing int. Example: nx=32767, monX=1920, monW=1920 gives 1920 + 62912640/65535 =
    /// 1920 + 959 = 2879.
    /// </summary>
    public static string Coz(int nx, int ny, int monX, int monY, int monW, int monH) {
        int px = monX + (int)((long)Math.Clamp(nx, 0, 65535) * monW / 65535);
        int py = monY + (int)((long)Math.Clamp(ny, 0, 65535) * monH / 65535);
        string sonuc = "";
        // The lookup runs on its own STA thread because it uses COM (Shell.Application) and MSAA.
        // It attaches through NativeSession before the lookup and releases any non-zero handle in
        // finally; any exception leaves sonuc empty.
        var calisan = new Thread(() => {
            IntPtr masaustu = IntPtr.Zero;
            try {
                masaustu = NativeSession.GirisMasaustuneBaglan(IntPtr.Zero);
                sonuc = KlasorBul(px, py) ?? "";
            } catch {
            } finally {
                if (masaustu != IntPtr.Zero)
                    NativeSession.MasaustuBaginiBirak(masaustu);
            }
        });
        calisan.IsBackground = true;
        calisan.Name = "RentaZaDropCoz";
        calisan.SetApartmentState(ApartmentState.STA);
        calisan.Start();
        // Waits at most 3000 ms; on timeout the current value of sonuc (normally "") is returned
        // and the background thread is left to finish without blocking process exit.
        calisan.Join(3000);
        return sonuc;
    }

    /// <summary>
    /// Builds the candidate root folders first, then lets the list item under the cursor narrow the
    /// result to one of their direct subfolders; returns null when there are no candidates.
    /// </summary>
    internal static string? KlasorBul(int px, int py) {
        IntPtr hwnd = WindowFromPoint(new POINT { X = px, Y = py });
        IntPtr top = hwnd != IntPtr.Zero ? GetAncestor(hwnd, GA_ROOT) : IntPtr.Zero;
        // If no root ancestor is reported, the window under the point itself is used as the
        // top-level window.
        if (top == IntPtr.Zero) top = hwnd;
        List<string> adaylar = new List<string>();
        if (top != IntPtr.Zero && MasaustuPenceresiMi(top)) {
            adaylar.AddRange(MasaustuYollari());
        } else {
            string? klasor = ExplorerKlasoru(top, hwnd, px, py);
            if (klasor == null) {
                if (top != IntPtr.Zero && MasaustuPenceresiMi(top))
                    adaylar.AddRange(MasaustuYollari());
                else
                    return null;
            } else {
                adaylar.Add(klasor);
            }
        }
        if (adaylar.Count == 0) return null;
        // İmlecin altında bir liste öğesi (alt klasör) varsa ona iner.
        string? ogeAdi = ListeOgesiAdi(px, py);
        // Names containing characters from GetInvalidFileNameChars, such as path separators, are
        // rejected, so Path.Combine can only produce a direct child of a candidate root.
        if (!string.IsNullOrEmpty(ogeAdi) && ogeAdi.IndexOfAny(Path.GetInvalidFileNameChars()) < 0) {
            foreach (string kok in adaylar) {
                try {
                    string alt = Path.Combine(kok, ogeAdi);
                    if (Directory.Exists(alt)) return alt;
                } catch { }
            }
        }
        // No matching subfolder: the first candidate wins, which for the desktop is the active
        // user's desktop when it exists.
        return adaylar[0];
    }

    /// <summary>
    /// "Progman" and "WorkerW" are the window classes the shell uses for the desktop; the class
    /// name is read into a 64-character buffer.
    /// </summary>
    private static bool MasaustuPenceresiMi(IntPtr top) {
        StringBuilder cname = new StringBuilder(64);
        GetClassName(top, cname, cname.Capacity);
        string cls = cname.ToString();
        return cls == "Progman" || cls == "WorkerW";
    }

    /// <summary>
    /// Order matters because KlasorBul falls back to the first entry: active-user desktop, then
    /// this process's desktop, then the common desktop. Empty, missing or case-insensitive
    /// duplicate paths are skipped, so the list may be empty.
    /// </summary>
    private static List<string> MasaustuYollari() {
        List<string> liste = new List<string>();
        void Ekle(string? p) {
            if (!string.IsNullOrEmpty(p) && Directory.Exists(p)
                && !liste.Contains(p, StringComparer.OrdinalIgnoreCase))
                liste.Add(p);
        }
        try {
            Ekle(NativeSession.AktifKullaniciMasaustu());
        } catch { }
        Ekle(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Ekle(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
        return liste;
    }

    /// <summary>
    /// Scans every Shell.Windows entry that has an existing folder path. A handle or parent/child
    /// match returns at once. Otherwise the first title match is preferred, then the first visible,
    /// non-minimized window whose rectangle contains the point.
    /// </summary>
    private static string? ExplorerKlasoru(IntPtr top, IntPtr hwnd, int px, int py) {
        object? app = null;
        try {
            Type? t = Type.GetTypeFromProgID("Shell.Application");
            if (t == null) return null;
            app = Activator.CreateInstance(t);
            if (app == null) return null;
            dynamic kabuk = app;
            dynamic pencereler = kabuk.Windows();
            int toplam = (int)pencereler.Count;
            // Both handles are reduced to their low 32 bits so they compare equal to the HWND
            // property read as a long, whatever its sign extension.
            long topTutamak = top.ToInt64() & 0xFFFFFFFFL;
            long hwndTutamak = hwnd.ToInt64() & 0xFFFFFFFFL;
            string? kapsayan = null;
            string? basliktaki = null;
            string? ilkYol = null;
            string topBaslik = "";
            if (top != IntPtr.Zero) {
                StringBuilder tb = new StringBuilder(256);
                GetWindowText(top, tb, 256);
                topBaslik = tb.ToString().Trim();
            }
            for (int i = 0; i < toplam; i++) {
                object? wnd = null;
                try { wnd = pencereler.Item(i); } catch { }
                if (wnd == null) continue;
                dynamic pencere = wnd;
                long hl;
                try { hl = (long)pencere.HWND; } catch { continue; }
                long hv = hl & 0xFFFFFFFFL;
                IntPtr hp = (IntPtr)hv;
                string? yol = null;
                try { yol = pencere.Document.Folder.Self.Path; } catch { }
                // Windows whose folder has no file-system path, or whose path no longer exists,
                // are ignored entirely, including for ilkYol.
                if (string.IsNullOrEmpty(yol) || !Directory.Exists(yol)) continue;
                if (ilkYol == null) ilkYol = yol;
                // İmlecin altındaki pencerenin kendisi ya da onunla akraba olan Explorer penceresi.
                bool eslesti = (topTutamak != 0 && hv == topTutamak)
                    || (hwndTutamak != 0 && hv == hwndTutamak)
                    || (hwnd != IntPtr.Zero && IsChild(hp, hwnd))
                    || (top != IntPtr.Zero && IsChild(top, hp));
                // Matches when the shell window is the top window, the window under the point, its
                // root, or its parent.
                if (eslesti) return yol;
                // Üst pencere başlığı bu pencerenin konum adını/klasör adını taşıyorsa (sonraki bir
                // pencerenin tutamak eşleşmesi önce gelir).
                if (basliktaki == null && !string.IsNullOrEmpty(topBaslik)) {
                    string? konumAdi = null;
                    try { konumAdi = pencere.LocationName; } catch { }
                    string klasorAdi = "";
                    try { klasorAdi = Path.GetFileName(yol); } catch { }
                    // Compares against the top window's title, so a title such as "Documents -
                    // File Explorer" would match a window whose LocationName or folder name is
                    // "Documents".
                    if ((!string.IsNullOrEmpty(konumAdi) && topBaslik.Contains(konumAdi, StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrEmpty(klasorAdi) && topBaslik.Contains(klasorAdi, StringComparison.OrdinalIgnoreCase)))
                        basliktaki = yol;
                }
                // İmleci kapsayan ilk görünür Explorer penceresi.
                if (kapsayan == null && hp != IntPtr.Zero && IsWindowVisible(hp) && !IsIconic(hp)
                    && GetWindowRect(hp, out RECT r0)
                    && px >= r0.Left && px < r0.Right && py >= r0.Top && py < r0.Bottom)
                    kapsayan = yol;
            }
            if (basliktaki != null) return basliktaki;
            // Special case: exactly one shell window, none containing the point, and the top
            // window is of class CabinetWClass; that single window's path is taken.
            if (kapsayan == null && toplam == 1 && ilkYol != null) {
                StringBuilder sb = new StringBuilder(64);
                GetClassName(top, sb, 64);
                if (sb.ToString() == "CabinetWClass") return ilkYol;
            }
            // May be null, which KlasorBul treats as "not an Explorer folder" unless the top
            // window is a desktop window.
            return kapsayan;
        } catch {
            return null;
        } finally {
            if (app != null) {
                // Releases the Shell.Application object in all paths, including early returns and
                // caught exceptions.
                try { Marshal.FinalReleaseComObject(app); } catch { }
            }
        }
    }

    /// <summary>
    /// Noktadaki erişilebilir öğe (veya en fazla dört üst atası) bir liste öğesiyse
    /// onun adını—yani yalnız dosya adını (yol değil)—döndürür. Yok/çözülemezse null.
    /// </summary>
    internal static string? ListeOgesiAdi(int px, int py) {
        try {
            // A non-zero HRESULT or a null object means nothing accessible is at the point.
            if (AccessibleObjectFromPoint(new POINT { X = px, Y = py }, out IAccessible? acc, out object? kimlik) != 0 || acc is null)
                return null;
            object? cid = kimlik;
            // At most four steps are taken, and each step (the child-to-self retry included) uses
            // one of them.
            for (int derinlik = 0; derinlik < 4 && acc is not null; derinlik++) {
                if (RolOku(acc, cid) == ROLE_SYSTEM_LISTITEM) {
                    string? ad = null;
                    try { ad = acc.get_accName(cid); } catch { }
                    return string.IsNullOrWhiteSpace(ad) ? null : ad.Trim();
                }
                // When the hit is a simple child element (non-zero integer id), the same object is
                // retried as itself before moving to its parent.
                if (cid is int y && y != CHILDID_SELF) { cid = CHILDID_SELF; continue; }
                IAccessible? parent = null;
                try { parent = acc.accParent as IAccessible; } catch { }
                acc = parent;
                cid = CHILDID_SELF;
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// Returns -1 when the role cannot be read, which never equals ROLE_SYSTEM_LISTITEM; a null id
    /// is queried as 0, the object itself.
    /// </summary>
    private static int RolOku(IAccessible acc, object? kimlik) {
        try {
            object? r = acc.get_accRole(kimlik ?? 0);
            // Roles arrive as a boxed int or another convertible type; a value Convert cannot turn
            // into an int throws and yields -1.
            return r is int i ? i : Convert.ToInt32(r);
        } catch { return -1; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
}
