/*
 * Runs chip-card jobs through FormEC500 by way of Harness, then checks the messages, posted
 * results and error log they produce. The Harness field initializer clears the reader variables
 * and the SmartCardReader setting. The constructor body runs after it and sets them again, so each
 * test starts with EMV configured; one test overrides the setting before Start. Start records each
 * change of txtMessage in _messages, so tests can check the order of messages shown, not only the
 * last one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Device_Controller.Tests
{
    /// <summary>
    /// Chip personalization, with the SmartCardReader setting set and the reader and EMV stand-ins.
    /// </summary>
    public class EmvTests : IDisposable
    {
        private readonly Harness _harness = new Harness();
        private readonly List<string> _messages = new List<string>();

        public EmvTests()
        {
            Environment.SetEnvironmentVariable("SMARTCARD_READERS", "Other Reader;Stand-in Reader 0");
            Environment.SetEnvironmentVariable("EMV_DATAPREP_URL", "http://localhost/dataprep");
            Device_Controller.Properties.Settings.Default["SmartCardReader"] = "Stand-in";
        }

        public void Dispose()
        {
            _harness.Dispose();
        }

        private void Start()
        {
            _harness.Start();
            TextBox message = _harness.Get<TextBox>("txtMessage");
            // The handler is attached after the form is built and shown, so _messages starts with
            // the first message change after start-up.
            message.TextChanged += (sender, e) => _messages.Add(message.Text);
        }

        [Fact]
        public void AnEmvJobPersonalizesTheChipThenPrints()
        {
            _harness.Queue("03-emv-card.xml");
            Start();
            // Until pumps the message loop while it waits, so the worker's progress and completion
            // reach the form on this thread.
            _harness.Until(() => _harness.Text("txtTransCount") == "1");
            // The worker's next message may replace "Processing Card Job" before it is shown.
            Assert.Equal(new[] { "Retrieving new job from queue ...", "Personalizing Chip Card ... Please Wait" }, _messages.Take(2));
            Assert.Equal("Job completed successfully", _messages.Last());
            // Single also asserts that exactly one result file was written; it throws on none or
            // several.
            Assert.Contains("ReturnCode=0 <CommandStatus><ReturnCode>0</ReturnCode><ReturnMsg></ReturnMsg>", _harness.Results().Single());
            // The card ends at OUTPUT, unlike the failed chip job below, whose Location is empty.
            Assert.Contains("<Location>OUTPUT</Location><CardHopperIndex>2</CardHopperIndex>", _harness.Results().Single());
        }

        [Fact]
        public void AChipCommandThatIsNotHexIsPostedAndNothingIsPrinted()
        {
            // The script has two lines: the first is all hex, and the second holds Z. The log
            // check below expects only the second line, 00A4ZZ, to be named.
            _harness.Queue("01-emv.xml", "<CardJob><CardTemplate><EMV>00A4040007A0000000031010\n00A4ZZ</EMV></CardTemplate></CardJob>");
            Start();
            // The result file is awaited first; the matching message is awaited separately below
            // rather than assumed to be present already.
            _harness.Until(() => _harness.Results().Length == 1);
            string result = _harness.Results()[0];
            Assert.Contains("ReturnCode=2 <CommandStatus><ReturnCode>2</ReturnCode><ReturnMsg>The chip script command is not hex.</ReturnMsg>", result);
            Assert.Contains("<Location></Location>", result);
            _harness.Until(() => _messages.Contains("The chip script command is not hex."));
            // No print message and a count of 0 show that the card was not printed after the chip
            // step failed.
            Assert.DoesNotContain("Processing Card Job ... Please Wait", _messages);
            Assert.Equal("0", _harness.Text("txtTransCount"));
            // The same errors.log under the test's base directory that ShellTests reads, so only
            // Contains is checked.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "errors.log"));
            Assert.Contains("ErrorCode: 2, ActionName: ProcessSmartCardScripts, DeviceName: CardPrinter, ErrorMessage: The chip script command is not hex. | 00A4ZZ", log);
        }

        [Fact]
        public void AReaderNameNoListedReaderStartsWithStopsStartUp()
        {
            Device_Controller.Properties.Settings.Default["SmartCardReader"] = "Reader";
            Start();
            Assert.Contains(_harness.Dialogs, text => text.StartsWith("EMV Configuration Error: Unable to locate Smart Card Reader: Reader"));
            // An empty server URL and an idle worker show that start-up stopped at the reader
            // check.
            Assert.Equal(String.Empty, _harness.Text("txtServerURL"));
            Assert.False(_harness.WorkerBusy);
        }

        [Fact]
        public void IsEMVCardProfileReturnsTheChipScriptOfAnEmvProfileOnly()
        {
            // Needs no form. Trimming and removing spaces compare only the hex and the line break:
            // the EMV sample gives two commands, and the member-card sample gives String.Empty.
            Assert.Equal("00A4040007A0000000031010\n80E2000004DF010100", XMLUtils.IsEMVCardProfile(File.ReadAllText(Path.Combine(Harness.Root, "stubs", "data", "queue", "03-emv-card.xml"))).Trim().Replace(" ", ""));
            Assert.Equal(String.Empty, XMLUtils.IsEMVCardProfile(File.ReadAllText(Path.Combine(Harness.Root, "stubs", "data", "queue", "01-member-card.xml"))));
        }
    }
}
