using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RentaZa.Agent.Approval;
using RentaZa.Agent.Audio;
using RentaZa.Agent.Capture;
using RentaZa.Agent.Diagnostics;
using RentaZa.Agent.Interop;
using RentaZa.Agent.Surucu;
using RentaZa.Audio;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;
using RentaZa.Media;
using RentaZa.Monitor;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Bu makinenin masaüstü: monitör seçimi, JPEG karoları ya da H.264 video, giriş, ses, gizlilik,
/// pano ve sürükle-bırak.
/// </summary>
public sealed class LocalDesktopChannel : IDesktopChannel
{
    /// <summary>İkisi de DXGI'yi kapatır: yalnız GDI ile yakalanır.</summary>
    public static volatile bool DisableDesktopDuplication;
    public static volatile bool GpuTamamenKapali;
    /// <summary>DXGI 3 sn boyunca kapkara kare verince çağrılır (Program ayara yazar).</summary>
    public static Action? DxgiSiyah;
    /// <summary>Windows girişi reddedince engelleyen uygulamanın adıyla çağrılır; işçi bunu boruya iter.</summary>
    internal static Action<string> GirisEngeli = ElevationRequest.Iste;

    // Girişi engelleyen yükseltilmiş uygulama (yükseltmeye kadar yeniden sorulmaz).
    private static string? _engelleyen;

    public static void ResetBlocksAfterUpgrade() => _engelleyen = null;

    /// <summary>Verilen klasör varsa o; yoksa etkin kullanıcının masaüstü, o da yoksa bu sürecin masaüstü.</summary>
    public static string HedefKlasoruCoz(string? target)
    {
        if (!string.IsNullOrWhiteSpace(target) && Directory.Exists(target)) return target!;
        try
        {
            var kullanici = NativeSession.AktifKullaniciMasaustu();
            if (!string.IsNullOrEmpty(kullanici) && Directory.Exists(kullanici)) return kullanici!;
        }
        catch { }
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
    }

    private const int Fps = 30;
    private const int VarsayilanBitHizi = 4_000_000;

    private readonly bool _isSecureDesktop;
    private readonly object _kilit = new();
    private IReadOnlyList<EkranAdayi> _adaylar = [];
    private EkranAdayi _etkin;
    private int _generation;
    private GdiScreenCapturer? _gdi;
    private GdiFastCapturer? _hizli;
    private bool _hizliBozuk;
    private DesktopDuplication? _dxgi;
    private long _siyahBaslangic = -1;
    private bool _yeniBolge;
    private IVideoEncoder? _kodlayici;
    private bool _h264Istendi;
    private bool _akici;
    private int _bitHizi = VarsayilanBitHizi;
    private int _maxBoyut;
    private int _bekleyenPaket;
    private byte[] _nv12 = [];
    private WasapiLoopbackCapture? _ses;
    private List<Form> _gizlilik = [];
    private bool _gizlilikDondurdu;
    private ClipboardHost? _pano;
    private ClipPullBroker? _cekici;
    private PanoYardimcisi.Kopru? _kopru;

    public LocalDesktopChannel(bool isSecureDesktop) => _isSecureDesktop = isSecureDesktop;

    public int Width => _etkin.Genislik;
    public int Height => _etkin.Yukseklik;
    public IReadOnlyList<MonitorInfo> Monitors => _adaylar.Select(a => new MonitorInfo
    {
        Index = a.Index, X = a.X, Y = a.Y, Width = a.Genislik, Height = a.Yukseklik, Primary = a.Birincil,
    }).ToList();
    public int ActiveMonitor => _etkin.Index;
    public int Generation => _generation;
    public bool H264 => _h264Istendi && _kodlayiciYapilabilir;
    private bool _kodlayiciYapilabilir = true;
    public double UretimMs { get; private set; }
    public bool PrivacyActive => _gizlilik.Count > 0;
    public bool MetinGirisi => false;
    public bool SifreAlani => false;
    public int MetinTikSayaci => 0;
    public bool IcerikKaydirir { get; private set; }

    public event Action<byte[]>? AudioCaptured;
    public event Action<ClipboardCapture>? ClipboardCaptured;
    public event Action<ClipRequestMessage>? ClipboardPullRequested;

    public void Start()
    {
        _adaylar = Capture.Monitors.EnumerateAday();
        int secilen = EkranSecici.Sec(_adaylar, MonitorSurucu.YakalamaSanalAcik);
        _etkin = _adaylar.FirstOrDefault(a => a.Index == secilen);
        _gdi = new GdiScreenCapturer(_etkin.X, _etkin.Y, _etkin.Genislik, _etkin.Yukseklik);
        PanoyuKur();
        CaptureLog.Write($"Masaüstü kanalı: {_adaylar.Count} monitör, etkin {_etkin.CihazAdi} {Width}x{Height}, güvenli masaüstü={_isSecureDesktop}.");
    }

    public void SelectMonitor(int index)
    {
        lock (_kilit)
        {
            var aday = _adaylar.FirstOrDefault(a => a.Index == index);
            if (aday.Genislik <= 0) return;
            _etkin = aday;
            _gdi?.SetRegion(aday.X, aday.Y, aday.Genislik, aday.Yukseklik);
            _hizli?.SetSource(aday.X, aday.Y, aday.Genislik, aday.Yukseklik);
            _dxgi?.Dispose();
            _dxgi = null;
            KodlayiciyiBirak();
            Interlocked.Increment(ref _generation);
        }
    }

    public IReadOnlyList<ScreenTile> Poll(int jpegQuality, bool forceFull)
    {
        lock (_kilit) return _gdi?.CaptureChanges(jpegQuality, forceFull) ?? [];
    }

    // ---- Video ----

    public void SetCodec(bool h264)
    {
        lock (_kilit)
        {
            _h264Istendi = h264;
            if (!h264) { KodlayiciyiBirak(); return; }
            _kodlayiciYapilabilir = true;
            _bekleyenPaket = 0;
        }
    }

    public void SetMaxDimension(int maxDimension)
    {
        lock (_kilit)
        {
            if (maxDimension == _maxBoyut) return;
            _maxBoyut = maxDimension;
            KodlayiciyiBirak();
        }
    }

    public void SetOlculenKapasite(long bitSn)
    {
        lock (_kilit)
        {
            _bitHizi = (int)Math.Min(int.MaxValue, Math.Max(100_000, bitSn * 8 / 10));
            _kodlayici?.BitHiziniAyarla(_bitHizi);
        }
    }

    public void SetAkiciHat(bool on)
    {
        lock (_kilit)
        {
            if (on == _akici) return;
            _akici = on;
            KodlayiciyiBirak();
        }
    }

    public void NotifyFrameConsumed()
    {
        lock (_kilit) _bekleyenPaket = Math.Max(0, _bekleyenPaket - 1);
    }

    public IReadOnlyList<VideoPacket> PollVideo(bool forceKey, bool forceCapture = false, bool kozmetikKey = false)
    {
        lock (_kilit)
        {
            // Akış denetimi: iki paket onay beklerken yeni kare üretilmez.
            if (!H264 || _bekleyenPaket >= 2) return [];
            var saat = Stopwatch.StartNew();
            var (w, h) = KodlamaBoyutu();
            if (_kodlayici is null || _kodlayici.Width != (w & ~1) || _kodlayici.Height != (h & ~1))
            {
                KodlayiciyiBirak();
                try
                {
                    _kodlayici = VideoEncoderFactory.Create(w, h, Fps, _bitHizi, _akici);
                    CaptureLog.Write("H.264 kodlayıcı: " + _kodlayici.Ayarlar);
                }
                catch (Exception ex)
                {
                    _kodlayiciYapilabilir = false;
                    CaptureLog.Write("H.264 kodlayıcı kurulamadı, JPEG karolara dönülüyor: " + ex.Message.Split('\n')[0]);
                    return [];
                }
                forceKey = true;
            }
            var kare = Yakala(w, h, forceKey || forceCapture || kozmetikKey);
            if (kare is null) return [];
            if (forceKey || kozmetikKey) _kodlayici.ForceKeyFrame();
            BgraToNv12(kare.Value.bgra, kare.Value.stride, _kodlayici.Width, _kodlayici.Height);
            var paketler = _kodlayici.Encode(_nv12);
            UretimMs = saat.Elapsed.TotalMilliseconds;
            _bekleyenPaket += paketler.Count;
            return paketler.Select(p => new VideoPacket(p.Data, p.KeyFrame, _kodlayici.Width, _kodlayici.Height)).ToList();
        }
    }

    /// <summary>Son DXGI karesinin değişen bölgeleri JPEG olarak; GDI yolunda boş.</summary>
    public IReadOnlyList<ScreenTile> CekParca()
    {
        lock (_kilit)
        {
            // Bölgeler yalnız henüz verilmemiş bir kare için döner.
            if (_dxgi is null || !_dxgi.BolgeBilgisiVar || !_yeniBolge) return [];
            _yeniBolge = false;
            var liste = new List<ScreenTile>();
            foreach (var b in _dxgi.SonBolgeler)
            {
                int x = Math.Max(0, b.X), y = Math.Max(0, b.Y);
                int bw = Math.Min(b.W, _dxgi.Width - x), bh = Math.Min(b.H, _dxgi.Height - y);
                var bgra = _dxgi.BolgeOku(x, y, bw, bh, out int stride);
                if (bgra is not null) liste.Add(new ScreenTile(x, y, bw, bh, GdiScreenCapturer.JpegBolge(bgra, stride, 0, 0, bw, bh, 75)));
            }
            return liste;
        }
    }

    private (int W, int H) KodlamaBoyutu()
    {
        if (_maxBoyut <= 0 || _hizliBozuk || Math.Max(Width, Height) <= _maxBoyut) return (Width, Height);
        double oran = (double)_maxBoyut / Math.Max(Width, Height);
        return ((int)(Width * oran), (int)(Height * oran));
    }

    private (byte[] bgra, int stride)? Yakala(int w, int h, bool zorla)
    {
        if (!DisableDesktopDuplication && !GpuTamamenKapali && w == Width && h == Height)
        {
            var kare = DxgiYakala(zorla);
            if (kare is not null || !DisableDesktopDuplication) return kare;
        }
        IcerikKaydirir = false;
        if ((w != Width || h != Height) && !_hizliBozuk)
        {
            try
            {
                _hizli ??= new GdiFastCapturer(_etkin.X, _etkin.Y, Width, Height);
                return _hizli.Capture(w, h, zorla);
            }
            catch (Exception ex)
            {
                _hizliBozuk = true;
                KodlayiciyiBirak();
                CaptureLog.Write("Hızlı GDI yakalama kullanılamıyor, tam boyuta dönülüyor: " + ex.Message.Split('\n')[0]);
                return null;
            }
        }
        var ham = _gdi?.CaptureRaw(zorla);
        return ham is { } r ? (r.Bgra, r.Stride) : null;
    }

    private (byte[] bgra, int stride)? DxgiYakala(bool zorla)
    {
        try
        {
            if (_dxgi is null)
            {
                _dxgi = new DesktopDuplication(_etkin.CihazAdi);
                CaptureLog.Write("DXGI: " + _dxgi.Envanter);
            }
            var doku = _dxgi.CaptureGpu(0, zorla, out bool kayip);
            if (kayip) { _dxgi.Recreate(); return null; }
            if (doku is null) return null;
            _yeniBolge = !_dxgi.SonKareOnbellekten;
            var bgra = _dxgi.BolgeOku(0, 0, _dxgi.Width, _dxgi.Height, out int stride);
            if (bgra is null) return null;
            IcerikKaydirir = false;
            SiyahDenetle(bgra);
            return (bgra, stride);
        }
        catch (Exception ex)
        {
            DxgiKapat("DXGI masaüstü çoğaltma kullanılamıyor, GDI'ye geçiliyor: " + ex.Message.Split('\n')[0]);
            return null;
        }
    }

    // Kareler 3 sn boyunca kapkara ise DXGI bırakılır.
    private void SiyahDenetle(byte[] bgra)
    {
        bool siyah = true;
        for (int i = 0; i < bgra.Length && siyah; i += 4 * 97)
            siyah = bgra[i] == 0 && bgra[i + 1] == 0 && bgra[i + 2] == 0;
        if (!siyah) { _siyahBaslangic = -1; return; }
        if (_siyahBaslangic < 0) _siyahBaslangic = Environment.TickCount64;
        else if (Environment.TickCount64 - _siyahBaslangic > 3000)
        {
            DxgiKapat("DXGI 3 sn boyunca kapkara kare verdi, GDI'ye geçiliyor.");
            try { DxgiSiyah?.Invoke(); } catch { }
        }
    }

    private void DxgiKapat(string neden)
    {
        DisableDesktopDuplication = true;
        try { _dxgi?.Dispose(); } catch { }
        _dxgi = null;
        CaptureLog.Write(neden);
    }

    private void KodlayiciyiBirak()
    {
        try { _kodlayici?.Dispose(); } catch { }
        _kodlayici = null;
        _bekleyenPaket = 0;
    }

    // BGRA (BT.601, sınırlı aralık) → NV12; w ve h çift.
    private void BgraToNv12(byte[] bgra, int stride, int w, int h)
    {
        int boy = w * h * 3 / 2;
        if (_nv12.Length != boy) _nv12 = new byte[boy];
        for (int y = 0; y < h; y++)
        {
            int s = y * stride;
            for (int x = 0; x < w; x++, s += 4)
                _nv12[y * w + x] = (byte)(((66 * bgra[s + 2] + 129 * bgra[s + 1] + 25 * bgra[s] + 128) >> 8) + 16);
        }
        int uv = w * h;
        for (int y = 0; y < h; y += 2)
        {
            for (int x = 0; x < w; x += 2)
            {
                int s = y * stride + x * 4;
                int b = bgra[s], g = bgra[s + 1], r = bgra[s + 2];
                _nv12[uv++] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                _nv12[uv++] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        }
    }

    // ---- Giriş ve oturum komutları ----

    public void SendInputPayload(ReadOnlyMemory<byte> innerInputPeerPayload)
    {
        var e = InputEvent.Decode(innerInputPeerPayload.Span);
        if (e is null) return;
        var girdiler = Girdiler(e);
        if (girdiler.Length == 0) return;
        // Yapıştırma, yardımcının son pano yazımını geçmesin.
        if (e.Kind is InputKind.Key or InputKind.Text) _kopru?.BekleSonYazim();
        try
        {
            if (Native.SendInput((uint)girdiler.Length, girdiler, System.Runtime.InteropServices.Marshal.SizeOf<Native.INPUT>()) == 0)
                GirisEngellendi();
        }
        catch (Exception ex) { HataBirKez("giriş gönderilemedi", ex); }
    }

    // Windows girişi reddetti: öndeki pencere yükseltilmiş. Yükseltmeye kadar bir kez sorulur.
    private static void GirisEngellendi()
    {
        string ad = "";
        try
        {
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out uint pid);
            using var p = Process.GetProcessById((int)pid);
            ad = p.ProcessName;
        }
        catch { }
        if (_engelleyen == ad) return;
        _engelleyen = ad;
        GirisEngeli(ad);
    }

    private Native.INPUT[] Girdiler(InputEvent e)
    {
        Native.INPUT Fare(uint bayrak, int dx = 0, int dy = 0, uint veri = 0) =>
            new() { type = Native.INPUT_MOUSE, u = new Native.INPUTUNION { mi = new Native.MOUSEINPUT { dx = dx, dy = dy, mouseData = veri, dwFlags = bayrak } } };
        Native.INPUT Tus(ushort vk, ushort tarama, uint bayrak) =>
            new() { type = Native.INPUT_KEYBOARD, u = new Native.INPUTUNION { ki = new Native.KEYBDINPUT { wVk = vk, wScan = tarama, dwFlags = bayrak } } };
        switch (e.Kind)
        {
            case InputKind.MouseMove:
            {
                // Etkin monitördeki 0..65535 konumu sanal masaüstünde 0..65535'e çevrilir.
                var sanal = SystemInformation.VirtualScreen;
                long px = _etkin.X + (long)Math.Max(0, Math.Min(65535, e.X)) * _etkin.Genislik / 65535;
                long py = _etkin.Y + (long)Math.Max(0, Math.Min(65535, e.Y)) * _etkin.Yukseklik / 65535;
                int dx = (int)((px - sanal.X) * 65535 / Math.Max(1, sanal.Width - 1));
                int dy = (int)((py - sanal.Y) * 65535 / Math.Max(1, sanal.Height - 1));
                return [Fare(Native.MOUSEEVENTF_MOVE | Native.MOUSEEVENTF_ABSOLUTE | Native.MOUSEEVENTF_VIRTUALDESK, dx, dy)];
            }
            case InputKind.MouseButton:
            {
                uint bayrak = e.Button switch
                {
                    1 => e.Down ? Native.MOUSEEVENTF_RIGHTDOWN : Native.MOUSEEVENTF_RIGHTUP,
                    2 => e.Down ? Native.MOUSEEVENTF_MIDDLEDOWN : Native.MOUSEEVENTF_MIDDLEUP,
                    _ => e.Down ? Native.MOUSEEVENTF_LEFTDOWN : Native.MOUSEEVENTF_LEFTUP,
                };
                return [Fare(bayrak)];
            }
            case InputKind.Wheel:
                return [Fare(Native.MOUSEEVENTF_WHEEL, veri: unchecked((uint)e.Delta))];
            case InputKind.Key:
                return [Tus(e.VirtualKey, 0, e.Down ? 0 : Native.KEYEVENTF_KEYUP)];
            case InputKind.Text:
                return e.Text.SelectMany(c => new[] { Tus(0, c, Native.KEYEVENTF_UNICODE), Tus(0, c, Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP) }).ToArray();
            default:
                return [];
        }
    }

    // BlockInput(false) yalnız BlockInput(true)'yu çağıran iş parçacığında geçer: hepsi tek iş parçacığında.
    private static readonly BlockingCollection<Action> Dondurucu = DondurucuKur();

    private static BlockingCollection<Action> DondurucuKur()
    {
        var kuyruk = new BlockingCollection<Action>();
        new Thread(() => { foreach (var islem in kuyruk.GetConsumingEnumerable()) islem(); }) { IsBackground = true, Name = "RentaZaGirisDondurma" }.Start();
        return kuyruk;
    }

    public void SetFreezeInput(bool on) => Dondurucu.Add(() =>
    {
        try
        {
            if (!Native.BlockInput(on)) CaptureLog.Write($"Giriş dondurma ({on}) uygulanamadı.");
        }
        catch (Exception ex) { HataBirKez("giriş dondurulamadı", ex); }
    });

    public void SysCommand(string cmd)
    {
        try
        {
            bool ok = cmd switch
            {
                "lock" => Native.LockWorkStation(),
                "logoff" => Native.KapatmaYetkisiAc() && Native.ExitWindowsEx(Native.EWX_LOGOFF, 0),
                "restart" => Native.KapatmaYetkisiAc() && Native.ExitWindowsEx(Native.EWX_REBOOT | Native.EWX_FORCEIFHUNG, 0),
                "shutdown" => Native.KapatmaYetkisiAc() && Native.ExitWindowsEx(Native.EWX_POWEROFF | Native.EWX_FORCEIFHUNG, 0),
                "ctrl-alt-del" => Sas(),
                _ => false,
            };
            CaptureLog.Write($"Sistem komutu '{cmd}': {(ok ? "uygulandı" : "uygulanamadı")}.");
        }
        catch (Exception ex) { CaptureLog.Write($"Sistem komutu '{cmd}' hatası: {ex.Message.Split('\n')[0]}"); }
    }

    private static bool Sas()
    {
        Native.SendSAS(false);
        return true;
    }

    public int CursorShape
    {
        get
        {
            try
            {
                var ci = new Native.CURSORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Native.CURSORINFO>() };
                if (!Native.GetCursorInfo(ref ci) || (ci.flags & Native.CURSOR_SHOWING) == 0) return 0;
                if (ci.hCursor == Native.LoadCursor(0, Native.IDC_ARROW)) return 0;
                if (ci.hCursor == Native.LoadCursor(0, Native.IDC_IBEAM)) return 1;
                if (ci.hCursor == Native.LoadCursor(0, Native.IDC_HAND)) return 2;
                if (ci.hCursor == Native.LoadCursor(0, Native.IDC_WAIT) || ci.hCursor == Native.LoadCursor(0, Native.IDC_APPSTARTING)) return 3;
                return 4;
            }
            catch { return 0; }
        }
    }

    // ---- Ses ----

    public void SetAudio(bool on)
    {
        lock (_kilit)
        {
            try { _ses?.StopRecording(); } catch { }
            _ses?.Dispose();
            _ses = null;
            if (!on) return;
            try
            {
                var adaylar = SesCihazlari.EnumerateAday();
                int secilen = SesSecici.Sec(adaylar, SesSurucu.GorunurMu());
                var aday = adaylar.First(a => a.Index == secilen);
                using var enumerator = new MMDeviceEnumerator();
                var ses = new WasapiLoopbackCapture(enumerator.GetDevice(aday.Id));
                var tampon = new BufferedWaveProvider(ses.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false };
                ISampleProvider ornek = new WdlResamplingSampleProvider(IkiKanal(tampon.ToSampleProvider()), SesCihaz.OrnekHz);
                var pcm = new SampleToWaveProvider16(ornek);
                ses.DataAvailable += (_, a) =>
                {
                    tampon.AddSamples(a.Buffer, 0, a.BytesRecorded);
                    var cikis = new byte[a.BytesRecorded * 2];
                    int n = pcm.Read(cikis, 0, cikis.Length);
                    if (n > 0) AudioCaptured?.Invoke(cikis.AsSpan(0, n).ToArray());
                };
                ses.StartRecording();
                _ses = ses;
                CaptureLog.Write($"Ses yakalama: {aday.Ad}.");
            }
            catch (Exception ex) { CaptureLog.Write("Ses yakalanamıyor: " + ex.Message.Split('\n')[0]); }
        }
    }

    private static ISampleProvider IkiKanal(ISampleProvider kaynak) => kaynak.WaveFormat.Channels switch
    {
        1 => new MonoToStereoSampleProvider(kaynak),
        2 => kaynak,
        _ => new MultiplexingSampleProvider([kaynak], 2),
    };

    // ---- Gizlilik ----

    public bool SetPrivacy(bool on, string byName, int mode)
    {
        List<Form> eski;
        lock (_kilit)
        {
            eski = _gizlilik;
            _gizlilik = [];
            if (_gizlilikDondurdu) { SetFreezeInput(false); _gizlilikDondurdu = false; }
        }
        foreach (var f in eski)
            try { f.BeginInvoke(new Action(f.Close)); } catch { }
        if (!on) return true;
        var formlar = new List<Form>();
        foreach (var ekran in Screen.AllScreens)
        {
            var f = GizlilikPenceresi(ekran.Bounds, byName);
            if (f is not null) formlar.Add(f);
        }
        lock (_kilit)
        {
            _gizlilik = formlar;
            if (mode == 1) { SetFreezeInput(true); _gizlilikDondurdu = true; }
        }
        return formlar.Count > 0;
    }

    private static Form? GizlilikPenceresi(System.Drawing.Rectangle alan, string kim)
    {
        Form? form = null;
        var hazir = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            try
            {
                form = new Form
                {
                    FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = alan,
                    BackColor = System.Drawing.Color.Black, TopMost = true, ShowInTaskbar = false,
                };
                form.Controls.Add(new Label
                {
                    Text = AjanDil.T("Privacy_Connected", kim), Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.Gray,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = new System.Drawing.Font("Segoe UI", 20f),
                });
                form.Shown += (_, _) =>
                {
                    // Pencere yalnız yerel ekranda görünür, yakalamaya girmez.
                    try { Native.SetWindowDisplayAffinity(form.Handle, Native.WDA_EXCLUDEFROMCAPTURE); }
                    catch (Exception ex) { CaptureLog.Write("Gizlilik penceresi yakalamadan çıkarılamadı: " + ex.Message.Split('\n')[0]); }
                    hazir.Set();
                };
                Application.Run(form);
            }
            catch (Exception ex)
            {
                CaptureLog.Write("Gizlilik penceresi açılamadı: " + ex.Message.Split('\n')[0]);
                form = null;
                hazir.Set();
            }
        }) { IsBackground = true, Name = "RentaZaGizlilik" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        hazir.Wait(5000);
        return form;
    }

    // ---- Pano ve sürükle-bırak ----

    private void PanoyuKur()
    {
        _kopru = PanoYardimcisi.Kopru.Baslat();
        if (_kopru is not null)
        {
            _kopru.Captured += c => ClipboardCaptured?.Invoke(c);
            _kopru.PullRequested += r => ClipboardPullRequested?.Invoke(r);
            // Yardımcı ölürse süreç içi panoya dönülür.
            _kopru.Koptu += SurecIcindePano;
            return;
        }
        SurecIcindePano();
    }

    private void SurecIcindePano()
    {
        _kopru = null;
        _cekici = new ClipPullBroker(r => { ClipboardPullRequested?.Invoke(r); return Task.CompletedTask; });
        try
        {
            _pano = new ClipboardHost(RemoteElevation.SurecYukseltilmis);
            _pano.Captured += c => ClipboardCaptured?.Invoke(c);
        }
        catch (Exception ex) { CaptureLog.Write("Pano izlenemiyor: " + ex.Message.Split('\n')[0]); }
    }

    public void ApplyClipboard(ClipboardAnnounceMessage ann, byte[]? eagerData)
    {
        if (_kopru is not null) { _kopru.Apply(ann, eagerData); return; }
        Func<int, long, int, byte[]?>? cek = ann.Kind == "files" && Guid.TryParse(ann.ClipId, out var cid) && _cekici is { } c
            ? (i, o, l) => c.Pull(cid, i, o, l, 25000)
            : null;
        _pano?.Apply(ann, eagerData, cek, () => { });
    }

    public void FeedClipData(Guid clipId, int index, long offset, ReadOnlyMemory<byte> data)
    {
        if (_kopru is not null) _kopru.FeedData(clipId, index, offset, data);
        else _cekici?.Feed(clipId, index, offset, data);
    }

    public void DropFiles(DropFilesMessage m)
    {
        if (_kopru is not null) { _kopru.DropFiles(m); return; }
        if (_cekici is not { } c || !Guid.TryParse(m.Announce.ClipId, out var cid) || m.Announce.Files.Count == 0) return;
        ShellDrop.Baslat(HedefKlasoruCoz(m.TargetFolder), m.Announce.Files,
            (i, o, l) => c.Pull(cid, i, o, l, 25000),
            hr => { if (hr != 0) c.Cancel(cid); });
    }

    public async Task<string?> ResolveDropTargetAsync(int nx, int ny)
    {
        var m = _etkin;
        if (_kopru is not null) return await _kopru.ResolveDropTargetAsync(nx, ny, m.X, m.Y, m.Genislik, m.Yukseklik);
        return await Task.Run(() => DropHedefCozucu.Coz(nx, ny, m.X, m.Y, m.Genislik, m.Yukseklik));
    }

    public async Task<string?> ResolveSelectionAsync(int nx, int ny)
    {
        var m = _etkin;
        if (_kopru is not null) return await _kopru.ResolveSelectionAsync(nx, ny, m.X, m.Y, m.Genislik, m.Yukseklik);
        return await Task.Run(() => System.Text.Json.JsonSerializer.Serialize(
            SeciliOgeCozucu.Coz(nx, ny, m.X, m.Y, m.Genislik, m.Yukseklik)
                .ConvertAll(o => new SelectionEntry { Path = o.Yol, Name = o.Ad, Size = o.Boyut, IsDir = o.Klasor })));
    }

    /// <summary>Görünür, başlıklı üst pencereler: JSON dizi (Title, Process).</summary>
    public Task<string?> ListOpenWindowsJsonAsync() => Task.Run<string?>(() =>
    {
        var liste = new List<object>();
        try
        {
            Native.EnumWindows((hwnd, _) =>
            {
                if (!Native.IsWindowVisible(hwnd)) return true;
                var sb = new System.Text.StringBuilder(256);
                if (Native.GetWindowText(hwnd, sb, sb.Capacity) == 0) return true;
                string surec = "";
                try
                {
                    Native.GetWindowThreadProcessId(hwnd, out uint pid);
                    using var p = Process.GetProcessById((int)pid);
                    surec = p.ProcessName;
                }
                catch { }
                liste.Add(new { Title = sb.ToString(), Process = surec });
                return true;
            }, 0);
        }
        catch (Exception ex) { HataBirKez("pencereler listelenemedi", ex); }
        return System.Text.Json.JsonSerializer.Serialize(liste);
    });

    private readonly HashSet<string> _yazilanHatalar = [];

    private void HataBirKez(string ne, Exception ex)
    {
        lock (_yazilanHatalar)
            if (!_yazilanHatalar.Add(ne)) return;
        CaptureLog.Write($"Masaüstü kanalı: {ne}: {ex.GetType().Name}: {ex.Message.Split('\n')[0]}");
    }

    public void Dispose()
    {
        SetPrivacy(false, "", 0);
        lock (_kilit)
        {
            try { _ses?.StopRecording(); } catch { }
            _ses?.Dispose();
            _ses = null;
            KodlayiciyiBirak();
            _dxgi?.Dispose();
            _dxgi = null;
            _hizli?.Dispose();
            _gdi?.Dispose();
        }
        _pano?.Dispose();
        _cekici?.CancelAll();
        _kopru?.Dispose();
    }
}
