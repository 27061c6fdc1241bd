/*
 * Plays an animated sequence of JPEG XR frames stored as numbered parts inside a package file. The
 * file is chosen either through the Open menu dialog or by dropping it on the window. Opening a
 * file stops the playback timer, refills the shared in-memory frame list, reads the frame rate
 * from the package description and restarts the timer with a fresh start time. On each timer tick,
 * the elapsed wall-clock time decides which frame is due, and that frame is decoded into the
 * window's image only when it changes. The nested function objects connect the timer, menu and
 * window events to these handlers, and playback state is shared through reference cells reached by
 * the static properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using RuntimeHelpers = Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers;
using FSharpx.TypeProviders.XamlProvider;
using Application = System.Windows.Application;
using DataFormats = System.Windows.Forms.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using MenuItem = System.Windows.Controls.MenuItem;
using Timer = System.Windows.Forms.Timer;

[Microsoft.FSharp.Core.CompilationMappingAttribute(SourceConstructFlags.Module)]
public static partial class MainApp
{
    /// <summary>
    /// Both the loader and the tick handler use this same list, so Clear and Add here change what
    /// the tick handler indexes.
    /// </summary>
    public static List<MemoryStream> bitmapList
    {
        get { return Viewer.AppState.Frames; }
    }

    /// <summary>
    /// Each call returns the same shared cell, so writing Value in drop is what the tick handler
    /// later reads.
    /// </summary>
    public static FSharpRef<bool> isAnimated
    {
        get { return Viewer.AppState.animatedFlag; }
    }

    public static FSharpRef<int> frameRate
    {
        get { return Viewer.AppState.frameRateRef; }
    }

    public static FSharpRef<int> lastFrame
    {
        get { return Viewer.AppState.lastFrameRef; }
    }

    public static FSharpRef<long> startTime
    {
        get { return Viewer.AppState.startTimeRef; }
    }

    public static Timer timer
    {
        get { return Viewer.AppState.PlaybackTimer; }
    }

    internal static Timer IntervalTimerAccessor
    {
        get { return Viewer.AppState.IntervalTimer; }
    }

    /// <summary>
    /// Builds part names with invariant culture so the digits never depend on the locale. For
    /// example, 12 gives "/12.jxr".
    /// </summary>
    internal static Uri FrameUri(int num)
    {
        string uriString = string.Concat(new[]
        {
            "/",
            num.ToString(CultureInfo.InvariantCulture),
            ".jxr"
        });
        return new Uri(uriString, UriKind.Relative);
    }

    /// <summary>
    /// Reads parts from currentFrame upward and stops at the first missing number, so any part
    /// after a gap is never loaded. Frames are appended rather than replaced, so the caller must
    /// clear the list first.
    /// </summary>
    internal static void LoadFrames(Package package, int currentFrame)
    {
        while (package.PartExists(FrameUri(currentFrame)))
        {
            var input = package.GetPart(FrameUri(currentFrame)).GetStream();
            // Each part is copied into its own memory buffer, sized to the part length, so the
            // bytes stay usable after drop closes the package.
            var memoryStream = new MemoryStream((int)input.Length);
            input.CopyTo(memoryStream);
            bitmapList.Add(memoryStream);
            currentFrame = currentFrame + 1;
        }
    }

    internal static int ExitCode
    {
        get { return Viewer.AppState.ExitCodeValue; }
    }

    /// <summary>
    /// The timer is stopped first and restarted only after frames, rate, lastFrame and startTime
    /// have all been reset, so the first tick sees only the new file's state.
    /// </summary>
    public static void drop(XamlFile window, string path)
    {
        timer.Stop();
        bitmapList.Clear();
        using (var package = Package.Open(path, FileMode.Open, FileAccess.Read))
        {
            // The frame rate, in frames per second, comes from the package's Description. If that
            // value is missing or not an integer, int.Parse throws after the old frames are
            // already cleared, and the timer stays stopped.
            frameRate.Value = int.Parse(package.PackageProperties.Description, CultureInfo.InvariantCulture);
            LoadFrames(package, 0);
        }
        // An empty package leaves animation off, which also keeps the tick handler from taking a
        // modulo by a zero count.
        isAnimated.Value = bitmapList.Count > 0;
        // The value -1 matches no list index, so the next tick that computes any frame redraws the
        // image.
        lastFrame.Value = -1;
        // Playback time is measured from this point; the tick handler subtracts it from the
        // current ticks.
        startTime.Value = DateTime.Now.Ticks;
        timer.Start();
    }

    /// <summary>
    /// Loads MainWindow.xaml from the application base directory at run time. It hooks timer ticks,
    /// the Open menu item's Click and the root window's Drop to handlers that share one XamlFile,
    /// then returns the root Window for the caller to show.
    /// </summary>
    public static Window loadWindow()
    {
        var window = new XamlFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MainWindow.xaml"));
        var root = (Window)window.Root;
        var menuItem = (MenuItem)window.FindName("OpenMenuItem");
        // Each event is built from an adder, a remover and a factory that wraps a curried function
        // as the delegate type. AddToObservable subscribes the args-only handler, and the
        // subscription it returns is not kept.
        CommonExtensions.AddToObservable(RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(new TimerTickAdder(), new TimerTickRemover(), new EventHandlerFactory()), new TimerTickHandler(window));
        CommonExtensions.AddToObservable(RuntimeHelpers.CreateEvent<RoutedEventHandler, RoutedEventArgs>(new MenuItemClickAdder(menuItem), new MenuItemClickRemover(menuItem), new RoutedEventHandlerFactory()), new OpenFileHandler(window));
        // Drop is attached with a plain delegate instead, so its handler receives both sender and
        // args.
        RuntimeHelpers.CreateEvent<DragEventHandler, DragEventArgs>(new DropAdder(root), new DropRemover(root), new DragEventHandlerFactory()).AddHandler(new DragEventHandler(new FileDropHandler(window).Invoke));
        return root;
    }

    /// <summary>
    /// Attaches a delegate to the shared playback timer's Tick; TimerTickRemover undoes exactly
    /// this.
    /// </summary>
    [Serializable]
    internal class TimerTickAdder : FSharpFunc<EventHandler, Unit>
    {
        internal TimerTickAdder()
        {
        }

        public override Unit Invoke(EventHandler eventDelegate)
        {
            MainApp.timer.Tick += eventDelegate;
            return null;
        }
    }

    [Serializable]
    internal class TimerTickRemover : FSharpFunc<EventHandler, Unit>
    {
        internal TimerTickRemover()
        {
        }

        public override Unit Invoke(EventHandler eventDelegate)
        {
            MainApp.timer.Tick -= eventDelegate;
            return null;
        }
    }

    /// <summary>
    /// Adapts a curried function taking sender, then args, to the EventHandler shape; InvokeFast
    /// applies both arguments in one call.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class EventHandlerBridge
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

        public EventHandlerBridge(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
        {
            this.callback = callback;
        }

        internal void Invoke(object sender, EventArgs e)
        {
            FSharpFunc<object, EventArgs>.InvokeFast<Unit>(callback, sender, e);
        }
    }

    /// <summary>
    /// Gives each callback its own bridge instance, whose Invoke becomes the delegate target.
    /// </summary>
    [Serializable]
    internal class EventHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
    {
        internal EventHandlerFactory()
        {
        }

        public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
        {
            return new EventHandler(new MainApp.EventHandlerBridge(callback).Invoke);
        }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class WindowHolder
    {
        public XamlFile window;

        public WindowHolder(XamlFile window)
        {
            this.window = window;
        }
    }

    /// <summary>
    /// Runs on every tick of the playback timer and does nothing while no frames are loaded.
    /// </summary>
    [Serializable]
    internal class TimerTickHandler : FSharpFunc<EventArgs, Unit>
    {
        public XamlFile window;

        internal TimerTickHandler(XamlFile window)
        {
            this.window = window;
        }

        public override Unit Invoke(EventArgs e)
        {
            if (MainApp.isAnimated.Value)
            {
                // The frame due follows the clock, not the tick count, and wraps round the list.
                var frame = (int)((DateTime.Now.Ticks - MainApp.startTime.Value) * MainApp.frameRate.Value / TimeSpan.TicksPerSecond % MainApp.bitmapList.Count);
                // Example: 2.5 s after start is 25,000,000 ticks; at rate 4 that gives 100,000,000
                // / 10,000,000 = 10 frames elapsed, and with 3 frames 10 % 3 = 1, so index 1 is
                // shown. Decoding is skipped while the index stays the same, so ticks faster than
                // the frame rate cost little.
                if (frame != MainApp.lastFrame.Value)
                {
                    MainApp.lastFrame.Value = frame;
                    var stream = MainApp.bitmapList[frame];
                    // An earlier decode of this frame may have read the stream to its end, so the
                    // stream is rewound before decoding again.
                    stream.Position = 0L;
                    // OnLoad makes the decoder read the whole stream now; its first frame goes to
                    // the image named FrameImage in the XAML.
                    var decoder = new WmpBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    ((Image)window.FindName("FrameImage")).Source = decoder.Frames[0];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Holds the menu item captured in loadWindow so Click handlers can be attached to it;
    /// MenuItemClickRemover detaches them again.
    /// </summary>
    [Serializable]
    internal class MenuItemClickAdder : FSharpFunc<RoutedEventHandler, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public MenuItem eventTarget;

        internal MenuItemClickAdder(MenuItem eventTarget)
        {
            this.eventTarget = eventTarget;
        }

        public override Unit Invoke(RoutedEventHandler eventDelegate)
        {
            eventTarget.Click += eventDelegate;
            return null;
        }
    }

    [Serializable]
    internal class MenuItemClickRemover : FSharpFunc<RoutedEventHandler, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public MenuItem eventTarget;

        internal MenuItemClickRemover(MenuItem eventTarget)
        {
            this.eventTarget = eventTarget;
        }

        public override Unit Invoke(RoutedEventHandler eventDelegate)
        {
            eventTarget.Click -= eventDelegate;
            return null;
        }
    }

    /// <summary>
    /// Gives RoutedEventHandler the same curried-function adaptation that EventHandlerBridge gives
    /// EventHandler.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class RoutedEventBridge
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<object, FSharpFunc<RoutedEventArgs, Unit>> callback;

        public RoutedEventBridge(FSharpFunc<object, FSharpFunc<RoutedEventArgs, Unit>> callback)
        {
            this.callback = callback;
        }

        internal void Invoke(object sender, RoutedEventArgs e)
        {
            FSharpFunc<object, RoutedEventArgs>.InvokeFast<Unit>(callback, sender, e);
        }
    }

    [Serializable]
    internal class RoutedEventHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<RoutedEventArgs, Unit>>, RoutedEventHandler>
    {
        internal RoutedEventHandlerFactory()
        {
        }

        public override RoutedEventHandler Invoke(FSharpFunc<object, FSharpFunc<RoutedEventArgs, Unit>> callback)
        {
            return new RoutedEventHandler(new MainApp.RoutedEventBridge(callback).Invoke);
        }
    }

    /// <summary>
    /// Shows a file dialog filtered to .ajxr files. The dialog's return value is not checked; if it
    /// is cancelled, FileName stays empty and File.Exists returns false, so nothing is loaded.
    /// </summary>
    [Serializable]
    internal class OpenFileHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public XamlFile window;

        internal OpenFileHandler(XamlFile window)
        {
            this.window = window;
        }

        public override Unit Invoke(RoutedEventArgs o)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Animated JEPG XR files (*.ajxr)|*.ajxr";
            openFileDialog.ShowDialog();
            if (System.IO.File.Exists(openFileDialog.FileName))
            {
                MainApp.drop(window, openFileDialog.FileName);
                return null;
            }
            else
                return null;
        }
    }

    /// <summary>
    /// Attaches drop handlers to the root window captured in loadWindow; DropRemover detaches them.
    /// </summary>
    [Serializable]
    internal class DropAdder : FSharpFunc<DragEventHandler, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Window eventTarget;

        internal DropAdder(Window eventTarget)
        {
            this.eventTarget = eventTarget;
        }

        public override Unit Invoke(DragEventHandler eventDelegate)
        {
            eventTarget.Drop += eventDelegate;
            return null;
        }
    }

    [Serializable]
    internal class DropRemover : FSharpFunc<DragEventHandler, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Window eventTarget;

        internal DropRemover(Window eventTarget)
        {
            this.eventTarget = eventTarget;
        }

        public override Unit Invoke(DragEventHandler eventDelegate)
        {
            eventTarget.Drop -= eventDelegate;
            return null;
        }
    }

    /// <summary>
    /// Gives DragEventHandler the same curried-function adaptation that EventHandlerBridge gives
    /// EventHandler.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class DragEventBridge
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<object, FSharpFunc<DragEventArgs, Unit>> callback;

        public DragEventBridge(FSharpFunc<object, FSharpFunc<DragEventArgs, Unit>> callback)
        {
            this.callback = callback;
        }

        internal void Invoke(object sender, DragEventArgs e)
        {
            FSharpFunc<object, DragEventArgs>.InvokeFast<Unit>(callback, sender, e);
        }
    }

    [Serializable]
    internal class DragEventHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<DragEventArgs, Unit>>, DragEventHandler>
    {
        internal DragEventHandlerFactory()
        {
        }

        public override DragEventHandler Invoke(FSharpFunc<object, FSharpFunc<DragEventArgs, Unit>> callback)
        {
            return new DragEventHandler(new MainApp.DragEventBridge(callback).Invoke);
        }
    }

    /// <summary>
    /// Handles only file drops; when several files are dropped, just the first path is loaded, and
    /// any other data format is ignored.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class FileDropHandler
    {
        public XamlFile window;

        public FileDropHandler(XamlFile window)
        {
            this.window = window;
        }

        internal void Invoke(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                MainApp.drop(window, ((string[])e.Data.GetData(DataFormats.FileDrop))[0]);
                return;
            }
        }
    }
}
