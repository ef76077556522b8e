/*
 * Checks FormEC500 features that need no job: tray minimize and restore, the About dialog, error
 * logging, interval parsing, error texts and the unplugged-printer start-up failure. The Harness
 * field initializer runs first and clears the printer variables. The constructor then sets
 * PRINTER_UNPLUGGED and starts the form, so each test gets a shown window whose start-up stopped
 * before a Job Server client was made.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Device_Controller.Tests
{
    /// <summary>
    /// The window's own jobs, on a form whose printer is unplugged so that start-up stops early.
    /// </summary>
    public class ShellTests : IDisposable
    {
        private readonly Harness _harness = new Harness();

        public ShellTests()
        {
            Environment.SetEnvironmentVariable("PRINTER_UNPLUGGED", "1");
            _harness.Start();
        }

        public void Dispose()
        {
            _harness.Dispose();
        }

        [Fact]
        public void MinimizeHidesTheWindowAndATrayClickRestoresIt()
        {
            NotifyIcon trayIcon = _harness.Get<NotifyIcon>("NotifyIcon");
            _harness.Get<Button>("btnMinimize").PerformClick();
            Assert.False(_harness.Form.Visible);
            Assert.True(trayIcon.Visible);

            // NotifyIcon has no public way to raise a click, so its protected OnMouseClick is
            // invoked with one left click.
            typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(trayIcon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
            Assert.True(_harness.Form.Visible);
            Assert.Equal(FormWindowState.Normal, _harness.Form.WindowState);
            Assert.False(trayIcon.Visible);
        }

        [Fact]
        public void AboutShowsTheProgramsNameAndVersion()
        {
            _harness.Dialogs.Clear();
            _harness.Get<Button>("btnAbout").PerformClick();
            Assert.Contains(_harness.Dialogs, text => text.StartsWith("About Device Controller") && text.Contains("Version 1.0.0"));
        }

        [Fact]
        public void LogErrorWritesItsLineToTheLogFile()
        {
            string marker = Guid.NewGuid().ToString();
            // Flush writes NLog's buffered entries before the file is read. The GUID marker picks
            // out this call's line among earlier ones in the same log.
            _harness.Form.LogError(42, "TestAction", "CardPrinter", marker);
            NLog.LogManager.Flush();
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "errors.log"));
            Assert.Contains("ErrorCode: 42, ActionName: TestAction, DeviceName: CardPrinter, ErrorMessage: " + marker, log);
        }

        [Fact]
        public void JobIntervalUnderFiveSecondsOrNotANumberGivesTenSeconds()
        {
            Harness.SetAppSetting("JobInterval", "15");
            // Values are returned in milliseconds: 15 gives 15000. Both 3, which is under five,
            // and "soon", which is not a number, give 10000. The setting is read again on each
            // call.
            Assert.Equal(15000, _harness.Call("GetAppSettingsValue", "JobInterval"));
            Harness.SetAppSetting("JobInterval", "3");
            Assert.Equal(10000, _harness.Call("GetAppSettingsValue", "JobInterval"));
            Harness.SetAppSetting("JobInterval", "soon");
            Assert.Equal(10000, _harness.Call("GetAppSettingsValue", "JobInterval"));
        }

        [Fact]
        public void AnUnknownCodeGetsTheGenericText()
        {
            Assert.Equal("The EC500 is not registered.", _harness.Form.GetErrorMessage((int)ActionCode.ECNOTREGISTERED));
            // NOTREACHABLE has no text of its own, so its message begins with the generic text.
            Assert.StartsWith("An unknown error occurred accessing the Job Server.", _harness.Form.GetErrorMessage(JobServer.NOTREACHABLE));
        }

        [Fact]
        public void AnUnpluggedPrinterStopsStartUp()
        {
            Assert.Contains(_harness.Dialogs, text => text.StartsWith("Device Error: Unable to retrieve the printer serial number from CardPrinter"));
            Assert.Equal(String.Empty, _harness.Text("txtServerURL"));
            // A null JSWS shows that no Job Server client was made once the serial number could
            // not be read.
            Assert.Null(_harness.Form.JSWS);
        }
    }
}
