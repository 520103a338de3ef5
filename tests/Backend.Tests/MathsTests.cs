/*
 * Checks that base-36 output is upper case, decoding ignores case, zero encodes as "0" and
 * negatives are rejected.
 */
using FENRENOR.Infrastructure.Maths;

namespace Backend.Tests;

public class MathsTests
{
    [Fact]
    public void Base36_EncodeAndDecodeAreInverse()
    {
        // 123456 = 2·36³ + 23·36² + 9·36 + 12, which gives the digits 2, N, 9 and C.
        Assert.Equal("2N9C", Base36.Encode(123456));
        Assert.Equal(123456, Base36.Decode("2n9c"));
        Assert.Equal("0", Base36.Encode(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Base36.Encode(-1));
    }
}
