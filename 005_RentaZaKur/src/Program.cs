/*
 * This WinForms installer asks for consent through KurPencere, then stops any running RentaZa or
 * RentaZaAgent, unpacks the embedded app.zip into the per-user install folder and checks the core
 * files. After that it writes shortcuts, the uninstall and protocol registry entries, installs or
 * starts the agent service and launches the app. Stopping and unpacking run on a Task.Run worker
 * while the UI thread awaits, so KurPencere is called from both threads. Every step appends to one
 * log file in the temp folder, guarded by LogKilit. An IO or access error in a normal non-admin
 * run relaunches this executable elevated with --elevated-auto.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RentaZa.Kur;

/// <summary>
/// RentaZa grafiksel kurulum sihirbazı.
/// Normal yeniden dağıtılabilir uygulama gibi AppData\Local\Programs\RentaZa içine
/// dosyaları açar, UAC ile oturum servisini kurar, başlat
/// menüsü/masaüstü kısayolu ve Ayarlar > Uygulamalar için kurulum kaydı oluşturur.
/// Yeni sürüm kurulurken açık RentaZa süreçlerini nazikçe kapatır.
/// Gömülü "app.zip" paketini çıkarır.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Per-user target, LocalApplicationData\Programs\RentaZa; Kur checks each resolved zip entry
    /// path against this prefix.
    /// </summary>
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "RentaZa");

    /// <summary>
    /// Recomputed on each access; it is the launch target, the shortcut and icon source, and the
    /// command used by the uninstall and protocol entries.
    /// </summary>
    private static string MainExe => Path.Combine(InstallDir, "RentaZa.exe");

    /// <summary>
    /// This path is also shown in the failure message box, so the user can find the log.
    /// </summary>
    private static readonly string LogYolu = Path.Combine(Path.GetTempPath(), "rentaza-kur.log");

    /// <summary>
    /// Appends come from the UI thread, the Task.Run worker and the unhandled-exception handlers,
    /// so they need a shared lock.
    /// </summary>
    private static readonly object LogKilit = new();

    [STAThread]
    private static void Main(string[] args)
    {
        // Test mode skips the service install and the app launch, and it disables the elevated
        // retry in the catch below.
        bool test = args.Any(a => a.Equals("--kur-test", StringComparison.OrdinalIgnoreCase));
        // Marks the copy started by YoneticiOlarakYenidenBaslat; that copy never relaunches again,
        // so a second failure cannot loop.
        bool yukseltilmisOto = args.Any(a => a.Equals("--elevated-auto", StringComparison.OrdinalIgnoreCase));

        // CatchException sends UI-thread exceptions to the ThreadException handler below, which
        // only logs them.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => GunlukYaz($"UI ThreadException: {e.Exception}");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => GunlukYaz($"UnhandledException: {e.ExceptionObject}");
        GunlukYaz($"=== Kurulum başlatıldı (pid={Environment.ProcessId}, yönetici={YoneticiMi()}, argümanlar='{string.Join(" ", args)}', hedef='{InstallDir}') ===");

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        using var pencere = new KurPencere();
        // The work starts on Shown so the window is visible first; each await hands control back
        // to the message loop.
        pencere.Shown += async (_, _) =>
        {
            // Both test and elevated runs pass true; the elevated copy is only started from the
            // catch below, after a first run already got past this step.
            if (!await pencere.OnayBekleAsync(test || yukseltilmisOto))
            {
                GunlukYaz("Kullanıcı sözleşme ekranında iptal etti.");
                return;
            }

            try
            {
                // Old processes are stopped before extraction, because a running RentaZa or agent
                // would hold locks on the files being replaced.
                await Task.Run(() =>
                {
                    OncekiSurecleriKapat(pencere);
                    Kur(pencere);
                });

                pencere.Ilerleme(100);
                pencere.KapatmayaIzinVer();
                pencere.Durum(KurPencere.S("Shortcuts"));
                // The shortcut, registry and settings-folder steps swallow their own errors, so a
                // failure in them does not abort the install.
                KisayolOlustur();
                pencere.Durum(KurPencere.S("Registry"));
                KaldirmaKaydiYaz();
                ProtokolKaydiYaz();
                AyarKlasorunuOnceOlustur();
                if (!test)
                {
                    // ServisKur can block for up to 90 seconds waiting for the agent's --install
                    // run, so it runs off the UI thread.
                    await Task.Run(() => ServisKur(pencere));
                }

                pencere.Durum(KurPencere.S("Starting"));
                if (!test)
                {
                    var p = Process.Start(new ProcessStartInfo
                    {
                        FileName = MainExe,
                        UseShellExecute = true, // normal kullanıcı olarak açılır (yükseltmeyi devralma)
                        WorkingDirectory = InstallDir,
                    });
                    // p can be null with shell execute, in which case the id is logged as empty.
                    GunlukYaz($"RentaZa başlatıldı (pid={p?.Id}).");
                }
                GunlukYaz("=== Kurulum başarıyla tamamlandı ===");
                pencere.Kapat();
            }
            catch (Exception ex)
            {
                GunlukYaz($"KURULUM HATASI: {ex}");
                // The retry happens only for lock or permission errors, only in a normal non-admin
                // run, and only if this is not already the elevated copy.
                if (!test && !yukseltilmisOto && !YoneticiMi()
                    && ex is IOException or UnauthorizedAccessException)
                {
                    GunlukYaz("Kilit/izin hatası nedeniyle yönetici olarak yeniden başlatma deneniyor (--elevated-auto).");
                    // When the elevated copy starts, this instance closes silently and the copy
                    // repeats the whole install; a refused UAC prompt falls through to the error
                    // box.
                    if (YoneticiOlarakYenidenBaslat())
                    {
                        pencere.Kapat();
                        return;
                    }
                }

                // The window is hidden so the message box is the only visible UI while the error
                // is shown.
                pencere.Hide();
                MessageBox.Show(
                    KurPencere.S("InstallFailed", ex.Message + "\r\n(Günlük: " + LogYolu + ")"),
                    KurPencere.S("Title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                pencere.Kapat();
            }
        };

        // Blocks until the window closes.
        Application.Run(pencere);
    }

    private static void GunlukYaz(string mesaj)
    {
        try
        {
            // Each line gets a local timestamp with milliseconds and is appended as UTF-8.
            lock (LogKilit)
                File.AppendAllText(LogYolu, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {mesaj}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { /* günlük tutma hata yolunu bozmamalı */ }
    }

    /// <summary>
    /// Any failure to read the token counts as non-admin, which leaves Main's elevated retry
    /// possible.
    /// </summary>
    private static bool YoneticiMi()
    {
        try
        {
            using var kimlik = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(kimlik).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true only when Process.Start returned a process; a refused UAC prompt throws and is
    /// logged, giving false.
    /// </summary>
    private static bool YoneticiOlarakYenidenBaslat()
    {
        try
        {
            string? yol = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(yol))
                return false;

            var process = Process.Start(new ProcessStartInfo
            {
                FileName = yol,
                Arguments = "--elevated-auto",
                UseShellExecute = true,
                Verb = "runas", // tek UAC penceresi
                WorkingDirectory = Path.GetDirectoryName(yol) ?? Environment.CurrentDirectory,
            });
            GunlukYaz($"Yükseltilmiş kurulum süreci başlatıldı (pid={process?.Id}).");
            return process is not null;
        }
        catch (Exception ex)
        {
            GunlukYaz("Yönetici olarak yeniden başlatma başarısız/reddedildi: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// RentaZa ve oturum ajanı çalışıyorsa önce servis durdurulur, ardından
    /// açık RentaZa / RentaZaAgent süreçleri kapatılır.
    /// </summary>
    private static void OncekiSurecleriKapat(KurPencere pencere)
    {
        // On a fresh install nothing is running and this returns at once; SurecVarMi ignores this
        // installer's own process.
        if (!(SurecVarMi("RentaZa") || SurecVarMi("RentaZaAgent")
            || ServisCalisiyor()))
            return;

        pencere.Durum(KurPencere.S("StoppingProcesses"));
        GunlukYaz("Açık RentaZa süreçleri / servisi durduruluyor…");
        if (ServisCalisiyor())
        {
            // If sc stop returns non-zero, the stop is requested through the file-based agent
            // channel; then the state is polled every 300 ms up to 20 times, about 6 seconds.
            var stop = ScCalistir("stop RentaZaAgent", 10_000);
            if (stop.exit != 0) OtoriteServisKontrol("stop");
            for (int i = 0; i < 20 && ServisCalisiyor(); i++) Thread.Sleep(300);
        }
        // Both process names are ended whether or not the service stopped, and a 350 ms pause
        // follows before Kur touches the files.
        SurecleriSonlandir("RentaZa");
        SurecleriSonlandir("RentaZaAgent");
        Thread.Sleep(350);
    }

    /// <summary>
    /// Reading Id can throw for a process that already exited, and such a process is ignored; every
    /// Process object is disposed.
    /// </summary>
    private static bool SurecVarMi(string ad)
    {
        bool varMi = false;
        foreach (var p in Process.GetProcessesByName(ad))
        {
            try { if (p.Id != Environment.ProcessId) varMi = true; }
            catch { }
            finally { p.Dispose(); }
        }
        return varMi;
    }

    private static void SurecleriSonlandir(string ad)
    {
        // A process whose image path equals this installer's path is skipped, so other copies of
        // the installer are left running; if MainModule cannot be read, yol stays null and the
        // process is still ended.
        string hedefYol = Environment.ProcessPath ?? "";
        foreach (var p in Process.GetProcessesByName(ad))
        {
            try
            {
                if (p.Id == Environment.ProcessId) continue;
                string? yol = null;
                try { yol = p.MainModule?.FileName; } catch { /* erişim reddi */ }
                if (yol is not null && string.Equals(yol, hedefYol, StringComparison.OrdinalIgnoreCase))
                    continue;
                GunlukYaz($"Süreç kapatılıyor: {ad} (pid={p.Id}, yol={yol ?? "?"})");
                // A polite window close is tried first with 800 ms to exit; if the process is
                // still alive, its whole tree is killed and awaited for up to 5 seconds.
                try { if (p.CloseMainWindow()) p.WaitForExit(800); }
                catch { /* pencere yok; zorla sonlanacak */ }
                if (!p.HasExited)
                {
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(5_000);
                }
            }
            catch (Exception ex)
            {
                GunlukYaz($"Süreç kapatılamadı ({ad}, pid={p.Id}): {ex.Message}");
            }
            finally { p.Dispose(); }
        }
    }

    private static void Kur(KurPencere pencere)
    {
        // Leftovers are cleaned both before and after extraction; the old main exe is removed or
        // renamed aside before any entry is written.
        Directory.CreateDirectory(InstallDir);
        EskiArtiklariTemizle(InstallDir);

        // Eski ana uygulama dosyasını sil ya da kilitliyse kenara çek.
        if (File.Exists(MainExe))
            GuvenliEskiyeTasiVeyaSil(MainExe);

        // A missing resource throws InvalidOperationException, which is reported as a failure but
        // never triggers the elevated retry.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip")
            ?? throw new InvalidOperationException("Kurulum paketi (app.zip) bulunamadı.");
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        // Ana uygulama en son çıkarılır.
        var girisler = zip.Entries
            .OrderBy(e => string.Equals(e.FullName, "RentaZa.exe", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ToList();
        // OrderBy is stable, so entries keep archive order except that RentaZa.exe moves to the
        // end; toplam also counts directory entries.
        int toplam = girisler.Count, sayac = 0;
        GunlukYaz($"app.zip açılıyor: toplam {toplam} girdi.");
        foreach (var giris in girisler)
        {
            string hedef = Path.GetFullPath(Path.Combine(InstallDir, giris.FullName));
            // The entry's full path must stay under InstallDir, so names such as "..\x" that
            // resolve outside it are skipped. Skipped entries do not advance the counter, so
            // progress may stop short of 100 until Main sets it after this stage.
            if (!hedef.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase))
                continue; // path traversal koruması

            // An empty Name marks a directory entry (FullName ends with a separator); it only
            // creates the folder and does not advance sayac.
            if (string.IsNullOrEmpty(giris.Name))
            {
                Directory.CreateDirectory(hedef);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
            // Doğrudan üstüne yazmak yerine önce geçici dosyaya yaz, sonra hedefe taşı.
            GuvenliDosyaCikar(giris, hedef);
            sayac++;
            // Integer percentage: with 40 entries, the 3rd file gives 300/40 = 7; Math.Max avoids
            // division by zero for an empty archive.
            pencere.Ilerleme(sayac * 100 / Math.Max(1, toplam));
            pencere.Dosya(sayac, toplam, giris.FullName);
        }

        // Runs before the final cleanup; the IOException it throws can lead Main to the elevated
        // retry.
        KurulumDogrula();
        EskiArtiklariTemizle(InstallDir);

        GunlukYaz($"Dosya çıkarma ve doğrulama tamamlandı ({sayac}/{toplam}).");
    }

    /// <summary>Zip girdisini önce geçici dosyaya yaz, sonra hedefin üstüne taşı.</summary>
    private static void GuvenliDosyaCikar(ZipArchiveEntry giris, string hedef)
    {
        // The temp name carries this process id, for example "RentaZa.dll.tmp_1234", and the
        // ".tmp_" marker lets EskiArtiklariTemizle remove it later.
        string tmp = hedef + ".tmp_" + Environment.ProcessId;
        Exception? son = null;

        // Up to 8 tries, sleeping 120 ms times the attempt after each failure; if all fail, the
        // total wait is 120 × (1+…+8) = 4320 ms.
        for (int deneme = 1; deneme <= 8; deneme++)
        {
            try
            {
                if (File.Exists(tmp)) { SaltOkunurKaldir(tmp); File.Delete(tmp); }
                giris.ExtractToFile(tmp, overwrite: true);
                son = null;
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                son = ex;
                Thread.Sleep(120 * deneme); // AV/önbellek kısa süre tutar
            }
        }
        if (son != null)
            throw new IOException("Geçici dosya yazılamadı (" + Path.GetFileName(hedef) + "): " + son.Message, son);

        // Up to 10 tries; from the second failure on, a locked target is deleted or renamed aside
        // and the move is retried at once, otherwise it sleeps 150 ms times the attempt.
        for (int deneme = 1; deneme <= 10; deneme++)
        {
            try
            {
                if (File.Exists(hedef)) SaltOkunurKaldir(hedef);
                File.Move(tmp, hedef, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                son = ex;

                // Kilitli dosyayı kenara çekip yeniyi doğrudan hedefe yerleştir.
                if (deneme >= 2 && File.Exists(hedef) && GuvenliEskiyeTasiVeyaSil(hedef))
                {
                    try { File.Move(tmp, hedef, overwrite: true); return; }
                    catch (Exception ex2) { son = ex2; }
                }

                Thread.Sleep(150 * deneme);
            }
        }

        // Son çare: geçici dosyayı sil ve hata ver.
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        // Reached only after all 10 moves failed; son holds the last error.
        throw new IOException(
            "Dosya güncellenemedi (" + Path.GetFileName(hedef) + "): " + son?.Message, son);
    }

    /// <summary>
    /// Only the ReadOnly bit is cleared and other attributes are kept; errors are ignored because
    /// the delete or move that follows reports its own.
    /// </summary>
    private static void SaltOkunurKaldir(string yol)
    {
        try
        {
            var attrs = File.GetAttributes(yol);
            if ((attrs & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(yol, attrs & ~FileAttributes.ReadOnly);
        }
        catch { }
    }

    /// <summary>Silmek olmayınca kilitli dosyayı benzersiz .eski_ adına taşı.</summary>
    private static bool GuvenliEskiyeTasiVeyaSil(string yol)
    {
        // Delete is tried first and a rename only if it fails; false means both failed, and the
        // caller then keeps retrying.
        try
        {
            SaltOkunurKaldir(yol);
            File.Delete(yol);
            return true;
        }
        catch { }

        try
        {
            // The suffix joins the low 20 bits of the tick count with a random value from 100 to
            // 998, for example "RentaZa.exe.eski_52817_431"; ".eski_" lets later cleanup find the
            // file.
            string alternatif = yol + ".eski_" + (Environment.TickCount64 & 0xFFFFF) + "_" + Random.Shared.Next(100, 999);
            File.Move(yol, alternatif);
            GunlukYaz("Kilitli dosya kenara taşındı: " + Path.GetFileName(yol) + " -> " + Path.GetFileName(alternatif));
            return true;
        }
        catch (Exception ex)
        {
            GunlukYaz("Kilitli dosya taşınamadı (" + Path.GetFileName(yol) + "): " + ex.Message);
            return false;
        }
    }

    /// <summary>Önceki başarısız güncellemelerden kalan .eski_/.tmp_ artıklarını temizle.</summary>
    private static void EskiArtiklariTemizle(string klasor)
    {
        // Files that are still locked stay in place and are tried again on the next run; an
        // enumeration error ends the whole scan silently.
        try
        {
            foreach (var dosya in Directory.EnumerateFiles(klasor, "*", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(dosya);
                if (name.Contains(".eski_", StringComparison.OrdinalIgnoreCase)
                    || name.Contains(".tmp_", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".new", StringComparison.OrdinalIgnoreCase))
                {
                    try { SaltOkunurKaldir(dosya); File.Delete(dosya); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Core files that must exist, with non-zero length, directly under InstallDir after
    /// extraction.
    /// </summary>
    private static readonly string[] ZorunluDosyalar =
    {
        "RentaZa.exe", "RentaZa.dll", "RentaZa.Core.dll", "RentaZa.runtimeconfig.json",
        "RentaZaAgent.exe", "RentaZaAgent.dll",
        "WindowsBase.dll", "PresentationCore.dll", "PresentationFramework.dll",
        "wpfgfx_cor3.dll", "coreclr.dll",
    };

    /// <summary>Çıkarma sonrası çekirdek dosyaları eksikse kurulumu net hatayla bitir
    /// (sessiz başarı + çalışmayan uygulama yerine).</summary>
    private static void KurulumDogrula()
    {
        // Checks only existence and size, not content; the first missing or empty file stops the
        // install.
        foreach (var ad in ZorunluDosyalar)
        {
            var fi = new FileInfo(Path.Combine(InstallDir, ad));
            if (!fi.Exists || fi.Length <= 0)
                throw new IOException(
                    "Kurulum doğrulaması başarısız: '" + ad + "' eksik veya bozuk.");
        }
    }

    /// <summary>
    /// Does nothing without the agent exe; an existing service is only started if it is not
    /// running, and only a missing service triggers --install.
    /// </summary>
    private static void ServisKur(KurPencere pencere)
    {
        string ajan = Path.Combine(InstallDir, "RentaZaAgent.exe");
        if (!File.Exists(ajan)) return;

        if (ServisKurulu())
        {
            if (!ServisCalisiyor())
            {
                GunlukYaz("Mevcut RentaZaAgent servisi yeniden başlatılıyor…");
                if (ScCalistir("start RentaZaAgent", 10_000).exit != 0) OtoriteServisKontrol("start");
            }
            return;
        }

        pencere.Durum(KurPencere.S("Service"));
        try
        {
            // The agent installs itself elevated through runas; a wait over 90 seconds returns
            // without logging an exit code, and a refused prompt is logged but leaves the install
            // successful.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = ajan,
                Arguments = "--install",
                UseShellExecute = true,
                Verb = "runas", // servis kurulumu yönetici izni gerektirir
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = InstallDir,
            });
            if (p is null || !p.WaitForExit(90_000))
                return;
            GunlukYaz($"RentaZaAgent --install tamamlandı (çıkış={p.ExitCode}).");
        }
        catch (Exception ex)
        {
            GunlukYaz("RentaZaAgent --install atlandı/reddedildi: " + ex.Message);
        }
    }

    /// <summary>Ortak ayar klasörünü önceden oluştur.</summary>
    private static void AyarKlasorunuOnceOlustur()
    {
        try
        {
            // ProgramData\RentaZa is created ahead of time; any failure is ignored.
            Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RentaZa"));
        }
        catch { }
    }

    /// <summary>
    /// Standard output and then standard error are read to the end before the wait; -1 means the
    /// start failed, an exception occurred or sc was still running after bekleMs.
    /// </summary>
    private static (int exit, string cikti) ScCalistir(string argumanlar, int bekleMs = 10_000)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = argumanlar,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return (-1, "");
            string cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(bekleMs);
            return (p.HasExited ? p.ExitCode : -1, cikti);
        }
        catch { return (-1, ""); }
    }

    private static bool ServisKurulu()
    {
        var (exit, cikti) = ScCalistir("query RentaZaAgent", 5_000);
        // Exit code 0 plus a STATE line counts as installed; ServisCalisiyor reads the same query
        // output but needs RUNNING.
        return exit == 0 && cikti.Contains("STATE", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ServisCalisiyor()
    {
        var (exit, cikti) = ScCalistir("query RentaZaAgent", 5_000);
        return exit == 0 && cikti.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Dosya tabanlı ajan isteği; ajan canlıysa RentaZaAgent başlat/durdur.</summary>
    private static bool OtoriteServisKontrol(string islem)
    {
        try
        {
            // File channel to a separate agent; it is used only if agent.alive was written within
            // the last 30 seconds.
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "OTORITE", "exec");
            string canli = Path.Combine(dir, "agent.alive");
            if (!File.Exists(canli)
                || (DateTime.UtcNow - File.GetLastWriteTimeUtc(canli)).TotalSeconds > 30)
                return false;

            string req = Path.Combine(dir, "svc-ctl.req");
            string res = Path.Combine(dir, "svc-ctl.res");
            // An old response is deleted first, so only a response written after this request is
            // read.
            try { if (File.Exists(res)) File.Delete(res); } catch { }
            // The request has two lines: the operation ("stop" or "start") and then the service
            // name.
            File.WriteAllText(req, islem + "\r\nRentaZaAgent");
            // Polls every 200 ms, 30 times (about 6 seconds), until the request file is gone and a
            // response exists; true only if the response starts with "ok". Both callers ignore the
            // result.
            for (int i = 0; i < 30; i++)
            {
                Thread.Sleep(200);
                if (!File.Exists(req) && File.Exists(res))
                    return File.ReadAllText(res).Trim().StartsWith("ok",
                        StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { }
        return false;
    }

    /// <summary>Ayarlar > Uygulamalar > Yüklü uygulamalar kaydı.</summary>
    private static void KaldirmaKaydiYaz()
    {
        try
        {
            // Written under HKCU, so no admin rights are needed; the uninstall strings run the
            // main exe with --uninstall, plus --quiet for the silent form.
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RentaZa");
            if (key is null) return;
            key.SetValue("DisplayName", "RentaZa");
            // Drops any "+…" suffix from ProductVersion, for example "1.2.3+abc" becomes "1.2.3".
            key.SetValue("DisplayVersion", Application.ProductVersion.Split('+')[0]);
            key.SetValue("Publisher", "TaldaVo Bilişim");
            key.SetValue("DisplayIcon", MainExe + ",0");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("UninstallString", "\"" + MainExe + "\" --uninstall");
            key.SetValue("QuietUninstallString", "\"" + MainExe + "\" --uninstall --quiet");
            key.SetValue("URLInfoAbout", "https://product.example");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>rentaza:// protokolü — bağlantılar kurulu RentaZa'u açar.</summary>
    private static void ProtokolKaydiYaz()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\rentaza");
            if (key is null) return;
            key.SetValue("", "URL:RentaZa");
            // The empty "URL Protocol" value marks the class as a URL handler; %1 passes the whole
            // link as one quoted argument.
            key.SetValue("URL Protocol", "");
            using var komut = key.CreateSubKey(@"shell\open\command");
            komut?.SetValue("", "\"" + MainExe + "\" \"%1\"");
        }
        catch { }
    }

    /// <summary>Başlat menüsü + masaüstü kısayolu (WScript.Shell COM ile).</summary>
    private static void KisayolOlustur()
    {
        try
        {
            // WScript.Shell is reached by late binding; if it cannot be created, no shortcut is
            // made.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            object shell = Activator.CreateInstance(shellType)!;

            // Shortcuts go to the user's desktop and the Start menu Programs folder.
            string[] konumlar =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            };
            foreach (var klasor in konumlar)
            {
                string yol = Path.Combine(klasor, "RentaZa.lnk");
                // late binding IWshShell COM çağrısı
                var kisayol = shellType.InvokeMember("CreateShortcut",
                    BindingFlags.InvokeMethod, null, shell, new object[] { yol });
                var t = kisayol!.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, kisayol, new object[] { MainExe });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, kisayol, new object[] { InstallDir });
                t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, kisayol, new object[] { MainExe + ",0" });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, kisayol, new object[] { KurPencere.S("ShortcutDesc") });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, kisayol, Array.Empty<object>());
            }
        }
        catch { /* kısayol olmadan da kurulum tamam */ }
    }
}
