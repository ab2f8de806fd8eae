// Plain stand-in for the Xamarin.Mac members that Dalveza.Client.XamMac calls (macOS's AppKit and
// CoreFoundation are not to be had here): the views keep what is set on them, so it can be read back.
using System;
using System.Runtime.InteropServices;

namespace AppKit
{
    public class NSAppearance
    {
        public static readonly string NameAqua = "NSAppearanceNameAqua";
        public static readonly string NameDarkAqua = "NSAppearanceNameDarkAqua";

        private NSAppearance(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static NSAppearance GetAppearance(string name)
        {
            return new NSAppearance(name);
        }

        public override string ToString() => Name;
    }

    public class NSFont
    {
        private NSFont(string fontName, double pointSize)
        {
            FontName = fontName;
            PointSize = pointSize;
        }

        public string FontName { get; }

        public double PointSize { get; }

        public static NSFont FromFontName(string fontName, double fontSize)
        {
            return new NSFont(fontName, fontSize);
        }

        public override string ToString() => $"{FontName} {PointSize}";
    }

    public class NSColor
    {
        public static NSColor White { get; } = new NSColor("white");
        public static NSColor Black { get; } = new NSColor("black");

        private NSColor(string name)
        {
            CGColor = new CoreGraphics.CGColor(name);
        }

        public CoreGraphics.CGColor CGColor { get; }
    }

    public class NSWindow
    {
        public NSAppearance Appearance { get; set; }
    }

    public class NSView
    {
        public NSAppearance Appearance { get; set; }

        /// <summary>
        /// Here every view has a window object; in AppKit, a view not placed in a window gives
        /// null.
        /// </summary>
        public NSWindow Window { get; } = new NSWindow();

        /// <summary>
        /// Here a layer always exists; in AppKit, a view has none until it is made layer-backed.
        /// </summary>
        public CoreAnimation.CALayer Layer { get; } = new CoreAnimation.CALayer();
    }

    public class NSButton : NSView
    {
        public NSFont Font { get; set; }

        public bool Bordered { get; set; } = true;
    }
}

namespace CoreAnimation
{
    public class CALayer
    {
        public CoreGraphics.CGColor BackgroundColor { get; set; }
    }
}

namespace CoreGraphics
{
    public class CGColor
    {
        public CGColor(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}

namespace CoreFoundation
{
    /// <summary>
    /// Handle points to the string's UTF-8 bytes.
    /// </summary>
    public class CFString : IDisposable
    {
        public CFString(string value)
        {
            Handle = Marshal.StringToCoTaskMemUTF8(value);
        }

        public IntPtr Handle { get; private set; }

        public void Dispose()
        {
            Marshal.FreeCoTaskMem(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
