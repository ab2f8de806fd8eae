using System;
using System.Runtime.InteropServices;
using Dalveza.Client.XamMac;
using Dalveza.EtoForms;
using Eto;
using Eto.Mac.Forms;
using Eto.Mac.Forms.Controls;

// The client app's part: register the macOS styles, then let Eto's style provider apply each
// style name to a handler of its type, and show what the handlers set.
XamMacStyle.AddStyles();

var dialog = new DialogHandler();
Style.Provider.ApplyStyle(dialog, "settingsView");
Console.WriteLine($"settingsView: window appearance {dialog.Control.Window.Appearance}");

var form = new FormHandler();
Style.Provider.ApplyStyle(form, "mainView");
Console.WriteLine($"mainView: window appearance {form.Control.Window.Appearance}");

var panel = new PanelHandler();
Style.Provider.ApplyStyle(panel, "mainViewPanel");
Console.WriteLine($"mainViewPanel: appearance {panel.Control.Appearance}");

foreach (var name in new[] { "mainViewSettingsButton", "mainViewConnectButton", "mainViewDisconnectButton", "settingsViewCancelButton" })
{
    var button = new ButtonHandler();
    Style.Provider.ApplyStyle(button, name);
    var c = button.Control;
    Console.WriteLine($"{name}: appearance {c.Appearance?.ToString() ?? "(none)"}, font {c.Font?.ToString() ?? "(default)"}, bordered {c.Bordered}, background {c.Layer.BackgroundColor?.ToString() ?? "(none)"}");
}

IDarkMode darkMode = new DarkMode();
darkMode.Dark = true;
IAutoStart autoStart = new AutoStart();
// The login item is macOS's ServiceManagement framework, which is only there on macOS.
if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
{
    autoStart.Set();
    autoStart.UnSet();
}
Console.WriteLine($"DarkMode and AutoStart taken through {nameof(IDarkMode)} and {nameof(IAutoStart)}");
