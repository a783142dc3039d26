/*
 * Runs a frameless, dark-themed setup window in two stages. The first stage is a license view with
 * a language picker, an acceptance checkbox and Cancel/Next buttons. The second is an install view
 * with status text, a percentage bar, the current file, a target folder and a collapsible log. The
 * caller awaits OnayBekleAsync, which completes with true when the view switches and with false if
 * the window closes first; after the switch, closing is refused until KapatmayaIzinVer or Kapat
 * allows it again. Worker threads report through Durum, Ilerleme and Dosya, which add timestamped
 * lines to a locked buffer and pass label updates to the UI thread through Calistir. Text comes
 * from a static per-language table whose index is chosen when the type loads, and changing the
 * language reapplies it through DilUygula.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace RentaZa.Kur
{
    /// <summary>
    /// Minimal kurulum penceresi. Çerçevesiz koyu tema panel; önce "Kullanım Koşulları
    /// ve Sözleşmesi" gösterilir, kullanıcı onaylayınca kurulum ekranına geçilir. İşin
    /// büyük kısmı arka plan iş parçacığından çağrılan <see cref="Durum"/> /
    /// <see cref="Ilerleme"/> / <see cref="Dosya"/> ile temiz kopyalama sürer.
    /// </summary>
    internal sealed class KurPencere : Form
    {
        // — Tasarım anahtarları
        private static readonly Color Yuzey = Color.FromArgb(15, 23, 42);     // koyu lacivert
        /// <summary>
        /// Darker fill for the combo box, the license text box, its frame and the log panel, which
        /// sets them apart from the Yuzey background.
        /// </summary>
        private static readonly Color YuzeyKoyu = Color.FromArgb(11, 18, 32);
        /// <summary>
        /// Border and separator color; also the disabled Next background, the hover fill of Cancel
        /// and details, and the unfilled track of the progress bar.
        /// </summary>
        private static readonly Color Cizgi = Color.FromArgb(30, 41, 59);
        /// <summary>
        /// Start color of the badge and bar gradients and the background of the enabled Next
        /// button; the window border paints it at reduced alpha.
        /// </summary>
        private static readonly Color Vurgu1 = Color.FromArgb(99, 102, 241);  // indigo
        /// <summary>
        /// End color of those gradients, the hover background of Next, and the text color of the
        /// percentage label and the bottom-right label.
        /// </summary>
        private static readonly Color Vurgu2 = Color.FromArgb(129, 140, 248); // açık indigo
        private static readonly Color MetinAna = Color.FromArgb(241, 245, 249);
        /// <summary>
        /// Secondary text color for the subtitle, version, resting close glyph, Cancel, captions
        /// and log lines.
        /// </summary>
        private static readonly Color MetinSoluk = Color.FromArgb(148, 163, 184);

        /// <summary>
        /// Two-letter code of the current language, read from DilKodlari at DilIndeks. DilIndeks
        /// stays inside that array because only SistemDiliniAlgila and the selector handler set it,
        /// and both keep it in range.
        /// </summary>
        public static string SeciliDilKodu => DilKodlari[DilIndeks];

        /// <summary>
        /// Sistem diline göre başlangıç dilini seçer: Türkiye bölgesi için Türkçe,
        /// desteklenen diller için kendi dili, aksi halde İngilizce.
        /// </summary>
        private static int SistemDiliniAlgila()
        {
            // The region lookup is wrapped so that any exception from RegionInfo.CurrentRegion
            // falls through to the UI-language check instead of failing type initialization.
            try
            {
                // A Turkish region wins over the UI language: region TR with an English UI still
                // yields index 0.
                if (string.Equals(
                    RegionInfo.CurrentRegion.TwoLetterISORegionName, "TR",
                    StringComparison.OrdinalIgnoreCase))
                    return 0;
            }
            catch { }
            // Only the two-letter language part counts, lower-cased to match DilKodlari; a de-DE
            // UI culture gives de and index 2.
            string kod = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // IndexOf returns -1 for a language not in the list, such as ja, and the next line
            // maps that to 1, the en entry.
            int idx = Array.IndexOf(DilKodlari, kod);
            return idx >= 0 ? idx : 1; // desteklenmeyen diller için İngilizce
        }

        /// <summary>Anahtara seçili dildeki metni döndürür; yoksa İngilizceyi, o da yoksa
        /// anahtarın kendisini verir.</summary>
        internal static string S(string anahtar)
        {
            // Returns the translation at DilIndeks when the key exists and its array is long
            // enough; a shorter array moves to the fallback below instead of throwing.
            if (Sozluk.TryGetValue(anahtar, out var cevirileri)
                && DilIndeks >= 0 && DilIndeks < cevirileri.Length)
                return cevirileri[DilIndeks];
            // The fallback needs at least two entries so index 1 exists. An unknown key or a
            // one-entry array ends with the key itself, so a missing key such as Foo shows on
            // screen as Foo.
            if (Sozluk.TryGetValue(anahtar, out var yedekCeviriler) && yedekCeviriler.Length > 1)
                return yedekCeviriler[1];
            return anahtar;
        }

        /// <summary>{0}/{1} biçimli metinleri seçili dilde biçimlendirir.</summary>
        internal static string S(string anahtar, params object[] args)
        {
            // Formatting runs on the resolved translation. If string.Format throws, for example on
            // a broken placeholder, the unformatted text is returned instead. Example:
            // S("Copying", 3, 40) with English selected gives Extracting files… (3/40).
            try { return string.Format(S(anahtar), args); } catch { return S(anahtar); }
        }

        /// <summary>
        /// Builds both stages at once. The license controls live in _sozlesmeKap, and the install
        /// controls sit directly on the form with Visible false until KurulumGorunumuneGec turns
        /// them on. Positions are computed from Width, which is 560 from the Size set below, so the
        /// layout is tied to that width.
        /// </summary>
        public KurPencere()
        {
            // There is no system frame: the header band provides dragging and the close glyph, and
            // Region together with the Paint handler provides the rounded outline.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Starts at SozlesmeBoy (468), which equals the 78-pixel header, the 350-pixel license
            // container and the 40-pixel bottom band stacked.
            Size = new Size(560, SozlesmeBoy);
            BackColor = Yuzey;
            ForeColor = MetinAna;
            ShowInTaskbar = true;
            TopMost = true;
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 9.0f);
            // No caption bar draws this text, but it still names the window, for example on the
            // taskbar button enabled above.
            Text = S("Title");

            // — Başlık bandı
            var baslikBant = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Color.Transparent };
            // Hand-drawn badge: a 42×42 rounded square at (24, 18) with a 45-degree gradient, a
            // letter centered in it, and a one-pixel separator on the band's bottom row.
            baslikBant.Paint += (_, e) =>
            {
                var marka = new Rectangle(24, 18, 42, 42);
                // Rozet (yuvarlatılmış kare)
                using (var yol = Yuvarlat(marka, 12))
                using (var firca = new LinearGradientBrush(marka, Vurgu1, Vurgu2, 45f))
                {
                    // Antialiasing is set before filling so the rounded corners come out smooth.
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(firca, yol);
                    // "M" harfi, rozetin ortasında
                    using var harfFont = new Font("Segoe UI", 19f, FontStyle.Bold);
                    // Centering uses the measured string size, offset by (42 − width)/2 and (42 −
                    // height)/2 from the badge corner.
                    var olcu = e.Graphics.MeasureString("M", harfFont);
                    e.Graphics.DrawString("M", harfFont, Brushes.White,
                        marka.X + (marka.Width - olcu.Width) / 2f,
                        marka.Y + (marka.Height - olcu.Height) / 2f);
                    using var cizgiKalem = new Pen(Cizgi);
                    // The separator sits at y 77 (band height 78 minus 1) and spans the form's
                    // Width, which equals the band's width because the band is docked to the top.
                    e.Graphics.DrawLine(cizgiKalem, 0, baslikBant.Height - 1, Width, baslikBant.Height - 1);
                }
            };
            // The title starts at x 78, just right of the badge, which ends at x 66.
            var baslik = new Label
            {
                Text = "RentaZa",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = MetinAna,
                AutoSize = true,
                Location = new Point(78, 16),
                BackColor = Color.Transparent
            };
            // Kept in a field because DilUygula rewrites its text.
            _altBaslik = new Label
            {
                Text = S("Subtitle"),
                Font = new Font("Segoe UI", 9f),
                ForeColor = MetinSoluk,
                AutoSize = true,
                Location = new Point(80, 46),
                BackColor = Color.Transparent
            };
            // Only the part of ProductVersion before the first plus sign is shown: a value of the
            // form A+B displays as A, and a value without a plus sign is shown whole.
            _surumEtiket = new Label
            {
                Text = S("VersionPrefix") + Application.ProductVersion.Split('+')[0],
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = MetinSoluk,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            // Konumu genişliğe göre; farklı dillerde uzunluğu farklı olabilir.
            _surumEtiket.Location = new Point(Width - 150, 50);
            // Right-aligns the label with a 44-pixel margin whenever AutoSize changes its width,
            // such as after a language switch: a 90-pixel label on the 560-pixel form lands at
            // Left 426. The initial Width − 150 position is only a starting point.
            _surumEtiket.SizeChanged += (_, _) => _surumEtiket.Left = Width - _surumEtiket.Width - 44;

            // Placed at x 390 and 126 wide, so it ends at 516 and leaves room for the close glyph
            // at 524. With TabStop false, the Tab key skips it.
            _dilSecici = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = YuzeyKoyu,
                ForeColor = MetinAna,
                Font = new Font("Segoe UI", 8.5f),
                Size = new Size(126, 24),
                Location = new Point(Width - 170, 14),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            // Items follow DilAdlari, so a list position is the same index used by DilKodlari, the
            // Sozluk arrays and SozlesmeMetinleri.
            _dilSecici.Items.AddRange(DilAdlari);
            // The selection is set before the handler below is attached, so construction never
            // calls DilUygula. DilUygula reads controls such as _sozBaslik that are still null at
            // this point.
            _dilSecici.SelectedIndex = DilIndeks;
            _dilSecici.SelectedIndexChanged += (_, _) =>
            {
                // Guards against the -1 that SelectedIndex reports when nothing is selected, so
                // DilIndeks keeps a valid index.
                if (_dilSecici.SelectedIndex >= 0 && _dilSecici.SelectedIndex < DilKodlari.Length)
                {
                    DilIndeks = _dilSecici.SelectedIndex;
                    DilUygula();
                }
            };
            // A text glyph acts as the close button at x 524, near the right edge of the band.
            _kapat = new Label
            {
                Text = "✕",
                Font = new Font("Segoe UI", 10f),
                ForeColor = MetinSoluk,
                AutoSize = false,
                Size = new Size(28, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(Width - 36, 8),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            _kapat.MouseEnter += (_, _) => _kapat.ForeColor = MetinAna;
            _kapat.MouseLeave += (_, _) => _kapat.ForeColor = MetinSoluk;
            // A click closes the window only while _kapatilabilir is true. During installation the
            // glyph is also hidden, and FormClosing blocks other close requests.
            _kapat.Click += (_, _) => { if (_kapatilabilir) Close(); };
            baslikBant.Controls.Add(baslik);
            baslikBant.Controls.Add(_altBaslik);
            baslikBant.Controls.Add(_surumEtiket);
            baslikBant.Controls.Add(_dilSecici);
            baslikBant.Controls.Add(_kapat);

            // Çerçevesiz pencere — başlık bandından sürükleme
            Point? surukleBaslangic = null;
            // Stores the press point in band coordinates. Only presses on the band's bare area
            // start a drag, because the child labels and the combo box receive their own mouse
            // events.
            baslikBant.MouseDown += (_, e) => surukleBaslangic = e.Location;
            // Releasing the button ends the drag; otherwise later mouse movement over the band
            // would keep moving the window.
            baslikBant.MouseUp += (_, _) => surukleBaslangic = null;
            baslikBant.MouseMove += (_, e) =>
            {
                // Moves the form by the pointer's offset from the press point. Example: pressed at
                // (100, 30) with the pointer now at (110, 35), the form moves 10 right and 5 down.
                // The band moves with it, so the pointer is back at (100, 30) relative to it and
                // each move stays incremental.
                if (surukleBaslangic is { } b)
                    Location = new Point(Location.X + e.X - b.X, Location.Y + e.Y - b.Y);
            };

            // — Sözleşme kabı
            _sozlesmeKap = new Panel
            {
                Location = new Point(0, 78),
                Size = new Size(Width, 350),
                BackColor = Color.Transparent,
                Visible = true
            };

            // The license heading and the subtitle below are fields so that DilUygula can
            // retranslate them.
            _sozBaslik = new Label
            {
                Text = S("TermsTitle"),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = MetinAna,
                AutoSize = true,
                Location = new Point(28, 14),
                BackColor = Color.Transparent
            };
            // A fixed 504×20 box with AutoEllipsis: a translation too long for one line is cut
            // with an ellipsis instead of running into the text frame at y 62.
            _sozAlt = new Label
            {
                Text = S("TermsSub"),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = MetinSoluk,
                AutoSize = false,
                Size = new Size(Width - 56, 20),
                Location = new Point(28, 36),
                AutoEllipsis = true,
                BackColor = Color.Transparent
            };

            // A 504×220 frame panel under the subtitle; its padding keeps the docked text box off
            // the one-pixel border drawn in Paint.
            var metinCer = new Panel
            {
                Location = new Point(28, 62),
                Size = new Size(Width - 56, 220),
                BackColor = YuzeyKoyu,
                Padding = new Padding(12, 10, 6, 10)
            };
            metinCer.Paint += (_, e) =>
            {
                using var kalem = new Pen(Cizgi);
                // Width − 1 and Height − 1 keep the right and bottom edges of the rectangle inside
                // the panel.
                e.Graphics.DrawRectangle(kalem, 0, 0, metinCer.Width - 1, metinCer.Height - 1);
            };
            // Read-only view of the full agreement for the current language, with link detection
            // off and only a vertical scroll bar. Index 8 is the ar entry of DilKodlari, so only
            // that language turns on right-to-left layout; DilUygula repeats the same test.
            _sozMetin = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BackColor = YuzeyKoyu,
                ForeColor = Color.FromArgb(226, 232, 240),
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Font = new Font("Segoe UI", 8.75f),
                RightToLeft = DilIndeks == 8 ? RightToLeft.Yes : RightToLeft.No,
                Text = SozlesmeMetinleri[DilIndeks],
                TabStop = false
            };
            // Puts the caret at the start of the text with nothing selected.
            _sozMetin.SelectionStart = 0;
            _sozMetin.SelectionLength = 0;
            metinCer.Controls.Add(_sozMetin);

            // The width works out to 560 − 28 − 98 − 8 − 88 − 8 − 28 = 302, subtracting the left
            // margin, Next, a gap, Cancel, a gap and the right margin. The box therefore ends at x
            // 330, 8 pixels before Cancel at 338.
            _onayKutu = new CheckBox
            {
                Text = S("TermsAccept"),
                Font = new Font("Segoe UI", 9f),
                ForeColor = MetinAna,
                BackColor = Color.Transparent,
                // Sabit genişlik: uzun dillerde metin kaydırılır, İptal düğmesinin üstüne taşmaz.
                Size = new Size(Width - 28 - 98 - 8 - 88 - 8 - 28, 34),
                Location = new Point(28, 294),
                Cursor = Cursors.Hand
            };

            // Cancel sits at x 338 (560 − 28 − 98 − 8 − 88) and is 88 wide, so it ends 8 pixels
            // before Next.
            _iptalDugme = new Button
            {
                Text = S("Cancel"),
                FlatStyle = FlatStyle.Flat,
                ForeColor = MetinSoluk,
                BackColor = Yuzey,
                Font = new Font("Segoe UI", 9f),
                Size = new Size(88, 34),
                Location = new Point(Width - 28 - 98 - 8 - 88, 294),
                Cursor = Cursors.Hand
            };
            // Cancel gets a Cizgi border and hover fill, the same as the details button.
            _iptalDugme.FlatAppearance.BorderColor = Cizgi;
            _iptalDugme.FlatAppearance.MouseOverBackColor = Cizgi;
            // Close here runs FormClosing while _kapatilabilir is still true, which completes the
            // acceptance task with false.
            _iptalDugme.Click += (_, _) => Close();

            // Next sits at x 434 and ends at 532, which leaves the same 28-pixel margin as on the
            // left. It starts disabled until the checkbox is ticked.
            _ileriDugme = new Button
            {
                Text = S("Next"),
                FlatStyle = FlatStyle.Flat,
                ForeColor = MetinSoluk,
                BackColor = Cizgi,
                Font = new Font("Segoe UI", 9.25f, FontStyle.Bold),
                Size = new Size(98, 34),
                Location = new Point(Width - 28 - 98, 294),
                Enabled = false,
                Cursor = Cursors.Default
            };
            // Next has no border and uses the lighter accent as its hover fill.
            _ileriDugme.FlatAppearance.BorderSize = 0;
            _ileriDugme.FlatAppearance.MouseOverBackColor = Vurgu2;
            // The enabled state, colors and cursor all follow the checkbox, so unticking it grays
            // Next out again.
            _onayKutu.CheckedChanged += (_, _) =>
            {
                bool onayli = _onayKutu.Checked;
                _ileriDugme.Enabled = onayli;
                _ileriDugme.BackColor = onayli ? Vurgu1 : Cizgi;
                _ileriDugme.ForeColor = onayli ? Color.White : MetinSoluk;
                _ileriDugme.Cursor = onayli ? Cursors.Hand : Cursors.Default;
            };
            _ileriDugme.Click += (_, _) =>
            {
                // Repeats the checkbox test before switching views, so the switch happens only
                // with the box ticked.
                if (!_onayKutu.Checked) return;
                KurulumGorunumuneGec();
            };

            _sozlesmeKap.Controls.Add(_sozBaslik);
            _sozlesmeKap.Controls.Add(_sozAlt);
            _sozlesmeKap.Controls.Add(metinCer);
            _sozlesmeKap.Controls.Add(_onayKutu);
            _sozlesmeKap.Controls.Add(_iptalDugme);
            _sozlesmeKap.Controls.Add(_ileriDugme);

            // — Kurulum kapsayıcısı
            _durum = new Label
            {
                Text = S("Preparing"),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = MetinAna,
                AutoSize = true,
                Location = new Point(28, 96),
                BackColor = Color.Transparent,
                Visible = false
            };
            // The percentage label shares y 96 with the status label and is right-aligned against
            // the form edge.
            _yuzdeEtiket = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Vurgu2,
                AutoSize = true,
                BackColor = Color.Transparent,
                Visible = false
            };
            // Sağa hizalı konum, yüzde değiştikçe yeniden hesaplanır (ör. %9 → %10).
            _yuzdeEtiket.SizeChanged += (_, _) => _yuzdeEtiket.Left = Width - _yuzdeEtiket.Width - 30;
            _yuzdeEtiket.Top = 96;
            // A 504×10 progress track at y 124; its appearance comes entirely from the Paint
            // handler below.
            _cubukKap = new Panel
            {
                Location = new Point(28, 124),
                Size = new Size(Width - 56, 10),
                BackColor = Color.Transparent,
                Visible = false
            };
            _cubukKap.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The track is the full rounded bar in Cizgi; Width − 1 and Height − 1 keep the
                // path inside the panel.
                using (var yol = Yuvarlat(new Rectangle(0, 0, _cubukKap.Width - 1, _cubukKap.Height - 1), 5))
                using (var firca = new SolidBrush(Cizgi))
                    e.Graphics.FillPath(firca, yol);
                // The fill width scales the track by _yuzde: on the 504-pixel panel at 42 percent,
                // 503 × 0.42 gives 211 pixels.
                int dolu = (int)((_cubukKap.Width - 1) * (_yuzde / 100.0));
                // The fill is skipped at 8 pixels or less because the rounded path uses 10-pixel
                // corner arcs, which would overlap in a narrower rectangle. At 1 percent, 503 ×
                // 0.01 gives 5 and nothing is drawn; at 2 percent it gives 10 and the fill
                // appears.
                if (dolu > 8)
                {
                    var doluAlan = new Rectangle(0, 0, dolu, _cubukKap.Height - 1);
                    using var yol = Yuvarlat(doluAlan, 5);
                    // A horizontal gradient (angle 0) over the filled part only, so the full range
                    // from Vurgu1 to Vurgu2 spans whatever is filled.
                    using var firca = new LinearGradientBrush(doluAlan, Vurgu1, Vurgu2, 0f);
                    e.Graphics.FillPath(firca, yol);
                }
            };
            // Shows the relative path of the latest file reported through Dosya; AutoEllipsis
            // shortens long paths.
            _dosyaEtiket = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.25f),
                ForeColor = MetinSoluk,
                AutoSize = false,
                Size = new Size(Width - 56, 18),
                Location = new Point(28, 142),
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                Visible = false
            };
            // Caption retranslated by DilUygula.
            _dizinBaslik = new Label
            {
                Text = S("InstallDir"),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = MetinSoluk,
                AutoSize = true,
                Location = new Point(28, 174),
                BackColor = Color.Transparent,
                Visible = false
            };
            // Shows a per-user path built from the local application data folder, then Programs,
            // then the product folder. This label only displays the path; nothing here creates the
            // folder.
            _dizin = new Label
            {
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RentaZa"),
                Font = new Font("Consolas", 8.5f),
                ForeColor = MetinAna,
                AutoSize = false,
                Size = new Size(Width - 56, 18),
                Location = new Point(28, 192),
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                Visible = false
            };
            // Kurulum dizini etiketinin üzerinde uzun yolu tam gösteren ipucu
            var dizinIpucu = new ToolTip();
            // The tooltip text is taken once here, so the full path stays readable even when
            // AutoEllipsis shortens the label.
            dizinIpucu.SetToolTip(_dizin, _dizin.Text);

            // Toggles the log panel; its caption arrow follows _ayrintiAcik through AyrintiAcKapa
            // and DilUygula.
            _ayrintiDugme = new Button
            {
                Text = S("DetailsDown"),
                FlatStyle = FlatStyle.Flat,
                ForeColor = MetinSoluk,
                BackColor = Yuzey,
                Font = new Font("Segoe UI", 8.75f),
                Size = new Size(130, 28),
                Location = new Point(24, 222),
                TabStop = false,
                Cursor = Cursors.Hand,
                Visible = false
            };
            _ayrintiDugme.FlatAppearance.BorderColor = Cizgi;
            _ayrintiDugme.FlatAppearance.MouseOverBackColor = Cizgi;
            _ayrintiDugme.Click += (_, _) => AyrintiAcKapa();

            // A log frame at y 258, 148 high, ending at 406. It fits only at GenisBoy, whose area
            // above the bottom band reaches 480, and it stays invisible while collapsed.
            var gunlukKap = new Panel
            {
                Location = new Point(28, 258),
                Size = new Size(Width - 56, 148),
                BackColor = YuzeyKoyu,
                Visible = false,
                Padding = new Padding(1)
            };
            // Uses the same one-pixel Cizgi border as the license frame; the one-pixel padding
            // keeps the list inside it.
            gunlukKap.Paint += (_, e) =>
            {
                using var kalem = new Pen(Cizgi);
                e.Graphics.DrawRectangle(kalem, 0, 0, gunlukKap.Width - 1, gunlukKap.Height - 1);
            };
            // With no selection mode and IntegralHeight off, the list fills the frame exactly
            // instead of snapping to whole rows.
            _gunluk = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = YuzeyKoyu,
                ForeColor = MetinSoluk,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 8.25f),
                SelectionMode = SelectionMode.None,
                IntegralHeight = false
            };
            gunlukKap.Controls.Add(_gunluk);
            // Kept so AyrintiAcKapa can show and hide the frame.
            _gunlukKap = gunlukKap;

            // — Alt bant
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.Transparent };
            // Draws a one-pixel separator along the top edge of the bottom band.
            alt.Paint += (_, e) =>
            {
                using var kalem = new Pen(Cizgi);
                e.Graphics.DrawLine(kalem, 0, 0, Width, 0);
            };
            var telif = new Label
            {
                Text = "© 2026 TaldaVo Bilişim",
                Font = new Font("Segoe UI", 8.25f),
                ForeColor = MetinSoluk,
                AutoSize = true,
                Location = new Point(26, 12),
                BackColor = Color.Transparent
            };
            // Sağa hizalı; dile göre uzunluk farklı olduğundan anında hesaplanır.
            var site = new Label
            {
                Text = "rentaza.example",
                Font = new Font("Segoe UI", 8.25f),
                ForeColor = Vurgu2,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            // AutoSize etiketin boyu burada belli: bir kez şimdi, sonra her boy değişiminde sağa yaslanır.
            site.Left = Width - site.Width - 26;
            site.SizeChanged += (_, _) => site.Left = Width - site.Width - 26;
            site.Top = 12;
            alt.Controls.Add(telif);
            alt.Controls.Add(site);

            // — Pencere
            Controls.Add(_sozlesmeKap);
            // The install-stage controls go straight onto the form, at coordinates below the
            // 78-pixel header, while the license stage stays grouped in its container.
            Controls.Add(_durum);
            Controls.Add(_yuzdeEtiket);
            Controls.Add(_cubukKap);
            Controls.Add(_dosyaEtiket);
            Controls.Add(_dizinBaslik);
            Controls.Add(_dizin);
            Controls.Add(_ayrintiDugme);
            Controls.Add(gunlukKap);
            // The bottom band docks to the bottom and the header to the top; every other control
            // uses a fixed Location.
            Controls.Add(alt);
            Controls.Add(baslikBant);

            // Any close request is canceled while _kapatilabilir is false. Otherwise the
            // acceptance task is offered false; if KurulumGorunumuneGec already set true,
            // TrySetResult changes nothing and awaiting code still sees true.
            FormClosing += (_, e) =>
            {
                if (!_kapatilabilir)
                {
                    e.Cancel = true;
                    return;
                }
                _onayTcs.TrySetResult(false);
            };
            // Each resize gives the window a rounded Region of the new size with radius 14. The
            // previous Region is disposed only after the new one is assigned, and Invalidate
            // repaints the border for the new height.
            Resize += (_, _) =>
            {
                using var yol = Yuvarlat(new Rectangle(0, 0, Width, Height), 14);
                var eskiBolge = Region;
                Region = new Region(yol);
                eskiBolge?.Dispose();
                Invalidate();
            };
            Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The border pen is Vurgu1 at alpha 120, 1.5 pixels wide.
                using var kalem = new Pen(Color.FromArgb(120, Vurgu1.R, Vurgu1.G, Vurgu1.B), 1.5f);
                // Inset by one pixel with radius 13, one less than the Region's 14, so the stroke
                // lands inside the clipped corners.
                using var yol = Yuvarlat(new Rectangle(1, 1, Width - 3, Height - 3), 13);
                e.Graphics.DrawPath(kalem, yol);
            };
            // The Size set at the top of the constructor comes before the Resize handler exists,
            // so the rounded shape has to be applied once here.
            Region = new Region(Yuvarlat(new Rectangle(0, 0, Width, Height), 14));
        }

        /// <summary>Desteklenen dil kodları; sırası <see cref="DilAdlari"/> ve çeviri
        /// dizileriyle aynıdır.</summary>
        public static readonly string[] DilKodlari = { "tr", "en", "de", "fr", "es", "pt", "ru", "id", "ar", "zh" };
        /// <summary>
        /// Display names in the same order as DilKodlari. Both must keep ten entries in step with
        /// the Sozluk arrays and SozlesmeMetinleri.
        /// </summary>
        public static readonly string[] DilAdlari =
            { "Türkçe", "English", "Deutsch", "Français", "Español", "Português",
              "Русский", "Bahasa Indonesia", "العربية", "中文" };
        /// <summary>
        /// Chosen once when the type initializes. Static initializers run in text order, so
        /// DilKodlari above must stay before this line, because SistemDiliniAlgila passes it to
        /// Array.IndexOf, which would throw on null.
        /// </summary>
        public static int DilIndeks { get; private set; } = SistemDiliniAlgila();

        /// <summary>
        /// Maps each key to its translations, one per language index. S is internal, so other
        /// classes in the assembly can look up keys too, and an array shorter than DilKodlari makes
        /// S fall back to index 1 rather than fail.
        /// </summary>
        private static readonly Dictionary<string, string[]> Sozluk = new()
        {

            ["Title"] = new[] { "RentaZa Kurulum", "RentaZa Setup", "RentaZa Installation", "Installation de RentaZa", "Instalación de RentaZa", "Instalação do RentaZa", "Установка RentaZa", "Pemasangan RentaZa", "تثبيت RentaZa", "RentaZa 安装" },
            ["Subtitle"] = new[] { "Uzaktan Erişim — Kurulum", "Remote Access — Setup", "Fernzugriff — Installation", "Accès à distance — Installation", "Acceso remoto — Instalación", "Acesso remoto — Instalação", "Удалённый доступ — Установка", "Akses Jarak Jauh — Pemasangan", "الوصول عن بُعد — التثبيت", "远程访问 — 安装" },
            ["VersionPrefix"] = new[] { "Sürüm ", "Version ", "Version ", "Version ", "Versión ", "Versão ", "Версия ", "Versi ", "الإصدار ", "版本 " },
            ["TermsTitle"] = new[] { "Kullanım Koşulları ve Lisans Sözleşmesi", "Terms of Use and License Agreement", "Nutzungsbedingungen und Lizenzvertrag", "Conditions d'utilisation et contrat de licence", "Términos de uso y acuerdo de licencia", "Termos de uso e contrato de licença", "Условия использования и лицензионное соглашение", "Ketentuan Penggunaan dan Perjanjian Lisensi", "شروط الاستخدام واتفاقية الترخيص", "使用条款与许可协议" },
            ["TermsSub"] = new[] { "Kuruluma devam etmek için lütfen aşağıdaki kullanım koşullarını okuyup onaylayın.", "Please read and accept the terms of use below to continue installation.", "Bitte lesen und akzeptieren Sie die folgenden Nutzungsbedingungen, um fortzufahren.", "Veuillez lire et accepter les conditions d'utilisation ci-dessous pour continuer l'installation.", "Lea y acepte los términos de uso a continuación para continuar con la instalación.", "Leia e aceite os termos de uso abaixo para continuar a instalação.", "Пожалуйста, прочитайте и примите условия использования ниже, чтобы продолжить установку.", "Harap baca dan setujui ketentuan penggunaan di bawah ini untuk melanjutkan pemasangan.", "يرجى قراءة شروط الاستخدام أدناه والموافقة عليها لمتابعة التثبيت.", "请阅读并同意以下使用条款以继续安装。" },
            ["TermsAccept"] = new[] { "Kullanım Koşulları'nı okudum ve kabul ediyorum.", "I have read and accept the Terms of Use.", "Ich habe die Nutzungsbedingungen gelesen und akzeptiere sie.", "J'ai lu et j'accepte les Conditions d'utilisation.", "He leído y acepto los Términos de uso.", "Li e aceito os Termos de Uso.", "Я прочитал(а) и принимаю Условия использования.", "Saya telah membaca dan menyetujui Ketentuan Penggunaan.", "لقد قرأت شروط الاستخدام وأوافق عليها.", "我已阅读并同意《使用条款》。" },
            ["Cancel"] = new[] { "İptal", "Cancel", "Abbrechen", "Annuler", "Cancelar", "Cancelar", "Отмена", "Batal", "إلغاء", "取消" },
            ["Next"] = new[] { "İleri  ▸", "Next  ▸", "Weiter  ▸", "Suivant  ▸", "Siguiente  ▸", "Avançar  ▸", "Далее  ▸", "Lanjut  ▸", "التالي  ▸", "下一步  ▸" },
            ["Preparing"] = new[] { "Hazırlanıyor…", "Preparing…", "Wird vorbereitet…", "Préparation…", "Preparando…", "Preparando…", "Подготовка…", "Menyiapkan…", "جارٍ التحضير…", "正在准备…" },
            ["StoppingProcesses"] = new[] { "Açık RentaZa süreçleri kapatılıyor…", "Closing running RentaZa processes…", "Laufende RentaZa-Prozesse werden beendet…", "Fermeture des processus RentaZa en cours…", "Cerrando procesos de RentaZa en ejecución…", "Fechando processos do RentaZa em execução…", "Завершение запущенных процессов RentaZa…", "Menutup proses RentaZa yang berjalan…", "جارٍ إغلاق عمليات RentaZa الجارية…", "正在关闭运行中的 RentaZa 进程…" },
            ["Copying"] = new[] { "Dosyalar kopyalanıyor… ({0}/{1})", "Extracting files… ({0}/{1})", "Dateien werden entpackt… ({0}/{1})", "Extraction des fichiers… ({0}/{1})", "Extrayendo archivos… ({0}/{1})", "Extraindo arquivos… ({0}/{1})", "Распаковка файлов… ({0}/{1})", "Mengekstrak berkas… ({0}/{1})", "جارٍ استخراج الملفات… ({0}/{1})", "正在解压文件… ({0}/{1})" },
            ["InstallDir"] = new[] { "Kurulum dizini", "Install location", "Installationsort", "Emplacement d'installation", "Ubicación de instalación", "Local de instalação", "Папка установки", "Lokasi pemasangan", "مجلد التثبيت", "安装目录" },
            ["DetailsDown"] = new[] { "Ayrıntılar  ▾", "Details  ▾", "Details  ▾", "Détails  ▾", "Detalles  ▾", "Detalhes  ▾", "Подробности  ▾", "Rincian  ▾", "التفاصيل  ▾", "详细信息  ▾" },
            ["DetailsUp"] = new[] { "Ayrıntılar  ▴", "Details  ▴", "Details  ▴", "Détails  ▴", "Detalles  ▴", "Detalhes  ▴", "Подробности  ▴", "Rincian  ▴", "التفاصيل  ▴", "详细信息  ▴" },
            ["Shortcuts"] = new[] { "Kısayollar oluşturuluyor…", "Creating shortcuts…", "Verknüpfungen werden erstellt…", "Création des raccourcis…", "Creando accesos directos…", "Criando atalhos…", "Создание ярлыков…", "Membuat pintasan…", "جارٍ إنشاء الاختصارات…", "正在创建快捷方式…" },
            ["Registry"] = new[] { "Program Ekle/Kaldır kaydı yazılıyor…", "Registering in Apps & Features…", "Wird in Apps & Features registriert…", "Enregistrement dans Applications et fonctionnalités…", "Registrando en Aplicaciones y características…", "Registrando em Aplicativos e Recursos…", "Регистрация в «Приложениях и возможностях»…", "Mendaftarkan di Aplikasi & Fitur…", "جارٍ التسجيل في التطبيقات والميزات…", "正在写入应用和功能注册信息…" },
            ["Service"] = new[] { "Kalıcı erişim servisi kuruluyor…", "Installing unattended access service…", "Dienst für unbeaufsichtigten Zugriff wird installiert…", "Installation du service d'accès sans surveillance…", "Instalando servicio de acceso desatendido…", "Instalando serviço de acesso não supervisionado…", "Установка службы неконтролируемого доступа…", "Memasang layanan akses tanpa pengawasan…", "جارٍ تثبيت خدمة الوصول غير المراقب…", "正在安装无人值守访问服务…" },
            ["Starting"] = new[] { "RentaZa başlatılıyor…", "Starting RentaZa…", "RentaZa wird gestartet…", "Démarrage de RentaZa…", "Iniciando RentaZa…", "Iniciando o RentaZa…", "Запуск RentaZa…", "Memulai RentaZa…", "جارٍ تشغيل RentaZa…", "正在启动 RentaZa…" },
            ["InstallFailed"] = new[] { "RentaZa kurulamadı:\r\n{0}\r\n\r\nLütfen tekrar deneyin; sorun sürerse info@rentaza.example adresine yazın.", "RentaZa could not be installed:\r\n{0}\r\n\r\nPlease try again; if the issue persists, contact info@rentaza.example.", "RentaZa konnte nicht installiert werden:\r\n{0}\r\n\r\nBitte versuchen Sie es erneut; falls das Problem weiterhin besteht, schreiben Sie an info@rentaza.example.", "Impossible d'installer RentaZa :\r\n{0}\r\n\r\nVeuillez réessayer ; si le problème persiste, écrivez à info@rentaza.example.", "No se pudo instalar RentaZa:\r\n{0}\r\n\r\nInténtelo de nuevo; si el problema persiste, escriba a info@rentaza.example.", "Não foi possível instalar o RentaZa:\r\n{0}\r\n\r\nTente novamente; se o problema persistir, escreva para info@rentaza.example.", "Не удалось установить RentaZa:\r\n{0}\r\n\r\nПовторите попытку; если проблема сохраняется, напишите на info@rentaza.example.", "RentaZa tidak dapat dipasang:\r\n{0}\r\n\r\nSilakan coba lagi; jika masalah berlanjut, hubungi info@rentaza.example.", "تعذّر تثبيت RentaZa:\r\n{0}\r\n\r\nيرجى المحاولة مرة أخرى؛ وإذا استمرت المشكلة تواصل عبر info@rentaza.example.", "无法安装 RentaZa：\r\n{0}\r\n\r\n请重试；如果问题仍然存在，请联系 info@rentaza.example。" },
            ["ShortcutDesc"] = new[] { "RentaZa Uzaktan Erişim", "RentaZa Remote Access", "RentaZa Fernzugriff", "RentaZa Accès à distance", "RentaZa Acceso remoto", "RentaZa Acesso remoto", "RentaZa Удалённый доступ", "RentaZa Akses Jarak Jauh", "RentaZa الوصول عن بُعد", "RentaZa 远程访问" },
        };

        /// <summary>
        /// Header controls whose text DilUygula rewrites.
        /// </summary>
        private readonly Label _altBaslik;
        private readonly Label _surumEtiket;
        private readonly ComboBox _dilSecici;

        // — Sözleşme kabı
        private readonly Panel _sozlesmeKap;
        /// <summary>
        /// License-stage controls: retranslated by DilUygula and hidden together when _sozlesmeKap
        /// is hidden.
        /// </summary>
        private readonly Label _sozBaslik;
        private readonly Label _sozAlt;
        private readonly RichTextBox _sozMetin;
        private readonly CheckBox _onayKutu;
        private readonly Button _iptalDugme;
        private readonly Button _ileriDugme;
        /// <summary>
        /// Completed once with the acceptance result: true from KurulumGorunumuneGec or false from
        /// FormClosing. RunContinuationsAsynchronously keeps awaiting code from running inline
        /// inside the click or closing handler that completes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _onayTcs =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // — Kurulum kapsayıcısı
        private readonly Label _durum;
        /// <summary>
        /// Install-stage controls placed on the form itself and made visible by
        /// KurulumGorunumuneGec.
        /// </summary>
        private readonly Label _yuzdeEtiket;
        private readonly Panel _cubukKap;
        private readonly Label _dosyaEtiket;
        private readonly Label _dizinBaslik;
        private readonly Label _dizin;
        private readonly Button _ayrintiDugme;
        private readonly ListBox _gunluk;
        private readonly Label _kapat;
        private readonly Panel _gunlukKap;

        /// <summary>
        /// The percentage last drawn; it is changed only inside UI-thread actions and read by the
        /// bar's Paint handler.
        /// </summary>
        private int _yuzde;

        /// <summary>
        /// Son bildirilen ilerleme yüzdesi; aynı değer yeniden gelirse UI aktarımı
        /// (BeginInvoke) yapılmaz.
        /// </summary>
        private int _sonIlerleme = -1;

        /// <summary>
        /// Every log line in the order written; the code only appends to it, so positions in the
        /// ListBox match positions here. The same list object is the lock for the _son fields
        /// below. The capacity of 600 only presizes it.
        /// </summary>
        private readonly List<string> _gunlukTampon = new(600);
        /// <summary>
        /// 0 when no file refresh is queued and 1 while one is pending; switched with Interlocked
        /// so that at most one DosyaUiYenile waits in the message queue.
        /// </summary>
        private int _dosyaUiBekliyor;
        /// <summary>
        /// The latest file report from Dosya, written and read under the buffer lock.
        /// </summary>
        private int _sonSira;
        private int _sonToplam;
        private string _sonGoreliYol = "";
        /// <summary>
        /// Whether the log panel is open; the log list is synced only while it is.
        /// </summary>
        private bool _ayrintiAcik;
        /// <summary>
        /// Starts true so the license stage can be closed; it is false only between
        /// KurulumGorunumuneGec and a later KapatmayaIzinVer or Kapat.
        /// </summary>
        private bool _kapatilabilir = true;

        /// <summary>Seçili dili penceredeki tüm metinlere uygular.</summary>
        private void DilUygula()
        {
            Text = S("Title");
            _altBaslik.Text = S("Subtitle");
            _surumEtiket.Text = S("VersionPrefix") + Application.ProductVersion.Split('+')[0];
            // Applies the same 44-pixel right margin directly, so the position is right even if
            // the new text leaves the width unchanged.
            _surumEtiket.Left = Width - _surumEtiket.Width - 44;
            _sozBaslik.Text = S("TermsTitle");
            _sozAlt.Text = S("TermsSub");
            // Right-to-left is set before the new text, with the same index-8 test as the
            // constructor.
            _sozMetin.RightToLeft = DilIndeks == 8 ? RightToLeft.Yes : RightToLeft.No;
            // SozlesmeMetinleri is indexed without a fallback, so it needs an entry for every
            // language index.
            _sozMetin.Text = SozlesmeMetinleri[DilIndeks];
            _sozMetin.SelectionStart = 0;
            _sozMetin.SelectionLength = 0;
            _onayKutu.Text = S("TermsAccept");
            _iptalDugme.Text = S("Cancel");
            _ileriDugme.Text = S("Next");
            _dizinBaslik.Text = S("InstallDir");
            // The caption keeps its arrow matching the current panel state.
            _ayrintiDugme.Text = _ayrintiAcik ? S("DetailsUp") : S("DetailsDown");
            // Status text is reset only while the license stage shows, so text written by Durum
            // during installation is not overwritten.
            if (_sozlesmeKap.Visible) _durum.Text = S("Preparing");
        }

        /// <summary>Kullanıcının sözleşmeyi onaylamasını bekler; onayda true, pencere
        /// kapatılırsa false döner. Otomatik onayda doğrudan kurulum görünümüne geçilir.</summary>
        public Task<bool> OnayBekleAsync(bool otomatikOnay = false)
        {
            // Ticking the box fires CheckedChanged, which enables Next, before the view switches.
            // The returned task is then already completed with true.
            if (otomatikOnay)
            {
                _onayKutu.Checked = true;
                KurulumGorunumuneGec();
            }
            // Without auto-accept, the task stays pending until Next or a close completes it.
            return _onayTcs.Task;
        }

        private void KurulumGorunumuneGec()
        {
            // Closing is blocked before the result is published; from here on, only
            // KapatmayaIzinVer or Kapat lets the window close.
            _kapatilabilir = false;
            _kapat.Visible = false;
            // The language selector is hidden too, so the language stays fixed during the install
            // stage.
            _dilSecici.Visible = false;
            _sozlesmeKap.Visible = false;
            _durum.Visible = true;
            _yuzdeEtiket.Visible = true;
            _cubukKap.Visible = true;
            _dosyaEtiket.Visible = true;
            _dizinBaslik.Visible = true;
            _dizin.Visible = true;
            _ayrintiDugme.Visible = true;
            // Setting Height triggers the Resize handler, which rebuilds the rounded Region for
            // 348 pixels.
            Height = DarBoy;
            // TrySetResult keeps an earlier result, so a second switch, such as
            // OnayBekleAsync(true) after Next, changes nothing.
            _onayTcs.TrySetResult(true);
        }

        /// <summary>
        /// 468 is the 78 header plus the 350 license container plus the 40 bottom band. 348 leaves
        /// 308 pixels above the bottom band, enough for controls down to the details button ending
        /// at 250. 520 leaves 480, enough for the log panel ending at 406.
        /// </summary>
        private const int SozlesmeBoy = 468;
        private const int DarBoy = 348;
        private const int GenisBoy = 520;

        private void AyrintiAcKapa()
        {
            // Flips the state, then shows or hides the log frame and switches between DarBoy and
            // GenisBoy; the Resize handler reshapes the window.
            _ayrintiAcik = !_ayrintiAcik;
            _gunlukKap.Visible = _ayrintiAcik;
            _ayrintiDugme.Text = _ayrintiAcik ? S("DetailsUp") : S("DetailsDown");
            Height = _ayrintiAcik ? GenisBoy : DarBoy;
            // Lines buffered while the panel was closed are added when it opens, since the list is
            // not updated while closed.
            if (_ayrintiAcik) GunlukListesiniSenkronla();
        }

        /// <summary>
        /// Günlük tamponundaki ekranda henüz olmayan son satırları listeye ekler ve
        /// listeyi sona kaydırır. UI iş parçacığından çağrılır.
        /// </summary>
        private void GunlukListesiniSenkronla()
        {
            string[] eksik;
            lock (_gunlukTampon)
            {
                int ekranSayisi = _gunluk.Items.Count;
                if (ekranSayisi >= _gunlukTampon.Count)
                {
                    // Eklenecek yeni satır yok: yalnızca son öğeye kaydır.
                    if (_gunluk.Items.Count > 0)
                        _gunluk.TopIndex = Math.Max(0, _gunluk.Items.Count - 1);
                    return;
                }
                eksik = new string[_gunlukTampon.Count - ekranSayisi];
                // Only the missing slice is copied under the lock, and the ListBox is filled after
                // the lock is released, so worker threads in TamponaEkle wait only for the copy.
                _gunlukTampon.CopyTo(ekranSayisi, eksik, 0, eksik.Length);
            }
            // BeginUpdate and EndUpdate batch the additions into one redraw, and finally makes
            // sure EndUpdate runs even if an addition throws.
            _gunluk.BeginUpdate();
            try
            {
                foreach (var satir in eksik) _gunluk.Items.Add(satir);
                // Setting TopIndex to the last item keeps the newest line in view.
                if (_gunluk.Items.Count > 0)
                    _gunluk.TopIndex = Math.Max(0, _gunluk.Items.Count - 1);
            }
            finally { _gunluk.EndUpdate(); }
        }

        // — Arka plandan çağrılan API
        public void Durum(string metin)
        {
            // The buffer line is added directly on the calling thread; only the label and list
            // updates go through Calistir.
            TamponaEkle("▸ " + metin);
            Calistir(() =>
            {
                _durum.Text = metin;
                // The log list is synced only while the panel is open.
                if (_ayrintiAcik) GunlukListesiniSenkronla();
            });
        }

        public void Ilerleme(int yuzde)
        {
            // Clamped to 0–100: 150 becomes 100 and −5 becomes 0.
            int hedef = Math.Clamp(yuzde, 0, 100);
            // Değer değişmediyse UI aktarımı yapma.
            if (Interlocked.Exchange(ref _sonIlerleme, hedef) == hedef) return;
            // Interlocked.Exchange stores the new value and returns the previous one in a single
            // step, so from any thread a repeat such as 42 after 42 queues nothing.
            Calistir(() =>
            {
                // A second check against the drawn value on the UI thread, because _sonIlerleme is
                // updated before the queued action runs.
                if (hedef == _yuzde) return;
                _yuzde = hedef;
                // The percent sign comes first, as in %42, and the label is right-aligned again
                // with a 30-pixel margin after its text changes.
                _yuzdeEtiket.Text = $"%{hedef}";
                _yuzdeEtiket.Left = Width - _yuzdeEtiket.Width - 30;
                // Invalidate makes the bar repaint with the new _yuzde.
                _cubukKap.Invalidate();
            });
        }

        public void Dosya(int sira, int toplam, string goreliYol)
        {
            // Her dosyanın satırı günlük tamponuna eklenir; ekran listesi UI aktarımı
            // sırasında senkronlanır. Etiketler ise bekleyen tek bir UI aktarımıyla
            // en son değerle güncellenir.
            TamponaEkle($"  [{sira}/{toplam}] {goreliYol}");
            // The latest values are stored under the buffer lock so that DosyaUiYenile reads a
            // matching set of index, total and path.
            lock (_gunlukTampon)
            {
                _sonSira = sira;
                _sonToplam = toplam;
                _sonGoreliYol = goreliYol;
            }
            // Only the call that switches the flag from 0 to 1 queues a refresh; later calls just
            // overwrite the latest values. Example: 300 reports that arrive before the UI thread
            // runs produce one refresh, which shows the 300th.
            if (Interlocked.Exchange(ref _dosyaUiBekliyor, 1) == 0)
                Calistir(DosyaUiYenile);
        }

        private void DosyaUiYenile()
        {
            // The flag is cleared first, so a Dosya call made during this refresh queues another
            // one and its values are not lost.
            Interlocked.Exchange(ref _dosyaUiBekliyor, 0);
            // A refresh queued before the window closed can still run; it stops here once the form
            // is disposed.
            if (IsDisposed) return;
            int sira, toplam;
            string goreliYol;
            // The three values are copied under the lock and used afterwards, so the labels are
            // set outside the lock.
            lock (_gunlukTampon) { sira = _sonSira; toplam = _sonToplam; goreliYol = _sonGoreliYol; }
            // A total of 0 leaves the status text as it was; otherwise the text reads, in English,
            // Extracting files… (12/40).
            if (toplam > 0) _durum.Text = S("Copying", sira, toplam);
            _dosyaEtiket.Text = goreliYol;
            if (_ayrintiAcik) GunlukListesiniSenkronla();
        }

        public void KapatmayaIzinVer() => Calistir(() =>
        {
            // Allows closing again and shows the close glyph, on the UI thread; the language
            // selector stays hidden.
            _kapatilabilir = true;
            _kapat.Visible = true;
        });

        /// <summary>
        /// İşi bitirdikten sonra pencereyi kapat.
        /// </summary>
        public void Kapat() => Calistir(() =>
        {
            // The flag is set before Close so FormClosing does not cancel it; the false that
            // FormClosing then offers the task is ignored if acceptance already set true.
            _kapatilabilir = true;
            Close();
        });

        /// <summary>Günlük tamponuna saat damgalı bir satır ekler.</summary>
        private void TamponaEkle(string satir)
        {
            // The stamp is local time as hours:minutes:seconds followed by two spaces, so a status
            // line becomes something like 14:03:07  ▸ text.
            string damgali = $"{DateTime.Now:HH:mm:ss}  {satir}";
            // Locking the buffer lets worker threads append while the UI thread copies from it.
            lock (_gunlukTampon) _gunlukTampon.Add(damgali);
        }

        private void Calistir(Action islem)
        {
            // Does nothing once the form is disposed, so late reports from a worker are dropped.
            if (IsDisposed) return;
            // From another thread, the action is queued with BeginInvoke and the caller returns
            // without waiting; on the UI thread, it runs right away.
            if (InvokeRequired)
            {
                try { BeginInvoke(islem); } catch { /* pencere kapanıyor */ }
            }
            else islem();
        }

        private static GraphicsPath Yuvarlat(Rectangle r, int yaricap)
        {
            // Each corner is an arc inside a square whose side is twice the radius; radius 14
            // gives 28 pixels, so the rectangle needs at least that width and height.
            int cap = yaricap * 2;
            var yol = new GraphicsPath();
            // The arcs run clockwise: top-left from 180°, top-right from 270°, bottom-right from
            // 0° and bottom-left from 90°, each sweeping 90°. GraphicsPath joins consecutive arcs
            // with straight edges, and CloseFigure adds the final left edge.
            yol.AddArc(r.X, r.Y, cap, cap, 180, 90);
            yol.AddArc(r.Right - cap, r.Y, cap, cap, 270, 90);
            yol.AddArc(r.Right - cap, r.Bottom - cap, cap, cap, 0, 90);
            yol.AddArc(r.X, r.Bottom - cap, cap, cap, 90, 90);
            yol.CloseFigure();
            // Each call returns a new path owned by the caller.
            return yol;
        }

        /// <summary>
        /// One agreement text per language index, in DilKodlari order. The constructor and
        /// DilUygula index it with DilIndeks directly, without the fallback that S uses, so its
        /// length has to match DilKodlari.
        /// </summary>
        private static readonly string[] SozlesmeMetinleri = {
            "RENTAZA KULLANIM KOŞULLARI\n\nYürürlük tarihi: 20.09.2026\n\n1. GENEL HÜKÜMLER VE KAPSAM\nRentaZa, iki bilgisayarın internet üzerinden birbirine bağlanarak uzaktan yönetilmesine olanak tanıyan bir yazılımdır. Bu belge (\"Koşullar\"), RentaZa yazılımının (\"Yazılım\") kullanımını düzenler ve Yazılımı geliştiren Taldavo Ltd. (\"Taldavo\") ile Yazılımı kullanan kişi (\"Kullanıcı\") arasındaki ilişkinin çerçevesini belirler.\nYazılımı kurmanız, çalıştırmanız veya herhangi bir biçimde kullanmanız, bu Koşulları okuduğunuz ve tümünü kabul ettiğiniz anlamına gelir. Koşulları kabul etmiyorsanız Yazılımı kullanmamanız gerekir. Taldavo bu Koşulları güncelleyebilir; güncel metin uygulamada ve rentaza.example'da yayımlanır.\n\n2. TANIMLAR\nCihaz: Yazılımın kurulu olduğu bilgisayar.\nOturum: İki cihaz arasında kurulan uzaktan erişim bağlantısı.\nErişim Bilgileri: Bir cihaza bağlanmak için kullanılan kimlik numarası ve erişim şifresi.\nKullanıcı: Yazılımı kendi cihazında çalıştıran veya başka bir cihaza bağlanan kişi.\n\n3. FİKRİ MÜLKİYET\nYazılıma ilişkin tüm haklar Taldavo'a aittir. Yazılım; yürürlükteki fikri mülkiyet mevzuatı ile korunmaktadır. Yazılımın kaynak koduna dönüştürülmesi, parçalarına ayrılması, üzerinde değişiklik yapılması, çoğaltılması, kiralanması, satılması, üçüncü kişilere devredilmesi veya Taldavo'un yazılı izni olmadan yeniden dağıtılması yasaktır.\n\n4. HESAP TÜRLERİ VE LİSANS\nTaldavo, Yazılımı belirli bir süre veya kapsamda ücretsiz deneme amacıyla kullanıma açabilir. Ücretli lisans/üyelik edinen Kullanıcılar, lisansları geçerli olduğu sürece Yazılımın kendilerine tanınan özelliklerinden yararlanır. Lisans yalnızca Kullanıcıya tanınmış olup üçüncü kişilere devredilemez. Güncel sınırlar ve fiyatlar RentaZa uygulamasında ve rentaza.example üzerinde yayımlanır.\n\n5. BAĞLANTININ KURULMASI VE İŞLEYİŞ\nBir cihaza uzaktan erişim, ancak o cihaza ait Erişim Bilgileri'nin karşı tarafa iletilmesi ve bağlantının onaylanmasıyla mümkündür. Erişim Bilgileri'nin yalnızca güvenilen kişilerle paylaşılması Kullanıcının sorumluluğundadır.\n\n6. VERİ GÜVENLİĞİ VE GİZLİLİK\nYazılım, bir oturum boyunca taraflar arasında aktarılan ekran görüntüsü, klavye ve fare hareketleri, ses ve dosya verilerini uçtan uca şifreler. Bu içerik yalnızca bağlantının iki ucunda çözülebilir; aracı sunucu bu verileri göremez, saklamaz ya da üçüncü kişilerle paylaşmaz. Hizmetin sürdürülmesi, lisans denetimi ve güvenlik amacıyla cihaz kimliği ve bağlantı olayları kaydedilebilir. Kişisel veriler 6698 sayılı KVKK kapsamında işlenir.\n\n7. KULLANICININ YÜKÜMLÜLÜKLERİ\nKullanıcı, cihazına uzaktan erişim izni verdiğinde, karşı tarafın cihaz üzerinde dosya aktarma, program kurup kaldırma ve verilere erişme dahil geniş bir işlem yetkisine sahip olacağını bilir ve kabul eder. Yazılımın güvenli kullanımına ilişkin sorumluluk tümüyle Kullanıcıya aittir.\n\n8. SORUMLULUĞUN SINIRLANDIRILMASI\nYazılım \"olduğu gibi\" sunulmaktadır. İnternet kesintisi, donanım/yazılım uyumsuzluğu veya Yazılımın kullanımı sırasında meydana gelebilecek veri kaybı, kâr mahrumiyeti ya da zararlardan Taldavo sorumlu değildir.\n\n9. ERİŞİMİN KISITLANMASI\nTaldavo, uygun görmediği kullanımları engellemek amacıyla bir Kullanıcının kaydını kaldırabilir veya cihazının hizmete erişimini sınırlayabilir.\n\n10. YÜRÜRLÜK VE İLETİŞİM\nBu Koşullar, Yazılımın kullanılmaya başlanmasıyla birlikte bağlayıcı hâle gelir.\nTaldavo Ltd. — E-posta: info@rentaza.example",
            "RENTAZA TERMS OF USE\n\nEffective date: 20.09.2026\n\n1. GENERAL PROVISIONS AND SCOPE\nRentaZa is software that enables two computers to connect over the internet for remote management. This document (\"Terms\") governs the use of the RentaZa software (\"Software\") and defines the relationship between Taldavo Ltd. (\"Taldavo\") and the user (\"User\").\nInstalling, running, or using the Software in any manner means that you have read and accepted all of these Terms.\n\n2. DEFINITIONS\nDevice: The computer on which the Software is installed.\nSession: A remote access connection established between two devices.\nAccess Credentials: The ID number and access password used to connect to a device.\nUser: Any person running the Software or connecting to another device.\n\n3. INTELLECTUAL PROPERTY\nAll rights to the Software belong to Taldavo. Decompiling, disassembling, modifying, copying, renting, selling, transferring to third parties, or redistributing the Software without written permission from Taldavo is prohibited.\n\n4. ACCOUNT TYPES AND LICENSE\nTaldavo may offer the Software for a free trial and modify or terminate trial terms without notice. Paid licenses are personal and non-transferable. Current limits and pricing are published in the RentaZa application and at rentaza.example.\n\n5. ESTABLISHING AND OPERATING A CONNECTION\nRemote access to a device is possible only by sharing its Access Credentials and authorizing the connection. Sharing Access Credentials only with trusted individuals is the User's responsibility.\n\n6. DATA SECURITY AND PRIVACY\nDuring a session, screen video, keyboard and mouse input, audio, and file transfers are encrypted end-to-end. The relay server cannot view, store, or share this content. Taldavo may log device identifiers and connection timestamps for service operation, license verification, and security.\n\n7. USER OBLIGATIONS\nWhen granting remote access, the User acknowledges that the remote party will have broad operational authority on the device, including transferring files and modifying programs/data. Safe use of the Software is solely the User's responsibility.\n\n8. LIMITATION OF LIABILITY\nThe Software is provided \"as is\". Taldavo is not liable for connectivity issues, hardware/software incompatibilities, data loss, loss of profits, or any damages arising from the use of the Software.\n\n9. RESTRICTION OF ACCESS\nTo prevent misuse, Taldavo may remove a User's account or restrict a device's access to the service.\n\n10. EFFECTIVENESS AND CONTACT\nThese Terms become binding upon installation or use of the Software.\nTaldavo Ltd. — E-mail: info@rentaza.example",
            "RENTAZA NUTZUNGSBEDINGUNGEN\n\nGültig ab: 20.09.2026\n\n1. ALLGEMEINE BESTIMMUNGEN UND GELTUNGSBEREICH\nRentaZa ist eine Software, mit der zwei Computer über das Internet verbunden und aus der Ferne verwaltet werden können. Dieses Dokument („Bedingungen“) regelt die Nutzung der Software RentaZa („Software“) zwischen der Taldavo Ltd. („Taldavo“) und dem Nutzer („Nutzer“).\nDurch die Installation oder Nutzung der Software bestätigen Sie, dass Sie diese Bedingungen gelesen haben und vollständig akzeptieren.\n\n2. BEGRIFFSBESTIMMUNGEN\nGerät: Der Computer, auf dem die Software installiert ist.\nSitzung: Eine zwischen zwei Geräten hergestellte Fernzugriffsverbindung.\nZugangsdaten: Die Kennung (ID) und das Zugangspasswort für die Verbindung zu einem Gerät.\nNutzer: Jede Person, die die Software ausführt oder sich mit einem anderen Gerät verbindet.\n\n3. GEISTIGES EIGENTUM\nAlle Rechte an der Software gehören Taldavo. Es ist untersagt, die Software ohne schriftliche Genehmigung von Taldavo zu dekompilieren, zu disassemblieren, zu verändern, zu vermieten, zu verkaufen oder weiterzuverbreiten.\n\n4. KONTOTYPEN UND LIZENZ\nTaldavo kann die Software kostenlos zu Testzwecken bereitstellen und den Testbetrieb jederzeit ändern oder beenden. Kostenpflichtige Lizenzen sind personengebunden und nicht übertragbar. Aktuelle Kontingente und Preise werden in RentaZa und auf rentaza.example veröffentlicht.\n\n5. VERBINDUNGSAUFBAU UND BETRIEB\nDer Fernzugriff auf ein Gerät ist nur durch Weitergabe der Zugangsdaten und Bestätigung der Verbindung möglich. Die Zugangsdaten dürfen nur an vertrauenswürdige Personen weitergegeben werden.\n\n6. DATENSICHERHEIT UND DATENSCHUTZ\nWährend einer Sitzung werden Bild-, Tastatur-, Maus-, Audio- und Dateidaten Ende-zu-Ende verschlüsselt. Der Vermittlungsserver kann diese Inhalte weder einsehen noch speichern. Zur Lizenzprüfung und Sicherheit kann Taldavo Gerätekennungen und Verbindungszeitpunkte protokollieren.\n\n7. PFLICHTEN DES NUTZERS\nDer Nutzer erkennt an, dass die Gegenstelle bei gewährtem Fernzugriff weitreichende Befugnisse auf dem Gerät erhält (Dateitransfer, Programminstallation, Datenzugriff). Die sichere Nutzung liegt in der alleinigen Verantwortung des Nutzers.\n\n8. HAFTUNGSBESCHRÄNKUNG\nDie Software wird „wie besehen“ bereitgestellt. Taldavo haftet nicht für Verbindungsausfälle, Inkompatibilitäten, Datenverlust, entgangenen Gewinn oder sonstige Schäden.\n\n9. ZUGRIFFSBESCHRÄNKUNG\nUm Missbrauch zu verhindern, kann Taldavo Nutzerkonten entfernen oder den Dienstzugriff bestimmter Geräte einschränken.\n\n10. INKRAFTTRETEN UND KONTAKT\nDiese Bedingungen werden mit der Installation oder Nutzung der Software verbindlich.\nTaldavo Ltd. — E-Mail: info@rentaza.example",
            "CONDITIONS D'UTILISATION DE RENTAZA\n\nDate d'entrée en vigueur : 20.09.2026\n\n1. DISPOSITIONS GÉNÉRALES ET CHAMP D'APPLICATION\nRentaZa est un logiciel permettant à deux ordinateurs de se connecter via Internet pour une gestion à distance. Le présent document (« Conditions ») régit l'utilisation du logiciel RentaZa (« Logiciel ») entre Taldavo Ltd. (« Taldavo ») et l'utilisateur (« Utilisateur »).\nL'installation ou l'utilisation du Logiciel implique que vous avez lu et accepté l'intégralité des présentes Conditions.\n\n2. DÉFINITIONS\nAppareil : L'ordinateur sur lequel le Logiciel est installé.\nSession : La connexion d'accès à distance établie entre deux appareils.\nIdentifiants d'accès : Le numéro d'identifiant et le mot de passe permettant de se connecter.\nUtilisateur : Toute personne exécutant le Logiciel ou se connectant à un autre appareil.\n\n3. PROPRIÉTÉ INTELLECTUELLE\nTous les droits relatifs au Logiciel appartiennent à Taldavo. Il est interdit de décompiler, désassembler, modifier, copier, louer, vendre ou redistribuer le Logiciel sans l'autorisation écrite de Taldavo.\n\n4. TYPES DE COMPTES ET LICENCE\nTaldavo peut proposer le Logiciel en essai gratuit et modifier ou interrompre cet essai sans préavis. Les licences payantes sont personnelles et non cessibles. Les limites et tarifs actuels sont publiés dans l'application et sur rentaza.example.\n\n5. ÉTABLISSEMENT ET FONCTIONNEMENT DE LA CONNEXION\nL'accès à distance à un appareil n'est possible qu'après communication des Identifiants d'accès et autorisation de la connexion. L'Utilisateur doit les partager uniquement avec des personnes de confiance.\n\n6. SÉCURITÉ DES DONNÉES ET CONFIDENTIALITÉ\nDurant une session, l'image de l'écran, le clavier, la souris, le son et les fichiers transférés sont chiffrés de bout en bout. Le serveur relais ne peut ni voir ni stocker ces contenus. Taldavo peut enregistrer l'identifiant de l'appareil et les horodatages de connexion pour la sécurité et le contrôle des licences.\n\n7. OBLIGATIONS DE L'UTILISATEUR\nL'Utilisateur reconnaît qu'en accordant l'accès à distance, l'autre partie dispose de larges pouvoirs d'action sur l'appareil (transfert de fichiers, installation de programmes, accès aux données). La responsabilité d'une utilisation sûre incombe entièrement à l'Utilisateur.\n\n8. LIMITATION DE RESPONSABILITÉ\nLe Logiciel est fourni « tel quel ». Taldavo ne saurait être tenu responsable des coupures Internet, incompatibilités, pertes de données, pertes de profits ou dommages résultant de l'utilisation du Logiciel.\n\n9. RESTRICTION D'ACCÈS\nAfin de prévenir tout usage abusif, Taldavo peut supprimer un compte ou restreindre l'accès au service.\n\n10. ENTRÉE EN VIGUEUR ET CONTACT\nLes présentes Conditions prennent effet dès l'installation ou l'utilisation du Logiciel.\nTaldavo Ltd. — E-mail : info@rentaza.example",
            "TÉRMINOS DE USO DE RENTAZA\n\nFecha de entrada en vigor: 20.09.2026\n\n1. DISPOSICIONES GENERALES Y ALCANCE\nRentaZa es un software que permite conectar dos ordenadores a través de Internet para su gestión remota. Este documento (\"Términos\") regula el uso del software RentaZa (\"Software\") entre Taldavo Ltd. (\"Taldavo\") y el usuario (\"Usuario\").\nInstalar, ejecutar o utilizar el Software implica que ha leído y aceptado todos estos Términos.\n\n2. DEFINICIONES\nDispositivo: El ordenador en el que está instalado el Software.\nSesión: La conexión de acceso remoto establecida entre dos dispositivos.\nCredenciales de acceso: El número de identificación (ID) y la contraseña de acceso.\nUsuario: La persona que ejecuta el Software o se conecta a otro dispositivo.\n\n3. PROPIEDAD INTELECTUAL\nTodos los derechos sobre el Software pertenecen a Taldavo. Queda prohibido descompilar, desensamblar, modificar, copiar, alquilar, vender o redistribuir el Software sin autorización escrita de Taldavo.\n\n4. TIPOS DE CUENTA Y LICENCIA\nTaldavo puede ofrecer el Software como prueba gratuita y modificar o finalizar dicha prueba sin previo aviso. Las licencias de pago son personales e intransferibles. Los límites y precios vigentes se publican en la aplicación y en rentaza.example.\n\n5. ESTABLECIMIENTO Y FUNCIONAMIENTO DE LA CONEXIÓN\nEl acceso remoto a un dispositivo solo es posible compartiendo sus Credenciales de acceso y autorizando la conexión. Es responsabilidad exclusiva del Usuario compartirlas solo con personas de confianza.\n\n6. SEGURIDAD DE DATOS Y PRIVACIDAD\nDurante una sesión, la imagen de pantalla, el teclado, el ratón, el audio y las transferencias de archivos se cifran de extremo a extremo. El servidor intermediario no puede ver ni almacenar este contenido. Taldavo puede registrar el identificador del dispositivo y las fechas de conexión por motivos de seguridad y licencia.\n\n7. OBLIGACIONES DEL USUARIO\nEl Usuario reconoce que al conceder acceso remoto, la otra parte tendrá amplias facultades sobre el dispositivo (transferir archivos, instalar programas y acceder a datos). La responsabilidad del uso seguro recae íntegramente en el Usuario.\n\n8. LIMITACIÓN DE RESPONSABILIDAD\nEl Software se proporciona \"tal cual\". Taldavo no se hace responsable de fallos de conexión, incompatibilidades, pérdida de datos, lucro cesante ni daños derivados del uso del Software.\n\n9. RESTRICCIÓN DE ACCESO\nPara evitar usos indebidos, Taldavo puede cancelar el registro de un Usuario o limitar el acceso al servicio.\n\n10. VIGENCIA Y CONTACTO\nEstos Términos son vinculantes desde la instalación o el inicio del uso del Software.\nTaldavo Ltd. — Correo electrónico: info@rentaza.example",
            "TERMOS DE USO DO RENTAZA\n\nData de vigência: 20.09.2026\n\n1. DISPOSIÇÕES GERAIS E ESCOPO\nO RentaZa é um software que permite conectar dois computadores pela internet para gerenciamento remoto. Este documento (\"Termos\") regula o uso do software RentaZa (\"Software\") entre a Taldavo Ltd. (\"Taldavo\") e o usuário (\"Usuário\").\nInstalar, executar ou utilizar o Software significa que você leu e aceitou integralmente estes Termos.\n\n2. DEFINIÇÕES\nDispositivo: O computador no qual o Software está instalado.\nSessão: A conexão de acesso remoto estabelecida entre dois dispositivos.\nCredenciais de Acesso: O número de identificação (ID) e a senha de acesso.\nUsuário: A pessoa que executa o Software ou se conecta a outro dispositivo.\n\n3. PROPRIEDADE INTELECTUAL\nTodos os direitos relativos ao Software pertencem à Taldavo. É proibido descompilar, desmontar, modificar, copiar, alugar, vender ou redistribuir o Software sem autorização por escrito da Taldavo.\n\n4. TIPOS DE CONTA E LICENÇA\nA Taldavo pode disponibilizar o Software para avaliação gratuita e alterar ou encerrar a avaliação sem aviso prévio. As licenças pagas são pessoais e intransferíveis. Os limites e preços atuais são publicados no aplicativo e em rentaza.example.\n\n5. ESTABELECIMENTO E OPERAÇÃO DA CONEXÃO\nO acesso remoto a um dispositivo só é possível mediante o compartilhamento das Credenciais de Acesso e a autorização da conexão, sendo responsabilidade do Usuário compartilhá-las apenas com pessoas de confiança.\n\n6. SEGURANÇA DE DADOS E PRIVACIDADE\nDurante uma sessão, a imagem da tela, teclado, mouse, áudio e arquivos transferidos são criptografados de ponta a ponta. O servidor intermediário não pode ver nem armazenar esses dados. A Taldavo pode registrar o identificador do dispositivo e horários de conexão para verificação de licença e segurança.\n\n7. OBRIGAÇÕES DO USUÁRIO\nO Usuário reconhece que, ao conceder acesso remoto, a outra parte terá amplos poderes de operação sobre o dispositivo (transferência de arquivos, instalação de programas e acesso a dados). A responsabilidade pelo uso seguro cabe inteiramente ao Usuário.\n\n8. LIMITAÇÃO DE RESPONSABILIDADE\nO Software é fornecido \"no estado em que se encontra\". A Taldavo não se responsabiliza por falhas de internet, incompatibilidades, perda de dados, lucros cessantes ou quaisquer danos decorrentes do uso do Software.\n\n9. RESTRIÇÃO DE ACESSO\nPara coibir usos indevidos, a Taldavo pode remover o cadastro de um Usuário ou restringir o acesso ao serviço.\n\n10. VIGÊNCIA E CONTATO\nEstes Termos tornam-se vinculativos a partir da instalação ou início do uso do Software.\nTaldavo Ltd. — E-mail: info@rentaza.example",
            "УСЛОВИЯ ИСПОЛЬЗОВАНИЯ RENTAZA\n\nДата вступления в силу: 20.09.2026\n\n1. ОБЩИЕ ПОЛОЖЕНИЯ И СФЕРА ПРИМЕНЕНИЯ\nRentaZa — это программное обеспечение, позволяющее соединять два компьютера через Интернет для удалённого управления. Настоящий документ («Условия») регулирует использование программы RentaZa («ПО») между компанией Taldavo Ltd. («Taldavo») и пользователем («Пользователь»).\nУстановка, запуск или любое использование ПО означает, что вы прочитали и полностью приняли настоящие Условия.\n\n2. ОПРЕДЕЛЕНИЯ\nУстройство: Компьютер, на котором установлено ПО.\nСеанс: Соединение удалённого доступа между двумя устройствами.\nУчётные данные доступа: Идентификационный номер (ID) и пароль доступа к устройству.\nПользователь: Лицо, запускающее ПО или подключающееся к другому устройству.\n\n3. ИНТЕЛЛЕКТУАЛЬНАЯ СОБСТВЕННОСТЬ\nВсе права на ПО принадлежат Taldavo. Запрещается декомпилировать, дизассемблировать, модифицировать, копировать, сдавать в аренду, продавать или распространять ПО без письменного разрешения Taldavo.\n\n4. ТИПЫ УЧЁТНЫХ ЗАПИСЕЙ И ЛИЦЕНЗИЯ\nTaldavo может предоставлять бесплатный пробный доступ к ПО и изменять либо прекращать его без предварительного уведомления. Платные лицензии предоставляются только Пользователю и не подлежат передаче третьим лицам. Актуальные лимиты и тарифы публикуются в приложении и на сайте rentaza.example.\n\n5. УСТАНОВЛЕНИЕ И РАБОТА СОЕДИНЕНИЯ\nУдалённый доступ к устройству возможен только при передаче Учётных данных доступа и подтверждении подключения. Пользователь обязан передавать их только доверенным лицам.\n\n6. БЕЗОПАСНОСТЬ ДАННЫХ И КОНФИДЕНЦИАЛЬНОСТЬ\nВо время сеанса изображение экрана, ввод с клавиатуры и мыши, звук и передаваемые файлы защищаются сквозным шифрованием. Промежуточный сервер не может просматривать или хранить эти данные. Для проверки лицензий и безопасности Taldavo может регистрировать идентификатор устройства и время подключений.\n\n7. ОБЯЗАННОСТИ ПОЛЬЗОВАТЕЛЯ\nПредоставляя удалённый доступ, Пользователь соглашается с тем, что удалённая сторона получает широкие полномочия по работе с файлами, программами и данными на устройстве. Вся ответственность за безопасное использование ПО лежит на Пользователе.\n\n8. ОГРАНИЧЕНИЕ ОТВЕТСТВЕННОСТИ\nПО предоставляется «как есть». Taldavo не несёт ответственности за сбои интернет-соединения, несовместимость, потерю данных, упущенную выгоду или любой ущерб, возникший при использовании ПО.\n\n9. ОГРАНИЧЕНИЕ ДОСТУПА\nВ целях предотвращения нарушений Taldavo вправе удалить учётную запись Пользователя или ограничить доступ к сервису.\n\n10. ВСТУПЛЕНИЕ В СИЛУ И КОНТАКТЫ\nНастоящие Условия становятся обязательными с момента установки или начала использования ПО.\nTaldavo Ltd. — E-mail: info@rentaza.example",
            "KETENTUAN PENGGUNAAN RENTAZA\n\nTanggal berlaku: 20.09.2026\n\n1. KETENTUAN UMUM DAN RUANG LINGKUP\nRentaZa adalah perangkat lunak yang memungkinkan dua komputer terhubung melalui internet untuk pengelolaan jarak jauh. Dokumen ini (\"Ketentuan\") mengatur penggunaan perangkat lunak RentaZa (\"Perangkat Lunak\") antara Taldavo Ltd. (\"Taldavo\") dan pengguna (\"Pengguna\").\nMemasang, menjalankan, atau menggunakan Perangkat Lunak berarti Anda telah membaca dan menyetujui seluruh Ketentuan ini.\n\n2. DEFINISI\nPerangkat: Komputer tempat Perangkat Lunak dipasang.\nSesi: Koneksi akses jarak jauh yang dibuat antara dua perangkat.\nInformasi Akses: Nomor ID dan kata sandi akses untuk terhubung ke perangkat.\nPengguna: Setiap orang yang menjalankan Perangkat Lunak atau terhubung ke perangkat lain.\n\n3. HAK KEKAYAAN INTELEKTUAL\nSeluruh hak atas Perangkat Lunak dimiliki oleh Taldavo. Dilarang mendekompilasi, membongkar, memodifikasi, menggandakan, menyewakan, menjual, atau mendistribusikan ulang Perangkat Lunak tanpa izin tertulis dari Taldavo.\n\n4. JENIS AKUN DAN LISENSI\nTaldavo dapat menyediakan Perangkat Lunak untuk uji coba gratis dan mengubah atau menghentikan uji coba tersebut tanpa pemberitahuan sebelumnya. Lisensi berbayar bersifat pribadi dan tidak dapat dialihkan. Batas kuota dan harga terkini dipublikasikan di aplikasi RentaZa dan di rentaza.example.\n\n5. PEMBUATAN DAN PENGOPERASIAN KONEKSI\nAkses jarak jauh ke suatu perangkat hanya dimungkinkan apabila Informasi Akses dibagikan dan koneksi disetujui. Pengguna wajib membagikan Informasi Akses hanya kepada pihak yang dipercaya.\n\n6. KEAMANAN DATA DAN PRIVASI\nSelama sesi berlangsung, tampilan layar, input keyboard dan mouse, suara, serta transfer berkas dienkripsi ujung-ke-ujung (end-to-end). Server perantara tidak dapat melihat atau menyimpan data tersebut. Taldavo dapat mencatat ID perangkat dan waktu koneksi untuk verifikasi lisensi dan keamanan.\n\n7. KEWAJIBAN PENGGUNA\nSaat memberikan izin akses jarak jauh, Pengguna memahami bahwa pihak lawan memiliki kewenangan luas atas perangkat (mentransfer berkas, memasang program, dan mengakses data). Tanggung jawab penggunaan yang aman sepenuhnya berada pada Pengguna.\n\n8. PEMBATASAN TANGGUNG JAWAB\nPerangkat Lunak disediakan \"sebagaimana adanya\". Taldavo tidak bertanggung jawab atas gangguan internet, ketidakcocokan perangkat, kehilangan data, hilangnya keuntungan, atau kerusakan apa pun.\n\n9. PEMBATASAN AKSES\nUntuk mencegah penyalahgunaan, Taldavo dapat menghapus akun Pengguna atau membatasi akses perangkat ke layanan.\n\n10. KEBERLAKUAN DAN KONTAK\nKetentuan ini mengikat Pengguna sejak Perangkat Lunak dipasang atau digunakan.\nTaldavo Ltd. — E-mail: info@rentaza.example",
            "شروط استخدام RENTAZA\n\nتاريخ السريان: 20.09.2026\n\n1. أحكام عامة ونطاق التطبيق\nRentaZa هو برنامج يتيح اتصال حاسوبين عبر الإنترنت لإدارتهما عن بُعد. تنظم هذه الوثيقة (\"الشروط\") استخدام برنامج RentaZa (\"البرنامج\") وتحدد العلاقة بين شركة Taldavo Ltd. (\"Taldavo\") والمستخدم (\"المستخدم\").\nإن تثبيت البرنامج أو تشغيله أو استخدامه يعني أنك قد قرأت هذه الشروط ووافقت عليها بالكامل.\n\n2. التعريفات\nالجهاز: الحاسوب المثبّت عليه البرنامج.\nالجلسة: اتصال الوصول عن بُعد القائم بين جهازين.\nبيانات الوصول: رقم المعرّف (ID) وكلمة مرور الوصول للاتصال بالجهاز.\nالمستخدم: كل شخص يشغّل البرنامج أو يتصل بجهاز آخر.\n\n3. الملكية الفكرية\nجميع الحقوق المتعلقة بالبرنامج مملوكة لشركة Taldavo. يُحظر فك البرنامج إلى شيفرته المصدرية أو تعديله أو نسخه أو تأجيره أو بيعه أو إعادة توزيعه دون إذن كتابي من Taldavo.\n\n4. أنواع الحسابات والترخيص\nيجوز لشركة Taldavo إتاحة البرنامج للتجربة المجانية وتعديل الاستخدام التجريبي أو إنهائه دون إشعار مسبق. التراخيص المدفوعة شخصية وغير قابلة للنقل للغير. تُنشر الحدود والأسعار الحالية في تطبيق RentaZa وعلى موقع rentaza.example.\n\n5. إنشاء الاتصال وآلية العمل\nلا يمكن الوصول عن بُعد إلى جهاز إلا بعد مشاركة بيانات الوصول الخاصة به والموافقة على الاتصال، وتقع على المستخدم وحده مسؤولية مشاركتها مع أشخاص موثوقين فقط.\n\n6. أمن البيانات والخصوصية\nيقوم البرنامج أثناء الجلسة بتشفير صورة الشاشة وحركات لوحة المفاتيح والفأرة والصوت والملفات المنقولة تشفيرًا طرفًا إلى طرف (End-to-End). لا يستطيع الخادم الوسيط الاطلاع على هذا المحتوى أو تخزينه. قد تسجل Taldavo معرّف الجهاز وأوقات الاتصال للتحقق من الترخيص والأمان.\n\n7. التزامات المستخدم\nيدرك المستخدم ويوافق على أنه عند منح إذن الوصول عن بُعد، سيكون للطرف الآخر صلاحيات واسعة على الجهاز تشمل نقل الملفات وتثبيت البرامج والوصول إلى البيانات. وتقع مسؤولية الاستخدام الآمن بالكامل على عاتق المستخدم.\n\n8. تحديد المسؤولية\nيُقدَّم البرنامج \"كما هو\". لا تتحمل Taldavo أي مسؤولية عن انقطاع الإنترنت أو عدم التوافق أو فقدان البيانات أو الأرباح أو أي أضرار تنشأ أثناء استخدام البرنامج.\n\n9. تقييد الوصول\nلمنع الاستخدام غير المشروع، يجوز لشركة Taldavo إلغاء حساب المستخدم أو تقييد وصول جهازه إلى الخدمة.\n\n10. النفاذ والتواصل\nتصبح هذه الشروط ملزمة للمستخدم بمجرد تثبيت البرنامج أو البدء في استخدامه.\nTaldavo Ltd. — البريد الإلكتروني: info@rentaza.example",
            "RENTAZA 使用条款\n\n生效日期：20.09.2026\n\n1. 总则与适用范围\nRentaZa 是一款允许两台计算机通过互联网相互连接并进行远程管理的软件。本文件（“本条款”）规范 RentaZa 软件（“本软件”）的使用，并确立 Taldavo Ltd.（“Taldavo”）与用户（“用户”）之间的权利与义务关系。\n安装、运行或以任何方式使用本软件，即表示您已阅读并完全同意本条款。\n\n2. 定义\n设备：安装本软件的计算机。\n会话：两台设备之间建立的远程访问连接。\n访问凭据：用于连接设备的识别码（ID）和访问密码。\n用户：运行本软件或连接到其他设备的人员。\n\n3. 知识产权\n本软件的一切权利归 Taldavo 所有。未经 Taldavo 书面许可，禁止对本软件进行反编译、反汇编、修改、复制、出租、出售或重新分发。\n\n4. 账户类型与许可\nTaldavo 可提供免费试用，并保留随时修改或终止试用的权利。付费许可仅授予用户本人使用，不得转让给第三方。当前配额限制与价格公布在 RentaZa 应用程序及 rentaza.example 上。\n\n5. 连接的建立与运行\n仅在将设备的访问凭据提供给对方并批准连接后，方可进行远程访问。用户有责任仅向受信任的人员分享访问凭据。\n\n6. 数据安全与隐私\n在会话期间，屏幕画面、键盘和鼠标操作、音频及文件传输数据均采用端到端加密。中继服务器无法查看或存储这些内容。为验证许可证及保障安全，Taldavo 可能会记录设备标识符及连接时间。\n\n7. 用户义务\n用户知悉并同意，授予远程访问权限后，对方将在授权范围内拥有广泛的设备操作权限（包括传输文件、安装或卸载程序及访问数据）。安全使用本软件的全部责任由用户自行承担。\n\n8. 责任限制\n本软件按“原样”提供。因网络中断、软硬件不兼容或在使用本软件过程中造成的任何数据丢失、利润损失或损害，Taldavo 概不负责。\n\n9. 访问限制\n为防止不当使用，Taldavo 可注销用户账户或限制特定设备的访问权限。\n\n10. 生效与联系方式\n本条款自用户安装或开始使用本软件起即具有约束力。\nTaldavo Ltd. — 电子邮箱：info@rentaza.example"
        };
    }
}
