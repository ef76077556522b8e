/*
 * Runs the main window of a card-printer controller that polls a job server, personalizes chip
 * cards when a reader is configured, and sends print, emboss and magnetic-encode instructions to
 * the printer. CheckHostHealth, called from the constructor, reads the printer serial number,
 * checks the optional chip-card services, clears the local image cache and creates the JobServer
 * client. On the first successful health check it also wires the static timer and the
 * BackgroundWorker and starts the first GetNextJob. The loop then runs like this:
 * RunWorkerCompleted starts the timer, _timer_tick checks the printer and calls RunWorkerAsync,
 * and GetNextJob stops the timer, fetches a job, builds the instruction XML with
 * buildExpressCardXML and GetImage, runs it on the printer and posts the result. The worker thread
 * passes text to the UI through _workerMessage and ReportProgress, and it halts the loop by
 * setting _formStop, which only a successful Restart clears.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Configuration;
using System.IO;
using System.Security;
using NLog;
using MTECJAPI;
using EMVBridgeLibrary;

namespace Device_Controller
{
    public partial class FormEC500 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Jobs that finished with the exact success text, compared ignoring case in
        /// backgroundWorker_ProgressChanged. It is incremented only there and shown in
        /// txtTransCount, so it counts for the life of the form.
        /// </summary>
        private int _transactionCount = 0;
        /// <summary>
        /// How many times GetNextJob found JSWS null and retried CheckHostHealth. It is only ever
        /// incremented, never reset in this class. After five retries over the whole run, every
        /// later poll returns the restart message instead of reconnecting.
        /// </summary>
        private int _reconnectCount = 0;
        /// <summary>
        /// Decides whether the Restart button appears when a run ends in the stopped state.
        /// GetNextJob sets it false for the not-registered server code and back to true when the
        /// printer rejects a job. backgroundWorker_RunWorkerCompleted applies it.
        /// </summary>
        private bool _showRestart = true;
        /// <summary>
        /// Set on the worker thread when a job fails on the printer or the server returns a code
        /// that must stop polling. While it is true, RunWorkerCompleted does not restart the timer,
        /// so polling halts. btnRestart_Click clears it only when the server health check succeeds.
        /// </summary>
        private bool _formStop = false;
        /// <summary>
        /// Set by FormEC500_FormClosing when the window is closed while a job is running. That
        /// close is cancelled, and backgroundWorker_RunWorkerCompleted repeats it once the job
        /// ends.
        /// </summary>
        private bool _formClose = false;
        /// <summary>
        /// Printer name read from the app settings in CheckHostHealth. It is passed to every
        /// printer call, to the chip-card bridge, and to LogError as the device name.
        /// </summary>
        private string _printerName = String.Empty;
        /// <summary>
        /// Full name of the first PC/SC reader whose name starts with the SmartCardReader setting.
        /// Empty means no match was found. Because it is a field, it keeps a name found by an
        /// earlier CheckHostHealth call.
        /// </summary>
        private string _readerName = String.Empty;
        /// <summary>
        /// Hands status text from the worker thread to the UI. GetNextJob writes it and then calls
        /// ReportProgress; backgroundWorker_ProgressChanged shows it and clears it. A report made
        /// while it is empty changes nothing on screen.
        /// </summary>
        private string _workerMessage = String.Empty;
        /// <summary>
        /// Job server client, created by CheckHostHealth from the printer serial number. It stays
        /// null if CheckHostHealth returns before reaching the constructor, which is why GetNextJob
        /// checks it before each poll.
        /// </summary>
        public JobServer JSWS;
        /// <summary>
        /// Runs GetNextJob off the UI thread. Its handlers are attached only in CheckHostHealth,
        /// inside the guard on the timer interval, which passes only while the interval is still
        /// below 5000.
        /// </summary>
        BackgroundWorker backgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Receives the printer's reply to the query that GetNextJob sends when chip-card
        /// personalization throws. buildExpressCardXML and GetImage take a parameter with the same
        /// name, which hides this field inside them.
        /// </summary>
        string DSN = String.Empty;
        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance of the form shares it. A tick runs the printer checks and then
        /// starts GetNextJob, which stops the timer; RunWorkerCompleted starts it again. The
        /// Windows Forms default interval is 100 ms, below the 5000 guard in CheckHostHealth. That
        /// is how the first successful health check knows to wire the Tick handler and the worker.
        /// </summary>
        private static System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Builds the controls, attaches the handlers the designer does not attach, and runs
        /// CheckHostHealth synchronously. Its message boxes can therefore appear before the form is
        /// first shown, and the first job poll may already be running when the constructor returns.
        /// </summary>
        public FormEC500()
        {
            InitializeComponent();
            NotifyIcon.BalloonTipClicked += new EventHandler(this.NotifyIcon_BalloonTipClicked);
            btnRestart.Click += new EventHandler(this.btnRestart_Click);
            // The deferred close depends on this handler. Without it, closing during a job would
            // not wait for backgroundWorker_RunWorkerCompleted.
            this.FormClosing += new FormClosingEventHandler(this.FormEC500_FormClosing);
            CheckHostHealth();
        }

        /// <summary>
        /// Clicking the tray balloon restores the window the same way clicking the tray icon does,
        /// and hides the icon again.
        /// </summary>
        private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            this.Visible = true;
            this.WindowState = FormWindowState.Normal;
            NotifyIcon.Visible = false;
        }

        /// <summary>
        /// Resumes polling after a stop. A non-empty reply from CheckHealthWS counts as online: it
        /// clears _formStop and starts the timer, whose next tick runs the printer checks and then
        /// GetNextJob. An empty reply keeps the form stopped and shows the Restart button again.
        /// </summary>
        private void btnRestart_Click(object sender, EventArgs e)
        {
            string webResult = String.Empty;
            webResult = JSWS.CheckHealthWS();
            if (!String.IsNullOrEmpty(webResult))
            {
                // Clearing _formStop matters as much as starting the timer. If it stayed set, the
                // next GetNextJob would end still marked stopped, and the timer would not be
                // restarted after it.
                _timer.Start();
                _formStop = false;
                SetDeviceLEDStatus(true);
                btnRestart.Visible = false;
                txtServerStatus.Text = "Online (" + webResult + ")";
                txtMessage.Text = GetErrorMessage((int)ActionCode.PASS);
            }
            else
            {
                // Stopped so that no tick starts a job while the server is unreachable. The
                // message box below is modal, so the Restart button can be used only after the box
                // is dismissed.
                _timer.Stop();
                SetDeviceLEDStatus(false);
                btnRestart.Visible = true;
                txtServerStatus.Text = "Offline";
                txtMessage.Text = "Press 'Restart' to restart the Device Controller";
                MessageBox.Show("Unable to reach the QwickCards Job Server (" + JSWS.URL + ") at this time. Press OK to clear this message and then the 'Restart' button to restart the device controller.", "Job Server Status Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Startup check, called by the constructor and by GetNextJob when JSWS is null, and
        /// nowhere else in this class. The steps run in order, each only if the one before passed:
        /// printer serial number, the optional chip-card services, clearing the image cache,
        /// creating JSWS, then the server health check. Any failure shows a message and returns
        /// with the later steps undone, so JSWS can remain null and polling may never start.
        /// </summary>
        private void CheckHostHealth()
        {
            long result = 0;
            string reply = String.Empty;
            string webResult = String.Empty;
            MTECJAPILib mtecPrinter = new MTECJAPILib();

            // Shows the current count. On a reconnect from GetNextJob, the count kept so far is
            // shown again rather than reset.
            txtTransCount.Text = Convert.ToString(_transactionCount);

            // A missing or empty setting stops here, before any printer call, and leaves
            // _printerName null or empty.
            _printerName = (string)GetAppSettingsValue("EvolisName");
            if (String.IsNullOrEmpty(_printerName))
            {
                MessageBox.Show("Printer name is not defined.", "Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // Sends a fixed command to the printer with a 10000 timeout. The reply text is
                // taken as the printer serial number: it is later shown in txtSerialNumber, passed
                // to the JobServer constructor and sent with every job request. An exception from
                // the library is caught below and stops the check.
                result = mtecPrinter.GetDeviceInfo(_printerName, "\x1b" + "Rsn\r\0", ref reply, 10000);
            }
            catch (Exception ex)
            {
                MessageBox.Show("GetDeviceInfo Exception: " + ex.Message, "GetDeviceInfo Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A non-zero result or an empty reply both count as failure. Testing the reply first
            // also keeps the Contains call below from ever seeing null.
            if ((String.IsNullOrEmpty(reply)) || (result != 0))
            {
                MessageBox.Show("Unable to retrieve the printer serial number from " + _printerName, "Device Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if ((result == 0) && reply.Contains("Error"))
            {
                // A successful call whose reply contains the text Error is treated as a device
                // fault. The reply itself is shown in the message field and the check stops, so no
                // job server connection is made.
                this.txtMessage.Text = reply;
                mtecPrinter = null;
                return;
            }

            // Chip-card checks run only when the SmartCardReader setting is non-empty. Otherwise
            // the reader name stays empty and GetNextJob skips chip personalization.
            if (!String.IsNullOrEmpty(Device_Controller.Properties.Settings.Default.SmartCardReader))
            {
                try
                {
                    // Check Data Prep Web Service
                    EMVBridge EMVTest = new EMVBridge();
                    // Any non-zero result from the data prep check is a failure. The URL shown
                    // comes from the bridge object itself.
                    if (EMVTest.CheckDataPrepConnection() != 0)
                    {
                        MessageBox.Show("Unable to connect to the EMV Data Prep Web Service: " + EMVTest.EMVDataPrepWSURL, "EMV Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    MT.PCSC.PCSCReader hReader = new MT.PCSC.PCSCReader();
                    string[] readers = hReader.ListReaders();

                    // Check if the reader exists
                    foreach (string s in readers)
                    {
                        // StartsWith is a case-sensitive prefix test, and the first listed reader
                        // that matches wins. With the setting "Reader A", the names "Reader A 0"
                        // and "Reader A 1" give "Reader A 0", while "My Reader A" never matches.
                        if (s.StartsWith(Device_Controller.Properties.Settings.Default.SmartCardReader))
                        {
                            _readerName = s;
                            break;
                        }
                    }
                    // Without a matching reader, chip jobs could not run, so startup stops here
                    // before the job server is contacted.
                    if (String.IsNullOrEmpty(_readerName))
                    {
                        MessageBox.Show("Unable to locate Smart Card Reader: " + Device_Controller.Properties.Settings.Default.SmartCardReader, "EMV Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    EMVTest = null;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("EMV Configuration Exception: " + ex.Message, "EMV Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Remove local images
            try
            {
                // Deletes the image cache that GetImage fills under TempPath, so images are
                // fetched from the server again after each startup. A missing TempPath setting
                // makes ToString throw; that, like any delete failure, is only logged and the
                // check continues.
                if (Directory.Exists(GetAppSettingsValue("TempPath").ToString() + "\\Images"))
                {
                    Directory.Delete(GetAppSettingsValue("TempPath").ToString() + "\\Images", true);
                }
            }
            catch (Exception ex)
            {
                LogError(99, "RemoveLocalImages", "ExpressCard 500", ex.Message);
            }

            // Job Server
            JSWS = new JobServer(reply, out webResult);

            // The constructor reports failure through its out string, where any non-empty text is
            // an error. JSWS is still assigned in that case, but the fields and the health check
            // below are skipped.
            if (!String.IsNullOrEmpty(webResult))
            {
                MessageBox.Show(webResult, "Job Server Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // These fields are filled only once JSWS exists, so a failed first startup leaves them
            // blank. GetNextJob later reads txtSerialNumber.Text as the serial number for every
            // server call.
            txtSerialNumber.Text = reply;
            txtServerURL.Text = JSWS.URL;
            txtCertificate.Text = "Expires: " + JSWS.CertificateExpDate + " | SN: " + JSWS.CertificateSN;

            try
            {
                // A non-empty reply means the server is reachable and is shown in brackets as its
                // status. An empty one means offline.
                webResult = JSWS.CheckHealthWS();

                if (!String.IsNullOrEmpty(webResult))
                {
                    SetDeviceLEDStatus(true);
                    txtServerStatus.Text = "Online (" + webResult + ")";
                    txtMessage.Text = "System idle ... waiting for new job";

                    // Guard that wires polling once. Before the first pass the interval is still
                    // the 100 ms default. GetAppSettingsValue then sets it to at least 5000, so
                    // later calls from GetNextJob skip this block and the handlers are not
                    // attached a second time.
                    if (_timer.Interval < 5000)
                    {
                        _timer.Tick += new System.EventHandler(_timer_tick);
                        _timer.Interval = (int)GetAppSettingsValue("JobInterval");

                        backgroundWorker.WorkerReportsProgress = true;
                        backgroundWorker.DoWork += new DoWorkEventHandler(GetNextJob);
                        backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
                        backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
                        // Starts the first job poll right away instead of waiting for a tick. The
                        // timer itself is started in backgroundWorker_RunWorkerCompleted when that
                        // first run ends.
                        backgroundWorker.RunWorkerAsync();
                    }
                }
                else
                {
                    SetDeviceLEDStatus(false);
                    txtServerStatus.Text = "Offline";
                    txtMessage.Text = "The Job Server is offline";
                }
            }
            catch (JobServer.JobServerException jsex)
            {
                // Server errors here only update the message field. Polling is not started by this
                // call.
                txtMessage.Text = jsex.Message;
            }
            catch (Exception ex)
            {
                txtMessage.Text = "Unknown exception in CheckHostHealth: " + ex.Message;
            }
        }

        /// <summary>
        /// Printer pre-check run on each timer tick before a job is fetched. Up to three queries
        /// run in order: card hopper, then cover, then ribbon only when the cover check passes,
        /// each with its own timeout. Any problem leaves text in info, which stops the timer and
        /// shows the Restart button. With no problem, the tick starts GetNextJob.
        /// </summary>
        private void _timer_tick(object sender, EventArgs e)
        {
            int result = 0;
            string info = String.Empty;
            string sReply = String.Empty;

            MTECJAPILib mtecPrinter = new MTECJAPILib();
            try
            {
                // Card Hopper
                result = (int)mtecPrinter.GetDeviceInfo(_printerName, "\x1b" + "Rlr;f\r\0", ref sReply, 2000);
                // An empty hopper only records a message. The checks continue, and a later cover
                // or connection problem replaces it.
                if ((result == 0) && (sReply == "NO CARD"))
                {
                    info = "Please make sure that there are cards loaded in the printer card hopper.";
                }

                // Cover Status
                result = (int)mtecPrinter.GetDeviceInfo(_printerName, "\x1b" + "Rse;o\r\0", ref sReply, 2000);
                if (result == 0)
                {
                    // A cover reply beginning with 0,00 is treated as open, and the ribbon is then
                    // not queried.
                    if (sReply.StartsWith("0,00"))
                    {
                        info = "Please close the cover before processing card jobs.";
                    }
                    else
                    {
                        // Ribbon Hopper
                        result = (int)mtecPrinter.GetDeviceInfo(_printerName, "\x1b" + "Rlr;r\r\0", ref sReply, 10000);
                        // Only the exact reply ERROR RIBBON counts. The ribbon query reuses
                        // sReply, so it overwrites the earlier cover reply.
                        if ((result == 0) && (sReply == "ERROR RIBBON"))
                        {
                            info = "Please make sure that there is a ribbon properly installed in the printer.";
                        }
                    }
                }

                // result holds the last query made, cover or ribbon, because the hopper query's
                // own result has already been overwritten. A non-zero result replaces every other
                // message. For example, an empty hopper plus a failing ribbon query gives only the
                // plugged-in message.
                if (result != 0)
                {
                    info = "Please make sure that the printer is plugged in.";
                }
            }
            catch (Exception ex)
            {
                info = ex.Message;
            }

            mtecPrinter = null;

            // Empty info means every check passed. The timer keeps running until GetNextJob stops
            // it as its first step.
            if (info == String.Empty)
            {
                backgroundWorker.RunWorkerAsync();
            }
            else
            {
                // Stopped state: the timer is halted but _formStop is left unchanged, so
                // btnRestart_Click can resume polling through its health check.
                _timer.Stop();
                SetDeviceLEDStatus(false);
                btnRestart.Visible = true;
                txtServerStatus.Text = "Offline";
                txtMessage.Text = "Press 'Restart' to restart the Device Controller";

                info = info + "  Press OK to clear this message and then the 'Restart' button to restart the device controller.";

                // When the window is hidden in the tray, the balloon shows the problem too. The
                // message box appears either way.
                if (!this.Visible)
                    NotifyIcon.ShowBalloonTip(5000, "Printer Status Error", info, ToolTipIcon.Error);

                MessageBox.Show(info, "Printer Status Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call from GetNextJob. The progress value
        /// is always 0 and is not read; the text travels in _workerMessage.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!String.IsNullOrEmpty(_workerMessage))
            {
                this.txtMessage.Text = _workerMessage;

                // Counts a job only when the text matches the success text exactly, ignoring case.
                // If posting the result fails, GetNextJob replaces the text with the posting
                // error, so that job is not counted.
                if (String.Compare(_workerMessage, "Job completed successfully", true) == 0)
                {
                    txtTransCount.Text = Convert.ToString(++_transactionCount);
                }

                // Clearing it makes each message show only once. A later report made while it is
                // empty leaves the field alone.
                _workerMessage = String.Empty;
            }
        }

        /// <summary>
        /// Runs on the UI thread after each GetNextJob. It shows e.Result, or the message of an
        /// exception that left GetNextJob, then either finishes a deferred close, restarts polling,
        /// or shows the stopped state.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown out of GetNextJob takes priority over e.Result. Reading e.Result
            // while Error is set would throw.
            string resultMessage = (e.Error != null) ? e.Error.Message : (string)e.Result;
            if (!String.IsNullOrEmpty(resultMessage))
            {
                // Such messages carry a four-character prefix, which is removed before display.
                // They go to a message box instead of the status field.
                if (resultMessage.StartsWith("MSB:"))   // Missing SAM Board
                {
                    MessageBox.Show(resultMessage.Remove(0, 4), "System Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    this.txtMessage.Text = resultMessage;
                }
            }

            // Deferred close requested by FormEC500_FormClosing while this run was busy. The form
            // is closed from here because this handler runs only after the job has finished.
            if (_formClose)
            {
                _timer = null;
                this.JSWS = null;
                this.backgroundWorker.Dispose();
                this.Close();
            }
            else if (!_timer.Enabled && !_formStop)
            {
                // Normal path: the timer restarts only when it is not running and polling is not
                // stopped. Its next tick runs the printer checks and then GetNextJob again.
                _timer.Start();
            }
            else if ((_formStop) && (!String.IsNullOrEmpty(resultMessage)))
            {
                // Stopped with a message: the Restart button follows _showRestart, which is false
                // for an unregistered device, and the balloon repeats the message.
                this.btnRestart.Visible = _showRestart;
                NotifyIcon.ShowBalloonTip(5000, "System Error", resultMessage, ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// Worker-thread body of one poll. It stops the timer, reconnects if JSWS is null, and asks
        /// the server for a job for this printer's serial number. When a job arrives it optionally
        /// personalizes a chip card, builds and runs the printer XML, then posts the outcome.
        /// Progress text goes through _workerMessage and ReportProgress, and e.Result carries the
        /// final text to backgroundWorker_RunWorkerCompleted. Stopping conditions set _formStop and
        /// turn the LED red through Invoke, so the change happens on the UI thread.
        /// </summary>
        private void GetNextJob(object sender, DoWorkEventArgs e)
        {
            XmlDocument xmlDevSettings = new XmlDocument();
            MTECJAPILib mtecPrinter = new MTECJAPILib();
            ExpressCardResponse cardResponse = new ExpressCardResponse();

            int result = 0;
            string resultMessage = String.Empty;
            string qcResponse = String.Empty;
            string deviceSettings = String.Empty;
            string qwickCardsResponse = String.Empty;
            string xmlResponse = String.Empty;
            string idTransaction = String.Empty;
            BackgroundWorker worker = sender as BackgroundWorker;
            
            // Stopped first so the timer cannot start another run while this one works. A tick
            // during a busy run would call RunWorkerAsync again.
            _timer.Stop();

            // Reconnect attempts: counts 1 to 5 rerun CheckHostHealth, and the sixth returns the
            // restart message. _formStop stays false, so backgroundWorker_RunWorkerCompleted
            // restarts the timer and every later poll returns the same message.
            if (JSWS == null)
            {
                _reconnectCount++;

                if (_reconnectCount <= 5)
                    CheckHostHealth();
                else
                {
                    e.Result = "The EC500p Device Controller encountered a problem.\nPlease restart the EC500p Device Controller.\nIf the problem persists, please contact TelsaLio Support.";
                    return;
                }
            }

            // Reports any message still pending. When _workerMessage is empty this has no visible
            // effect.
            worker.ReportProgress(0);

            // Web Service Get Card Job
            result = JSWS.GetCardJobWS(txtSerialNumber.Text, String.Empty, ref idTransaction, ref deviceSettings);
            
            // Zero means a job was handed out, and idTransaction and deviceSettings have been
            // filled through ref. Any other code goes to the else branch, which turns it into text
            // with GetErrorMessage.
            if (result == 0)
            {
                _workerMessage = "Retrieving new job from queue ...";
                worker.ReportProgress(0);
                // Blocks the worker for two seconds while the retrieving message stays on screen.
                System.Threading.Thread.Sleep(2000);

                // Chip Card Writer
                if (!String.IsNullOrEmpty(Device_Controller.Properties.Settings.Default.SmartCardReader))
                {
                    // An empty return means the job has no chip profile, so only the printer XML
                    // is processed.
                    string smartScript = XMLUtils.IsEMVCardProfile(deviceSettings);
                    if (smartScript != String.Empty)
                    {
                        _workerMessage = "Personalizing Chip Card ... Please Wait";
                        worker.ReportProgress(0);

                        string errorDetail = String.Empty;
                        MT.PCSC.PCSCReader hReader = null;

                        try
                        {
                            EMVBridge EMVTransaction = new EMVBridge();
                            hReader = new MT.PCSC.PCSCReader();
                            // Connects to the reader found by CheckHostHealth. The bridge is then
                            // given the reader and the printer name, and it runs the script.
                            hReader.Connect(_readerName);

                            EMVTransaction.SCReader = hReader;
                            EMVTransaction.PrinterName = _printerName;

                            // The response's ErrorCode replaces result. A chip failure therefore
                            // skips the XML build below, and its code is the one posted to the
                            // server.
                            SmartCardPersoResponse scResponse = EMVTransaction.ProcessSmartCardScripts(smartScript);
                            result = scResponse.ErrorCode;
                            if (result != 0)
                            {
                                errorDetail = scResponse.Detail;
                                resultMessage = scResponse.ErrorText;
                            }
                        }
                        catch (Exception ex)
                        {
                            // On an exception, the printer is queried and its reply is kept in the
                            // DSN field, and the fixed code 99 becomes the result.
                            mtecPrinter.GetDeviceInfo(_printerName, "\x1b" + "Ser\r\0", ref DSN, 10000);
                            
                            result = 99;
                            resultMessage = "SmartCardException: " + ex.Message;
                        }
                        finally
                        {
                            // Runs on both paths, so cardResponse carries the chip outcome into
                            // the posted result.
                            cardResponse.ReturnCode = result.ToString();
                            cardResponse.ReturnMsg = resultMessage;
                            hReader.Disconnect();
                            hReader = null;
                        }

                        // A fixed text is shown to the user; the detailed error text and detail go
                        // only to the log.
                        if (result != 0)
                        {
                            e.Result = "Error Writing to Chip Card";
                            LogError(result, "ProcessSmartCardScripts", _printerName, resultMessage + " | " + errorDetail);
                        }
                    }
                }

                // Reached with result 0 either when there was no chip work or when personalization
                // succeeded.
                if (result == 0)
                {
                    // Build EC500 XML Instructions
                    result = buildExpressCardXML(txtSerialNumber.Text, deviceSettings, out xmlResponse);
                    // A non-zero code here is 1 or -1 from buildExpressCardXML. xmlResponse then
                    // holds the error text instead of XML, and that text is what gets logged.
                    if (result != 0)
                    {
                        resultMessage = "Error when building the XML for the EC500";
                        cardResponse.ReturnCode = result.ToString();
                        cardResponse.ReturnMsg = resultMessage;
                        e.Result = resultMessage;
                        LogError(result, "BuildExpressCardXML", _printerName, cardResponse.ReturnMsg + ": " + xmlResponse);
                    }
                    else
                    {
                        _workerMessage = "Processing Card Job ... Please Wait";
                        worker.ReportProgress(0);
                        // Writes a copy of the instructions only when SaveResultXML is true. A
                        // setting that is neither true nor false throws here, outside any try, and
                        // reaches backgroundWorker_RunWorkerCompleted as e.Error.
                        SaveToXmlFile(xmlResponse);

                        // The string is parsed and then re-serialized, so ProcessJob receives the
                        // document's own InnerXml form of the instructions.
                        xmlDevSettings.LoadXml(xmlResponse);

                        // Zero means the printer ran the job. qcResponse holds the printer's reply
                        // in both cases.
                        result = (int)mtecPrinter.ProcessJob(_printerName, xmlDevSettings.InnerXml, ref qcResponse);
                        if (result == 0)
                        {
                            // Copies the return code, message, track data, location and hopper
                            // index from the reply into cardResponse for posting. The message
                            // setResponse returns is then replaced by the fixed success text that
                            // backgroundWorker_ProgressChanged counts.
                            cardResponse.setResponse(qcResponse, out resultMessage);
                            resultMessage = "Job completed successfully";
                            e.Result = resultMessage;
                        }
                        else
                        {
                            XmlNode xmlNode = null;
                            // On failure the printer reply is parsed as XML as well. Its
                            // ReturnMsg, when present, becomes both the message shown and the one
                            // posted. An empty reply, or one that isn't XML, gives the text below.
                            try
                            {
                                xmlDevSettings.LoadXml(qcResponse);
                                xmlNode = xmlDevSettings.SelectSingleNode("/PrintStatus/CommandStatus/ReturnMsg");
                            }
                            catch (XmlException)
                            {
                            }
                            if (xmlNode != null)
                            {
                                e.Result = xmlNode.InnerText;
                            }
                            else
                            {
                                e.Result = "ExpressCard error while processing XML instructions";
                            }

                            resultMessage = (string)e.Result;
                            cardResponse.ReturnCode = result.ToString();
                            cardResponse.ReturnMsg = resultMessage;
                            // A printer failure stops polling and asks for the Restart button. The
                            // LED is changed through Invoke because this code runs on the worker
                            // thread.
                            _formStop = true;
                            _showRestart = true;
                            this.Invoke(new Action<bool>(SetDeviceLEDStatus), false);
                            xmlNode = null;
                        }
                    }
                }

                // The CommandStatus fragment is built from whatever cardResponse holds at this
                // point: the chip outcome, the build error, the printer reply or the failure text.
                cardResponse.getQwickCardsResponse(out qwickCardsResponse);
                // Posts under the job's transaction id with result as the status code: 0 on
                // success, otherwise the chip, build or printer code. result is then reused for
                // the posting call's own code.
                result = JSWS.PostJobResultWS(txtSerialNumber.Text, idTransaction, result.ToString(), qwickCardsResponse);
                
                // A posting failure replaces both the shown message and e.Result, so the job is
                // not counted as completed.
                if (result != 0)
                {
                    resultMessage = "Unable to post the job result to the Job Server";
                    e.Result = resultMessage;
                    LogError(result, "PostJobResultWS", _printerName, resultMessage);
                }

                // Shows the final outcome of this job. ProgressChanged counts it only if it is
                // still the success text.
                this._workerMessage = resultMessage;
                worker.ReportProgress(0);
            }
            else
            {
                // No job was received, so the code's text becomes the result. Codes
                // GetErrorMessage does not know give its generic text.
                e.Result = GetErrorMessage(result);

                // The not-registered code is the only one that hides the Restart button when the
                // run ends stopped.
                if (result == (int)ActionCode.ECNOTREGISTERED)
                    _showRestart = false;

                // These four codes stop polling. Any other code leaves _formStop as it was, so
                // polling continues and the same request repeats on the next tick.
                if ((result == (int)ActionCode.ECNOTREGISTERED) || (result == (int)ActionCode.ECMISSINGKEY) || (result == (int)ActionCode.ECDISABLEDMODE) || (result == (int)ActionCode.NOPERMISSION))
                {
                    this._formStop = true;
                    this.Invoke(new Action<bool>(SetDeviceLEDStatus), false);
                }
            }

            // When polling continues, the worker waits five seconds, keeping the last job message
            // on screen, then replaces e.Result with the idle text for
            // backgroundWorker_RunWorkerCompleted. For example, a successful job shows its success
            // text for about five seconds before the idle message appears. This also replaces an
            // error text set above for codes that do not stop polling.
            if (!this._formStop)
            {
                System.Threading.Thread.Sleep(5000);
                e.Result = GetErrorMessage((int)ActionCode.PASS);
            }
            else if (_timer.Enabled)
            {
                // In a stopped run, e.Result keeps the failure text, which
                // backgroundWorker_RunWorkerCompleted shows together with the balloon.
                _timer.Stop();
            }

            xmlDevSettings = null;
            mtecPrinter = null;
            cardResponse = null;
        }

        /// <summary>
        /// Cancels a close while a job runs and sets _formClose, so
        /// backgroundWorker_RunWorkerCompleted closes the form when the job ends. When no job is
        /// running, the close goes ahead unchanged.
        /// </summary>
        private void FormEC500_FormClosing(object sender, FormClosingEventArgs e)
        {

            if (this.backgroundWorker.IsBusy)
            {
                e.Cancel = true;
                _formClose = true;

                MessageBox.Show("The Device Controller will close after the job is completed.", "Alert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Hides the window to the tray icon. The designer sets this button as both AcceptButton
        /// and CancelButton, so Enter and Escape do the same.
        /// </summary>
        private void btnMinimize_Click(object sender, EventArgs e)
        {
            this.Visible = false;
            WindowState = FormWindowState.Minimized;
            NotifyIcon.Visible = true;
        }

        /// <summary>
        /// true shows the green tray icon and LED, false the red ones. Both images are replaced on
        /// every call, and the previous ones disposed.
        /// </summary>
        private void SetDeviceLEDStatus(bool start)
        {
            // The old images are read before the new ones are assigned, so they can be disposed
            // after the controls have stopped using them.
            Icon previousIcon = NotifyIcon.Icon;
            Image previousImage = ledDeviceStatus.Image;

           if (start)
            {
                // The icon is built from the resource at 32 by 32 on each call. new Bitmap makes a
                // copy of the resource image, and that copy is what the next call disposes.
                NotifyIcon.Icon = new Icon(Device_Controller.Properties.Resources.GreenBtn, 32, 32);
                ledDeviceStatus.Image = new Bitmap(Device_Controller.Properties.Resources.GreenLed);
            }
            else
            {
                NotifyIcon.Icon = new Icon(Device_Controller.Properties.Resources.RedBtn, 32, 32);
                ledDeviceStatus.Image = new Bitmap(Device_Controller.Properties.Resources.RedLed);
            }

            if (previousIcon != null)
                previousIcon.Dispose();
            if (previousImage != null)
                previousImage.Dispose();
        }

        /// <summary>
        /// The designer attaches this handler to both MouseClick and MouseDoubleClick, so a single
        /// click on the tray icon already restores the window.
        /// </summary>
        private void NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Visible = true;
            WindowState = FormWindowState.Normal;
            NotifyIcon.Visible = false;
        }

        /// <summary>
        /// Shows AboutBox modally; this handler returns when the box is closed.
        /// </summary>
        private void btnAbout_Click(object sender, EventArgs e)
        {
            AboutBox a = new AboutBox();
            a.ShowDialog();
        }

        #region EC500
        #region Private Structure
        /// <summary>
        /// Carries the outcome of one job to the server. GetNextJob sets ReturnCode and ReturnMsg
        /// directly, setResponse copies fields from the printer reply, and the CommandStatus
        /// builder below escapes them all into the posted fragment.
        /// </summary>
        public class ExpressCardResponse
        {
            /// <summary>
            /// Every field starts null. setResponse overwrites only those whose element is present,
            /// and the builder writes the null ones as empty elements.
            /// </summary>
            string m_strReturnCode;
            string m_strReturnMsg;
            string m_strTrack1Data;
            string m_strTrack2Data;
            string m_strTrack3Data;
            string m_strMagnePrintData;
            string m_strBinLocation;
            string m_strHopperIndex;

            public string ReturnCode
            {
                get { return m_strReturnCode; }
                set { m_strReturnCode = value; }
            }

            public string ReturnMsg
            {
                get { return m_strReturnMsg; }
                set { m_strReturnMsg = value; }
            }

            /// <summary>
            /// Builds the CommandStatus fragment for PostJobResultWS, each field escaped for XML.
            /// Null fields give empty elements, e.g. &lt;Track1Data&gt;&lt;/Track1Data&gt;. Always
            /// returns 0.
            /// </summary>
            public int getQwickCardsResponse(out string lpstrResponse)
            {
                string returnString = null;

                // The element order is fixed, and the names are the same ones setResponse reads,
                // so a printer reply passes through in the same layout.
                returnString = "<CommandStatus>";
                returnString += "<ReturnCode>";
                returnString += SecurityElement.Escape(m_strReturnCode);
                returnString += "</ReturnCode>";
                returnString += "<ReturnMsg>";
                returnString += SecurityElement.Escape(m_strReturnMsg);
                returnString += "</ReturnMsg>";
                returnString += "<Track1Data>";
                returnString += SecurityElement.Escape(m_strTrack1Data);
                returnString += "</Track1Data>";
                returnString += "<Track2Data>";
                returnString += SecurityElement.Escape(m_strTrack2Data);
                returnString += "</Track2Data>";
                returnString += "<Track3Data>";
                returnString += SecurityElement.Escape(m_strTrack3Data);
                returnString += "</Track3Data>";
                returnString += "<MagnePrint>";
                returnString += SecurityElement.Escape(m_strMagnePrintData);
                returnString += "</MagnePrint>";
                returnString += "<Location>";
                returnString += SecurityElement.Escape(m_strBinLocation);
                returnString += "</Location>";
                returnString += "<CardHopperIndex>";
                returnString += SecurityElement.Escape(m_strHopperIndex);
                returnString += "</CardHopperIndex>";
                returnString += "</CommandStatus>";

                lpstrResponse = returnString;

                return 0;
            }

            /// <summary>
            /// Parses the printer reply and copies each CommandStatus child it finds into the
            /// fields. Returns 0 on success. Any exception, such as text that is not XML, returns
            /// 99 with the exception message in resultMsg. Parsing happens before any field is
            /// touched, so a failed parse leaves every field unchanged.
            /// </summary>
            public int setResponse(string lpstrResponse, out string resultMsg)
            {
                int result = 0;
                XmlDocument inMsgXmlDoc = new XmlDocument();

                resultMsg = String.Empty;

                try
                {
                    inMsgXmlDoc.LoadXml(lpstrResponse);

                    XmlNode xmlNode = null;

                    // descendant:: finds CommandStatus at any depth, so the reply's root name does
                    // not matter. When there are several matches, the first one is used.
                    xmlNode = inMsgXmlDoc.SelectSingleNode("descendant::CommandStatus/ReturnCode");
                    if (xmlNode != null)
                    {
                        m_strReturnCode = xmlNode.InnerText;
                    }

                    xmlNode = inMsgXmlDoc.SelectSingleNode("descendant::CommandStatus/ReturnMsg");
                    if (xmlNode != null)
                    {
                        m_strReturnMsg = xmlNode.InnerText;
                    }

                    xmlNode = inMsgXmlDoc.SelectSingleNode("descendant::CommandStatus/Track1Data");
                    if (xmlNode != null)
                    {
                        m_strTrack1Data = xmlNode.InnerText;
                    }

                    xmlNode = inMsgXmlDoc.SelectSingleNode("descendant::CommandStatus/Track2Data");
                    if (xmlNode != null)
                    {
                        m_strTrack2Data = xmlNode.InnerText;
                    }

                    xmlNode = inMsgXmlDoc.SelectSingleNode("descendant::CommandStatus/Track3Data");
                    if (xmlNode != null)
                    {
                        m_strTrack3Data = xmlNode.InnerText;
                    }

                    xmlNode = inMsgXmlDoc.SelectSingleNode("descendant::CommandStatus/MagnePrint");
                    if (xmlNode != null)
                    {
                        m_strMagnePrintData = xmlNode.InnerText;
                    }

                    xmlNode = inMsgXmlDoc.SelectSingleNode("descendant::CommandStatus/Location");
                    if (xmlNode != null)
                    {
                        m_strBinLocation = xmlNode.InnerText;
                    }

                    xmlNode = inMsgXmlDoc.SelectSingleNode("descendant::CommandStatus/CardHopperIndex");
                    if (xmlNode != null)
                    {
                        m_strHopperIndex = xmlNode.InnerText;
                    }
                }
                catch (Exception e)
                {
                    result = 99;
                    resultMsg = e.Message;
                }

                return result;
            }
        }
        #endregion

        /// <summary>
        /// Turns a job definition into the printer's instruction XML: a DeviceSettings root holding
        /// CommandInfo, then D2T2 for print settings, images and text, then Emboss, then MagEncode.
        /// Each section is filled from the matching CardTemplate part, or given fixed defaults when
        /// that part is absent. Returns 0 with the XML in lpstrResult, or 1 with the exception text
        /// when a track BPI or BPC copy throws. Any other exception, including a required child
        /// element missing from the definition, returns -1 with Error: and the message.
        /// </summary>
        int buildExpressCardXML(string DSN, string lpstrDefinition, out string lpstrResult)
        {
            string myAction = String.Empty;
            string myProcess = String.Empty;
            string outMessage = String.Empty;
            Stream checkStream = null;
            Stream devStream = null;
            string imageType = String.Empty;

            /* This code builds the XML document that the ExpressCard services or commands */
            XmlDocument inMsgXmlDoc = new XmlDocument();
            XmlDocument devSettingsXml = new XmlDocument();
            XmlNode oNode;
            XmlNode oImages;
            XmlNode oPrint;
            XmlNode oEmboss;
            XmlNode oEncode;
            XmlNode oFeatures;
            XmlElement oDataElement;
            XmlNodeList imageLayer;
            XmlNodeList lineOfText;
            int foregroundCount, backgroundCount;
            int Result = 0;
            bool bTrack1 = false;
            bool bTrack2 = false;
            bool bTrack3 = false;

            try
            {
                // Trimmed first because an XML declaration must be the very first thing in the
                // text; leading whitespace before it would make Load fail.
                lpstrDefinition = lpstrDefinition.Trim();
                // UTF-8, which the XML reader assumes when no other encoding is declared, so
                // non-ASCII characters in the definition reach the printer unchanged.
                byte[] byteArray = Encoding.UTF8.GetBytes(lpstrDefinition);
                checkStream = new MemoryStream(byteArray);
                devSettingsXml.Load(checkStream);

                // Fixed template: the hopper index and card count start at 0, and the hopper index
                // is replaced below when the definition gives one.
                myAction = "<?xml version=\"1.0\"?><DeviceSettings><CommandInfo>" +
                                "<UniqueID>" + "ExpressCard" + "</UniqueID>" +
                                "<CardCount>" + "0" + "</CardCount>" +
                                "<CardHopperIndex>" + "0" + "</CardHopperIndex>" +
                                "</CommandInfo></DeviceSettings>";

                // ASCII is enough here because the template above is a literal containing only
                // ASCII characters.
                byteArray = Encoding.ASCII.GetBytes(myAction);
                devStream = new MemoryStream(byteArray);
                inMsgXmlDoc.Load(devStream);

                oNode = null;
                // CardHopperIndex is preferred and HopperIndex is the fallback. With neither, the
                // template's 0 stays.
                oNode = devSettingsXml.SelectSingleNode("descendant::CardInfo/CardHopperIndex");
                if (oNode != null)
                {
                    inMsgXmlDoc.SelectSingleNode("descendant::CommandInfo/CardHopperIndex").InnerText = oNode.InnerText;
                }
                else
                {
                    oNode = devSettingsXml.SelectSingleNode("descendant::CardInfo/HopperIndex");
                    if (oNode != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::CommandInfo/CardHopperIndex").InnerText = oNode.InnerText;
                    }
                }

                oNode = null;
                oImages = null;
                oPrint = null;
                oEmboss = null;
                oEncode = null;
                oFeatures = null;
                // Whether each of these five CardTemplate parts exists decides which output
                // section is filled from data and which gets defaults. The value lookups below
                // search the whole definition, not only CardTemplate.
                oImages = devSettingsXml.SelectSingleNode("descendant::CardTemplate/Images");
                oPrint = devSettingsXml.SelectSingleNode("descendant::CardTemplate/Print");
                oEmboss = devSettingsXml.SelectSingleNode("descendant::CardTemplate/Emboss");
                oEncode = devSettingsXml.SelectSingleNode("descendant::CardTemplate/Encode");
                oFeatures = devSettingsXml.SelectSingleNode("descendant::CardTemplate/DeviceSettings");
                // D2T2 is always created, so exactly one D2T2 exists for the paths below. Each
                // setting is appended as a new child and then found again by path to set its text.
                // Names are unique within D2T2, including the numbered ones, so the path finds the
                // element just added.
                XmlElement D2T2Element = inMsgXmlDoc.CreateElement("D2T2");
                inMsgXmlDoc.SelectSingleNode("descendant::DeviceSettings").AppendChild(D2T2Element);
                // When the part is present, each of the six settings is copied if given and
                // defaulted otherwise. The else branch writes the same six defaults in the same
                // order: FALSE, Optimized For Graphics, System Color Management, FALSE, FALSE,
                // LANDSCAPE.
                if (oFeatures != null)
                {
                    oDataElement = null;
                    oDataElement = inMsgXmlDoc.CreateElement("SplitRibbon");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    // The lookup uses descendant::DeviceSettings, so a DeviceSettings element
                    // anywhere in the definition can supply the value.
                    if (devSettingsXml.SelectSingleNode("descendant::DeviceSettings/SplitRibbon") != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/SplitRibbon").InnerText = devSettingsXml.SelectSingleNode("descendant::DeviceSettings/SplitRibbon").InnerText;
                    }
                    else
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/SplitRibbon").InnerText = "FALSE";
                    }

                    oDataElement = inMsgXmlDoc.CreateElement("Dither");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    if (devSettingsXml.SelectSingleNode("descendant::DeviceSettings/Dither") != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/Dither").InnerText = devSettingsXml.SelectSingleNode("descendant::DeviceSettings/Dither").InnerText;
                    }
                    else
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/Dither").InnerText = "Optimized For Graphics";
                    }

                    oDataElement = inMsgXmlDoc.CreateElement("ColorManagement");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    if (devSettingsXml.SelectSingleNode("descendant::DeviceSettings/ColorManagement") != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/ColorManagement").InnerText = devSettingsXml.SelectSingleNode("descendant::DeviceSettings/ColorManagement").InnerText;
                    }
                    else
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/ColorManagement").InnerText = "System Color Management";
                    }

                    oDataElement = inMsgXmlDoc.CreateElement("RotateFront");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    if (devSettingsXml.SelectSingleNode("descendant::DeviceSettings/RotateFront") != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/RotateFront").InnerText = devSettingsXml.SelectSingleNode("descendant::DeviceSettings/RotateFront").InnerText;
                    }
                    else
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/RotateFront").InnerText = "FALSE";
                    }

                    oDataElement = inMsgXmlDoc.CreateElement("RotateBack");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    if (devSettingsXml.SelectSingleNode("descendant::DeviceSettings/RotateBack") != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/RotateBack").InnerText = devSettingsXml.SelectSingleNode("descendant::DeviceSettings/RotateBack").InnerText;
                    }
                    else
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/RotateBack").InnerText = "FALSE";
                    }

                    oDataElement = inMsgXmlDoc.CreateElement("Orientation");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    if (devSettingsXml.SelectSingleNode("descendant::DeviceSettings/Orientation") != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/Orientation").InnerText = devSettingsXml.SelectSingleNode("descendant::DeviceSettings/Orientation").InnerText;
                    }
                    else
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/Orientation").InnerText = "LANDSCAPE";
                    }
                }
                else
                {
                    oDataElement = null;
                    oDataElement = inMsgXmlDoc.CreateElement("SplitRibbon");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/SplitRibbon").InnerText = "FALSE";

                    oDataElement = inMsgXmlDoc.CreateElement("Dither");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/Dither").InnerText = "Optimized For Graphics";

                    oDataElement = inMsgXmlDoc.CreateElement("ColorManagement");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/ColorManagement").InnerText = "System Color Management";

                    oDataElement = inMsgXmlDoc.CreateElement("RotateFront");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/RotateFront").InnerText = "FALSE";

                    oDataElement = inMsgXmlDoc.CreateElement("RotateBack");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/RotateBack").InnerText = "FALSE";

                    oDataElement = inMsgXmlDoc.CreateElement("Orientation");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/Orientation").InnerText = "LANDSCAPE";
                }

                // The image and text blocks are written only if Images or Print exists. With
                // neither, the else branch sets both flags FALSE and NumTextDataLines 0, and
                // writes no NumImages element.
                if ((oImages != null) || (oPrint != null))
                {
                    oDataElement = null;

                    if (oImages != null)
                    {
                        oDataElement = inMsgXmlDoc.CreateElement("PrintImageEnabled");
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/PrintImageEnabled").InnerText = "TRUE";

                        oDataElement = inMsgXmlDoc.CreateElement("NumImages");
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                        // Only images whose ImageLayer is exactly BACKGROUND or FOREGROUND are
                        // counted and written; other layers are ignored. For example, two
                        // BACKGROUND and one FOREGROUND give NumImages 3, numbered 1 and 2 for the
                        // background and 3 for the foreground.
                        imageLayer = devSettingsXml.SelectNodes("descendant::Images/Image[ImageLayer='BACKGROUND']");
                        backgroundCount = imageLayer.Count;
                        imageLayer = devSettingsXml.SelectNodes("descendant::Images/Image[ImageLayer='FOREGROUND']");
                        foregroundCount = imageLayer.Count;
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/NumImages").InnerText = (backgroundCount + foregroundCount).ToString();

                        imageLayer = devSettingsXml.SelectNodes("descendant::Images/Image[ImageLayer='BACKGROUND']");
                        // Background images come first, in document order. Each image must have
                        // ImageSide, ImageScaleXYWH and ImageID; a missing one throws and the
                        // method returns -1.
                        for (int index = 1; index <= backgroundCount; index++)
                        {
                            myProcess = "ImageDataEncodeType" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            // ImageDataEncodeType and ImageSize get the same fixed values for
                            // every image.
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = "64";

                            myProcess = "ImageSide" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = imageLayer[index - 1].SelectSingleNode("descendant::ImageSide").InnerText;

                            myProcess = "ImageScaleXYWH" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = imageLayer[index - 1].SelectSingleNode("descendant::ImageScaleXYWH").InnerText;

                            myProcess = "ImageSize" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = "0";

                            myProcess = "ImageData" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            string sImageID = imageLayer[index - 1].SelectSingleNode("descendant::ImageID").InnerText;
                            // GetImage sets imageType through its out parameter, so ImageType has
                            // to be written after this call. An image it cannot find gives empty
                            // ImageData.
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = GetImage(sImageID, DSN, out imageType);

                            myProcess = "ImageType" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = imageType;
                        }

                        imageLayer = devSettingsXml.SelectNodes("descendant::Images/Image[ImageLayer='FOREGROUND']");
                        // Foreground numbering continues after the background images. index -
                        // backgroundCount - 1 maps back to a 0-based position: with backgroundCount
                        // 2, index 3 reads foreground image 0.
                        for (int index = (backgroundCount + 1); index <= (backgroundCount + foregroundCount); index++)
                        {
                            myProcess = "ImageDataEncodeType" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = "64";

                            myProcess = "ImageSide" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = imageLayer[index - backgroundCount - 1].SelectSingleNode("descendant::ImageSide").InnerText;

                            myProcess = "ImageScaleXYWH" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = imageLayer[index - backgroundCount - 1].SelectSingleNode("descendant::ImageScaleXYWH").InnerText;

                            myProcess = "ImageSize" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = "0";

                            myProcess = "ImageData" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            string sImageID = imageLayer[index - backgroundCount - 1].SelectSingleNode("descendant::ImageID").InnerText;
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = GetImage(sImageID, DSN, out imageType);

                            myProcess = "ImageType" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = imageType;
                        }
                    }
                    else
                    {
                        oDataElement = inMsgXmlDoc.CreateElement("PrintImageEnabled");
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/PrintImageEnabled").InnerText = "FALSE";
                    }

                    // Print Text
                    if (oPrint != null)
                    {
                        oDataElement = inMsgXmlDoc.CreateElement("PrintTextEnabled");
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/PrintTextEnabled").InnerText = "TRUE";

                        oDataElement = inMsgXmlDoc.CreateElement("NumTextDataLines");
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                        // Lines come from every Print/Line in the definition, numbered from 1 in
                        // document order. TextData, position, side and the font name, size, color,
                        // bold, italic and strike-through children are required. TextFormatFlags,
                        // underline and the key-line group are optional.
                        lineOfText = devSettingsXml.SelectNodes("descendant::Print/Line");
                        int iTextLines = lineOfText.Count;
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/NumTextDataLines").InnerText = iTextLines.ToString();

                        for (int index = 1; index <= iTextLines; index++)
                        {
                            myProcess = "TextData" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextData").InnerText;

                            // An optional element is simply left out when absent, so the numbered
                            // names need not be contiguous. For example, TextFormatFlags2 can
                            // exist without TextFormatFlags1.
                            if (lineOfText[index - 1].SelectSingleNode("descendant::TextFormatFlags") != null)
                            {
                                myProcess = "TextFormatFlags" + index.ToString();
                                oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextFormatFlags").InnerText;
                            }

                            myProcess = "TextPositionXY" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextPositionXY").InnerText;

                            myProcess = "TextSide" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextSide").InnerText;

                            myProcess = "TextFontName" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextFontName").InnerText;

                            myProcess = "TextFontSize" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextFontSize").InnerText;

                            myProcess = "TextFontColor" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextFontColor").InnerText;

                            myProcess = "TextFontBold" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextFontBold").InnerText;

                            myProcess = "TextFontItalic" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextFontItalic").InnerText;

                            myProcess = "TextFontStrikeThru" + index.ToString();
                            oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextFontStrikeThru").InnerText;

                            // Underline goes through GetXMLInnerText, so both a missing element
                            // and an empty one leave TextFontUnderline out.
                            outMessage = GetXMLInnerText(lineOfText, index - 1, "descendant::TextFontUnderline");
                            if (!String.IsNullOrEmpty(outMessage))
                            {
                                myProcess = "TextFontUnderline" + index.ToString();
                                oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = outMessage;
                            }

                            // TextKeyLine switches on the key-line group. Once it is present, its
                            // color and the four edge elements are all required.
                            if (lineOfText[index - 1].SelectSingleNode("descendant::TextKeyLine") != null)
                            {
                                myProcess = "TextKeyLine" + index.ToString();
                                oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextKeyLine").InnerText;

                                myProcess = "TextKeyLineColor" + index.ToString();
                                oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextKeyLineColor").InnerText;

                                myProcess = "TextKeyLineTop" + index.ToString();
                                oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextKeyLineTop").InnerText;

                                myProcess = "TextKeyLineBottom" + index.ToString();
                                oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextKeyLineBottom").InnerText;

                                myProcess = "TextKeyLineLeft" + index.ToString();
                                oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextKeyLineLeft").InnerText;

                                myProcess = "TextKeyLineRight" + index.ToString();
                                oDataElement = inMsgXmlDoc.CreateElement(myProcess);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::D2T2/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextKeyLineRight").InnerText;
                            }
                        }
                    }
                    else
                    {
                        oDataElement = inMsgXmlDoc.CreateElement("PrintTextEnabled");
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/PrintTextEnabled").InnerText = "FALSE";

                        oDataElement = inMsgXmlDoc.CreateElement("NumTextDataLines");
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(oDataElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::D2T2/NumTextDataLines").InnerText = "0";
                    }
                }
                else
                {
                    // With no Images or Print part at all, image and text printing are both turned
                    // off.
                    XmlElement subElement = null;

                    subElement = inMsgXmlDoc.CreateElement("PrintImageEnabled");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(subElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/PrintImageEnabled").InnerText = "FALSE";

                    subElement = inMsgXmlDoc.CreateElement("PrintTextEnabled");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(subElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/PrintTextEnabled").InnerText = "FALSE";

                    subElement = inMsgXmlDoc.CreateElement("NumTextDataLines");
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2").AppendChild(subElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::D2T2/NumTextDataLines").InnerText = "0";
                }

                // Emboss follows D2T2 as a sibling under DeviceSettings. It is always written,
                // with EmbossEnabled FALSE when the definition has no Emboss part.
                if (oEmboss != null)
                {
                    XmlElement childNode = inMsgXmlDoc.CreateElement("Emboss");
                    inMsgXmlDoc.SelectSingleNode("descendant::DeviceSettings").AppendChild(childNode);

                    XmlElement subElement = null;

                    subElement = inMsgXmlDoc.CreateElement("EmbossEnabled");
                    inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::Emboss/EmbossEnabled").InnerText = "TRUE";

                    subElement = inMsgXmlDoc.CreateElement("EmbossDataLines");
                    inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                    // Each Emboss/Line must have PrintEmboss, EmbossData, EmbossDataPosXY,
                    // EmbossFontID and EmbossFontColor. As with printed text, TextFormatFlags and
                    // the EmbossKeyLine group are optional.
                    lineOfText = devSettingsXml.SelectNodes("descendant::Emboss/Line");
                    int iEmbossLines = lineOfText.Count;
                    inMsgXmlDoc.SelectSingleNode("descendant::Emboss/EmbossDataLines").InnerText = iEmbossLines.ToString();

                    for (int index = 1; index <= iEmbossLines; index++)
                    {
                        myProcess = "PrintEmboss" + index.ToString();
                        subElement = inMsgXmlDoc.CreateElement(myProcess);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::PrintEmboss").InnerText;

                        myProcess = "EmbossData" + index.ToString();
                        subElement = inMsgXmlDoc.CreateElement(myProcess);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossData").InnerText;
                        // These TextFormatFlags elements sit under Emboss, so paths prefixed with
                        // Emboss/ never collide with those under D2T2.
                        if (lineOfText[index - 1].SelectSingleNode("descendant::TextFormatFlags") != null)
                        {
                            myProcess = "TextFormatFlags" + index.ToString();
                            subElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::TextFormatFlags").InnerText;
                        }

                        myProcess = "EmbossDataPosXY" + index.ToString();
                        subElement = inMsgXmlDoc.CreateElement(myProcess);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossDataPosXY").InnerText;

                        myProcess = "EmbossFontID" + index.ToString();
                        subElement = inMsgXmlDoc.CreateElement(myProcess);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossFontID").InnerText;

                        myProcess = "EmbossFontColor" + index.ToString();
                        subElement = inMsgXmlDoc.CreateElement(myProcess);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossFontColor").InnerText;

                        if (lineOfText[index - 1].SelectSingleNode("descendant::EmbossKeyLine") != null)
                        {
                            myProcess = "EmbossKeyLine" + index.ToString();
                            subElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossKeyLine").InnerText;

                            myProcess = "EmbossKeyLineColor" + index.ToString();
                            subElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossKeyLineColor").InnerText;

                            myProcess = "EmbossKeyLineTop" + index.ToString();
                            subElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossKeyLineTop").InnerText;

                            myProcess = "EmbossKeyLineBottom" + index.ToString();
                            subElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossKeyLineBottom").InnerText;

                            myProcess = "EmbossKeyLineLeft" + index.ToString();
                            subElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossKeyLineLeft").InnerText;

                            myProcess = "EmbossKeyLineRight" + index.ToString();
                            subElement = inMsgXmlDoc.CreateElement(myProcess);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::Emboss/" + myProcess).InnerText = lineOfText[index - 1].SelectSingleNode("descendant::EmbossKeyLineRight").InnerText;
                        }
                    }
                }
                else
                {
                    XmlElement childNode = inMsgXmlDoc.CreateElement("Emboss");
                    inMsgXmlDoc.SelectSingleNode("descendant::DeviceSettings").AppendChild(childNode);

                    XmlElement subNode = inMsgXmlDoc.CreateElement("EmbossEnabled");
                    inMsgXmlDoc.SelectSingleNode("descendant::Emboss").AppendChild(subNode);
                    inMsgXmlDoc.SelectSingleNode("descendant::Emboss/EmbossEnabled").InnerText = "FALSE";
                }

                // MagEncode is always written, as the last section. With an Encode part,
                // StripeRetry defaults to 3 and Coercivity to AUTO when they are not given.
                if (oEncode != null)
                {
                    XmlElement childNode = inMsgXmlDoc.CreateElement("MagEncode");
                    inMsgXmlDoc.SelectSingleNode("descendant::DeviceSettings").AppendChild(childNode);

                    bTrack1 = false;
                    bTrack2 = false;
                    bTrack3 = false;

                    XmlElement subElement = null;

                    // A track counts when its TrackEnabled element exists, whatever its text. The
                    // text is tested later, track by track.
                    if (devSettingsXml.SelectSingleNode("descendant::Track1/TrackEnabled") != null)
                        bTrack1 = true;
                    if (devSettingsXml.SelectSingleNode("descendant::Track2/TrackEnabled") != null)
                        bTrack2 = true;
                    if (devSettingsXml.SelectSingleNode("descendant::Track3/TrackEnabled") != null)
                        bTrack3 = true;

                    subElement = inMsgXmlDoc.CreateElement("StripeRetry");
                    inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                    if (devSettingsXml.SelectSingleNode("descendant::Encode/StripeRetry") != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/StripeRetry").InnerText = devSettingsXml.SelectSingleNode("descendant::Encode/StripeRetry").InnerText;
                    }
                    else
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/StripeRetry").InnerText = "3";
                    }

                    // NumTracks starts at 0 and becomes 3 as soon as any track counts, regardless
                    // of how many do.
                    subElement = inMsgXmlDoc.CreateElement("NumTracks");
                    inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/NumTracks").InnerText = "0";

                    subElement = inMsgXmlDoc.CreateElement("Coercivity");
                    inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                    if (devSettingsXml.SelectSingleNode("descendant::Encode/Coercivity") != null)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/Coercivity").InnerText = devSettingsXml.SelectSingleNode("descendant::Encode/Coercivity").InnerText;
                    }
                    else
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/Coercivity").InnerText = "AUTO";
                    }

                    subElement = inMsgXmlDoc.CreateElement("MagEncodeEnable");
                    inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);

                    // For example, a Track1 TrackEnabled of ' true ' is trimmed and uppercased to
                    // TRUE, so TrackData1 copies the data. A Track2 TrackEnabled of FALSE writes
                    // an empty TrackData2, and Track3 with no TrackEnabled writes no TrackData3.
                    // NumTracks is 3 and MagEncodeEnable is TRUE.
                    if (bTrack1 || bTrack2 || bTrack3)
                    {
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/NumTracks").InnerText = "3";
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/MagEncodeEnable").InnerText = "TRUE";

                        // The three verification settings are copied only when given; no defaults
                        // are written for them.
                        if (devSettingsXml.SelectSingleNode("descendant::Encode/VerifyAfterEncode") != null)
                        {
                            subElement = inMsgXmlDoc.CreateElement("VerifyAfterEncode");
                            inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/VerifyAfterEncode").InnerText = devSettingsXml.SelectSingleNode("descendant::Encode/VerifyAfterEncode").InnerText;
                        }

                        if (devSettingsXml.SelectSingleNode("descendant::Encode/VerifyBeforeEncode") != null)
                        {
                            subElement = inMsgXmlDoc.CreateElement("VerifyBeforeEncode");
                            inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/VerifyBeforeEncode").InnerText = devSettingsXml.SelectSingleNode("descendant::Encode/VerifyBeforeEncode").InnerText;
                        }

                        if (devSettingsXml.SelectSingleNode("descendant::Encode/VerificationData") != null)
                        {
                            subElement = inMsgXmlDoc.CreateElement("VerificationData");
                            inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                            inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/VerificationData").InnerText = devSettingsXml.SelectSingleNode("descendant::Encode/VerificationData").InnerText;
                        }

                        if (bTrack1)
                        {
                            // An enabled track must have a TrackData element. BPI and BPC are
                            // optional and are copied when present.
                            if ((devSettingsXml.SelectSingleNode("descendant::Track1/TrackEnabled").InnerText.Trim().ToUpper()) == "TRUE")
                            {
                                subElement = inMsgXmlDoc.CreateElement("TrackData1");
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData1").InnerText = devSettingsXml.SelectSingleNode("descendant::Track1/TrackData").InnerText;

                                if (devSettingsXml.SelectSingleNode("descendant::Track1/TrackBPI") != null)
                                {
                                    // These inner catches return 1 with the exception text rather
                                    // than -1. The finally block below still closes the streams.
                                    try
                                    {
                                        subElement = inMsgXmlDoc.CreateElement("TrackBPI1");
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackBPI1").InnerText = devSettingsXml.SelectSingleNode("descendant::Track1/TrackBPI").InnerText;
                                    }
                                    catch (Exception e)
                                    {
                                        lpstrResult = e.Message;
                                        Result = 1;
                                        return (Result);
                                    }
                                }

                                if (devSettingsXml.SelectSingleNode("descendant::Track1/TrackBPC") != null)
                                {
                                    try
                                    {
                                        subElement = inMsgXmlDoc.CreateElement("TrackBPC1");
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackBPC1").InnerText = devSettingsXml.SelectSingleNode("descendant::Track1/TrackBPC").InnerText;
                                    }
                                    catch (Exception e)
                                    {
                                        lpstrResult = e.Message;
                                        Result = 1;
                                        return (Result);
                                    }
                                }
                            }
                            else
                            {
                                subElement = inMsgXmlDoc.CreateElement("TrackData1");
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData1").InnerText = "";
                            }
                        }

                        if (bTrack2)
                        {
                            if ((devSettingsXml.SelectSingleNode("descendant::Track2/TrackEnabled").InnerText.Trim().ToUpper()) == "TRUE")
                            {
                                subElement = inMsgXmlDoc.CreateElement("TrackData2");
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData2").InnerText = devSettingsXml.SelectSingleNode("descendant::Track2/TrackData").InnerText;

                                if (devSettingsXml.SelectSingleNode("descendant::Track2/TrackBPI") != null)
                                {
                                    try
                                    {
                                        subElement = inMsgXmlDoc.CreateElement("TrackBPI2");
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackBPI2").InnerText = devSettingsXml.SelectSingleNode("descendant::Track2/TrackBPI").InnerText;
                                    }
                                    catch (Exception e)
                                    {
                                        lpstrResult = e.Message;
                                        Result = 1;
                                        return (Result);
                                    }
                                }

                                if (devSettingsXml.SelectSingleNode("descendant::Track2/TrackBPC") != null)
                                {
                                    try
                                    {
                                        subElement = inMsgXmlDoc.CreateElement("TrackBPC2");
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackBPC2").InnerText = devSettingsXml.SelectSingleNode("descendant::Track2/TrackBPC").InnerText;
                                    }
                                    catch (Exception e)
                                    {
                                        lpstrResult = e.Message;
                                        Result = 1;
                                        return (Result);
                                    }
                                }
                            }
                            else
                            {
                                subElement = inMsgXmlDoc.CreateElement("TrackData2");
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData2").InnerText = "";
                            }
                        }

                        if (bTrack3)
                        {
                            if ((devSettingsXml.SelectSingleNode("descendant::Track3/TrackEnabled").InnerText.Trim().ToUpper()) == "TRUE")
                            {
                                subElement = inMsgXmlDoc.CreateElement("TrackData3");
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData3").InnerText = devSettingsXml.SelectSingleNode("descendant::Track3/TrackData").InnerText;

                                if (devSettingsXml.SelectSingleNode("descendant::Track3/TrackBPI") != null)
                                {
                                    try
                                    {
                                        subElement = inMsgXmlDoc.CreateElement("TrackBPI3");
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackBPI3").InnerText = devSettingsXml.SelectSingleNode("descendant::Track3/TrackBPI").InnerText;
                                    }
                                    catch (Exception e)
                                    {
                                        lpstrResult = e.Message;
                                        Result = 1;
                                        return (Result);
                                    }
                                }

                                if (devSettingsXml.SelectSingleNode("descendant::Track3/TrackBPC") != null)
                                {
                                    try
                                    {
                                        subElement = inMsgXmlDoc.CreateElement("TrackBPC3");
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackBPC3").InnerText = devSettingsXml.SelectSingleNode("descendant::Track3/TrackBPC").InnerText;
                                    }
                                    catch (Exception e)
                                    {
                                        lpstrResult = e.Message;
                                        Result = 1;
                                        return (Result);
                                    }
                                }
                            }
                            else
                            {
                                subElement = inMsgXmlDoc.CreateElement("TrackData3");
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                                inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData3").InnerText = "";
                            }
                        }
                    }
                    else
                    {
                        // No track counts, so encoding is off, NumTracks stays 0, and all three
                        // TrackData elements are written empty.
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/MagEncodeEnable").InnerText = "FALSE";
                        XmlElement subTrackElement1 = null;
                        subTrackElement1 = inMsgXmlDoc.CreateElement("TrackData1");
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subTrackElement1);
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData1").InnerText = "";

                        XmlElement subTrackElement2 = null;
                        subTrackElement2 = inMsgXmlDoc.CreateElement("TrackData2");
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subTrackElement2);
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData2").InnerText = "";

                        XmlElement subTrackElement3 = null;
                        subTrackElement3 = inMsgXmlDoc.CreateElement("TrackData3");
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subTrackElement3);
                        inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/TrackData3").InnerText = "";
                    }
                }
                else
                {
                    // With no Encode part, only MagEncodeEnable FALSE is written.
                    XmlElement childNode = inMsgXmlDoc.CreateElement("MagEncode");
                    inMsgXmlDoc.SelectSingleNode("descendant::DeviceSettings").AppendChild(childNode);

                    XmlElement subElement = inMsgXmlDoc.CreateElement("MagEncodeEnable");
                    inMsgXmlDoc.SelectSingleNode("descendant::MagEncode").AppendChild(subElement);
                    inMsgXmlDoc.SelectSingleNode("descendant::MagEncode/MagEncodeEnable").InnerText = "FALSE";
                }

                // InnerXml of the whole document, including the XML declaration from the template.
                outMessage = inMsgXmlDoc.InnerXml;
            }
            catch (Exception e)
            {
                // The Error: prefix and -1 mark any other failure. GetNextJob logs this text when
                // the code is non-zero.
                outMessage = "Error:" + e.Message;
                Result = -1;
            }
            finally
            {
                // Both streams are closed on every path, including the early returns with 1.
                if (checkStream != null)
                {
                    checkStream.Close();
                    checkStream = null;
                }
                if (devStream != null)
                {
                    devStream.Close();
                    devStream = null;
                }
            }

            lpstrResult = outMessage;

            return (Result);
        }

        /// <summary>
        /// Returns one image as base64 text and sets imageType. It first looks in the local cache
        /// folder under TempPath. Failing that, it asks the job server using the printer serial
        /// number and image ID, and saves the server's copy into the cache for later jobs. It
        /// returns an empty string when neither source gives data.
        /// </summary>
        private string GetImage(string imageID, string DSN, out string imageType)
        {
            bool useLocalPath = false;
            byte[] imageData = null;
            string[] fileMetadata = null;
            string localPath;
            string encodedImageData = String.Empty;
            string checkFile = String.Empty;
            BinaryReader binReader = null;

            imageType = String.Empty;

            // Without a TempPath setting the cache is skipped entirely, and every image comes from
            // the server.
            localPath = (string)GetAppSettingsValue("TempPath");
            if (!String.IsNullOrEmpty(localPath))
            {
                useLocalPath = true;
                localPath = localPath + "\\" + "Images" + "\\";
            }
            
            // When the cache folder is missing, for example right after CheckHostHealth deleted
            // it, the extensionless path is tested instead. That path matches only a cached file
            // saved without an extension.
            if ((Directory.Exists(localPath)) && (useLocalPath))
            {
                // The cache is searched only when the ID, joined to the folder, still resolves
                // inside that folder. An ID such as ..\x falls outside, is never looked up, and
                // goes to the server.
                if (IsInsideFolder(localPath, localPath + imageID))
                {
                    // The wildcard can also match other IDs with the same prefix; comparing the
                    // part before the first dot picks the exact one. For example, ID A1 matches
                    // A1.png and A12.jpg, but only A1.png is taken, giving imageType png.
                    string[] localFiles = Directory.GetFiles(localPath, imageID + "*");
                    foreach (string file in localFiles)
                    {
                        fileMetadata = Path.GetFileName(file).Split('.');
                        if (String.Compare(imageID, fileMetadata[0]) == 0)
                        {
                            checkFile = localPath + fileMetadata[0] + "." + fileMetadata[1];
                            imageType = fileMetadata[1];
                            break;
                        }
                    }
                }
            }
            else
            {
                checkFile = localPath + imageID;
            }

            // Encoded base64 data if image exists in local directory
            if ((useLocalPath) && (File.Exists(checkFile)) && IsInsideFolder(localPath, checkFile))
            {
                // The file is read whole. The folder check is repeated on the final path before it
                // is opened.
                binReader = new BinaryReader(File.Open(checkFile, FileMode.Open, FileAccess.Read));
                imageData = new byte[binReader.BaseStream.Length];
                binReader.Read(imageData, 0, (int)binReader.BaseStream.Length);
                binReader.Close();
            }
            else    // Otherwise get image from Job Server
            {
                int result = 0;

                // The server supplies imageType, which also names the extension of the cached copy.
                result = JSWS.GetImageWS(DSN, imageID, ref encodedImageData, ref imageType);
                if ((result == 0) && (!String.IsNullOrEmpty(encodedImageData)))
                {
                    // Invalid base64 from the server throws here. The call comes from
                    // buildExpressCardXML, whose catch turns it into -1.
                    imageData = Convert.FromBase64String(encodedImageData);

                    if (useLocalPath)   // create directory and save file
                    {
                        System.Drawing.Imaging.ImageFormat imageFormat = null;
                        // CreateDirectory does nothing when the folder exists, so this also
                        // recreates the cache after startup has cleared it.
                        Directory.CreateDirectory(localPath);

                        // convert data to image so it can be saved
                        Bitmap userImage = new Bitmap(new MemoryStream(imageData, 0, imageData.Length));

                        // ensure saved format matches image type
                        switch (imageType.ToUpper())
                        {
                            case "JPG": imageFormat = System.Drawing.Imaging.ImageFormat.Jpeg; break;
                            case "GIF": imageFormat = System.Drawing.Imaging.ImageFormat.Gif; break;
                            case "PNG": imageFormat = System.Drawing.Imaging.ImageFormat.Png; break;
                        }

                        // Saved as ID.type, the same shape the cache lookup splits on the first
                        // dot. The next job with this ID then reads the file instead of calling
                        // the server.
                        string imagePath = localPath + imageID + "." + imageType;
                        if (IsInsideFolder(localPath, imagePath))
                        {
                            userImage.Save(imagePath, imageFormat);
                        }
                        userImage.Dispose();
                        userImage = null;
                        imageFormat = null;
                    }
                }
            }

            fileMetadata = null;
            binReader = null;
            encodedImageData = String.Empty;

            if (imageData != null)
            {
                // Both sources end up as bytes and are encoded again here, so the caller always
                // gets standard base64 text.
                return Convert.ToBase64String(imageData);
            }

            return String.Empty;
        }

        /// <summary>
        /// True when filePath, once made absolute, lies in folder or below it. GetFullPath
        /// normalizes both paths, so .. segments are resolved before the comparison, and the test
        /// ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string filePath)
        {
            string basePath = Path.GetFullPath(folder);
            // The trailing separator stops sibling folders with a longer name from matching. With
            // the folder C:\Temp\Images, a path in C:\Temp\ImagesOld is rejected.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        /// <summary>
        /// Returns the raw app setting string, or null when the key is missing. JobInterval is the
        /// exception: it is converted from seconds into milliseconds, with a floor.
        /// </summary>
        private object GetAppSettingsValue(string keyName)
        {
            object result = null;

            try
            {
                if (String.Compare(keyName, "JobInterval", true) == 0)
                {
                    // For example, 7 gives 7000, while 3 gives 3000, which is below 5000 and
                    // becomes 10000. A missing key converts to 0 and also becomes 10000.
                    result = Convert.ToInt32(ConfigurationManager.AppSettings[keyName]) * 1000;
                    if (Convert.ToInt32(result) < 5000)
                        result = 10000;
                }
                else
                    result = ConfigurationManager.AppSettings[keyName];
            }
            catch (Exception)
            {
                // A JobInterval that is not a whole number throws in Convert.ToInt32 and falls
                // back to 10000. For any other key, an exception leaves null.
                if (String.Compare(keyName, "JobInterval", true) == 0)
                {
                    result = 10000;
                }
            }

            return (result);
        }

        /// <summary>
        /// Turns a job server code into the text shown to the user. GetNextJob and btnRestart_Click
        /// use the PASS text as the idle message.
        /// </summary>
        public string GetErrorMessage(int iResult)
        {
            switch (iResult)
            {
                case ((int)ActionCode.PASS):
                    return "System idle ... waiting for new job.";
                case ((int)ActionCode.ECNOTREGISTERED):
                    return "The EC500 is not registered.";
                case ((int)ActionCode.ECMISSINGKEY):
                    return "Error getting the DPKIndex from ServerSettings.";
                case ((int)ActionCode.ECDECRYPTIONERROR):
                    return "The server encountered an error when decrypting the XML definition.";
                case ((int)ActionCode.ECTRANSACTIONMISSING):
                    return "Unable to locate the transaction in TransactionData that is associated with the job in TransactionQueue.";
                case ((int)ActionCode.ECDISABLEDMODE):
                    return "The EC500 is in a pending or disabled mode.";
                case ((int)ActionCode.NOPERMISSION):
                    return "The EC500 does not have access to the Job Server at this time.";
                // Covers every code not listed above, including any new ones the server may send.
                default:
                    return "An unknown error occurred accessing the Job Server. If the problem persists, please contact TelsaLio Support.";
            }
        }

        /// <summary>
        /// Writes one error entry through the class logger, with the four values placed in a fixed
        /// message layout.
        /// </summary>
        public void LogError(int errorCode, string actionName, string deviceName, string errorMessage)
        {
            logger.Error("ErrorCode: {0}, ActionName: {1}, DeviceName: {2}, ErrorMessage: {3}", errorCode, actionName, deviceName, errorMessage);
        }

        /// <summary>
        /// Returns the inner text of the node at path under nodeList[index]. It returns an empty
        /// string when the node is absent or when any exception occurs, such as an index past the
        /// end of the list.
        /// </summary>
        private string GetXMLInnerText(XmlNodeList nodeList, int index, string path)
        {
            string result = String.Empty;
            try
            {
                if (nodeList[index].SelectSingleNode(path) != null)
                {
                    result = nodeList[index].SelectSingleNode(path).InnerText;
                }
            }
            catch (Exception)
            {
                
            }

            return result;
        }

        private void SaveToXmlFile(string finalXML)
        {
            // The folder is created on every call, even when saving is turned off below.
            string localPath = (string)GetAppSettingsValue("TempPath") + "Result XML\\";
            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }

            // A missing setting converts to false. Any text other than true or false, in any
            // letter case, throws FormatException.
            bool canSave = Convert.ToBoolean(GetAppSettingsValue("SaveResultXML"));
            if (canSave)
            {
                // Each job overwrites the same file, so it holds only the most recent
                // instructions.
                using (StreamWriter outputFile = new StreamWriter(localPath + "ResultXML.xml"))
                {
                    outputFile.WriteLine(finalXML);
                }
            }
        }
    }
}
