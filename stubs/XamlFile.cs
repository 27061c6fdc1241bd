// Stand-in for FSharpx's XamlFile, the window type of its XAML type provider, which no package
// registry serves. It loads a XAML file, holds its root and finds its elements by x:Name.
using System.IO;
using System.Windows;
using System.Windows.Markup;

namespace FSharpx.TypeProviders.XamlProvider
{
    public class XamlFile
    {
        public XamlFile(string path)
        {
            using (var stream = File.OpenRead(path))
                Root = (FrameworkElement)XamlReader.Load(stream);
        }

        public FrameworkElement Root { get; }

        public object FindName(string name) => Root.FindName(name);
    }
}
