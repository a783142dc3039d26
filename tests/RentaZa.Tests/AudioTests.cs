/*
 * Checks the choice of audio device. With the flag on, a RentaZa Audio device wins; without the
 * flag the default device wins; with neither, the first candidate is taken. An empty list gives
 * -1.
 */
using RentaZa.Audio;
using Xunit;

namespace RentaZa.Tests;

public class AudioTests
{
    [Fact]
    public void U1_Audio_choice_prefers_virtual_then_default_then_first()
    {
        var sanal = new SesAdayi(9, "Speakers (RentaZa Audio)", "{0.0.0}.{a}", false);
        var varsayilan = new SesAdayi(2, "Realtek", "{0.0.0}.{b}", true);
        var diger = new SesAdayi(1, "HDMI", "{0.0.0}.{c}", false);
        Assert.Equal(9, SesSecici.Sec([diger, varsayilan, sanal], true));
        Assert.Equal(2, SesSecici.Sec([diger, varsayilan, sanal], false));
        // Here there is neither a virtual nor a default device, so the first candidate, id 1, is
        // taken.
        Assert.Equal(1, SesSecici.Sec([diger, new SesAdayi(4, "USB", "x", false)], true));
        Assert.Equal(-1, SesSecici.Sec([], true));

        // The RentaZa check matches the name regardless of case, or the device instance path.
        Assert.True(SesSecici.RentaZaMu("rentaza audio"));
        Assert.True(SesSecici.RentaZaMu("Cihaz", @"ROOT\RENTAZAAUDIO\0000"));
        Assert.False(SesSecici.RentaZaMu("Realtek", null));
    }
}
