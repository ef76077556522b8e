/*
 * Drives whole polling cycles of FormEC500 through Harness: start-up checks, taking a job from the
 * queue, printing, posting results, and what each failure does to the polling timer and the
 * Restart button. Each test gets a new Harness from the field initializer and changes environment
 * or settings before Start, so start-up sees them. It then waits with Until instead of fixed
 * delays. Faults come from printer and serial environment variables; assertions read the result
 * files the Job Server writes, the form's controls and the reflected timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Device_Controller.Tests
{
    /// <summary>
    /// Start-up, polling and card jobs, with the stand-in Job Server and printer.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly Harness _harness = new Harness();

        public void Dispose()
        {
            _harness.Dispose();
        }

        [Fact]
        public void StartsOnlineAndRunsAQueuedJobEndToEnd()
        {
            // Set before Start so the job saves its XML; every other test keeps the Harness value
            // of false.
            Harness.SetAppSetting("SaveResultXML", "true");
            _harness.Queue("01-member-card.xml");
            _harness.Start();
            // Checked without waiting, so the test expects status, serial and certificate to be
            // filled during start-up, before any poll.
            Assert.Equal("Online (stand-in ready)", _harness.Text("txtServerStatus"));
            Assert.Equal(Harness.Registered, _harness.Text("txtSerialNumber"));
            Assert.StartsWith("Expires: ", _harness.Text("txtCertificate"));

            _harness.Until(() => _harness.Text("txtTransCount") == "1");
            Assert.Equal("Job completed successfully", _harness.Text("txtMessage"));
            string result = _harness.Results().Single();
            Assert.Contains("ReturnCode=0 <CommandStatus><ReturnCode>0</ReturnCode>", result);
            Assert.Contains("<Track1Data>B4000123456789010^SAMPLE/JANE^2812101</Track1Data><Track2Data>4000123456789010=2812101</Track2Data><Track3Data></Track3Data>", result);
            Assert.Contains("<CardHopperIndex>1</CardHopperIndex>", result);
            // Under Mono the image is saved by the native Image.Save, which takes the backslashes
            // of TempPath + "\Images\" literally, so the cached file's name holds them.
            Assert.Contains(Directory.GetFiles(_harness.TempPath, "*", SearchOption.AllDirectories), file => file.EndsWith("Images\\100.png"));
            // The Result XML folder under TempPath must hold the saved request, and its track data
            // must match what was posted above.
            string saved = File.ReadAllText(Path.Combine(_harness.TempPath, "Result XML", "ResultXML.xml"));
            Assert.StartsWith("<?xml version=\"1.0\"?><DeviceSettings><CommandInfo><UniqueID>ExpressCard</UniqueID>", saved);
            Assert.Contains("<TrackData1>B4000123456789010^SAMPLE/JANE^2812101</TrackData1>", saved);
        }

        /// <summary>
        /// Unregistered has no devices.txt entry, and Disabled is listed as disabled; only the
        /// disabled case leaves Restart visible.
        /// </summary>
        [Theory]
        [InlineData(Harness.Unregistered, "The EC500 is not registered.", false)]
        [InlineData(Harness.Disabled, "The EC500 is in a pending or disabled mode.", true)]
        public void AStoppingServerCodeStopsPolling(string serial, string message, bool restart)
        {
            // Overrides the Registered serial the Harness set, before Start reads it.
            Environment.SetEnvironmentVariable("PRINTER_SERIAL", serial);
            _harness.Start();
            // Waiting for the worker to finish as well as for the message ensures the timer state
            // is final before it is checked.
            _harness.Until(() => !_harness.WorkerBusy && _harness.Text("txtMessage") == message);
            Assert.False(_harness.PollTimer.Enabled);
            Assert.Equal(restart, _harness.Get<Button>("btnRestart").Visible);
        }

        [Fact]
        public void AnUnreadableDefinitionKeepsPolling()
        {
            // An unclosed CardTemplate cannot be parsed as XML. The test expects the job to be
            // dropped without a posted result while polling continues.
            _harness.Queue("01-broken.xml", "<CardJob><CardTemplate>");
            _harness.Start();
            _harness.Until(() => !_harness.WorkerBusy);
            Assert.True(_harness.PollTimer.Enabled);
            Assert.Empty(_harness.Results());
            Assert.Equal("System idle ... waiting for new job.", _harness.Text("txtMessage"));
        }

        [Fact]
        public void RestartReportsTheServerDownThenResumesPolling()
        {
            Environment.SetEnvironmentVariable("PRINTER_SERIAL", Harness.Disabled);
            _harness.Start();
            _harness.Until(() => !_harness.WorkerBusy && _harness.Get<Button>("btnRestart").Visible);

            // With the server stopped, Restart must fail. Its error dialog is modal, and
            // CloseDialogs closes it from within that loop. So when PerformClick returns, status,
            // dialog text and timer can be checked without waiting.
            _harness.StopServer();
            _harness.Dialogs.Clear();
            _harness.Get<Button>("btnRestart").PerformClick();
            Assert.Equal("Offline", _harness.Text("txtServerStatus"));
            Assert.Contains(_harness.Dialogs, text => text.StartsWith("Job Server Status Error: Unable to reach the ") && text.Contains(" Job Server (http://localhost:8750/JobServer) at this time."));
            Assert.False(_harness.PollTimer.Enabled);

            // After the server is up again, the same click must bring the form fully back online
            // in one step.
            _harness.StartServer();
            _harness.Get<Button>("btnRestart").PerformClick();
            Assert.Equal("Online (stand-in ready)", _harness.Text("txtServerStatus"));
            Assert.Equal("System idle ... waiting for new job.", _harness.Text("txtMessage"));
            Assert.True(_harness.PollTimer.Enabled);
            Assert.False(_harness.Get<Button>("btnRestart").Visible);
        }

        [Fact]
        public void ClosingDuringAJobWaitsForTheJobThenCloses()
        {
            _harness.Queue("02-gift-card.xml");
            _harness.Start();
            // Close comes while the job runs. The form must stay open, show an alert, and dispose
            // itself only once the job ends.
            _harness.Until(() => _harness.Text("txtMessage").StartsWith("Retrieving new job"));
            _harness.Form.Close();
            Assert.False(_harness.Form.IsDisposed);
            Assert.Contains(_harness.Dialogs, text => text.StartsWith("Alert: The Device Controller will close after the job is completed."));

            _harness.Until(() => _harness.Form.IsDisposed);
            // The job's result is posted before the form closes.
            Assert.Contains("ReturnCode=0", _harness.Results().Single());
        }

        [Fact]
        public void NoCertificateForTheSerialStopsStartUp()
        {
            // NoCertificate was never passed to make-cert.sh, so start-up must stop before any
            // server status is shown.
            Environment.SetEnvironmentVariable("PRINTER_SERIAL", Harness.NoCertificate);
            _harness.Start();
            Assert.Contains(_harness.Dialogs, text => text.StartsWith("Job Server Error: Unable to find the device certificate for " + Harness.NoCertificate));
            Assert.Equal(String.Empty, _harness.Text("txtServerStatus"));
            Assert.False(_harness.WorkerBusy);
            Assert.False(_harness.PollTimer.Enabled);
        }

        [Fact]
        public void APrinterProblemStopsPollingBeforeTheNextJob()
        {
            _harness.Start();
            // Waiting for the timer ensures start-up has finished before the cover fault appears,
            // so the fault is found by a later poll.
            _harness.Until(() => _harness.PollTimer.Enabled);
            Environment.SetEnvironmentVariable("PRINTER_COVER_OPEN", "1");
            _harness.Until(() => _harness.Get<Button>("btnRestart").Visible);
            Assert.False(_harness.PollTimer.Enabled);
            Assert.Equal("Offline", _harness.Text("txtServerStatus"));
            Assert.Contains(_harness.Dialogs, text => text.StartsWith("Printer Status Error: Please close the cover before processing card jobs."));

            Environment.SetEnvironmentVariable("PRINTER_COVER_OPEN", null);
            // Swaps one fault for another; the new dialog text shows that Restart checks the
            // printer again rather than reusing the earlier result.
            Environment.SetEnvironmentVariable("PRINTER_NO_CARD", "1");
            _harness.Dialogs.Clear();
            _harness.Get<Button>("btnRestart").PerformClick();
            _harness.Until(() => _harness.Dialogs.Count > 0);
            Assert.StartsWith("Printer Status Error: Please make sure that there are cards loaded in the printer card hopper.", _harness.Dialogs[0]);
            Assert.True(_harness.Get<Button>("btnRestart").Visible);
        }

        /// <summary>
        /// The printer fails mid-job with its ReturnMsg, or with no reply at all (unplugged). The
        /// worker's LED change is checked for cross-thread use of the form's controls.
        /// </summary>
        [Theory]
        [InlineData("PRINTER_JOB_FAILURE", "Card jam", "ReturnCode=1 <CommandStatus><ReturnCode>1</ReturnCode><ReturnMsg>Card jam</ReturnMsg>")]
        [InlineData("PRINTER_UNPLUGGED", "ExpressCard error while processing XML instructions", "ReturnCode=2 <CommandStatus><ReturnCode>2</ReturnCode><ReturnMsg>ExpressCard error while processing XML instructions</ReturnMsg>")]
        public void APrinterFailureIsShownAndPostedAndStopsPolling(string variable, string message, string posted)
        {
            _harness.Queue("02-gift-card.xml");
            // Any worker-thread access to a control throws while the job runs. The flag is static,
            // so finally resets it before later tests.
            Control.CheckForIllegalCrossThreadCalls = true;
            try
            {
                _harness.Start();
                _harness.Until(() => _harness.Text("txtMessage").StartsWith("Retrieving new job"));
                // Set after the job has started, so the failure lands mid-job. PRINTER_JOB_FAILURE
                // carries the message itself, while PRINTER_UNPLUGGED only needs a value.
                Environment.SetEnvironmentVariable(variable, variable == "PRINTER_UNPLUGGED" ? "1" : message);
                _harness.Until(() => !_harness.WorkerBusy && _harness.Results().Length == 1);
            }
            finally
            {
                Control.CheckForIllegalCrossThreadCalls = false;
            }
            Assert.Equal(message, _harness.Text("txtMessage"));
            Assert.Contains(posted, _harness.Results()[0]);
            Assert.False(_harness.PollTimer.Enabled);
            Assert.True(_harness.Get<Button>("btnRestart").Visible);
            Assert.Equal("0", _harness.Text("txtTransCount"));
            Assert.False(File.Exists(Path.Combine(_harness.TempPath, "Result XML", "ResultXML.xml")));
        }

        [Fact]
        public void AnErrorInsideAJobIsShownAndPollingGoesOn()
        {
            Harness.SetAppSetting("SaveResultXML", "true");
            // A file named "Result XML" stands where the folder would be created, so saving the
            // result XML fails inside the job.
            File.WriteAllText(Path.Combine(_harness.TempPath, "Result XML"), "a file in the way of the folder");
            _harness.Queue("02-gift-card.xml");
            _harness.Start();
            _harness.Until(() => _harness.Text("txtMessage").Contains("Result XML"));
            // Unlike printer failures, this error leaves polling on.
            Assert.True(_harness.PollTimer.Enabled);
        }
    }
}
