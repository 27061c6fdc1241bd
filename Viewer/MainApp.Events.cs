/*
 * Adapts F# closures to WPF event plumbing for the viewer, and loads numbered image frames from a
 * package. The adder and remover classes attach or detach delegates on a menu item's Click or a
 * window's Drop. The adapter classes expose curried F# callbacks as ordinary two-argument
 * handlers. FrameUriBuilder supplies the part URIs that FrameCopier reads, and FrameCopier appends
 * each frame's bytes to the shared MainApp.bitmapList.
 */
using FSharpx.TypeProviders;
using Microsoft.FSharp.Core;
using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using XamlFile = FSharpx.TypeProviders.XamlProvider.XamlFile;
static public partial class MainApp {
  [Serializable]
  internal sealed class EventHandlerAdapter {
    public readonly FSharpFunc<object,FSharpFunc<EventArgs,Unit>> callback;
    public EventHandlerAdapter(FSharpFunc<object,FSharpFunc<EventArgs,Unit>> callback) => this.callback = callback;
    /// <summary>
    /// InvokeFast applies the curried callback to sender and then to the args in one call, which
    /// gives Invoke the EventHandler shape.
    /// </summary>
    internal void Invoke(object sender, EventArgs e) => FSharpFunc<object,System.EventArgs>.InvokeFast<Unit>(callback,sender,e);
  }
  [Serializable]
  internal class TimerTickCallback : FSharpFunc<EventArgs,Unit> {
    public readonly XamlFile window;
    internal TimerTickCallback(XamlFile window) => this.window = window;
    /// <summary>
    /// Each tick builds a new TimerTickHandler over the same window and forwards the args, so no
    /// handler state survives between ticks.
    /// </summary>
    public override Unit Invoke(EventArgs e) => new TimerTickHandler(this.window).Invoke(e);
  }
  [Serializable]
  internal class FrameUriBuilder : FSharpFunc<int,Uri> {
    /// <summary>
    /// For example, 7 becomes "/7.jxr". Invariant culture keeps the digits free of locale
    /// formatting, so part names stay the same on every machine.
    /// </summary>
    public override Uri Invoke(int num) => new Uri("/" + num.ToString(CultureInfo.InvariantCulture) + ".jxr",UriKind.Relative);
  }
  [Serializable]
  internal class FrameCopier : FSharpFunc<int,Unit> {
    public readonly Package package;
    public readonly FSharpFunc<int,Uri> getImageUri;
    internal FrameCopier(Package package, FSharpFunc<int,Uri> getImageUri) {
      this.package = package;
      this.getImageUri = getImageUri;
    }
    /// <summary>
    /// Frames are read in ascending order from currentFrame, and the loop stops at the first number
    /// with no part. A gap ends the load and later frames are never read. A starting number past
    /// the last part adds nothing.
    /// </summary>
    public override Unit Invoke(int currentFrame) {
      while (true) {
        if (!this.package.PartExists(this.getImageUri.Invoke(currentFrame))) {
          return null;
        }
        Stream stream = this.package.GetPart(this.getImageUri.Invoke(currentFrame)).GetStream();
        // The buffer is presized to the part's length. Because frames are appended in order, their
        // positions in bitmapList follow the frame numbers.
        MemoryStream memoryStream = new MemoryStream((int)stream.Length);
        stream.CopyTo(memoryStream);
        MainApp.bitmapList.Add(memoryStream);
        currentFrame++;
      }
    }
  }
  [Serializable]
  internal class OpenFileCallback : FSharpFunc<string,Unit> {
    public readonly XamlFile window;
    internal OpenFileCallback(XamlFile window) => this.window = window;
    /// <summary>
    /// The path goes to MainApp.drop with the captured window, so an opened file takes the same
    /// route as a dropped one.
    /// </summary>
    public override Unit Invoke(string path) { MainApp.drop(this.window, path); return null; }
  }
  [Serializable]
  internal class MenuClickAdder : FSharpFunc<RoutedEventHandler,Unit> {
    public readonly MenuItem eventTarget;
    internal MenuClickAdder(MenuItem eventTarget) => this.eventTarget = eventTarget;
    public override Unit Invoke(RoutedEventHandler eventDelegate) {
      this.eventTarget.Click += eventDelegate;
      return null;
    }
  }
  [Serializable]
  internal class MenuClickRemover : FSharpFunc<RoutedEventHandler,Unit> {
    public readonly MenuItem eventTarget;
    internal MenuClickRemover(MenuItem eventTarget) => this.eventTarget = eventTarget;
    public override Unit Invoke(RoutedEventHandler eventDelegate) {
      // Removal only detaches a handler if it is given the same delegate instance that
      // MenuClickAdder attached.
      this.eventTarget.Click -= eventDelegate;
      return null;
    }
  }
  [Serializable]
  internal sealed class RoutedEventAdapter {
    public readonly FSharpFunc<object,FSharpFunc<RoutedEventArgs,Unit>> callback;
    public RoutedEventAdapter(FSharpFunc<object,FSharpFunc<RoutedEventArgs,Unit>> callback) => this.callback = callback;
    internal void Invoke(object sender, RoutedEventArgs e) => FSharpFunc<object,System.Windows.RoutedEventArgs>.InvokeFast<Unit>(callback,sender,e);
  }
  [Serializable]
  internal class WindowDropAdder : FSharpFunc<DragEventHandler,Unit> {
    public readonly Window eventTarget;
    internal WindowDropAdder(Window eventTarget) => this.eventTarget = eventTarget;
    public override Unit Invoke(DragEventHandler eventDelegate) {
      this.eventTarget.Drop += eventDelegate;
      return null;
    }
  }
  [Serializable]
  internal class WindowDropRemover : FSharpFunc<DragEventHandler,Unit> {
    public readonly Window eventTarget;
    internal WindowDropRemover(Window eventTarget) => this.eventTarget = eventTarget;
    public override Unit Invoke(DragEventHandler eventDelegate) {
      // As with the menu pair, this only detaches a delegate that WindowDropAdder added.
      this.eventTarget.Drop -= eventDelegate;
      return null;
    }
  }
  [Serializable]
  internal sealed class DragEventAdapter {
    public readonly FSharpFunc<object,FSharpFunc<DragEventArgs,Unit>> callback;
    public DragEventAdapter(FSharpFunc<object,FSharpFunc<DragEventArgs,Unit>> callback) => this.callback = callback;
    internal void Invoke(object sender, DragEventArgs e) => FSharpFunc<object,DragEventArgs>.InvokeFast<Unit>(callback,sender,e);
  }
}
