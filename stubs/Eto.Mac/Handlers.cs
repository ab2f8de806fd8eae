// Plain stand-in for the Eto.Mac handlers that Dalveza.Client.XamMac styles (Eto's Mac platform is not
// to be had here). They implement Eto's Widget.IHandler, so Eto's style provider applies styles to them.
using System;
using AppKit;
using Eto;

namespace Eto.Mac
{
    public abstract class MacHandler<TControl> : Widget.IHandler where TControl : new()
    {
        public TControl Control { get; } = new TControl();

        public string ID { get; set; }

        public Widget Widget { get; set; }

        public IntPtr NativeHandle => IntPtr.Zero;

        public void Initialize()
        {
        }

        public void HandleEvent(string id, bool defaultEvent = false)
        {
        }

        public void UnhandleEvent(string id)
        {
        }
    }
}

namespace Eto.Mac.Forms
{
    public class DialogHandler : MacHandler<NSView>
    {
    }

    public class FormHandler : MacHandler<NSView>
    {
    }
}

namespace Eto.Mac.Forms.Controls
{
    public class PanelHandler : MacHandler<NSView>
    {
    }

    public class ButtonHandler : MacHandler<NSButton>
    {
    }
}
