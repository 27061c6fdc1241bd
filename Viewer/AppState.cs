/*
 * Sets up the viewer's shared state as static fields, then runs the WPF application on the window
 * from MainApp.loadWindow and keeps its exit code. Every field is assigned before loadWindow is
 * called, so the window sees initialized values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.FSharp.Core;
using Timer = System.Windows.Forms.Timer;

namespace Viewer
{
    internal static class AppState
    {
        /// <summary>
        /// Hides each field from debugger variable windows and has no effect at run time.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static List<MemoryStream> Frames;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static FSharpRef<bool> animatedFlag;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static FSharpRef<int> frameRateRef;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static FSharpRef<int> lastFrameRef;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static FSharpRef<long> startTimeRef;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static Timer PlaybackTimer;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static Timer IntervalTimer;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int ExitCodeValue;
        [STAThread]
        public static void Main()
        {
            Frames = new List<MemoryStream>();
            animatedFlag = new FSharpRef<bool>(false);
            frameRateRef = new FSharpRef<int>(0);
            lastFrameRef = new FSharpRef<int>(0);
            startTimeRef = new FSharpRef<long>(0L);
            IntervalTimer = new Timer();
            // The 1 ms interval is set through MainApp.IntervalTimerAccessor, and PlaybackTimer
            // then takes the timer that accessor returns.
            MainApp.IntervalTimerAccessor.Interval = 1;
            PlaybackTimer = MainApp.IntervalTimerAccessor;
            // Run blocks until the application shuts down and returns its exit code.
            ExitCodeValue = new Application().Run(MainApp.loadWindow());
        }
    }
}
