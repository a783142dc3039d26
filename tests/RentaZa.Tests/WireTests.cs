using RentaZa.Core.Wire;
using Xunit;

namespace RentaZa.Tests;

public class WireTests
{
    [Fact]
    public void Frame_shorter_than_its_header_is_refused()
    {
        Assert.ThrowsAny<Exception>(() => Codec.DecodeFrame(new byte[10]));
    }
}
