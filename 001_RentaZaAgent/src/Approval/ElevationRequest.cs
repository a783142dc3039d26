/*
 * Asks the local user, through a modal, topmost dialog on its own STA thread, whether to grant
 * administrator rights, and then acts on the answer. Iste is the automatic path: it is throttled
 * to once a minute and stays silent after a refusal. IsteManuel clears that refusal. Both claim
 * the _calisiyor flag and run Sor on a pool thread. Sor shows the dialog built by PencereKur
 * through PencereGoster, records a "No" in _reddedildi and calls Yukselt on "Yes". Yukselt first
 * tries RemoteElevation's in-place UAC upgrade; if that neither succeeds nor is cancelled, it
 * relaunches the executable with the "runas" verb and ends this process.
 */
using RentaZa.Agent.Desktop;
using RentaZa.Agent.Diagnostics;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RentaZa.Agent.Approval;

/// <summary>
/// Bu bilgisayardaki kullanıcıdan yönetici yetkisi için onay ister. Onay verilirse önce
/// oturum koparılmadan yerinde UAC yükseltmesi denenir; olmazsa süreç "runas" ile yönetici
/// olarak yeniden başlatılır ve bu süreç kapanır. Bir istem açıkken bir daha sorulmaz,
/// ret sonrası da kapatmaya kadar susar.
/// </summary>
public static class ElevationRequest
{
    /// <summary>Yeniden başlatmadan önce çağrılır: pencere kapatılır, süreç kapanışa hazırlanır.</summary>
    public static Action? KapatmaIstegi;

    /// <summary>Karşı tarafa olay bildirir (olay adı, mesaj).</summary>
    public static Func<string, string, Task>? Bilgilendir;

    // Kullanıcının verdiği "hayır" kapatmaya kadar geçerli.
    private static bool _reddedildi;

    // Bir istem açıkken ikinci istem gösterilmesin.
    private static int _calisiyor;

    // Son soru ne zaman soruldu — aynı pencere art arda açılmasın diye.
    private static long _sonSoruTick;
    /// <summary>
    /// One minute, compared in Iste against differences of Environment.TickCount64.
    /// </summary>
    private const long TekrarSormaAraligiMs = 60_000;

    /// <summary>Açık penceredeki istemi kapatır (Evet/Hayır yanıtı olmadan).</summary>
    public static void IptalEt()
    {
        // Read once into a local, because PencereGoster's finally block may set the field to null
        // at any moment; BeginInvoke runs Close on the dialog's own thread, and any exception
        // there is ignored.
        var form = _acikPencere;
        if (form is null) return;
        try { form.BeginInvoke(() => { try { form.Close(); } catch { } }); } catch { }
    }
    // Açık olan istem penceresi (form iş parçacığı atama yapar, IptalEt okur).
    private static volatile Form? _acikPencere;

    /// <summary>Yetki istemi teknik olarak uygulanabilir mi (ret dikkate alınmadan)?</summary>
    public static bool TeknikUygulanabilir()
    {
        // Returns true only while RemoteElevation.UacHazirMi() reports false.
        return !RemoteElevation.UacHazirMi();
    }

    /// <summary>Ret hafızası ile teknik uygunluğun birleşik kararı.</summary>
    public static bool Uygulanabilir() => !_reddedildi && TeknikUygulanabilir();

    /// <summary>Elle tetiklenen yetki isteği: önceki reddi sıfırlar ve pencereyi açar.
    /// Zaten açık bir istem varsa onu öne getirir.</summary>
    public static bool IsteManuel()
    {
        // The manual path checks only the technical condition, so neither an earlier refusal nor
        // the one-minute throttle stops it.
        if (!TeknikUygulanabilir()) return false;
        _reddedildi = false;
        // Exchange stores 1 and returns the old value; an old value of 1 means a prompt is already
        // running, so none is started and the call still reports true.
        if (Interlocked.Exchange(ref _calisiyor, 1) == 1)
        {
            // Aynı anda iki pencere açılmasın; var olanı öne getir.
            if (_acikPencere is { } acik)
                try { acik.BeginInvoke(() => { try { acik.Activate(); acik.BringToFront(); } catch { } }); } catch { }
            return true;
        }
        // The "__MANUAL__" sentinel makes PencereKur show the manual texts; finally releases the
        // flag even when Sor throws.
        _ = Task.Run(() =>
        {
            try { Sor("__MANUAL__"); }
            catch (Exception e) { CaptureLog.Write("Manuel yetki isteği hatası: " + e.Message.Split('\n')[0]); }
            finally { Volatile.Write(ref _calisiyor, 0); }
        });
        return true;
    }

    public static void Iste(string engelleyenUygulama)
    {
        if (!Uygulanabilir()) return;

        long simdi = Environment.TickCount64;
        // A zero tick means nothing has been asked yet. Example: last asked at 100000, a call at
        // 130000 gives 30000 < 60000 and returns; a call at 160000 goes on.
        if (_sonSoruTick != 0 && simdi - _sonSoruTick < TekrarSormaAraligiMs) return;
        // The throttle is checked before the flag is claimed, so a throttled call leaves the flag
        // untouched.
        if (Interlocked.Exchange(ref _calisiyor, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try { Sor(engelleyenUygulama); }
            catch (Exception e) { CaptureLog.Write("Yetki isteği hatası: " + e.Message.Split('\n')[0]); }
            finally { Volatile.Write(ref _calisiyor, 0); }
        });
    }

    private static void Sor(string engelleyenUygulama)
    {
        // Stamped when the dialog opens, manual prompts included, so any prompt also holds back
        // automatic ones for the next minute.
        _sonSoruTick = Environment.TickCount64;
        var cevap = PencereGoster(engelleyenUygulama);
        if (cevap == Cevap.Hayir)
        {
            // Only an explicit "No" is remembered; IsteManuel is the only place that clears it.
            _reddedildi = true;
            CaptureLog.Write($"Yetki isteği: kullanıcı REDDETTİ — engelleyen='{engelleyenUygulama}'.");
            try
            {
                Bilgilendir?.Invoke("elevation-denied", "Karşı taraftaki kullanıcı yönetici yetkisi vermedi.");
            }
            catch { }
        }
        else if (cevap == Cevap.Evet)
        {
            Yukselt();
        }
        else
        {
            // Yok means the form closed without a button, for example through IptalEt or because
            // the dialog failed to open.
            CaptureLog.Write("Yetki isteği: yanıt alınmadı (istem kapandı) — kalıcı ret sayılmadı.");
        }
    }

    private enum Cevap { Yok, Evet, Hayir }

    // Pencere kendi STA iş parçacığında modal açılır; kapanana kadar beklenir.
    private static Cevap PencereGoster(string engelleyenUygulama)
    {
        // Written on the dialog thread by the callback and read only after bitti.Wait returns.
        var sonuc = Cevap.Yok;
        var bitti = new ManualResetEventSlim(false);
        // WinForms dialogs need an STA thread, and pool threads are MTA, so a dedicated thread is
        // created.
        var thread = new Thread(() =>
        {
            Form? form = null;
            try
            {
                form = PencereKur(engelleyenUygulama, c => sonuc = c);
                // Published so that IptalEt and IsteManuel can reach the open dialog.
                _acikPencere = form;
                form.ShowDialog();
            }
            catch (Exception e)
            {
                CaptureLog.Write("Yetki penceresi gösterilemedi: " + e.Message.Split('\n')[0]);
            }
            finally
            {
                _acikPencere = null;
                try { form?.Dispose(); } catch { }
                // Signalled last, so the waiting caller sees the final sonuc after cleanup.
                bitti.Set();
            }
        })
        {
            // As a background thread, an open prompt does not keep the process alive.
            IsBackground = true,
            Name = "RentaZaYetkiIstemi",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the calling pool thread until the dialog thread finishes, whatever the outcome.
        bitti.Wait();
        return sonuc;
    }

    private static Form PencereKur(string engelleyenUygulama, Action<Cevap> cevapla)
    {
        // Both sentinels get the manual texts and no reason; any other value gets the generic text
        // when blank, otherwise the named text.
        bool manuel = engelleyenUygulama == "__MANUAL__" || engelleyenUygulama == "__UAC__";
        string neden = manuel
            ? ""
            : string.IsNullOrWhiteSpace(engelleyenUygulama)
                ? AjanDil.T("Elev_WindowGeneric")
                : AjanDil.T("Elev_WindowNamed", engelleyenUygulama);

        var arka = Color.FromArgb(14, 18, 28);
        var metin = Color.FromArgb(232, 236, 244);

        // With ControlBox off there is no close button, so only the two buttons or IptalEt close
        // the dialog.
        var form = new Form
        {
            Text = AjanDil.T("Elev_Title"),
            Width = 560,
            Height = 340,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ControlBox = false,
            TopMost = true,
            ShowInTaskbar = true,
            BackColor = arka,
            ForeColor = metin,
            Font = new Font("Segoe UI", 9.75f),
        };

        var baslik = new Label
        {
            Text = AjanDil.T(manuel ? "Elev_HeaderManual" : "Elev_Header"),
            Dock = DockStyle.Top,
            Height = 46,
            ForeColor = Color.FromArgb(245, 158, 11),
            BackColor = Color.FromArgb(10, 13, 22),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
        };

        var govde = new Label
        {
            Text = manuel ? AjanDil.T("Elev_BodyManual") : AjanDil.T("Elev_Body", neden),
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 12, 16, 8),
            ForeColor = metin,
        };

        var alt = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            BackColor = Color.FromArgb(10, 13, 22),
        };

        var btnHayir = new Button
        {
            Text = AjanDil.T("Elev_No"),
            Width = 130,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            ForeColor = metin,
            BackColor = Color.FromArgb(37, 44, 58),
        };
        var btnEvet = new Button
        {
            Text = AjanDil.T("Elev_Yes"),
            Width = 190,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(22, 163, 74),
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
        };
        btnHayir.FlatAppearance.BorderColor = Color.FromArgb(58, 77, 119);
        btnEvet.FlatAppearance.BorderColor = Color.FromArgb(22, 163, 74);

        void Yerlestir()
        {
            // Right-aligns the buttons. In a 540-pixel panel, Evet sits at 540-190-16=334 and
            // Hayir at 334-130-10=194.
            btnEvet.Location = new Point(alt.ClientSize.Width - btnEvet.Width - 16, 12);
            btnHayir.Location = new Point(btnEvet.Left - btnHayir.Width - 10, 12);
        }
        alt.Resize += (_, __) => Yerlestir();
        // The answer is recorded before Close, so it is in place when ShowDialog returns.
        btnEvet.Click += (_, __) => { cevapla(Cevap.Evet); form.Close(); };
        btnHayir.Click += (_, __) => { cevapla(Cevap.Hayir); form.Close(); };

        alt.Controls.Add(btnEvet);
        alt.Controls.Add(btnHayir);
        // govde is added first, so under WinForms dock ordering the Fill label takes only the
        // space left by the header and the bottom panel.
        form.Controls.Add(govde);
        form.Controls.Add(alt);
        form.Controls.Add(baslik);
        // Enter presses Evet.
        form.AcceptButton = btnEvet;
        // Lays the buttons out again once the panel has its final size, then takes focus.
        form.Shown += (_, __) =>
        {
            Yerlestir();
            try { form.Activate(); } catch { }
        };
        return form;
    }

    // Önce oturumu koparmadan yerinde UAC yükseltmesi dener; olmazsa süreci "runas" ile
    // yönetici olarak yeniden başlatır ve bu süreci kapatır.
    private static void Yukselt()
    {
        try
        {
            // Waits synchronously on the async upgrade, blocking this pool thread.
            var (yukseltildi, iptalEdildi) = RemoteElevation.ElevateViaLocalUacInPlaceAsync().GetAwaiter().GetResult();
            if (yukseltildi)
            {
                LocalDesktopChannel.ResetBlocksAfterUpgrade();
                CaptureLog.Write("Yetki isteği: ONAYLANDI — oturum koparılmadan sıcak işçi köprüsüne yükseltildi.");
                try { Bilgilendir?.Invoke("elevation-upgraded", "Yönetici yetkisi etkinleştirildi."); } catch { }
                return;
            }
            // A cancelled UAC window does not set _reddedildi, so automatic prompts may return
            // after the throttle.
            if (iptalEdildi)
            {
                CaptureLog.Write("Yetki isteği: kullanıcı UAC penceresini iptal etti (kalıcı ret sayılmadı).");
                try { Bilgilendir?.Invoke("elevation-denied", "Yönetici yetkisi verilmedi (Windows yetki penceresi iptal edildi)."); } catch { }
                return;
            }
        }
        catch (Exception e)
        {
            // An exception, like a result with neither flag set, falls through to the restart
            // below.
            CaptureLog.Write("Sıcak köprü yükseltmesi beklenmedik hata verdi, yeniden başlatma yedeğine düşülüyor: " + e.Message.Split('\n')[0]);
        }

        string? yol = Environment.ProcessPath;
        if (string.IsNullOrEmpty(yol))
        {
            CaptureLog.Write("Yetki isteği: süreç yolu bulunamadı, yükseltme yapılamadı.");
            return;
        }

        // This process's id is passed after --elevated-restart to the new instance.
        var psi = new ProcessStartInfo
        {
            FileName = yol,
            Arguments = $"--elevated-restart {Environment.ProcessId}",
            UseShellExecute = true,
            Verb = "runas",
        };
        try
        {
            Process.Start(psi);
        }
        catch (Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: kullanıcı UAC penceresinde "Hayır" dedi.
            CaptureLog.Write("Yetki isteği: kullanıcı UAC penceresini iptal etti (kalıcı ret sayılmadı).");
            try { Bilgilendir?.Invoke("elevation-denied", "Yönetici yetkisi verilmedi (Windows yetki penceresi iptal edildi)."); } catch { }
            return;
        }
        catch (Exception e)
        {
            // Any other start failure is stored as a refusal, which stops later automatic prompts.
            _reddedildi = true;
            CaptureLog.Write("Yetki isteği: yükseltilmiş süreç başlatılamadı: " + e.Message.Split('\n')[0]);
            try { Bilgilendir?.Invoke("elevation-failed", "Yönetici yetkisi alınamadı (süreç başlatılamadı)."); } catch { }
            return;
        }

        CaptureLog.Write("Yetki isteği: ONAYLANDI — yönetici süreci başlatıldı, bu süreç kapanıyor.");
        try
        {
            // The notification gets up to 2 seconds; shutdown goes on even if it has not finished.
            var bildirim = Bilgilendir?.Invoke("elevation-restart", "");
            if (bildirim is not null && !bildirim.Wait(2000))
                CaptureLog.Write("Yetki isteği: yeniden başlatma bildirimi 2 sn'de gönderilemedi (yine de devam ediliyor).");
        }
        catch (Exception e)
        {
            CaptureLog.Write("Yetki isteği: bildirim gönderilemedi: " + e.Message.Split('\n')[0]);
        }

        // The window is closed first, and the process exits with code 0 after 4 seconds.
        try { KapatmaIstegi?.Invoke(); } catch { }
        _ = Task.Delay(4000).ContinueWith(_ =>
        {
            try { Environment.Exit(0); } catch { }
        });
    }
}
