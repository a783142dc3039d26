using RentaZa.Agent.Diagnostics;
using RentaZa.Agent.Session;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;

namespace RentaZa.Agent.Desktop;

/// <summary>
/// Bütün oturumların paylaştığı tek masaüstü kanalı. Abonesi varken bir iş parçacığı saniyede ~15 kez
/// yoklar (H.264 kipinde video ve parçalar, değilse karolar) ve sonucu her aboneye verir.
/// </summary>
public sealed class SharedScreen
{
    private const int AralikMs = 66;
    private readonly object _kilit = new();
    private Func<IDesktopChannel> _fabrika;
    private IDesktopChannel? _kanal;
    private readonly List<AgentSession> _aboneler = [];
    private Thread? _dongu;
    private volatile bool _tamKare = true, _anahtarKare, _yakalama, _kozmetik;
    private volatile int _kalite = 70;
    // Yükseltmede yeni kanala yeniden uygulanır.
    private int _maxBoyut;
    private PrivacyRequest? _gizlilik;

    public SharedScreen(Func<IDesktopChannel> fabrika) => _fabrika = fabrika;

    public IDesktopChannel Kanal
    {
        get
        {
            Isit();
            return _kanal!;
        }
    }

    /// <summary>Kanalı şimdi kurar ve başlatır (zaten varsa bir şey yapmaz).</summary>
    public void Isit()
    {
        lock (_kilit)
        {
            if (_kanal is not null) return;
            var k = _fabrika();
            k.Start();
            k.AudioCaptured += SesGeldi;
            k.ClipboardCaptured += PanoYakalandi;
            k.ClipboardPullRequested += PanoCekIstegi;
            _kanal = k;
        }
    }

    /// <summary>Kanal fabrikasını değiştirir: eski kanal bırakılır, yenisi başlar, herkese tam kare.</summary>
    public void KanaliYukselt(Func<IDesktopChannel> yeniFabrika)
    {
        IDesktopChannel? eski;
        lock (_kilit)
        {
            _fabrika = yeniFabrika;
            eski = _kanal;
            _kanal = null;
            if (eski is not null)
            {
                eski.AudioCaptured -= SesGeldi;
                eski.ClipboardCaptured -= PanoYakalandi;
                eski.ClipboardPullRequested -= PanoCekIstegi;
            }
        }
        bool h264 = eski?.H264 ?? false;
        try { eski?.Dispose(); } catch { }
        Isit();
        if (h264) Kanal.SetCodec(true);
        if (_maxBoyut > 0) Kanal.SetMaxDimension(_maxBoyut);
        if (_gizlilik is { } g) Kanal.SetPrivacy(true, g.ByName, g.Mode);
        SesAyarla();
        TamKareIste();
        AnahtarKareIste();
    }

    public void Abone(AgentSession s)
    {
        Isit();
        lock (_kilit)
        {
            if (!_aboneler.Contains(s)) _aboneler.Add(s);
            if (_dongu is null)
            {
                _dongu = new Thread(Dongu) { IsBackground = true, Name = "RentaZaPaylasilanEkran" };
                _dongu.Start();
            }
        }
        TamKareIste();
        AnahtarKareIste();
    }

    public void AboneligiBirak(AgentSession s)
    {
        bool son;
        lock (_kilit) { _aboneler.Remove(s); son = _aboneler.Count == 0; }
        SesAyarla();
        if (!son) return;
        // Son oturum gitti: oturumların kanalda bıraktıkları (video, gizlilik, dondurma) geri alınır.
        var k = Kanal;
        k.SetCodec(false);
        GizlilikAyarla(new PrivacyRequest());
        k.SetFreezeInput(false);
    }

    /// <summary>Gizliliği kanala uygular ve hatırlar; dönen değer gizliliğin açık olduğu.</summary>
    public bool GizlilikAyarla(PrivacyRequest p)
    {
        _gizlilik = p.On ? p : null;
        return Kanal.SetPrivacy(p.On, p.ByName, p.Mode) && p.On;
    }

    private AgentSession[] Aboneler()
    {
        lock (_kilit) return _aboneler.ToArray();
    }

    public void TamKareIste() => _tamKare = true;
    public void AnahtarKareIste() => _anahtarKare = true;
    public void YakalamaIste() => _yakalama = true;
    public void KozmetikKareIste() => _kozmetik = true;

    public void KaliteAyarla(int jpegKalite, int maxBoyut)
    {
        _kalite = Math.Max(1, Math.Min(100, jpegKalite));
        _maxBoyut = maxBoyut;
        Kanal.SetMaxDimension(maxBoyut);
    }

    /// <summary>Sesi isteyen bir abone varsa kanalın sesi açılır.</summary>
    public void SesAyarla() => Kanal.SetAudio(Aboneler().Any(a => a.SesIstiyor));

    private void Dongu()
    {
        int sonNesil = -1, sonImlec = -1;
        bool sonGizlilik = false;
        while (true)
        {
            var aboneler = Aboneler();
            if (aboneler.Length == 0)
            {
                lock (_kilit)
                {
                    if (_aboneler.Count == 0) { _dongu = null; return; }
                }
                continue;
            }
            try
            {
                var k = Kanal;
                if (k.Generation != sonNesil)
                {
                    sonNesil = k.Generation;
                    foreach (var a in aboneler) a.BilgiGonder();
                    _tamKare = _anahtarKare = true;
                }
                if (k.H264)
                {
                    // İstekler bir paket gerçekten çıkana dek (akış denetimi beklerken de) durur.
                    var paketler = k.PollVideo(_anahtarKare, _yakalama, _kozmetik);
                    if (paketler.Count > 0) _anahtarKare = _yakalama = _kozmetik = false;
                    var parcalar = k.CekParca();
                    foreach (var a in aboneler) a.VideoGonder(paketler, parcalar);
                }
                else
                {
                    bool tam = _tamKare;
                    _tamKare = false;
                    var karolar = k.Poll(_kalite, tam);
                    if (karolar.Count > 0) foreach (var a in aboneler) a.KaroGonder(karolar);
                }
                if (k.CursorShape is var imlec && imlec != sonImlec)
                {
                    sonImlec = imlec;
                    foreach (var a in aboneler) a.ImlecGonder(imlec);
                }
                if (k.PrivacyActive != sonGizlilik)
                {
                    sonGizlilik = k.PrivacyActive;
                    foreach (var a in aboneler) a.GizlilikGonder(k.PrivacyActive);
                }
            }
            catch (Exception ex) { CaptureLog.Write("Paylaşılan ekran: " + ex.Message.Split('\n')[0]); }
            Thread.Sleep(AralikMs);
        }
    }

    private void SesGeldi(byte[] pcm)
    {
        foreach (var a in Aboneler())
            if (a.SesIstiyor) a.SesGonder(pcm);
    }

    private void PanoYakalandi(ClipboardCapture c)
    {
        foreach (var a in Aboneler()) a.PanoGonder(c);
    }

    // Parça isteği yalnız o panoyu duyuran oturuma gider.
    private void PanoCekIstegi(ClipRequestMessage r)
    {
        foreach (var a in Aboneler())
            if (a.PanoSahibiMi(r.ClipId)) a.PanoCek(r);
    }
}
