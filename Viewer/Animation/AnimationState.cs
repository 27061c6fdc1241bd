/*
 * Holds the viewer's shared playback state as static fields. Main creates every field but
 * SpareCounter, then runs the WPF application on the window that MainApp.loadWindow builds.
 */
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Timer = System.Windows.Forms.Timer;
namespace Animation {
  internal static class AnimationState {
    internal static List<MemoryStream> Frames;
    /// <summary>
    /// FSharpRef cells are mutable boxes, so any code holding the same cell sees later writes to
    /// its Value.
    /// </summary>
    internal static FSharpRef<bool> AnimatedFlag;
    internal static FSharpRef<int> FrameRateValue;
    internal static FSharpRef<int> LastFrameIndex;
    internal static FSharpRef<long> StartTimeTicks;
    internal static Timer FrameTimer;
    internal static int SpareCounter;
    [STAThread]
    public static void Main() {
      Frames = new List<MemoryStream>();
      AnimatedFlag = new FSharpRef<bool>(false);
      FrameRateValue = new FSharpRef<int>(0);
      LastFrameIndex = new FSharpRef<int>(0);
      StartTimeTicks = new FSharpRef<long>(0L);
      Timer frameTimer = new Timer();
      frameTimer.Interval = 1;
      FrameTimer = frameTimer;
      new Application().Run(MainApp.loadWindow());
    }
  }
}
