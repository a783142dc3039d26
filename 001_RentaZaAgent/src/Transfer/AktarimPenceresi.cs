/*
 * Shows a borderless, topmost window near the bottom-right corner with one card per file transfer,
 * drawn as a progress ring with the name, bytes, speed and remaining time. Callers on any thread
 * report through Basladi, Ilerleme, Bitti and Bekletildi. Those calls change the Satir records in
 * _satirlar under _kilit and pass control work through Calistir to a dedicated STA thread that
 * runs the form's message loop. The first Basladi creates that thread and window, and each
 * visibility refresh leaves a single card shown. A 66 ms flow timer eases each ring toward its
 * byte ratio. Once every row is finished, a 2.5 s close timer clears the rows and hides the
 * window, while the cancel and pause buttons report back through callbacks the host sets
 * beforehand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RentaZa.Agent;
using RentaZa.Agent.Diagnostics;
namespace RentaZa.Agent.Transfer
{
    /// <summary>
    /// Every field is static, so the whole process shares one window; the row dictionary, the
    /// callbacks and the progress numbers are changed under _kilit, and controls are created and
    /// changed through Calistir on the window thread.
    /// </summary>
    internal static class AktarimPenceresi
    {
        /// <summary>
        /// One record per transfer id. The numeric fields are written by caller threads under
        /// _kilit, while Kap and the buttons stay null until SatirKur builds them on the window
        /// thread.
        /// </summary>
        private sealed class Satir
        {
            public string Id = "";
            public string Ad = "";
            /// <summary>
            /// Total size in bytes; zero keeps the ring empty and suppresses the remaining-time
            /// estimate.
            /// </summary>
            public long Toplam;
            /// <summary>
            /// Cumulative bytes moved so far, as reported to Ilerleme rather than a delta; a
            /// successful Bitti sets it to Toplam.
            /// </summary>
            public long Aktarilan;
            /// <summary>
            /// Picks the blue colour and down arrow when true, or the green colour and up arrow
            /// when false.
            /// </summary>
            public bool Gelen;
            public bool Bitti;
            public bool Basarili;
            /// <summary>
            /// Set by the cancel click; it disables both buttons, blocks the pause toggle and shows
            /// the cancelling text until Bitti arrives.
            /// </summary>
            public bool IptalEdiliyor;
            public bool Beklemede;
            /// <summary>
            /// Result line of a finished card: the message given to Bitti, or the default done or
            /// failed text.
            /// </summary>
            public string? SonucMetni;
            public Panel Kap = null!;
            public IptalSimgesi Iptal = null!;
            public IptalSimgesi Beklet = null!;
            public ToolTip BekletIpucu = null!;
            public ToolTip AdIpucu = null!;
            /// <summary>
            /// Tick of the transfer start; it is reset when Basladi reuses the row.
            /// </summary>
            public long BaslangicTick;
            /// <summary>
            /// SonTick and SonBayt form the last speed sample point; Ilerleme measures the next
            /// speed against them.
            /// </summary>
            public long SonTick;
            public long SonBayt;
            /// <summary>
            /// Smoothed bytes per second; 0 means no sample has been taken yet, and that also hides
            /// the speed and remaining time.
            /// </summary>
            public double HizBps;
            /// <summary>
            /// Eased fill ratio in 0..1 that the flow timer moves toward Aktarilan/Toplam while the
            /// transfer runs; a finished card draws an empty ring and does not read it.
            /// </summary>
            public double CizilenOran;
        }

        /// <summary>
        /// Small round owner-drawn button with four looks, chosen by the constructor flags and
        /// checked in this order: pause/resume, list arrow, minimize dash, and otherwise a cross.
        /// </summary>
        private sealed class IptalSimgesi : Control
        {
            private bool _uzerinde;
            private readonly bool _kapatma;
            private readonly bool _kucult;
            private readonly bool _beklet;
            private readonly bool _liste;
            /// <summary>
            /// Flips the glyph: in pause mode true shows a play triangle, and in list mode it turns
            /// the arrow upward.
            /// </summary>
            public bool Beklemede;
            public IptalSimgesi(bool kapatma, bool kucult = false, bool beklet = false, bool liste = false)
            {
                _kapatma = kapatma;
                _kucult = kucult;
                _beklet = beklet;
                _liste = liste;
                // User painting with double buffering and a transparent back colour lets the round
                // button sit over the drawn card without flicker.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
                BackColor = Color.Transparent;
                Cursor = Cursors.Hand;
                TabStop = false;
            }
            /// <summary>
            /// The hover flag drives the colours in OnPaint, so each enter and leave triggers a
            /// repaint.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { _uzerinde = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _uzerinde = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Width-1 and Height-1 keep the ellipse outline inside the control's last pixel
                // row and column.
                var daire = new Rectangle(0, 0, Width - 1, Height - 1);
                // Yan yana çubuklar (▐▐) → duraklat; oynatma oku (▶) → devam.
                if (_beklet)
                {
                    var arkaPlan = !Enabled ? Color.FromArgb(34, 42, 60)
                        : _uzerinde ? Color.FromArgb(34, 50, 74) : Color.FromArgb(24, 143, 160, 188);
                    var cizgi = !Enabled ? Color.FromArgb(90, 102, 124)
                        : _uzerinde ? Color.FromArgb(234, 240, 248) : Color.FromArgb(143, 160, 188);
                    using (var a = new SolidBrush(arkaPlan)) g.FillEllipse(a, daire);
                    if (Beklemede)
                    {
                        // Sağa bakan ▶ (üçgen ikonu).
                        float solUc = Width * 0.38f, ustY = Height * 0.30f, altY = Height * 0.70f, sagUc = Width * 0.68f;
                        using var ucgen = new SolidBrush(cizgi);
                        g.FillPolygon(ucgen, new PointF[] { new PointF(solUc, ustY), new PointF(solUc, altY), new PointF(sagUc, (ustY + altY) / 2) });
                    }
                    else
                    {
                        using var kalem = new Pen(cizgi, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                        float ustY = Height * 0.33f, altY = Height * 0.67f;
                        g.DrawLine(kalem, Width * 0.40f, ustY, Width * 0.40f, altY);
                        g.DrawLine(kalem, Width * 0.60f, ustY, Width * 0.60f, altY);
                    }
                    return;
                }
                if (_liste)
                {
                    // Aşağı/yukarı ok simgesi: liste açık mı kapalı mı gösterir.
                    var arkaPlan = _uzerinde ? Color.FromArgb(34, 50, 74) : Color.FromArgb(24, 143, 160, 188);
                    var cizgi = _uzerinde ? Color.FromArgb(234, 240, 248) : Color.FromArgb(143, 160, 188);
                    using (var a = new SolidBrush(arkaPlan)) g.FillEllipse(a, daire);
                    using var kalem = new Pen(cizgi, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    float solX = Width * 0.30f, sagX = Width * 0.50f;
                    // With Beklemede set, the two strokes run from 60% height at the sides up to
                    // 42% at the centre, forming an upward chevron; otherwise they form a downward
                    // one.
                    float ustY = Beklemede ? Height * 0.60f : Height * 0.42f;
                    float altY = Beklemede ? Height * 0.42f : Height * 0.60f;
                    g.DrawLine(kalem, solX, ustY, sagX, altY);
                    g.DrawLine(kalem, Width - solX, ustY, sagX, altY);
                    return;
                }
                if (_kucult)
                {
                    // ─ simgesi: pencereyi küçültür.
                    var arkaPlan = _uzerinde ? Color.FromArgb(34, 50, 74) : Color.FromArgb(24, 143, 160, 188);
                    var cizgi = _uzerinde ? Color.FromArgb(234, 240, 248) : Color.FromArgb(143, 160, 188);
                    using (var a = new SolidBrush(arkaPlan)) g.FillEllipse(a, daire);
                    using var kalem = new Pen(cizgi, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    // The dash lies at 60% of the height and is inset 32% of the width from each
                    // side.
                    float x = Height * 0.60f, yan = Width * 0.32f;
                    g.DrawLine(kalem, yan, x, Width - yan, x);
                    return;
                }
                // In cross mode, _kapatma only changes the idle background alpha (30 against 46);
                // a disabled button is grey and a hovered one is solid red.
                var bg = !Enabled ? Color.FromArgb(42, 51, 70)
                    : _uzerinde ? Color.FromArgb(220, 38, 38) : Color.FromArgb(_kapatma ? 30 : 46, 239, 68, 68);
                var cx = !Enabled ? Color.FromArgb(107, 119, 140)
                    : _uzerinde ? Color.White : Color.FromArgb(243, 139, 139);
                using (var a = new SolidBrush(bg)) g.FillEllipse(a, daire);
                // The faint red outline appears only while idle and enabled; a hovered button is
                // already solid red.
                if (!_uzerinde && Enabled)
                    using (var p = new Pen(Color.FromArgb(90, 239, 68, 68))) g.DrawEllipse(p, daire);
                using var kalem2 = new Pen(cx, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                // On a 30 px button, m is 10.2, so each stroke of the cross spans from 10.2 to
                // 19.8.
                float m = Width * 0.34f;
                g.DrawLine(kalem2, m, m, Width - m, Height - m);
                g.DrawLine(kalem2, Width - m, m, m, Height - m);
            }
        }

        /// <summary>
        /// Guards _satirlar, both callbacks and the progress numbers of each Satir; paint handlers
        /// and timers on the window thread take it as well.
        /// </summary>
        private static readonly object _kilit = new();
        /// <summary>
        /// Rows are keyed by transfer id; only KapanmaTick empties the dictionary, so finished rows
        /// stay in the header totals until then.
        /// </summary>
        private static readonly Dictionary<string, Satir> _satirlar = new();
        /// <summary>
        /// Assigned on the window thread and reset to null when its message loop ends; while it is
        /// null, Calistir drops all queued work.
        /// </summary>
        private static Form? _form;
        private static FlowLayoutPanel? _liste;
        private static Panel? _baslikPanel;
        private static Action<string>? _iptalGeriCagirma;
        private static Action<string, bool>? _bekletGeriCagirma;
        private static System.Windows.Forms.Timer? _kapanmaZamanlayici;
        private static System.Windows.Forms.Timer? _akisZamanlayici;
        private static bool _listeAcik;
        private static IptalSimgesi? _listeDugme;
        private static ToolTip? _listeIpucu;
        private const int KartGenislik = 472;      // tam ortada, kenarlarda eşit boşluk (512-472)/2 = 20
        /// <summary>
        /// Each card is 80 px tall plus an 8 px bottom margin, which is the 88 px per card used by
        /// PencereBoyutunuAyarla.
        /// </summary>
        private const int KartYukseklik = 80;
        /// <summary>
        /// The 56 px header plus the list's 10 px top padding gives the 66 px that
        /// PencereBoyutunuAyarla adds.
        /// </summary>
        private const int BaslikYukseklik = 56;
        private static readonly Color Arka = Color.FromArgb(14, 18, 28);
        private static readonly Color Kart = Color.FromArgb(24, 32, 48);
        private static readonly Color KartKen = Color.FromArgb(39, 51, 74);
        private static readonly Color Yazi = Color.FromArgb(232, 236, 244);
        private static readonly Color Soluk = Color.FromArgb(142, 157, 181);
        private static readonly Color Oluk = Color.FromArgb(35, 45, 66);
        private static readonly Color Gelen = Color.FromArgb(56, 189, 248);
        private static readonly Color Giden = Color.FromArgb(34, 197, 94);
        private static readonly Color Hata = Color.FromArgb(239, 68, 68);
        private static readonly Color Bekleme = Color.FromArgb(245, 158, 11);

        /// <summary>
        /// Süreç yardımcı istemci olarak işaretlendiyse pencere etkileşim denetimine bakılmadan gösterilir.
        /// </summary>
        private static volatile bool _yardimciKip;

        /// <summary>
        /// Each public reporting method checks this first and does nothing when it is false.
        /// </summary>
        private static bool MasaustundeyizMi
        {
            get
            {
                // Yardımcı istemcide ya da etkileşimli oturumda aktarım kartı gösterilir.
                if (_yardimciKip) return true;
                // In a non-interactive process such as a service, no window could be seen, so the
                // window is skipped.
                return Environment.UserInteractive;
            }
        }

        /// <summary>
        /// Süreç oturum 0'da (servis) çalışırken pencerenin gösterilmediğini bir kez günlüğe yazar.
        /// </summary>
        private static void ServisUyarisi()
        {
            // Only the first call writes to the log, so a service that starts many transfers logs
            // the skipped window once.
            if (_servisUyarisiYazildi) return;
            _servisUyarisiYazildi = true;
            CaptureLog.Write("Aktarım penceresi: süreç oturum 0'da (servis) — pencere gösterilmiyor.");
        }

        private static bool _servisUyarisiYazildi;

        /// <summary>
        /// Bu sürecin yardımcı istemci olduğunu işaretler; aktarım penceresi bundan sonra her zaman gösterilir.
        /// </summary>
        public static void YardimciKipiAc() => _yardimciKip = true;

        /// <summary>İptal isteği için çağrılacak geri çağırmayı ayarlar.</summary>
        public static void IptalGeriCagirmasiniAyarla(Action<string> geriCagirma)
        {
            // Taken under _kilit because the click handlers read the callback under the same lock.
            lock (_kilit) _iptalGeriCagirma = geriCagirma;
        }

        /// <summary>Duraklat/devam isteği için çağrılacak geri çağırmayı ayarlar.</summary>
        public static void BekletGeriCagirmasiniAyarla(Action<string, bool> geriCagirma)
        {
            lock (_kilit) _bekletGeriCagirma = geriCagirma;
        }

        /// <summary>
        /// Uzak taraf aktarımı duraklattı ya da sürdürdü — kart buna uyar (yerel düğmeyle aynı kod).
        /// </summary>
        public static void Bekletildi(string id, bool beklet)
        {
            if (!MasaustundeyizMi) return;
            lock (_kilit)
            {
                // Unknown ids and rows that are already finished are ignored.
                if (!_satirlar.TryGetValue(id, out var s) || s.Bitti) return;
                // The state change touches controls, so it runs on the window thread.
                Calistir(() => BekletUygula(s, beklet));
            }
        }

        /// <summary>Duraklat/devam durumunu uygular (yerel düğme tıklamasında da, uzak bayrakta da aynı kod).</summary>
        private static void BekletUygula(Satir s, bool beklet)
        {
            // Does nothing when the state does not change, so a repeated remote flag or a local
            // click that was already applied does not reset the speed sample.
            if (s.Bitti || s.Beklemede == beklet) return;
            s.Beklemede = beklet;
            // Only resuming resets the sample. Otherwise the first sample after a pause would
            // divide the bytes by a time span that includes the pause and show a speed that is too
            // low.
            if (!beklet)
                lock (_kilit)   // Ilerleme aynı alanları kilit altında yazar
                {
                    // Sürdürülünce hızı baştan ölçsün (duraklama süresi hıza katılmasın).
                    s.HizBps = 0;
                    s.SonTick = Environment.TickCount64;
                    s.SonBayt = s.Aktarilan;
                }
            s.Beklet.Beklemede = beklet;
            s.BekletIpucu.SetToolTip(s.Beklet, AjanDil.T(beklet ? "Ft_Resume" : "Ft_Pause"));
            s.Beklet.Invalidate();
            s.Kap.Invalidate();
            _baslikPanel?.Invalidate();
        }

        /// <summary>
        /// Starts or restarts the card for a transfer; on the first call it creates the window
        /// thread.
        /// </summary>
        public static void Basladi(string id, string dosyaAdi, long toplamBayt, bool gelen)
        {
            if (!MasaustundeyizMi) { ServisUyarisi(); return; }
            lock (_kilit)
            {
                // On the first call this can block for up to 3 s while _kilit is held, until the
                // window thread has made the form.
                PencereyiSagla();
                // Aynı kimlikle satır zaten varsa yeni dosya için sıfırlayıp yeniden kullan.
                if (_satirlar.TryGetValue(id, out var mevcut))
                {
                    // The numbers are reset here under the lock, so a Bitti that comes before the
                    // queued card reset is kept.
                    mevcut.Ad = dosyaAdi; mevcut.Toplam = toplamBayt; mevcut.Gelen = gelen;
                    mevcut.Bitti = false; mevcut.Basarili = false; mevcut.IptalEdiliyor = false; mevcut.Beklemede = false;
                    mevcut.SonucMetni = null;
                    mevcut.Aktarilan = 0; mevcut.CizilenOran = 0; mevcut.HizBps = 0; mevcut.SonBayt = 0;
                    mevcut.BaslangicTick = mevcut.SonTick = Environment.TickCount64;
                    // The numbers are already reset under the lock, and only the control work is
                    // queued.
                    Calistir(() => SatirDirilt(mevcut));
                    return;
                }
                var s = new Satir
                {
                    Id = id,
                    Ad = dosyaAdi,
                    Toplam = toplamBayt,
                    Gelen = gelen,
                    BaslangicTick = Environment.TickCount64,
                    SonTick = Environment.TickCount64,
                };
                // The row is added before its card exists; if the window could not be created,
                // Calistir drops SatirKur and the row has no Kap for its whole life.
                _satirlar[id] = s;
                // The card is built, added, given its visibility, and the window is shown, all in
                // a single queued step on the window thread.
                Calistir(() =>
                {
                    SatirKur(s);
                    _liste!.Controls.Add(s.Kap);
                    GorunurlukTazele();
                    _baslikPanel?.Invalidate();
                    PencereyiGoster();
                });
            }
        }

        /// <summary>
        /// Tek kart gösterilir: bitmemiş satırlardan veri aktarmaya başlamış ilki (yoksa ilk bitmemiş);
        /// bitmemiş satır yoksa listedeki son satır.
        /// </summary>
        private static void GorunurlukTazele()
        {
            // Both loops walk the cards in list order. Only cards whose Tag is a Satir count.
            if (_liste == null) return;
            Satir? aktif = null, sonBiten = null;
            foreach (Control k in _liste.Controls)
            {
                if (k.Tag is not Satir s) continue;
                sonBiten = s;                            // listedeki son satır
                if (s.Bitti) continue;
                // İlk aktarılanı tutmaya devam et; hiçbiri aktarılmadıysa ilk bekleyeni göster.
                if (aktif == null || (aktif.Aktarilan == 0 && s.Aktarilan > 0))
                    aktif = s;
            }
            // When every row is finished, the last card in the list stays visible.
            var goster = aktif ?? sonBiten;
            foreach (Control k in _liste.Controls)
                if (k.Tag is Satir s) k.Visible = (s == goster);
            // Each refresh hides the list button again.
            if (_listeDugme != null) _listeDugme.Visible = false;
            PencereBoyutunuAyarla();
        }

        /// <summary>Aynı kimlikle YENİ bir aktarım geldiğinde (sayılar Basladi'da sıfırlandı): eski kartı tekrar kullan.</summary>
        private static void SatirDirilt(Satir s)
        {
            // The tooltip is updated to the new file name.
            s.AdIpucu.SetToolTip(s.Kap, s.Ad);
            // The buttons are brought back after Bitti hid them, and enabled again after a cancel
            // click disabled them.
            s.Iptal.Visible = true; s.Iptal.Enabled = true;
            s.Beklet.Visible = true; s.Beklet.Enabled = true; s.Beklet.Beklemede = false;
            s.BekletIpucu.SetToolTip(s.Beklet, AjanDil.T("Ft_Pause"));
            s.Beklet.Invalidate();
            s.Kap.Invalidate();
            GorunurlukTazele();
            _baslikPanel?.Invalidate();
            PencereyiGoster();
        }

        /// <summary>
        /// aktarilanBayt is the running total for the transfer, not the amount since the last call.
        /// </summary>
        public static void Ilerleme(string id, long aktarilanBayt)
        {
            if (!MasaustundeyizMi) return;
            lock (_kilit)
            {
                if (!_satirlar.TryGetValue(id, out var s) || s.Bitti) return;
                // İlk ilerleme raporunda gösterilecek kart yeniden seçilir.
                bool ilkBaslangic = s.Aktarilan == 0 && aktarilanBayt > 0;
                s.Aktarilan = aktarilanBayt;
                var simdi = Environment.TickCount64;
                var gecen = simdi - s.SonTick;
                // Anlık hızı ortalama ile yumuşat (dalgalanan "kalan süre" okunsun diye).
                if (gecen >= 250)
                {
                    // For example, 2,000,000 new bytes over 500 ms gives 4,000,000 B/s.
                    var anlik = (aktarilanBayt - s.SonBayt) * 1000.0 / gecen;
                    // The first sample is taken as is. After that, 70% old and 30% new are
                    // blended, so a prior 3,000,000 and a new 4,000,000 give 3,300,000 B/s.
                    s.HizBps = s.HizBps <= 0 ? anlik : s.HizBps * 0.7 + anlik * 0.3;
                    s.SonTick = simdi;
                    s.SonBayt = aktarilanBayt;
                }
                if (ilkBaslangic) Calistir(GorunurlukTazele);
            }
        }

        public static void Bitti(string id, bool basarili, string? mesaj = null)
        {
            if (!MasaustundeyizMi) return;
            lock (_kilit)
            {
                // A row that is already finished is not skipped, so a second report replaces its
                // result.
                if (!_satirlar.TryGetValue(id, out var s)) return;
                s.Bitti = true;
                s.Basarili = basarili;
                // A message from the caller overrides the default done or failed text.
                s.SonucMetni = mesaj ?? AjanDil.T(basarili ? "Ft_Done" : "Ft_Failed");
                // Only success snaps the bytes to full. A failure keeps the partial count so the
                // header's batch totals show how far it got.
                if (basarili) s.Aktarilan = s.Toplam;
                Calistir(() =>
                {
                    // The pause and cancel buttons are hidden on a finished card; SatirDirilt
                    // brings them back if the id starts again.
                    s.Iptal.Visible = false;
                    s.Beklet.Visible = false;
                    s.Kap.Invalidate();
                    GorunurlukTazele();
                    _baslikPanel?.Invalidate();
                });
                // This runs while _kilit is still held, so it sees the dictionary as this call
                // left it.
                HepsiBittiyseKapat();
            }
        }

        /// <summary>
        /// Creates the window lazily on its own background thread. If the form is not ready within
        /// the wait, this returns anyway with _form still null, and later Calistir calls are
        /// dropped until a form exists.
        /// </summary>
        private static void PencereyiSagla()
        {
            if (_form != null) return;
            var hazir = new ManualResetEventSlim(false);
            var isParcacigi = new Thread(() =>
            {
                try
                {
                    _form = FormKur();
                    // The handle is made on this thread before the event is set, so Calistir from
                    // any other thread queues to this thread's message loop.
                    _ = _form.Handle;
                    // The event is set only after the handle exists, so the waiting caller never
                    // sees a form that cannot accept BeginInvoke.
                    hazir.Set();
                    // Blocks until the form closes; the finally block then clears _form and _liste
                    // so that the next Basladi builds a new window.
                    Application.Run(_form);
                }
                catch (Exception ex)
                {
                    // Only the first line of the exception message is logged.
                    CaptureLog.Write("Aktarım penceresi açılamadı: " + ex.Message.Split('\n')[0]);
                    // Setting the event on failure as well spares the waiting caller the full 3 s
                    // timeout.
                    hazir.Set();
                }
                finally { _form = null; _liste = null; }
            })
            { IsBackground = true, Name = "RentaZaAktarimPenceresi" };
            // WinForms controls and their message loop require a single-threaded apartment.
            isParcacigi.SetApartmentState(ApartmentState.STA);
            isParcacigi.Start();
            hazir.Wait(3000);
        }

        /// <summary>
        /// Runs on the window thread. It builds the form, the header, the scrolling card list, the
        /// outer border and the flow timer.
        /// </summary>
        private static Form FormKur()
        {
            var f = new Form
            {
                Text = AjanDil.T("Ft_Title"),
                Width = 512,
                Height = 260,                // kart yok: sonradan boyutlanır
                StartPosition = FormStartPosition.Manual,
                // Çerçevesiz (başlık çubuğu yok): kapat/küçült daireleri kendi çizilir.
                FormBorderStyle = FormBorderStyle.None,
                MinimizeBox = false,
                MaximizeBox = false,
                TopMost = true,
                ShowInTaskbar = true,
                BackColor = Arka,
                ForeColor = Yazi,
                Font = new Font("Segoe UI", 9.5F),
            };
            // Falls back to the system application icon when the executable's icon cannot be read.
            f.Icon = RentaZaSimgesi();              // görev çubuğu düğmesinde ve küçülmüş halde
            var baslik = _baslikPanel = BaslikCubugu(f);
            var liste = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(14, 10, 14, 12),
                BackColor = Arka,
            };
            _liste = liste;
            // The fill panel is added before the top-docked header, so the header takes its strip
            // first and the list fills the rest.
            f.Controls.Add(_liste);
            f.Controls.Add(baslik);
            // Çerçevesiz pencere aktarım listesinin boş alanından da sürüklenebilsin.
            PencereSuruklemesiBagla(_liste);
            // Pencerenin çevresine ince bir kenarlık.
            f.Paint += (_, e) =>
            {
                // Drawn at Width-1 and Height-1 so the one-pixel border stays inside the form.
                using var kalem = new Pen(Color.FromArgb(48, 61, 87));
                e.Graphics.DrawRectangle(kalem, 0, 0, f.Width - 1, f.Height - 1);
            };
            // Yumuşatılmış oranı (CizilenOran) hedefe doğru her karede yaklaştırıp yeniden çizdiren
            // zamanlayıcı. Her listede bir timer olmasın diye modül başına TEK zamanlayıcı, pencere ömrü boyunca çalışır.
            _akisZamanlayici = new System.Windows.Forms.Timer { Interval = 66 };
            _akisZamanlayici.Tick += (_, _) =>
            {
                // Does nothing while the window is hidden or minimized; the eased ratios wait and
                // catch up once it is shown again.
                if (_form == null || !_form.Visible || _form.WindowState == FormWindowState.Minimized) return;
                lock (_kilit)
                {
                    bool canliVar = false;
                    foreach (var s in _satirlar.Values)
                    {
                        if (s.Bitti || s.Beklemede) continue;   // duran aktarım çubuğu da durur
                        canliVar = true;
                        // An unknown size of zero targets 0, and Clamp keeps reported bytes beyond
                        // the total from overfilling the ring.
                        var hedef = s.Toplam > 0 ? Math.Clamp((double)s.Aktarilan / s.Toplam, 0, 1) : 0;
                        // Each tick closes a quarter of the remaining gap; going from 0 toward 1
                        // this gives 0.25, 0.44, 0.58, and about 0.94 after ten ticks, or roughly
                        // 0.66 s.
                        s.CizilenOran += (hedef - s.CizilenOran) * 0.25;
                        // A row whose card was never built (the window came too late) has no Kap.
                        s.Kap?.Invalidate();
                    }
                    // The header is repainted only while some row is running, because its totals
                    // change only then.
                    if (canliVar) _baslikPanel?.Invalidate();
                }
            };
            _akisZamanlayici.Start();
            return f;
        }

        /// <summary>Çerçevesiz pencerede başlık: logo, ad, toplu özet ve kapat/küçült daireleri.</summary>
        private static Panel BaslikCubugu(Form f)
        {
            var p = new Panel
            {
                Dock = DockStyle.Top,
                Height = BaslikYukseklik,
                BackColor = Color.FromArgb(10, 13, 22),
            };
            // Runs on the window thread and takes _kilit only long enough to copy the counts and
            // sums.
            p.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Hafif yatay zemin geçişi (soldan sağa derin lacivert).
                using (var zemin = new LinearGradientBrush(new Rectangle(0, 0, p.Width, p.Height),
                           Color.FromArgb(17, 24, 40), Color.FromArgb(10, 13, 22), 0f))
                    g.FillRectangle(zemin, 0, 0, p.Width, p.Height);

                // Logo rozeti: gradyan dolu rozet üstüne 📁 simgesi.
                var rozet = new Rectangle(14, 12, 32, 32);
                using (var a = new LinearGradientBrush(rozet,
                           Gelen, Color.FromArgb(45, 122, 246), 45f))
                using (var yol = YuvarlakYol(rozet, 10))
                    g.FillPath(a, yol);
                using (var simgeFont = new Font("Segoe UI Emoji", 12f))
                    g.DrawString("📁", simgeFont, Brushes.White,
                        new RectangleF(rozet.X, rozet.Y + 3, rozet.Width, rozet.Height),
                        new StringFormat { Alignment = StringAlignment.Center });

                using var baslikFont = new Font("Segoe UI", 10.5F, FontStyle.Bold);
                using var altFont = new Font("Segoe UI", 8.5F);
                using var yazi = new SolidBrush(Yazi);
                using var sol = new SolidBrush(Soluk);
                // The title starts at x 56, to the right of the 32 px badge that starts at x 14.
                g.DrawString(EmojisizBaslik(), baslikFont, yazi, 56, 10);

                int toplamSira, aktif, biten;
                long aktarilan = 0, boyut = 0;
                lock (_kilit)
                {
                    // Counts every row still in the dictionary, including failed and finished
                    // ones, until KapanmaTick clears them.
                    toplamSira = _satirlar.Count;
                    aktif = _satirlar.Values.Count(x => !x.Bitti);
                    // Only rows that finished successfully count as done in the summary.
                    biten = _satirlar.Values.Count(x => x.Bitti && x.Basarili);
                    // Failed rows keep their partial byte count, so the sum shows how far the
                    // batch got.
                    foreach (var s in _satirlar.Values) { aktarilan += s.Aktarilan; boyut += s.Toplam; }
                }
                // The summary has three states: no rows, all rows finished, or a batch still in
                // progress.
                string ozet = toplamSira == 0
                    ? AjanDil.T("Ft_Sub_Idle")
                    : aktif == 0
                        ? "✓  " + AjanDil.T("Ft_BatchDone", biten, Boyut(aktarilan))
                        : AjanDil.T("Ft_Batch", biten, toplamSira, Boyut(aktarilan), Boyut(boyut));
                g.DrawString(ozet, altFont, sol, 57, 31);

                // Toplu ilerleme: tüm dosyaların bayt toplamına göre ince şerit; hepsi bitince boş kalır.
                if (toplamSira > 0 && boyut > 0)
                {
                    // For example, 3 MB of 10 MB gives 0.3, which is 144 px of the 480 px strip on
                    // a 512 px wide header.
                    double oran = aktif == 0 ? 0 : Math.Clamp((double)aktarilan / boyut, 0, 1);
                    var olcu = new Rectangle(16, p.Height - 5, p.Width - 32, 3);
                    using (var arka = new SolidBrush(Oluk)) g.FillRectangle(arka, olcu);
                    int genislik = (int)(olcu.Width * oran);
                    // A fill of 1 px or less is skipped.
                    if (genislik > 1)
                        using (var dolgu = new LinearGradientBrush(olcu, Gelen, Giden, 0f))
                            g.FillRectangle(dolgu, new Rectangle(olcu.X, olcu.Y, genislik, olcu.Height));
                }
            };

            // Pencereyi başlık çubuğundan sürükle.
            Point tut = Point.Empty; bool suruklu = false;
            p.MouseDown += (_, ev) => { if (ev.Button == MouseButtons.Left) { suruklu = true; tut = ev.Location; } };
            p.MouseUp += (_, _) => suruklu = false;
            p.MouseMove += (_, ev) =>
            {
                if (!suruklu) return;
                f.Location = new Point(f.Left + ev.X - tut.X, f.Top + ev.Y - tut.Y);
            };

            // Kapat düğmesi: aktarım penceresini gizler (indirme/yükleme sürer; yeni aktarımda tekrar açılır).
            var kapat = new IptalSimgesi(kapatma: true) { Location = new Point(KartGenislik, 14), Size = new Size(26, 26) };
            // The window is only hidden. The rows keep updating, and the next Basladi or reused id
            // shows the window again through PencereyiGoster.
            kapat.Click += (_, _) => _form?.Hide();
            p.Controls.Add(kapat);

            // Küçült düğmesi: pencereyi görev çubuğuna indirir.
            var kucult = new IptalSimgesi(kapatma: true, kucult: true) { Location = new Point(KartGenislik - 30, 14), Size = new Size(26, 26) };
            var ip = new ToolTip();
            ip.SetToolTip(kucult, AjanDil.T("Ft_Minimize"));
            // Minimizing also stops the flow timer's work and makes PencereyiGoster leave the
            // window as it is.
            kucult.Click += (_, _) => { if (_form != null) _form.WindowState = FormWindowState.Minimized; };
            p.Controls.Add(kucult);

            // Liste düğmesi (gizli başlar): liste durumunu değiştirip görünürlüğü tazeler.
            _listeDugme = new IptalSimgesi(kapatma: true, kucult: false, beklet: false, liste: true)
                { Location = new Point(KartGenislik - 60, 14), Size = new Size(26, 26), Visible = false };
            _listeIpucu = new ToolTip();
            _listeIpucu.SetToolTip(_listeDugme, AjanDil.T("Ft_ShowList"));
            // Flips _listeAcik and runs GorunurlukTazele again.
            _listeDugme.Click += (_, _) => { _listeAcik = !_listeAcik; GorunurlukTazele(); };
            p.Controls.Add(_listeDugme);

            return p;
        }

        /// <summary>Başlık zaten logoyla gösterildiği için çevrilmiş metnin başındaki 📁 işaretini söker.</summary>
        private static string EmojisizBaslik()
        {
            string t = AjanDil.T("Ft_Header");
            // The folder emoji takes two UTF-16 chars (a surrogate pair), so the slice drops two
            // before trimming the space after it.
            return t.StartsWith("📁", StringComparison.Ordinal) ? t[2..].TrimStart() : t;
        }

        /// <summary>Çalıştırılabilir dosyanın simgesi; alınamazsa sistemin uygulama simgesi.</summary>
        private static Icon RentaZaSimgesi()
        {
            // Both a null result and an exception fall back to the system application icon.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
            catch { return SystemIcons.Application; }
        }

        /// <summary>
        /// Stops any pending close timer so that a new transfer keeps the window open. A minimized
        /// window is left alone, neither resized nor shown.
        /// </summary>
        private static void PencereyiGoster()
        {
            if (_form == null) return;
            _kapanmaZamanlayici?.Stop();
            if (_form.WindowState == FormWindowState.Minimized) return;
            PencereBoyutunuAyarla();
            if (!_form.Visible) _form.Show();
            // TopMost is set again on each show so the window comes back above the others.
            _form.TopMost = true;
        }

        /// <summary>
        /// Görünen kart sayısına göre pencere yüksekliği: 66 başlık + kart başına 88 + alt dolgu, en çok 424 px.
        /// Pencere çalışma alanının sağ alt köşesine yerleşir ve köşeleri yuvarlatılır.
        /// </summary>
        private static void PencereBoyutunuAyarla()
        {
            if (_form == null) return;
            // At least one card is assumed even when none is visible, so the window never shrinks
            // to the header alone.
            int kartSayisi = Math.Max(1, _liste?.Controls.Cast<Control>().Count(c => c.Visible) ?? 1);
            // One visible card needs 66 + 88 + 6 = 160 px; four cards reach 424, the cap.
            int ihtiyac = 66 + (kartSayisi * 88) + 6;
            int tavan = 424;
            _form.Height = Math.Min(ihtiyac, tavan);
            // A 1280 by 800 area stands in when no primary screen is reported.
            var alan = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            // The window sits 24 px from the right and bottom edges of the working area.
            _form.Location = new Point(alan.Right - _form.Width - 24, alan.Bottom - _form.Height - 24);
            using var yol = YuvarlakYol(new Rectangle(0, 0, _form.Width, _form.Height), 12);
            // The old region is disposed only after the new one is set, because the form still
            // uses it until then.
            var eskiBolge = _form.Region;
            _form.Region = new Region(yol);
            eskiBolge?.Dispose();
        }

        /// <summary>
        /// Called while _kilit is held. An empty dictionary also counts as all finished.
        /// </summary>
        private static void HepsiBittiyseKapat()
        {
            if (_satirlar.Values.Any(x => !x.Bitti)) return;
            Calistir(() =>
            {
                _kapanmaZamanlayici?.Stop();
                // The timer is created on the window thread the first time it is needed; removing
                // the handler before adding it keeps a single subscription however often this
                // runs.
                if (_kapanmaZamanlayici == null) _kapanmaZamanlayici = new System.Windows.Forms.Timer();
                _kapanmaZamanlayici.Interval = 2500;
                _kapanmaZamanlayici.Tick -= KapanmaTick;
                _kapanmaZamanlayici.Tick += KapanmaTick;
                _kapanmaZamanlayici.Start();
            });
        }

        /// <summary>
        /// Runs on the window thread when the timer fires, and stops it so it fires once.
        /// </summary>
        private static void KapanmaTick(object? s, EventArgs e)
        {
            _kapanmaZamanlayici?.Stop();
            lock (_kilit)
            {
                // Checks again under the lock, because a new transfer may have started after the
                // timer was armed.
                if (_satirlar.Values.Any(x => !x.Bitti)) return;
                // After the clear, later Ilerleme or Bitti calls for the old ids are ignored, and
                // a repeated id gets a fresh card.
                _satirlar.Clear();
                _listeAcik = false;
                Calistir(() =>
                {
                    // Removes the cards and disposes them with their buttons.
                    var kartlar = _liste?.Controls.Cast<Control>().ToArray() ?? [];
                    _liste?.Controls.Clear();
                    foreach (var k in kartlar) k.Dispose();
                    if (_listeDugme != null) _listeDugme.Visible = false;
                    _form?.Hide();
                });
            }
        }

        /// <summary>
        /// From other threads the action is queued with BeginInvoke, which does not wait. Callers
        /// holding _kilit therefore do not block on a window thread that may be waiting for the
        /// same lock in a paint or timer handler. On the window thread the action runs inline.
        /// </summary>
        private static void Calistir(Action eylem)
        {
            var f = _form;
            if (f == null || f.IsDisposed) return;
            try
            {
                if (f.InvokeRequired) f.BeginInvoke(eylem);
                else eylem();
            }
            catch { }
        }

        /// <summary>
        /// Runs on the window thread. The card panel's Tag points back to the row, which
        /// GorunurlukTazele uses to tell cards apart.
        /// </summary>
        private static void SatirKur(Satir s)
        {
            s.Kap = new Panel
            {
                Width = KartGenislik,
                Height = KartYukseklik,
                BackColor = Arka,
                Margin = new Padding(0, 0, 0, 8),
                Tag = s,
            };
            // Dosya adı kısaltılırsa tam ad ipucunda okunabilsin.
            s.AdIpucu = new ToolTip();
            s.AdIpucu.SetToolTip(s.Kap, s.Ad);
            // DoubleBuffered is protected on Panel, so it is set through reflection; this stops
            // flicker from the roughly 15 repaints per second.
            typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(s.Kap, true);
            // The cancel circle sits at x 430, 25 px down, which centres it in the 80 px card.
            s.Iptal = new IptalSimgesi(kapatma: false)
            {
                Location = new Point(KartGenislik - 42, 25),
                Size = new Size(30, 30),
            };
            var ipucu = new ToolTip();
            ipucu.SetToolTip(s.Iptal, AjanDil.T("Ft_Cancel"));
            // The cancel click keeps the card and marks it as cancelling; the card finishes only
            // when Bitti is called for the id.
            s.Iptal.Click += (_, _) =>
            {
                s.IptalEdiliyor = true;
                s.Iptal.Enabled = false;
                s.Beklet.Enabled = false;
                s.Kap.Invalidate();
                Action<string>? iptal;
                lock (_kilit) iptal = _iptalGeriCagirma;
                // The callback is read under _kilit and called after the lock is released, so
                // outside code does not run while the lock is held.
                try { iptal?.Invoke(s.Id); } catch { }
            };
            s.Kap.Controls.Add(s.Iptal);

            // Duraklat/devam düğmesi, iptalin solunda.
            s.Beklet = new IptalSimgesi(kapatma: false, kucult: false, beklet: true)
            {
                Location = new Point(KartGenislik - 76, 25),
                Size = new Size(30, 30),
            };
            s.BekletIpucu = new ToolTip();
            s.BekletIpucu.SetToolTip(s.Beklet, AjanDil.T("Ft_Pause"));
            s.Beklet.Click += (_, _) =>
            {
                // A finished or cancelling card ignores pause clicks.
                if (s.Bitti || s.IptalEdiliyor) return;
                bool beklet = !s.Beklemede;
                // The new state is shown on the card before the callback is told.
                BekletUygula(s, beklet);
                Action<string, bool>? bek;
                lock (_kilit) bek = _bekletGeriCagirma;
                try { bek?.Invoke(s.Id, beklet); } catch { }
            };
            s.Kap.Controls.Add(s.Beklet);

            s.Kap.Paint += (_, e) => KartiCiz(e.Graphics, s);
            // Buttons on the card keep their own clicks, because drag handling is attached only to
            // the panel itself.
            PencereSuruklemesiBagla(s.Kap);        // kartın üzerinden de sürüklensin (düğmeler hâlâ tepki verir)
        }

        /// <summary>
        /// Çerçevesiz pencerede, verilen denetimden sürüklemeye izin verir: sol fare basılı tutularak
        /// arkaplan katmanlarından (panel/kart) pencere taşınır. Fare yakalandığı için hareketler bu
        /// denetimde kalır, böylece imleç başka denetimin üstüne gelse bile sürükleme devam eder.
        /// </summary>
        private static void PencereSuruklemesiBagla(Control c)
        {
            // Each bound control gets its own copy of this drag state, captured by the handlers.
            Point basimEkran = Point.Empty;
            Point basimForm = Point.Empty;
            bool suruklu = false;
            c.MouseDown += (_, ev) =>
            {
                if (ev.Button != MouseButtons.Left) return;
                suruklu = true;
                // Screen coordinates are used because the form moves under the cursor during the
                // drag, which would shift client coordinates.
                basimEkran = Control.MousePosition;
                basimForm = _form?.Location ?? Point.Empty;
                // Capturing the mouse keeps move events coming to this control even when the
                // cursor passes over another one.
                c.Capture = true;
            };
            c.MouseMove += (_, _) =>
            {
                if (!suruklu || _form == null) return;
                var imlec = Control.MousePosition;
                _form.Location = new Point(basimForm.X + (imlec.X - basimEkran.X), basimForm.Y + (imlec.Y - basimEkran.Y));
            };
            c.MouseUp += (_, _) => { suruklu = false; c.Capture = false; };
        }

        private static void KartiCiz(Graphics g, Satir s)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Kart zemini + ince kenar çizgisi.
            var kart = new Rectangle(0, 0, KartGenislik - 1, KartYukseklik - 1);
            using (var yol = YuvarlakYol(kart, 12))
            {
                using (var dolgu = new SolidBrush(Kart)) g.FillPath(dolgu, yol);
                using (var cerceve = new Pen(KartKen)) g.DrawPath(cerceve, yol);
            }

            // Colour priority: failed is red, paused is amber, and otherwise the transfer
            // direction decides.
            var renk = s.Bitti && !s.Basarili ? Hata : s.Beklemede ? Bekleme : (s.Gelen ? Gelen : Giden);
            // Bitince halka boş kalır; ortada sonuç işareti gösterilir.
            double oran = s.Bitti ? 0 : s.CizilenOran;

            // A 42 px ring at y 19 leaves 19 px above and below in the 80 px card.
            int halkaX = 16, halkaY = 19, halkaCap = 42;
            HalkaCiz(g, halkaX, halkaY, halkaCap, 4.2f, oran, renk, Oluk);

            // Halka ortasında yön/sonuç simgesi.
            string oklar = s.Bitti ? (s.Basarili ? "\u2713" : "!") : (s.Gelen ? "▼" : "▲");
            // Finished cards show a larger tick or exclamation mark; running cards show the
            // direction arrow.
            using (var okFont = new Font("Segoe UI", s.Bitti ? 13f : 11f, FontStyle.Bold))
            using (var okFirca = new SolidBrush(renk))
                g.DrawString(oklar, okFont, okFirca,
                    new RectangleF(halkaX, halkaY + (s.Bitti ? 9 : 11), halkaCap, halkaCap),
                    new StringFormat { Alignment = StringAlignment.Center });

            // Ad satırı: ad solda kısaltılır, yüzde/sonuç sağa hizalanır.
            int metinSolX = halkaX + halkaCap + 14;       // her zaman halkadan sonra hizalanır
            // Text starts at 16 + 42 + 14 = 72 and spans 472 - 72 - 90 = 310 px, keeping clear of
            // the buttons from x 396.
            int metinGenisligi = KartGenislik - metinSolX - 90;
            // The percentage follows the eased ratio, so 0.4237 shows as %42; a failed card shows
            // no right-hand text.
            string metaMetni = s.Bitti
                ? (s.Basarili ? "\u2713 " + AjanDil.T("Ft_Done") : "")
                : $"%{(oran * 100):0}";
            using (var adFont = new Font("Segoe UI", 9.5F, FontStyle.Bold))
            using (var metaFont = new Font("Segoe UI", 9.5F, FontStyle.Bold))
            {
                // The name's box is narrowed by the percentage width plus 8 px, because both are
                // drawn from the same left edge and the percentage is right-aligned.
                float metaGenislik = metaMetni.Length > 0
                    ? g.MeasureString(metaMetni, metaFont).Width : 0;
                using (var ad = new SolidBrush(Yazi))
                using (var kirpma = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(OrtadanKisalt(s.Ad), adFont, ad,
                        new RectangleF(metinSolX, 15, metinGenisligi - metaGenislik - 8, 18), kirpma);
                if (metaMetni.Length > 0)
                    using (var meta = new SolidBrush(renk))
                        g.DrawString(metaMetni, metaFont, meta,
                            new RectangleF(metinSolX, 15, metinGenisligi, 18),
                            new StringFormat { Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap });
            }

            // Alt satır.
            string ikinci;
            // A finished card shows the full size even when it failed.
            if (s.Bitti) ikinci = $"{s.SonucMetni}   ·   {Boyut(s.Toplam)}";
            else if (s.IptalEdiliyor) ikinci = AjanDil.T("Ft_Cancelling");
            else if (s.Beklemede)
            {
                ikinci = AjanDil.T("Ft_Paused") + "   ·   " + Boyut(s.Aktarilan) + " / " + Boyut(s.Toplam);
            }
            else
            {
                // Speed and remaining time show a dash until the first speed sample exists.
                string hiz = s.HizBps > 0 ? $"{Boyut((long)s.HizBps)}/sn" : "—";
                // Kalan süre yalnız hız ölçülmüşken ve dosya henüz tamamlanmamışken gösterilir.
                string kalanSure = s.HizBps > 1 && s.Toplam > s.Aktarilan
                    ? AjanDil.T("Ft_Remaining", Sure((s.Toplam - s.Aktarilan) / s.HizBps)) : "—";
                ikinci = $"{Boyut(s.Aktarilan)} / {Boyut(s.Toplam)}   ·   {hiz}   ·   {kalanSure}";
            }
            using (var soluk = new Font("Segoe UI", 8.5F))
            using (var ikinciFirca = new SolidBrush(Soluk))
                using (var kirpma = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(ikinci, soluk, ikinciFirca,
                        new RectangleF(metinSolX, 44, metinGenisligi, 16), kirpma);
        }

        /// <summary>
        /// The circle is inset by half the pen width so the stroke stays inside the cap-sized box.
        /// A ratio of 0.001 or less draws only the track, and one of 0.999 or more draws a closed
        /// circle, leaving no gap between the round caps.
        /// </summary>
        private static void HalkaCiz(Graphics g, int x, int y, int cap, float kalinlik, double oran, Color renk, Color iz)
        {
            float pay = kalinlik / 2f;
            var daire = new RectangleF(x + pay, y + pay, cap - kalinlik, cap - kalinlik);
            using (var kalem = new Pen(iz, kalinlik)) g.DrawEllipse(kalem, daire);   // oluk
            if (oran <= 0.001) return;
            using var arc = new Pen(renk, kalinlik)
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round,
            };
            if (oran >= 0.999) { g.DrawEllipse(arc, daire); return; }   // dolunca tam halka
            // The arc starts at -90°, which is twelve o'clock, and sweeps clockwise; a ratio of
            // 0.25 gives a 90° arc.
            g.DrawArc(arc, daire, -90, (float)(oran * 360));   // saat 12'den başla
        }

        /// <summary>
        /// The corner diameter is capped by the rectangle's width and height. The four arcs go
        /// clockwise from the top-left, and CloseFigure joins their ends.
        /// </summary>
        private static GraphicsPath YuvarlakYol(Rectangle r, int yaricap)
        {
            int c = yaricap * 2;
            if (c > r.Width) c = r.Width;
            if (c > r.Height) c = r.Height;
            var y = new GraphicsPath();
            y.AddArc(r.X, r.Y, c, c, 180, 90);
            y.AddArc(r.Right - c, r.Y, c, c, 270, 90);
            y.AddArc(r.Right - c, r.Bottom - c, c, c, 0, 90);
            y.AddArc(r.X, r.Bottom - c, c, c, 90, 90);
            y.CloseFigure();
            return y;
        }

        /// <summary>
        /// Uzun adı ortadan kısaltır; sondaki 12 karakter (uzantı dahil) korunur.
        /// Tam ad kartın ipucunda okunabilir.
        /// </summary>
        private static string OrtadanKisalt(string ad, int enCok = 38)
        {
            if (ad.Length <= enCok) return ad;
            // With the default of 38, the result has 25 leading chars, the ellipsis and the last
            // 12 chars, exactly 38 in total.
            int bas = enCok - 12 - 1;
            return ad[..bas] + "…" + ad[^12..];
        }

        /// <summary>
        /// Uses 1024-based steps with one decimal; 1536 gives "1.5 KB". The decimal separator
        /// follows the current culture.
        /// </summary>
        private static string Boyut(long b)
        {
            if (b < 1024) return $"{b} B";
            if (b < 1024L * 1024) return $"{(b / 1024.0):0.0} KB";
            if (b < 1024L * 1024 * 1024) return $"{(b / (1024.0 * 1024)):0.0} MB";
            return $"{(b / (1024.0 * 1024 * 1024)):0.0} GB";
        }

        /// <summary>
        /// For example, 45 gives "45 sn", 200 gives "3 dk" and 7200 gives "2.0 sa".
        /// </summary>
        private static string Sure(double sn) => sn < 60 ? $"{sn:0} sn" : sn < 3600 ? $"{(sn / 60):0} dk" : $"{(sn / 3600):0.0} sa";
    }
}
