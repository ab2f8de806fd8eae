/*
 * Exercises the macOS parts: the AppleSystemLog wrapper with its per-file filters and formats, the
 * Eto styles of the XamMac client, and the DarkMode and AutoStart classes. The style test reads
 * back what the styles set on the AppKit views.
 */
using System;
using System.IO;
using Dalveza.Client.XamMac;
using Dalveza.EtoForms;
using Dalveza.Logger;
using Dalveza.Logger.macOS;
using Eto;
using Eto.Mac.Forms;
using Eto.Mac.Forms.Controls;
using Xunit;

namespace Dalveza.Tests
{
    public class MacTests
    {
        [Fact]
        public void AppleSystemLog_writes_what_passes_its_filters_to_its_files()
        {
            var main = Path.GetTempFileName();
            var extra = Path.GetTempFileName();
            var log = new AppleSystemLog("asl-test", "user", main, FileMode.Create);
            AppleSystemLog.Log(LogLevels.Error, "for the default client, not this file");
            // The arguments are formatted into the text, so this line reads "93% full".
            log.Log(null, LogLevels.Warning, "{0}% full", 93);
            Assert.True(log.Set("Project", "Dalveza"));
            Assert.Equal("Dalveza", log.Get("Project"));
            // The extra file gets the bare message text and only levels up to Error.
            Assert.True(log.AddLogFile(extra, FileMode.Append, AppleSystemLog.MessageFormatMsg, AppleSystemLog.TimeFormatUtc, FilterMask.UpToError, Dalveza.Logger.macOS.Encoding.Safe));
            Assert.True(log.AddLogFile(extra, FileMode.CreateNew));
            log.Log(null, LogLevels.Error, "first\nerror");
            log.Log(null, LogLevels.Notice, "a notice");
            // SetFilter returns the mask in force before, which is All for this log.
            Assert.Equal(FilterMask.All, log.SetFilter(FilterMask.UpToWarning));
            log.Log(null, LogLevels.Notice, "filtered notice");
            // Removing a file that was added gives true, and one never added gives false; the
            // error logged next goes to the main file only.
            Assert.True(log.RemoveLogFile(extra));
            Assert.False(log.RemoveLogFile("/nonexistent"));
            log.Log(null, LogLevels.Error, "second error");
            log.Close();
            // Closing again, as the finalizer does, leaves a descriptor opened since alone.
            using (var other = File.OpenHandle(Path.GetTempFileName(), FileMode.Open, FileAccess.Write))
            {
                log.Close();
                RandomAccess.Write(other, new byte[] { 1 }, 0);
            }

            var lines = File.ReadAllLines(main);
            Assert.Equal(4, lines.Length);
            // Each line of the main file ends with the sender, the process id in brackets, the
            // level in angle brackets and the message.
            Assert.EndsWith("asl-test[" + Environment.ProcessId + "] <Warning>: 93% full", lines[0]);
            // The newline in the message is written as a backslash and an n, which keeps the entry
            // on one line.
            Assert.EndsWith("<Error>: first\\nerror", lines[1]);
            Assert.EndsWith("<Notice>: a notice", lines[2]);
            Assert.EndsWith("<Error>: second error", lines[3]);
            // The notice is above UpToError and the second error came after removal, so only the
            // first error reaches this file.
            Assert.Equal(new[] { "first\\nerror" }, File.ReadAllLines(extra));
            // CreateNew on a file that already exists makes the constructor throw.
            Assert.Throws<Exception>(() => new AppleSystemLog("asl-test", "user", main, FileMode.CreateNew));
        }

        [Fact]
        public void AppleSystemLog_opens_a_client_of_its_own_and_one_by_path()
        {
            var file = Path.GetTempFileName();
            // Opened without a file, this log writes to a file only once one is added.
            var client = new AppleSystemLog("asl-client", "user");
            Assert.True(client.AddLogFile(file, FileMode.Truncate));
            using (var message = new AppleSystemLogMessage())
            {
                // Level "3" comes out as Error in the written line.
                message.Set("Level", "3");
                message.Set("Message", "sent 100%");
                Assert.True(client.Send(message));
            }
            // Info is below the default filter of a log opened without a file, so this line is not
            // written.
            client.Log(null, LogLevels.Info, "kept out by the default filter");
            client.Close();
            Assert.EndsWith("asl-client[" + Environment.ProcessId + "] <Error>: sent 100%", File.ReadAllText(file).TrimEnd());

            var store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Given only a path, the log writes to that path as well as to files added later.
            var byPath = new AppleSystemLog(store);
            Assert.True(byPath.AddLogFile(file, FileMode.Truncate));
            byPath.Log(null, LogLevels.Debug, "stored");
            byPath.Close();
            Assert.EndsWith("<Debug>: stored", File.ReadAllText(store).TrimEnd());
            Assert.EndsWith("<Debug>: stored", File.ReadAllText(file).TrimEnd());
        }

        [Fact]
        public void XamMacStyle_leaves_each_styled_handler_dark()
        {
            // AddStyles registers the style names that are applied below.
            XamMacStyle.AddStyles();
            var dialog = new DialogHandler();
            var form = new FormHandler();
            var panel = new PanelHandler();
            var settings = new ButtonHandler();
            var connect = new ButtonHandler();
            var cancel = new ButtonHandler();
            Style.Provider.ApplyStyle(dialog, "settingsView");
            Style.Provider.ApplyStyle(form, "mainView");
            Style.Provider.ApplyStyle(panel, "mainViewPanel");
            Style.Provider.ApplyStyle(settings, "mainViewSettingsButton");
            Style.Provider.ApplyStyle(connect, "mainViewConnectButton");
            Style.Provider.ApplyStyle(cancel, "settingsViewCancelButton");

            var dark = AppKit.NSAppearance.NameDarkAqua;
            // Dialogs and forms get the dark appearance on their window, while the panel and the
            // two buttons get it on the view itself.
            Assert.Equal(new[] { dark, dark, dark, dark, dark },
                new[] { dialog.Control.Window.Appearance.Name, form.Control.Window.Appearance.Name, panel.Control.Appearance.Name, settings.Control.Appearance.Name, cancel.Control.Appearance.Name });
            Assert.Equal(("Helvetica Neue 18", false, "black"), (settings.Control.Font.ToString(), settings.Control.Bordered, settings.Control.Layer.BackgroundColor.Name));
            // The connect button shares the settings button's font and lack of border but gets no
            // appearance, and the cancel button gets no font.
            Assert.Equal(("Helvetica Neue 18", false, null), (connect.Control.Font.ToString(), connect.Control.Bordered, connect.Control.Appearance));
            Assert.Null(cancel.Control.Font);
        }

        [Fact]
        public void DarkMode_and_AutoStart_are_taken_through_their_interfaces()
        {
            IDarkMode darkMode = new DarkMode();
            // Setting Dark to null must not throw.
            darkMode.Dark = null;
            IAutoStart autoStart = new AutoStart();
            // The login item lives in macOS's ServiceManagement framework.
            Assert.Throws<DllNotFoundException>(() => autoStart.Set());
        }
    }
}
