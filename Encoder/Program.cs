/*
 * Turns a numbered run of PNG frames into one package of JPEG XR images, one part per frame. Main
 * hands the argument list to parseCommands, which folds each flag and its value into a fresh
 * immutable CommandLineOptions. Main then splits the -i name with parseInputFileName to learn the
 * prefix, the extension and the start number. It counts upward from that number, decoding each
 * PNG, converting it to the chosen pixel format and storing it as a part, until a name in the run
 * is missing. Errors raised while reading the options or the name are printed and give exit code
 * 1.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Packaging;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Globalization;

public static class Program
{
    /// <summary>
    /// Encodes frame_0001.png, frame_0002.png and on, while the files exist, into the -o package as
    /// the JPEG XR parts "/0.jxr", "/1.jxr" and on, with the -r frame rate as its Description.
    /// </summary>
    public static int Main(string[] argv)
    {
        // Declared outside the try so they can be used after it; both catch blocks return, so past
        // them both values are assigned.
        CommandLineOptions options;
        Tuple<string, string, int> inputName;
        try
        {
            // Defaults are no input or output path, quality 0.9, 24 frames per second and Bgr32.
            // With no -i, the empty input path then fails parseInputFileName, because it has no
            // underscore.
            options = parseCommands(ListModule.OfArray(argv), new CommandLineOptions("", "", 0.9f, 24, PixelFormats.Bgr32));
            inputName = parseInputFileName(options.importFilePath);
        }
        catch (BadFileNameException e)
        {
            // The constructor keeps the text in data0 and does not pass it to the base Exception,
            // so Data0 is printed rather than Message.
            Console.Error.WriteLine(e.Data0);
            return 1;
        }
        catch (Exception e)
        {
            // Any other failure is reported by its message, such as a flag with no value, an
            // unknown flag or pixel format, or a number that cannot be parsed.
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        // The number keeps the width of the first name's, so leading zeros carry on.
        string digits = "D" + (options.importFilePath.Length - inputName.Item1.Length - inputName.Item2.Length).ToString(CultureInfo.InvariantCulture);
        // FileMode.Create replaces any existing file at the -o path, and disposing the package at
        // the end of the block writes it out.
        using (Package package = Package.Open(options.exportFilePath, FileMode.Create))
        {
            package.PackageProperties.Description = options.frameRate.ToString(CultureInfo.InvariantCulture);
            // Part numbers count from 0, while file numbers start at Item3. For example, starting
            // from frame_0012.png with "D4", frame_0012.png goes to /0.jxr and frame_0013.png to
            // /1.jxr. The first missing number ends the run, so any later files after a gap are
            // ignored.
            int frame = 0;
            string fileName;
            while (File.Exists(fileName = inputName.Item1 + (inputName.Item3 + frame).ToString(digits, CultureInfo.InvariantCulture) + inputName.Item2))
            {
                BitmapSource bitmap;
                using (FileStream input = File.OpenRead(fileName))
                    bitmap = new PngBitmapDecoder(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                WmpBitmapEncoder encoder = new WmpBitmapEncoder();
                encoder.ImageQualityLevel = options.quality;
                // Each frame is converted to the -f format before encoding, so all parts share one
                // pixel format whatever the PNG held.
                encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, options.format, null, 0.0)));
                Uri partUri = new Uri("/" + frame.ToString(CultureInfo.InvariantCulture) + ".jxr", UriKind.Relative);
                // Each frame gets its own part under the JPEG XR content type, and the part stream
                // is closed as soon as the encoder has written to it.
                using (Stream output = package.CreatePart(partUri, "image/vnd.ms-photo").GetStream())
                    encoder.Save(output);
                frame++;
            }
        }
        return 0;
    }

    /// <summary>
    /// Names must match one of the 16 listed formats exactly, including case. Any other name throws
    /// a plain Exception, which Main reports by its message.
    /// </summary>
    public static PixelFormat getPixelFormat(string formatName)
    {
        return string.Equals(formatName, "Bgr101010") ? PixelFormats.Bgr101010 : (string.Equals(formatName, "Bgr24") ? PixelFormats.Bgr24 : (string.Equals(formatName, "Bgr32") ? PixelFormats.Bgr32 : (string.Equals(formatName, "Bgr555") ? PixelFormats.Bgr555 : (string.Equals(formatName, "Bgr565") ? PixelFormats.Bgr565 : (string.Equals(formatName, "Bgra32") ? PixelFormats.Bgra32 : (string.Equals(formatName, "BlackWhite") ? PixelFormats.BlackWhite : (string.Equals(formatName, "Cmyk32") ? PixelFormats.Cmyk32 : (string.Equals(formatName, "Gray16") ? PixelFormats.Gray16 : (string.Equals(formatName, "Gray8") ? PixelFormats.Gray8 : (string.Equals(formatName, "Gray32Float") ? PixelFormats.Gray32Float : (string.Equals(formatName, "Rgb128Float") ? PixelFormats.Rgb128Float : (string.Equals(formatName, "Rgb24") ? PixelFormats.Rgb24 : (string.Equals(formatName, "Rgb48") ? PixelFormats.Rgb48 : (string.Equals(formatName, "Rgba128Float") ? PixelFormats.Rgba128Float : (string.Equals(formatName, "Rgba64") ? PixelFormats.Rgba64 : throw new Exception("Invalid pixel format"))))))))))))))));
    }

    /// <summary>
    /// Reads the arguments as flag and value pairs and loops in place of recursion. Each flag
    /// builds a new options object that changes one field, so a repeated flag overrides the earlier
    /// one.
    /// </summary>
    public static CommandLineOptions parseCommands(FSharpList<string> args, CommandLineOptions optionsSoFar)
    {
        while (true)
        {
            // An empty list ends the loop, so with no arguments the caller's defaults come back
            // unchanged.
            if (args.IsEmpty)
                return optionsSoFar;

            FSharpList<string> rest = args.Tail;

            // rest.Head is the flag's value. When a flag is the last argument, rest is empty and
            // reading its Head throws.
            if (string.Equals(args.Head, "-i"))
            {
                // Only existence is checked here; the name's shape is checked later by
                // parseInputFileName.
                if (!File.Exists(rest.Head))
                    throw new FileNotFoundException("Input file path not a valid directory.");

                optionsSoFar = new CommandLineOptions(rest.Head, optionsSoFar.exportFilePath, optionsSoFar.quality, optionsSoFar.frameRate, optionsSoFar.format);
            }
            else if (string.Equals(args.Head, "-o"))
            {
                string exportDirectory = Path.GetDirectoryName(rest.Head);

                // A bare file name has an empty directory part and is accepted as relative to the
                // current directory.
                if (!string.IsNullOrEmpty(exportDirectory) && !Directory.Exists(exportDirectory))
                    throw new DirectoryNotFoundException("Export path not a valid directory.");

                optionsSoFar = new CommandLineOptions(optionsSoFar.importFilePath, rest.Head, optionsSoFar.quality, optionsSoFar.frameRate, optionsSoFar.format);
            }
            else if (string.Equals(args.Head, "-r"))
            {
                // The frame rate must parse as a whole number.
                optionsSoFar = new CommandLineOptions(optionsSoFar.importFilePath, optionsSoFar.exportFilePath, optionsSoFar.quality, int.Parse(rest.Head), optionsSoFar.format);
            }
            else if (string.Equals(args.Head, "-q"))
            {
                // The quality is passed unchanged to the encoder's ImageQualityLevel.
                optionsSoFar = new CommandLineOptions(optionsSoFar.importFilePath, optionsSoFar.exportFilePath, float.Parse(rest.Head), optionsSoFar.frameRate, optionsSoFar.format);
            }
            else if (string.Equals(args.Head, "-f"))
            {
                optionsSoFar = new CommandLineOptions(optionsSoFar.importFilePath, optionsSoFar.exportFilePath, optionsSoFar.quality, optionsSoFar.frameRate, getPixelFormat(rest.Head));
            }
            else
                throw new ArgumentException("Invalid arguments provided");

            // This skips both the flag and its value.
            args = rest.Tail;
        }
    }

    /// <summary>
    /// Splits a frame name into its prefix (keeping the last underscore), its extension and its
    /// frame number. For example, "frame_0012.png" gives numberStart = 6 and extensionStart = 10,
    /// which yields ("frame_", ".png", 12). Leading zeros are lost, so the padding width is not
    /// returned.
    /// </summary>
    public static Tuple<string, string, int> parseInputFileName(string fileName)
    {
        if (!fileName.Contains("_") || !fileName.EndsWith(".png"))
            throw new BadFileNameException("Input file name is not in the correct format.");
        
        int numberStart = fileName.LastIndexOf('_') + 1;
        int extensionStart = fileName.LastIndexOf(".png");
        // An empty or non-numeric middle throws FormatException, not BadFileNameException. This
        // happens with "clip_.png", or when the only underscore is in a folder name. Main then
        // reports it through its general catch.
        int number = int.Parse(fileName.Substring(numberStart, extensionStart - numberStart));
        return new Tuple<string, string, int>(fileName.Substring(0, numberStart), fileName.Substring(extensionStart, fileName.Length - extensionStart), number);
    }

    /// <summary>
    /// Two of these exceptions are equal when their Data0 strings are equal. Nothing else about the
    /// exception is compared.
    /// </summary>
    [Serializable]
    public class BadFileNameException : Exception, IStructuralEquatable
    {
        internal String data0;
        public BadFileNameException(String data0) {
            this.data0 = data0;
        }
        public BadFileNameException() {
        }
        protected BadFileNameException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
        }

        public String Data0
        {
            get
            {
                return this.data0;
            }
        }

        public int GetHashCode(IEqualityComparer comp) {
            int hash = 0;
            String data = this.Data0;
            // Because hash starts at 0, both shift terms are 0, so the result is the constant plus
            // the hash of Data0, or the constant alone when Data0 is null. The comparer is not
            // used.
            hash = -1640531527 + ((data != null ? data.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
            return hash;
        }
        public override int GetHashCode() {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
        public bool Equals(Object obj, IEqualityComparer comp) {
            // Non-exceptions and exceptions of any other type are never equal to this one.
            Exception exn = obj as Exception;

            if (exn == null)
                return false;

            BadFileNameException other = exn as BadFileNameException;

            if (other != null)
                return string.Equals(this.Data0, other.Data0);
            else
                return false;
        }

        public bool Equals(Exception obj)
        {
            if (obj == null)
                return false;

            BadFileNameException other = obj as BadFileNameException;

            if (other != null)
                return string.Equals(this.Data0, other.Data0);
            else
                return false;
        }
        public override bool Equals(Object obj) {
            Exception exn = obj as Exception;

            if (exn != null)
                return this.Equals(exn);
            else
                return false;
        }
    }

    /// <summary>
    /// An immutable record of the parsed options. parseCommands never changes one; it builds a copy
    /// with one field replaced. Equal options give equal hashes through the shared field values.
    /// </summary>
    [Serializable]
    public sealed class CommandLineOptions : IEquatable<CommandLineOptions>, IStructuralEquatable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal String importFilePathValue;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal String exportFilePathValue;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal float qualityValue;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal int frameRateValue;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal PixelFormat formatValue;
        
        public String importFilePath
        {
            get
            {
                return this.importFilePathValue;
            }
        }
        
        public String exportFilePath
        {
            get
            {
                return this.exportFilePathValue;
            }
        }
        
        public float quality
        {
            get
            {
                return this.qualityValue;
            }
        }
        
        public int frameRate
        {
            get
            {
                return this.frameRateValue;
            }
        }
        
        public PixelFormat format
        {
            get
            {
                return this.formatValue;
            }
        }

        
        public CommandLineOptions(String importFilePath, String exportFilePath, float quality, int frameRate, PixelFormat format)
        {
            this.importFilePathValue = importFilePath;
            this.exportFilePathValue = exportFilePath;
            this.qualityValue = quality;
            this.frameRateValue = frameRate;
            this.formatValue = format;
        }

        
        public int GetHashCode(IEqualityComparer comp) {
            int hash = 0;
            // Fields are mixed in a fixed order: format, frame rate, quality, export path, import
            // path. Each step adds the field's hash to the constant and to shifted copies of the
            // running hash, so swapping two fields' values changes the result.
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this.format) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (this.frameRate + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this.quality) + ((hash << 6) + (hash >> 2)));
            String exportPath = this.exportFilePath;
            hash = -1640531527 + ((exportPath != null ? exportPath.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
            String importPath = this.importFilePath;
            hash = -1640531527 + ((importPath != null ? importPath.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
            return hash;
        }
        
        public sealed override int GetHashCode() {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
        
        public bool Equals(Object obj, IEqualityComparer comp) {
            CommandLineOptions other = obj as CommandLineOptions;

            if (other == null)
                return false;

            // Quality is compared with == here, so two NaN qualities are unequal, unlike in
            // Equals(CommandLineOptions). Format is compared last, through the given comparer.
            if (string.Equals(this.importFilePath, other.importFilePath)
                && string.Equals(this.exportFilePath, other.exportFilePath)
                && this.quality == other.quality
                && this.frameRate == other.frameRate)
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this.format, other.format);
            else
                return false;
        }
        
        public bool Equals(CommandLineOptions obj)
        {
            if (obj == null)
                return false;
            
            if (string.Equals(this.importFilePath, obj.importFilePath))
            {
            if (string.Equals(this.exportFilePath, obj.exportFilePath))
            {
            float thisQuality = this.quality;
            float otherQuality = obj.quality;
            // x != x holds only for NaN, so two NaN qualities count as equal here and the check
            // moves on to the frame rate.
            bool bothNaN = thisQuality != thisQuality && otherQuality != otherQuality;

            if (!bothNaN && thisQuality != otherQuality)
                return false;
            
            if (this.frameRate == obj.frameRate)
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.format, obj.format);
            else
                return false;
            }
            else
                return false;
            }
            else
                return false;
        }
        
        public sealed override bool Equals(Object obj) {
            // Objects that are not CommandLineOptions, and null, are never equal. All others go to
            // the typed Equals, with its NaN rule.
            CommandLineOptions other = obj as CommandLineOptions;

            if (other != null)
                return this.Equals(other);
            else
                return false;
        }
    }
}
