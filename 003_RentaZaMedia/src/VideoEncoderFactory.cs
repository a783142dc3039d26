namespace RentaZa.Media;

/// <summary>
/// Kodlayıcı üretir. Donanım kodlayıcısı gözetlenir: ilk paket HardwareProved'ı (bir kez) doğurur;
/// ilk girişten 1,5 sn sonra hâlâ paket yoksa HardwareDisabled doğar, DisableHardware açılır ve
/// yazılım kodlayıcıyla sürülür.
/// </summary>
public static class VideoEncoderFactory
{
    public static bool DisableHardware { get; set; }
    public static event Action? HardwareDisabled;
    public static event Action? HardwareProved;

    internal const int BeklemeMs = 1500;
    private static int _kanitlandi;

    public static IVideoEncoder Create(int width, int height, int fps, int bitrate, bool akici)
    {
        var kodlayici = new H264Encoder(width, height, fps, bitrate, akici);
        return DisableHardware ? kodlayici : new Bekci(kodlayici, () => new H264Encoder(width, height, fps, bitrate, akici));
    }

    private sealed class Bekci(IVideoEncoder ic, Func<IVideoEncoder> yazilimYap) : IVideoEncoder
    {
        private IVideoEncoder _ic = ic;
        private long _ilkGirisTick = -1;
        private bool _gozetim = true;

        public int Width => _ic.Width;
        public int Height => _ic.Height;
        public string Ayarlar => _ic.Ayarlar;

        public List<EncodedPacket> Encode(byte[] nv12)
        {
            if (_ilkGirisTick < 0) _ilkGirisTick = Environment.TickCount64;
            var paketler = _ic.Encode(nv12);
            if (!_gozetim) return paketler;
            if (paketler.Count > 0)
            {
                _gozetim = false;
                if (Interlocked.Exchange(ref _kanitlandi, 1) == 0) HardwareProved?.Invoke();
            }
            else if (Environment.TickCount64 - _ilkGirisTick > BeklemeMs)
            {
                _gozetim = false;
                DisableHardware = true;
                HardwareDisabled?.Invoke();
                try { _ic.Dispose(); } catch { }
                _ic = yazilimYap();
                return _ic.Encode(nv12);
            }
            return paketler;
        }

        public List<EncodedPacket> DrainReady() => _ic.DrainReady();
        public void ForceKeyFrame() => _ic.ForceKeyFrame();
        public bool BitHiziniAyarla(int bitrate) => _ic.BitHiziniAyarla(bitrate);
        public void Dispose() => _ic.Dispose();
    }
}
