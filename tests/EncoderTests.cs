/*
 * Tests how Program.parseInputFileName splits frame file names.
 */
using System;
using Xunit;

public class EncoderTests
{
    [Fact]
    public void ParseInputFileNameSplitsAtTheLastUnderscore()
    {
        // Only the last underscore splits, so "run_2/" stays in the prefix, and "0012" becomes 12.
        Assert.Equal(Tuple.Create("run_2/frame_", ".png", 12), Program.parseInputFileName("run_2/frame_0012.png"));
    }

    [Fact]
    public void ParseInputFileNameRejectsBadNames()
    {
        Assert.Throws<Program.BadFileNameException>(() => Program.parseInputFileName("frame0001.png"));
        Assert.Throws<Program.BadFileNameException>(() => Program.parseInputFileName("frame_0001.PNG"));
        // Empty digits fail as a FormatException rather than BadFileNameException.
        Assert.Throws<FormatException>(() => Program.parseInputFileName("frame_.png"));
    }
}
