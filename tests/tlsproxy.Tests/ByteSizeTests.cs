using System;
using Xunit;

public class ByteSizeTests
{
    [Fact]
    public void RejectsZeroAndNegativeSizes()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new ByteSize(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ByteSize(-1));
        Assert.Equal(16, (int)new ByteSize(16));
    }
}
