/*
 * Checks the H.264 encoder and decoder round trip, and the factory's switch away from a hardware
 * encoder that produces nothing. SessizKodlayici is injected through
 * VideoEncoderFactory.KodlayiciYap and either echoes each frame as one key packet or returns
 * nothing. The factory's switch and events are static, so the test restores them in finally.
 */
using RentaZa.Media;
using Xunit;

namespace RentaZa.Tests;

[Collection("Ayar")]
public class MediaTests
{
    /// <summary>
    /// Builds a w*h*3/2-byte frame where byte i is i*31 + tohum cut to 8 bits. For tohum 1, the
    /// first bytes are 1, 32 and 63.
    /// </summary>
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
        // Only the first Length bytes of Data belong to the frame, so the comparison takes exactly
        // that many.
        Assert.Equal(Kare(64, 48, 1), cozulen.Data.Take(cozulen.Length));

        Assert.False(Assert.Single(enc.Encode(Kare(64, 48, 2))).KeyFrame);
        // ForceKeyFrame affects only the next encode; the frame after it is a non-key frame again.
        enc.ForceKeyFrame();
        Assert.True(Assert.Single(enc.Encode(Kare(64, 48, 3))).KeyFrame);
        Assert.False(Assert.Single(enc.Encode(Kare(64, 48, 4))).KeyFrame);
    }

    internal sealed class SessizKodlayici(bool paketVer) : IVideoEncoder
    {
        public int Width => 64;
        public int Height => 48;
        public string Ayarlar => paketVer ? "yazılım" : "donanım (sessiz)";
        /// <summary>
        /// Returns the input as a single key packet, or an empty list, which imitates a hardware
        /// encoder that stays silent.
        /// </summary>
        public List<EncodedPacket> Encode(byte[] nv12) => paketVer ? [new EncodedPacket(nv12, true)] : [];
        public List<EncodedPacket> DrainReady() => [];
        public void ForceKeyFrame() { }
        public bool BitHiziniAyarla(int bitrate) => true;
        public void Dispose() { }
    }

    [Fact]
    public void V2_Silent_hardware_encoder_is_replaced_by_software()
    {
        var onceki = VideoEncoderFactory.KodlayiciYap;
        int kapandi = 0, kanitlandi = 0;
        Action kapat = () => kapandi++, kanit = () => kanitlandi++;
        VideoEncoderFactory.HardwareDisabled += kapat;
        VideoEncoderFactory.HardwareProved += kanit;
        try
        {
            VideoEncoderFactory.DisableHardware = false;
            // The encoder is first built while DisableHardware is false, so it stays silent. After
            // the factory sets DisableHardware and rebuilds, the new one produces packets and
            // reports "yazılım".
            VideoEncoderFactory.KodlayiciYap = (_, _, _, _, _) => new SessizKodlayici(VideoEncoderFactory.DisableHardware);
            using var enc = VideoEncoderFactory.Create(64, 48, 30, 1_000_000, false);
            Assert.Empty(enc.Encode(Kare(64, 48, 1)));
            // Waiting past BeklemeMs means the next Encode finds the encoder silent for long
            // enough to be replaced.
            Thread.Sleep(VideoEncoderFactory.BeklemeMs + 200);
            Assert.Single(enc.Encode(Kare(64, 48, 2)));
            Assert.Equal(1, kapandi);
            Assert.True(VideoEncoderFactory.DisableHardware);
            Assert.Equal("yazılım", enc.Ayarlar);

            VideoEncoderFactory.DisableHardware = false;
            // An encoder that does produce packets should raise HardwareProved exactly once, even
            // across a second factory encoder, and it must not disable hardware.
            VideoEncoderFactory.KodlayiciYap = (_, _, _, _, _) => new SessizKodlayici(true);
            using var iyi = VideoEncoderFactory.Create(64, 48, 30, 1_000_000, false);
            iyi.Encode(Kare(64, 48, 1));
            iyi.Encode(Kare(64, 48, 2));
            using var ikinci = VideoEncoderFactory.Create(64, 48, 30, 1_000_000, false);
            ikinci.Encode(Kare(64, 48, 3));
            Assert.Equal(1, kanitlandi);
            Assert.Equal(1, kapandi);
        }
        finally
        {
            // Removes the handlers and restores the builder and switch, so later tests see the
            // default factory.
            VideoEncoderFactory.HardwareDisabled -= kapat;
            VideoEncoderFactory.HardwareProved -= kanit;
            VideoEncoderFactory.KodlayiciYap = onceki;
            VideoEncoderFactory.DisableHardware = false;
        }
    }
}
