/*
 * Registers named Eto styles for the macOS platform handlers, so widgets carrying these style
 * names get native settings such as appearance, font, border and layer colour. Most names are
 * given a light handler that applies the Aqua appearance and a dark handler that applies DarkAqua.
 * The connect and disconnect buttons get only font and border settings. AddStyles has to run
 * before widgets with these names are styled, because Eto looks up these registrations when it
 * applies a style.
 */
using Eto;
using Eto.Mac.Forms.Controls;

using Eto.Mac.Forms;
using Eto.Mac;

using Dalveza.EtoForms;

namespace Dalveza.Client.XamMac
{
    public class XamMacStyle {

        /// <summary>
        /// For each paired name the Aqua handler is added before its DarkAqua handler, so the
        /// appearance a widget ends with depends on how Eto runs several handlers registered for
        /// one name.
        /// </summary>
        public static void AddStyles() {
            Style.Add<DialogHandler>("settingsView", settingsViewHandler);
            Style.Add<DialogHandler>("settingsView", settingsViewHandlerDark);

            Style.Add<FormHandler>("mainView", mainViewHandler);
            Style.Add<FormHandler>("mainView", mainViewHandlerDark);

            Style.Add<PanelHandler>("mainViewPanel", mainViewPanelHandler);
            Style.Add<PanelHandler>("mainViewPanel", mainViewPanelHandlerDark);

            Style.Add<ButtonHandler>("mainViewSettingsButton", mainViewSettingsButtonHandler);
            Style.Add<ButtonHandler>("mainViewSettingsButton", mainViewSettingsButtonHandlerDark);

            Style.Add<ButtonHandler>("mainViewConnectButton", mainViewConnectButtonHandler);
            // These two names get one handler each, with no appearance, so they keep whatever
            // appearance their containing window or panel sets.
            Style.Add<ButtonHandler>("mainViewDisconnectButton", mainViewDisconnectButtonHandler);

            Style.Add<ButtonHandler>("settingsViewCancelButton", settingsViewCancelButtonHandler);
            Style.Add<ButtonHandler>("settingsViewCancelButton", settingsViewCancelButtonHandlerDark);
        }
        /// <summary>
        /// Sets the appearance on the native window rather than a view, so the whole dialog, title
        /// bar included, takes the Aqua look.
        /// </summary>
        private static void settingsViewHandler(Eto.Mac.Forms.DialogHandler widget) {
            widget.Control.Window.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameAqua);
        }
        private static void settingsViewHandlerDark(Eto.Mac.Forms.DialogHandler widget) {
            widget.Control.Window.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameDarkAqua);
        }
        private static void mainViewHandler(Eto.Mac.Forms.FormHandler widget) {
            widget.Control.Window.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameAqua);
        }
        private static void mainViewHandlerDark(Eto.Mac.Forms.FormHandler widget) {
            widget.Control.Window.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameDarkAqua);
        }
        /// <summary>
        /// Sets the appearance on the panel's own view, so it reaches only that view and its
        /// subviews, not the window.
        /// </summary>
        private static void mainViewPanelHandler(Eto.Mac.Forms.Controls.PanelHandler widget) {
            widget.Control.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameAqua);
        }
        private static void mainViewPanelHandlerDark(Eto.Mac.Forms.Controls.PanelHandler widget) {
            widget.Control.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameDarkAqua);
        }
        /// <summary>
        /// Uses 18-point Helvetica Neue, removes the bezel and paints the layer white; Layer is
        /// read directly, so the button must already have a backing layer.
        /// </summary>
        private static void mainViewSettingsButtonHandler(Eto.Mac.Forms.Controls.ButtonHandler widget) {
            widget.Control.Font = AppKit.NSFont.FromFontName("Helvetica Neue", 18);
            widget.Control.Bordered = false;
            widget.Control.Layer.BackgroundColor = AppKit.NSColor.White.CGColor;
            widget.Control.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameAqua);
        }
        /// <summary>
        /// Same as the light version except for a black layer background and the DarkAqua
        /// appearance.
        /// </summary>
        private static void mainViewSettingsButtonHandlerDark(Eto.Mac.Forms.Controls.ButtonHandler widget) {
            widget.Control.Font = AppKit.NSFont.FromFontName("Helvetica Neue", 18);
            widget.Control.Bordered = false;
            widget.Control.Layer.BackgroundColor = AppKit.NSColor.Black.CGColor;
            widget.Control.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameDarkAqua);
        }
        /// <summary>
        /// Changes only the font and the border and leaves the colours and appearance alone.
        /// </summary>
        private static void mainViewConnectButtonHandler(Eto.Mac.Forms.Controls.ButtonHandler widget) {
            widget.Control.Font = AppKit.NSFont.FromFontName("Helvetica Neue", 18);
            widget.Control.Bordered = false;
        }
        private static void mainViewDisconnectButtonHandler(Eto.Mac.Forms.Controls.ButtonHandler widget) {
            widget.Control.Font = AppKit.NSFont.FromFontName("Helvetica Neue", 18);
            widget.Control.Bordered = false;
        }
        /// <summary>
        /// Affects only this button's view, so the button can differ from the rest of the dialog.
        /// </summary>
        private static void settingsViewCancelButtonHandler(Eto.Mac.Forms.Controls.ButtonHandler widget) {
            widget.Control.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameAqua);
        }
        private static void settingsViewCancelButtonHandlerDark(Eto.Mac.Forms.Controls.ButtonHandler widget) {
            widget.Control.Appearance = AppKit.NSAppearance.GetAppearance(AppKit.NSAppearance.NameDarkAqua);
        }
    }
}
