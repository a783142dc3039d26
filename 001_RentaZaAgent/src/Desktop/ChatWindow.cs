using System.Drawing;
using System.Windows.Forms;
using System.Media;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Kendi STA dişinde çalışan, koyu temalı küçük sohbet penceresi. Başka dişlerden
/// <see cref="ShowMessage"/>, <see cref="MesajKaydet"/> ve <see cref="AcKapa"/> güvenle çağrılır;
/// pencereye dokunan işler UI dişine aktarılır.
/// </summary>
internal sealed class ChatWindow
{
    // ── Koyu palet ─────────────────────────────────────────────────────────
    private static readonly Color Zemin       = Color.FromArgb(14, 20, 34);   // ana koyu yüzey
    private static readonly Color BaslikZemin = Color.FromArgb(9, 14, 24);    // başlık şeridi
    private static readonly Color Kenar       = Color.FromArgb(40, 56, 82);   // ince kenarlık
    private static readonly Color MetinRenk   = Color.FromArgb(232, 238, 246);// birincil metin
    private static readonly Color SolukRenk   = Color.FromArgb(139, 155, 180);// ikincil ton
    private static readonly Color MineBg      = Color.FromArgb(24, 63, 46);   // kendi baloncuğu (koyu yeşil)
    private static readonly Color TheirBg     = Color.FromArgb(29, 39, 57);   // karşı tarafın baloncuğu
    private static readonly Color MineName    = Color.FromArgb(134, 239, 172);// kendi adı
    private static readonly Color TheirName   = Color.FromArgb(147, 197, 253);// karşı tarafın adı
    private static readonly Color CipZemin    = Color.FromArgb(23, 34, 53);   // hızlı mesaj çipi
    private static readonly Color VurguMavi   = Color.FromArgb(37, 99, 235);  // gönder düğmesi
    // Baloncuk yazıları her mesajda yeniden yaratılmasın diye bir kez kurulur.
    private static readonly Font AdFont       = new("Segoe UI", 8.75f, FontStyle.Bold);
    private static readonly Font MesajFont    = new("Segoe UI", 10f, FontStyle.Regular);

    private Form? _form;
    private RichTextBox? _log;
    private TextBox? _input;
    private Button? _btnSes;
    private readonly Action<string> _onSend;
    private readonly ManualResetEventSlim _ready = new(false);
    private bool _kaliciKapat;
    // Sürükle + gizlerken takılı kalma önleme + bildirim sesi + son mesaj
    private bool _surukleniyor;
    private Point _surukleBas;
    private Point _formBas;
    private bool _kullaniciTasidi;
    private bool _sesAcik = true;
    private string _sonMesaj = "";

    /// <summary>Pencere görünürlüğü değiştiğinde bildirilir (çip listelerini güncellemek için).</summary>
    public event Action<bool>? GorunurlukDegisti;

    public ChatWindow(Action<string> onSend)
    {
        _onSend = onSend;
        // The form, its handle and its message loop all live on this STA thread; every later touch
        // of the window is marshalled back here with BeginInvoke.
        var t = new Thread(Run) { IsBackground = true, Name = "RentaZaChat" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Waits at most 2.5 s for the handle; if the thread is slower, the public methods see a
        // null form and return without doing anything.
        _ready.Wait(2500);
    }

    public bool Kapali => _form == null || _form.IsDisposed;

    /// <summary>Pencere şu an görünür ve açık mı (çipleri/canlı bilgiyi tazelemek için).</summary>
    public bool AcikMi => _form is { IsDisposed: false, Visible: true };

    private void Run()
    {
        _form = new Form
        {
            Text = AjanDil.T("Chat_Title"), Width = 360, Height = 410,
            StartPosition = FormStartPosition.Manual,
            TopMost = true, FormBorderStyle = FormBorderStyle.None,
            BackColor = Zemin, ShowInTaskbar = false, KeyPreview = true
        };
        // Falls back to a 1280x720 area when no primary screen is reported; the window is centred
        // horizontally, 50 px below the top.
        Rectangle alan = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        _form.Location = new Point(alan.Left + (alan.Width - _form.Width) / 2, alan.Top + 50);

        _form.Paint += (_, e) =>
        {
            using var pen = new Pen(Kenar, 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, _form.Width - 1, _form.Height - 1);
        };
        _form.KeyDown += (_, e) =>
        {
            // Escape hides rather than closes, so the window can still be reopened from the avatar
            // bar.
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; GizleIc(); }
        };
        // Yalnızca UZAKTAN kapatma gerçekten kapatsın; pencerenin kendi Close(X) düğmesi/Alt+F4'ü
        // (UserClosing) gizler. Bu ikisi geçirilince pencere yeniden açılamayıp kısayol da "ölüyordu".
        _form.FormClosing += (_, e) =>
        {
            // Only a user close is turned into a hide; once Close() has set _kaliciKapat, or the
            // close comes from elsewhere, the form really closes and the message loop ends.
            if (!_kaliciKapat && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                GizleIc();
            }
        };

        // Başlık çubuğu (sürüklenir, başlık + kontrol düğmeleri)
        var header = new Panel
        {
            Dock = DockStyle.Top, Height = 38, BackColor = BaslikZemin,
            Padding = new Padding(10, 0, 6, 0), Cursor = Cursors.SizeAll
        };
        header.Paint += (_, e) =>
        {
            using var pen = new Pen(Kenar, 1f);
            e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        var baslik = new Label
        {
            Text = AjanDil.T("Chat_Header"), Dock = DockStyle.Fill, ForeColor = MetinRenk,
            BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold), Cursor = Cursors.SizeAll
        };
        // Both the header and the label that fills it need the handlers, because the label covers
        // most of the header and takes its mouse events.
        SurukleBagla(header); SurukleBagla(baslik);

        // Pencereyi küçültme artık GİZLE (geri yükleme yok → takılma imkânı ortadan kalkar).
        var btnGizle = UstDugme("— Gizle", 64);
        btnGizle.Click += (_, _) => GizleIc();
        // Seçili metni ya da son mesajı panoya kopyala
        var btnKopya = UstDugme("📋", 32);
        var ipucu = new ToolTip();
        ipucu.SetToolTip(btnKopya, "Son mesajı panoya kopyala");
        btnKopya.Click += (_, _) =>
        {
            try
            {
                string sec = _log?.SelectedText ?? "";
                string metin = !string.IsNullOrWhiteSpace(sec) ? sec : _sonMesaj;
                // Clipboard.SetText throws on empty text, so blank text is skipped; any clipboard
                // error is swallowed, because another process may be holding the clipboard.
                if (!string.IsNullOrWhiteSpace(metin)) Clipboard.SetText(metin);
            }
            catch { }
        };
        // Bildirim sesini aç/kapat
        _btnSes = UstDugme("🔔", 32);
        ipucu.SetToolTip(_btnSes, "Bildirim sesi Aç / Kapat");
        _btnSes.Click += (_, _) =>
        {
            _sesAcik = !_sesAcik;
            _btnSes.Text = _sesAcik ? "🔔" : "🔕";
        };
        // Layout'ta ilk (en sağda): Gizle · kalan alan: başlık
        header.Controls.Add(baslik);
        // Right-docked controls added later sit further right, so the visual order is copy, sound,
        // hide, with hide at the far right edge.
        header.Controls.Add(_btnSes);
        header.Controls.Add(btnKopya);
        header.Controls.Add(btnGizle);

        // Sohbet akışı (baloncuk görünümü)
        _log = new RichTextBox
        {
            ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(11, 16, 27), ForeColor = MetinRenk,
            Font = new Font("Segoe UI", 10f), DetectUrls = true
        };

        // Hızlı mesaj çipleri: tıklanınca metin normal mesaj yolundan doğrudan gönderilir.
        var cipler = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 32, BackColor = Zemin,
            Padding = new Padding(8, 3, 8, 2), WrapContents = false
        };
        foreach (var metin in new[] { "Tamam", "Bir dakika", "Kontrol edin", "Teşekkürler" })
        {
            // A per-iteration copy, so each chip's click sends its own text.
            var kopya = metin;
            var chip = new Button
            {
                Text = kopya, AutoSize = true, Height = 24, FlatStyle = FlatStyle.Flat,
                BackColor = CipZemin, ForeColor = SolukRenk, Font = new Font("Segoe UI", 8.5f),
                Margin = new Padding(0, 0, 5, 0), Padding = new Padding(4, 0, 4, 0),
                Cursor = Cursors.Hand
            };
            chip.FlatAppearance.BorderColor = Kenar; chip.FlatAppearance.BorderSize = 1;
            chip.Click += (_, _) => MetinGonder(kopya);
            cipler.Controls.Add(chip);
        }

        // Giriş çubuğu + Gönder
        var altSerit = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Zemin,
            Padding = new Padding(8, 4, 8, 8) };
        _input = new TextBox
        {
            Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 34, 52), ForeColor = MetinRenk,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f)
        };
        var btnGonder = new Button
        {
            Text = AjanDil.T("Chat_Send"), Dock = DockStyle.Right, Width = 78,
            FlatStyle = FlatStyle.Flat, BackColor = VurguMavi, ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand
        };
        btnGonder.FlatAppearance.BorderSize = 0;
        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; DoSend(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; GizleIc(); }
        };
        btnGonder.Click += (_, _) => DoSend();

        var ortaKap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 3, 6, 0) };
        ortaKap.Controls.Add(_input);
        altSerit.Controls.Add(ortaKap);
        altSerit.Controls.Add(btnGonder);

        var ana = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1) };
        ana.Controls.Add(_log);
        ana.Controls.Add(cipler);
        ana.Controls.Add(altSerit);
        // Fill must be added first and the docked bars last; WinForms lays out in reverse order,
        // so the header and bottom bars claim their space before the log fills the rest.
        ana.Controls.Add(header);
        _form.Controls.Add(ana);

        // Forces handle creation before signalling ready, so BeginInvoke from other threads works
        // even before the form is first shown.
        _ = _form.Handle;
        _ready.Set();
        // Application.Run shows the form; it returns only when the form really closes.
        try { Application.Run(_form); } catch { }
    }

    // Başlık düğmesi (koyu temaya uygun düz stil)
    private static Button UstDugme(string metin, int genislik)
    {
        var b = new Button
        {
            Text = metin, Dock = DockStyle.Right, Width = genislik, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(21, 30, 48), ForeColor = SolukRenk,
            Font = new Font("Segoe UI", 8.75f), Cursor = Cursors.Hand,
            Margin = new Padding(3, 5, 0, 5)
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>Küçük pencereyi sol tuş basılı tutulduğunda sürükler (başlık).</summary>
    private void SurukleBagla(Control c)
    {
        c.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || _form == null) return;
            _surukleniyor = true;
            _surukleBas = Control.MousePosition;
            _formBas = _form.Location;
        };
        c.MouseMove += (_, _) =>
        {
            if (!_surukleniyor || _form == null) return;
            var p = Control.MousePosition;
            int dx = p.X - _surukleBas.X, dy = p.Y - _surukleBas.Y;
            // A movement of more than 3 px marks the position as user-chosen, so GosterIc stops
            // repositioning the window under the bar.
            if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3) _kullaniciTasidi = true;
            Rectangle alan = Screen.FromControl(_form).WorkingArea;
            // Keeps the window inside the working area of its current screen; Math.Max stops Clamp
            // from throwing when the window is wider or taller than the area.
            _form.Location = new Point(
                Math.Clamp(_formBas.X + dx, alan.Left, Math.Max(alan.Left, alan.Right - _form.Width)),
                Math.Clamp(_formBas.Y + dy, alan.Top, Math.Max(alan.Top, alan.Bottom - _form.Height)));
        };
        c.MouseUp += (_, _) => _surukleniyor = false;
    }

    private void DoSend()
    {
        string t = _input?.Text.Trim() ?? "";
        if (t.Length == 0) return;
        // The input is cleared before sending, so a throwing _onSend still leaves the box empty
        // and the message in the log.
        _input!.Clear();
        MetinGonder(t);
    }

    private void MetinGonder(string t)
    {
        Append(true, "Ben", t);
        // Send errors are swallowed so a failing callback does not break the UI loop; the message
        // is already shown as sent.
        try { _onSend(t); } catch { }
        _input?.Focus();
    }

    private void GizleIc()
    {
        if (_form == null || _form.IsDisposed) return;
        _form.Hide();
        try { GorunurlukDegisti?.Invoke(false); } catch { }
    }

    /// <summary>
    /// Pencereyi gösterir. <paramref name="barMerkezX"/>/<paramref name="barAltY"/> belirtilirse
    /// (kullanıcı konumu elle değiştirmediyse — <see cref="_kullaniciTasidi"/>) pencere avatar
    /// barının hemen altına ortalanarak yerleştirilir. Küçültülmüşse önce geri yüklenir.
    /// </summary>
    private void GosterIc(int? barMerkezX = null, int? barAltY = null)
    {
        if (_form == null || _form.IsDisposed) return;
        if (!_kullaniciTasidi && barMerkezX is int mx && barAltY is int ay)
        {
            Rectangle alan = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
            // Centres on the bar with an 8 px margin. Example: mx=700, width 360 gives x=520,
            // clamped between Left+8 and Right-368.
            int x = Math.Clamp(mx - _form.Width / 2, alan.Left + 8, Math.Max(alan.Left + 8, alan.Right - _form.Width - 8));
            int y = Math.Clamp(ay + 6, alan.Top + 4, Math.Max(alan.Top + 4, alan.Bottom - _form.Height - 8));
            _form.Location = new Point(x, y);
        }
        // Restores the window first, since Show alone would leave a minimized window minimized.
        if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal;
        _form.Show();
        _form.Activate();
        _input?.Focus();
        try { GorunurlukDegisti?.Invoke(true); } catch { }
    }

    /// <summary>Avatar barındaki sohbet düğmesi — pencere görünüyorsa gizle, değilse göster.</summary>
    public void AcKapa(int? barMerkezX = null, int? barAltY = null)
    {
        // _form is read off the UI thread here; if it has been disposed, BeginInvoke may throw,
        // which is why the call is wrapped.
        if (_form == null || _form.IsDisposed) return;
        // Her iki dalı da UI dişine al (pencereye dokunan tüm erişimler aynı dişte).
        try { _form.BeginInvoke(new Action(() => { if (_form.Visible) GizleIc(); else GosterIc(barMerkezX, barAltY); })); } catch { }
    }

    /// <summary>Pencereyi gösterir (gizliyse de ÖNE getirir).</summary>
    public void OneGetir(int? barMerkezX = null, int? barAltY = null)
    {
        if (_form == null || _form.IsDisposed) return;
        try { _form.BeginInvoke(new Action(() => GosterIc(barMerkezX, barAltY))); } catch { }
    }

    /// <summary>
    /// Gelen mesajı pencereye kaydeder; pencere gizliyse kendiliğinden öne getirmez.
    /// <paramref name="zorlaAc"/>: true ise pencere ayrıca gösterilir.
    /// </summary>
    public void MesajKaydet(string from, string text, bool zorlaAc = false,
        int? barMerkezX = null, int? barAltY = null)
    {
        if (_form == null || _form.IsDisposed) return;
        try
        {
            _form.BeginInvoke(new Action(() =>
            {
                Append(mine: false, string.IsNullOrWhiteSpace(from) ? AjanDil.T("Chat_Peer") : from, text);
                // Pencere gizliyken gelen mesajda kısa, rahatsız etmeyen sistem sesi.
                if (_sesAcik && !_form.Visible)
                {
                    try { SystemSounds.Asterisk.Play(); } catch { }
                }
                if (zorlaAc) GosterIc(barMerkezX, barAltY);
            }));
        }
        catch { }
    }

    /// <summary>Geri uyumlu: aç+kaydet (eski çağrı noktaları için).</summary>
    public void ShowMessage(string from, string text) => MesajKaydet(from, text, zorlaAc: true);

    /// <summary>
    /// Mesajı baloncuk olarak ekler: yazan (yeşil, sağa yaslı) / alan (mavi,
    /// sola yaslı); satır içinde ad, içerik ve gönderim saati bulunur.
    /// </summary>
    private void Append(bool mine, string who, string text)
    {
        if (_log == null || _log.IsDisposed) return;
        _sonMesaj = text;  // gönderilen ya da alınan son mesaj — 📋 bunu kopyalar
        string saat = DateTime.Now.ToString("HH:mm");
        // Offsets are taken before and after each append so the header line and the body can be
        // styled separately. The header range ends after its newline, so the body range starts on
        // a fresh line.
        int start = _log.TextLength;
        _log.AppendText($"  {who}  ·  {saat}  \n");
        int adEnd = _log.TextLength;
        _log.AppendText("  " + text + "  \n\n");
        int end = _log.TextLength;

        // Baloncuk tüm satırın hizalamasını kapsasın; o sırada uygulanan ad rengi devretmesin
        _log.Select(start, end - start);
        _log.SelectionAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _log.SelectionBackColor = mine ? MineBg : TheirBg;
        _log.Select(start, adEnd - start);
        _log.SelectionColor = mine ? MineName : TheirName;
        _log.SelectionFont  = AdFont;
        _log.Select(adEnd, end - adEnd);
        _log.SelectionColor = Color.White;
        _log.SelectionFont  = MesajFont;

        // Collapses the selection to the end so the next append and the scroll start from the
        // bottom.
        _log.Select(_log.TextLength, 0); _log.ScrollToCaret();
    }

    public void Close()
    {
        // Must be set before the marshalled Close, so FormClosing lets the close through instead
        // of hiding.
        _kaliciKapat = true;
        try { _form?.BeginInvoke(new Action(() => { try { _form.Close(); } catch { } })); } catch { }
    }
}
