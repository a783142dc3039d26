using RentaZa.Media;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class MediaTests
{
    static byte[] Kare(int w, int h, int tohum) => Enumerable.Range(0, w * h * 3 / 2).Select(i => (byte)(i * 31 + tohum)).ToArray();

    [Fact]
    public void V1_Frames_round_trip_with_key_frames_on_demand()
    {
        using var enc = new H264Encoder(64, 48, 30, 1_000_000);
        using var dec = new H264Decoder(64, 48, enc.GetSequenceHeader());

        var ilk = Assert.Single(enc.Encode(Kare(64, 48, 1)));
        Assert.True(ilk.KeyFrame);
        Assert.NotNull(enc.GetSequenceHeader());
        var cozulen = Assert.Single(dec.Decode(ilk.Data));
        Assert.Equal((64, 48), (cozulen.Width, cozulen.Height));
        Assert.Equal(Kare(64, 48, 1), cozulen.Data.Take(cozulen.Length));

        Assert.False(Assert.Single(enc.Encode(Kare(64, 48, 2))).KeyFrame);
        enc.ForceKeyFrame();
        Assert.True(Assert.Single(enc.Encode(Kare(64, 48, 3))).KeyFrame);
        Assert.False(Assert.Single(enc.Encode(Kare(64, 48, 4))).KeyFrame);
    }

    [Fact]
    public void V2_Stalled_hardware_encoder_is_replaced_by_software()
    {
        int kapandi = 0;
        Action kapat = () => kapandi++;
        VideoEncoderFactory.HardwareDisabled += kapat;
        Environment.SetEnvironmentVariable("RENTAZA_STUB_HW_STALL", "1");
        try
        {
            VideoEncoderFactory.DisableHardware = false;
            using var enc = VideoEncoderFactory.Create(64, 48, 30, 1_000_000, false);
            Assert.Empty(enc.Encode(Kare(64, 48, 1)));
            Thread.Sleep(1700);
            Assert.True(Assert.Single(enc.Encode(Kare(64, 48, 2))).KeyFrame);
            Assert.Equal(1, kapandi);
            Assert.True(VideoEncoderFactory.DisableHardware);
        }
        finally
        {
            VideoEncoderFactory.HardwareDisabled -= kapat;
            Environment.SetEnvironmentVariable("RENTAZA_STUB_HW_STALL", null);
            VideoEncoderFactory.DisableHardware = false;
        }
    }
}
