using Vortice.MediaFoundation;

namespace RentaZa.Media;

/// <summary>Media Foundation yardımcıları: başlatma, H.264 dönüşümlerinin seçimi ve ICodecAPI ayarları.</summary>
internal static class MFInterop
{
    public static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MF_MT_MPEG_SEQUENCE_HEADER = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");

    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");

    private static int _basladi;

    public static void EnsureStarted()
    {
        if (Interlocked.Exchange(ref _basladi, 1) == 0)
            MediaFactory.MFStartup().CheckError();
    }

    /// <summary>Donanım dönüşümü (VideoEncoderFactory.DisableHardware değilse), yoksa yazılım.</summary>
    public static IMFTransform CreateH264Encoder()
    {
        var cikis = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
        if (!VideoEncoderFactory.DisableHardware)
        {
            var donanim = Etkinlestir(TransformCategoryGuids.VideoEncoder, MediaFactory.EnumFlagHardware | MediaFactory.EnumFlagSortAndFilter, null, cikis);
            if (donanim is not null) return donanim;
        }
        return Etkinlestir(TransformCategoryGuids.VideoEncoder, MediaFactory.EnumFlagSyncMft | MediaFactory.EnumFlagSortAndFilter, null, cikis)
            ?? throw new InvalidOperationException("H.264 kodlayıcı bulunamadı.");
    }

    public static IMFTransform CreateH264Decoder()
    {
        var giris = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
        return Etkinlestir(TransformCategoryGuids.VideoDecoder, MediaFactory.EnumFlagSyncMft | MediaFactory.EnumFlagSortAndFilter, giris, null)
            ?? throw new InvalidOperationException("H.264 çözücü bulunamadı.");
    }

    private static IMFTransform? Etkinlestir(Guid kategori, uint bayraklar, RegisterTypeInfo? giris, RegisterTypeInfo? cikis)
    {
        var adaylar = MediaFactory.MFTEnumEx(kategori, bayraklar, giris, cikis);
        try
        {
            foreach (var a in adaylar)
            {
                try { return a.ActivateObject<IMFTransform>(); }
                catch { /* sıradaki aday */ }
            }
            return null;
        }
        finally
        {
            foreach (var a in adaylar) a.Dispose();
        }
    }

    /// <summary>Genişlik üst 32 bit, yükseklik alt 32 bit.</summary>
    public static ulong PackSize(int w, int h) => ((ulong)(uint)w << 32) | (uint)h;

    public static ulong PackRatio(int pay, int payda) => ((ulong)(uint)pay << 32) | (uint)payda;

    public static ICodecAPI? TryGetCodecApi(IMFTransform mft)
    {
        try { return mft.QueryInterfaceOrNull<ICodecAPI>(); }
        catch { return null; }
    }

    /// <summary>CBR, ortalama bit hızı, düşük gecikme, GOP = 2 sn (akıcı hatta 4 sn); ayarlananların metni.</summary>
    public static string ConfigureRealtime(ICodecAPI api, int bitrate, int fps, bool akici)
    {
        var ayarlanan = new List<string>();
        if (TrySetUInt(api, CODECAPI_AVEncCommonRateControlMode, 0u)) ayarlanan.Add("CBR");   // eAVEncCommonRateControlMode_CBR
        if (TrySetBitrate(api, bitrate)) ayarlanan.Add($"bitrate={bitrate}");
        if (TrySetUInt(api, CODECAPI_AVLowLatencyMode, 1u)) ayarlanan.Add("lowlatency");
        uint gop = (uint)(Math.Max(1, fps) * (akici ? 4 : 2));
        if (TrySetUInt(api, CODECAPI_AVEncMPVGOPSize, gop)) ayarlanan.Add($"gop={gop}");
        return ayarlanan.Count > 0 ? string.Join(", ", ayarlanan) : "ayar uygulanamadı";
    }

    public static bool TrySetUInt(ICodecAPI api, Guid ayar, uint deger)
    {
        try { return api.IsSupported(ayar) && api.SetValue(ayar, deger).Success; }
        catch { return false; }
    }

    public static bool TrySetBitrate(ICodecAPI api, int bitrate) =>
        bitrate > 0 && TrySetUInt(api, CODECAPI_AVEncCommonMeanBitRate, (uint)bitrate);
}
