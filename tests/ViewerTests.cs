/*
 * Tests MainApp.drop on temporary package files: each test builds frame parts, drops the file,
 * then checks MainApp's frames, frame rate, last-frame index and animated flag.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Microsoft.FSharp.Core;
using Xunit;
using Timer = System.Windows.Forms.Timer;

public class ViewerTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test starts from fresh shared state.
    /// </summary>
    public ViewerTests()
    {
        // The shared state as Viewer.AppState.Main sets it up before the window loads.
        Viewer.AppState.Frames = new List<MemoryStream>();
        Viewer.AppState.animatedFlag = new FSharpRef<bool>(false);
        Viewer.AppState.frameRateRef = new FSharpRef<int>(0);
        Viewer.AppState.lastFrameRef = new FSharpRef<int>(0);
        Viewer.AppState.startTimeRef = new FSharpRef<long>(0L);
        Viewer.AppState.IntervalTimer = new Timer();
        Viewer.AppState.PlaybackTimer = Viewer.AppState.IntervalTimer;
    }

    // Writes a package whose part "/k.jxr" holds the single byte k and opens it as a drop does;
    // returns whether the drop left the timer running, and stops it.
    static bool Drop(string frameRate, params int[] parts)
    {
        var path = Path.GetTempFileName();
        using (var package = Package.Open(path, FileMode.Create))
        {
            package.PackageProperties.Description = frameRate;
            foreach (var k in parts)
                using (var stream = package.CreatePart(MainApp.FrameUri(k), "image/vnd.ms-photo").GetStream())
                    stream.WriteByte((byte)k);
        }
        // The using block has closed the package first, so drop opens a complete file.
        MainApp.drop(null, path);
        var running = MainApp.timer.Enabled;
        MainApp.timer.Stop();
        File.Delete(path);
        return running;
    }

    /// <summary>
    /// ToArray copies each stream's whole contents whatever its position, so frames compare as byte
    /// arrays.
    /// </summary>
    static byte[][] Frames() => MainApp.bitmapList.Select(frame => frame.ToArray()).ToArray();

    [Fact]
    public void DropLoadsFramesUpToTheFirstGapAndStartsPlaying()
    {
        // Parts 0, 1 and 3 leave a gap at 2, so only frames 0 and 1 are expected.
        Assert.True(Drop("12", 0, 1, 3));

        Assert.Equal(new[] { new byte[] { 0 }, new byte[] { 1 } }, Frames());
        Assert.Equal(12, MainApp.frameRate.Value);
        Assert.Equal(-1, MainApp.lastFrame.Value);
        Assert.True(MainApp.isAnimated.Value);
    }

    [Fact]
    public void DroppingASecondFileReplacesTheFrames()
    {
        Drop("12", 0, 1);
        // The second drop must replace, not append to, the frames and rate of the first.
        Drop("24", 0);

        Assert.Equal(new[] { new byte[] { 0 } }, Frames());
        Assert.Equal(24, MainApp.frameRate.Value);
    }

    [Fact]
    public void APackageWithNoFramePartIsNotAnimated()
    {
        // Without part 0 the gap is at the start, so no frame loads.
        Drop("12", 1, 2);

        Assert.Empty(MainApp.bitmapList);
        Assert.False(MainApp.isAnimated.Value);
    }
}
