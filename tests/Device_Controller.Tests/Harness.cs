/*
 * Hosts a FormEC500 in the test process beside a StubJobServer and printer and reader settings
 * read from environment variables, so tests drive the form through its own message loop. The
 * constructor resets the environment variables, the SmartCardReader setting and three App.config
 * values that tests change, makes fresh data and temp folders, and starts the server. Tests call
 * Start to build and show the form, then Until to pump messages while they wait. Reflection
 * reaches the form's private fields, its static _timer and Mono's cached configuration. The
 * assembly attribute turns off parallel tests, because environment, settings and the static timer
 * are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Device_Controller;
using JobServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Device_Controller.Tests
{
    /// <summary>
    /// Runs FormEC500 as Program.Main does, on this thread's message loop, beside the stand-ins:
    /// the printer (environment), the Job Server (in this process, on App.config's port, with a
    /// data folder of the test's own) and device certificates. Dialogs the form opens are closed
    /// and their texts kept in Dialogs.
    /// </summary>
    public class Harness : IDisposable
    {
        /// <summary>
        /// Printer serials. The first three get certificates; Registered and Disabled (marked
        /// disabled) are listed in devices.txt. Unregistered has a certificate but no entry, and
        /// NoCertificate has neither.
        /// </summary>
        public const string Registered = "DCT-A", Disabled = "DCT-B", Unregistered = "DCT-C", NoCertificate = "DCT-NOCERT";
        /// <summary>
        /// Folder holding Device_Controller.slnx, found once per process; the sample data and
        /// make-cert.sh lie under its stubs folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Reaches members of any visibility, instance or static, for the reflection below.
        /// </summary>
        private static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Each Harness gets its own folders under the system temp path. TempPath ends in a slash,
        /// so a name appended to it lands inside the folder.
        /// </summary>
        public readonly string DataPath = NewFolder();
        public readonly string TempPath = NewFolder() + "/";
        /// <summary>
        /// Texts of closed dialogs, in the order CloseDialogs found them.
        /// </summary>
        public readonly List<string> Dialogs = new List<string>();
        public FormEC500 Form;
        private readonly StubJobServer _server;
        private readonly System.Windows.Forms.Timer _dialogCloser = new System.Windows.Forms.Timer();
        /// <summary>
        /// Static, so the certificates are made once per test process. It is set only after all
        /// three scripts exit with 0, because Run fails the setup otherwise.
        /// </summary>
        private static bool _certificatesMade;

        public Harness()
        {
            if (!_certificatesMade)
            {
                foreach (string serial in new[] { Registered, Disabled, Unregistered })
                    Run("bash", Path.Combine(Root, "stubs", "make-cert.sh") + " " + serial);
                _certificatesMade = true;
            }

            // Clears the fault and reader variables a previous test may have left set;
            // PRINTER_NAME and PRINTER_SERIAL are given fresh values instead.
            foreach (string variable in new[] { "PRINTER_NO_CARD", "PRINTER_COVER_OPEN", "PRINTER_NO_RIBBON", "PRINTER_UNPLUGGED", "PRINTER_JOB_FAILURE", "SMARTCARD_READERS", "EMV_DATAPREP_URL" })
                Environment.SetEnvironmentVariable(variable, null);
            Environment.SetEnvironmentVariable("PRINTER_NAME", ConfigurationManager.AppSettings["EvolisName"]);
            Environment.SetEnvironmentVariable("PRINTER_SERIAL", Registered);
            // Empty means no chip reader; EmvTests sets a name again after this constructor has
            // run.
            Device_Controller.Properties.Settings.Default["SmartCardReader"] = String.Empty;
            // Goes through SetAppSetting because Mono's ConfigurationManager caches the file on
            // first read.
            SetAppSetting("TempPath", TempPath);
            // ShellTests shows that values under 5 fall back to 10 seconds, so 5 is the fastest
            // interval the form keeps.
            SetAppSetting("JobInterval", "5");
            SetAppSetting("SaveResultXML", "false");

            Directory.CreateDirectory(Path.Combine(DataPath, "queue"));
            Directory.CreateDirectory(Path.Combine(DataPath, "images"));
            // Registered is listed plainly and Disabled with a disabled marker. The JobTests
            // theory expects these to give the disabled and not-registered replies.
            File.WriteAllText(Path.Combine(DataPath, "devices.txt"), Registered + "\n" + Disabled + " disabled\n");
            foreach (string image in Directory.GetFiles(Path.Combine(Root, "stubs", "data", "images")))
                File.Copy(image, Path.Combine(DataPath, "images", Path.GetFileName(image)));
            // The server serves only this instance's DataPath, so queued jobs and results never
            // mix between tests.
            _server = new StubJobServer(DataPath);
            StartServer();

            // A BackgroundWorker started on this thread raises its progress and completion events
            // through this context. They then run here as Until pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // A Forms timer still ticks inside a modal dialog's own message loop, so CloseDialogs
            // can close message boxes that would otherwise block the test.
            _dialogCloser.Interval = 200;
            _dialogCloser.Tick += CloseDialogs;
            _dialogCloser.Start();
        }

        /// <summary>
        /// Queues a job definition: a file of the sample data, or the text given.
        /// </summary>
        public void Queue(string name, string definition = null)
        {
            // A null definition copies the sample file of the same name; otherwise the given text
            // is written under that name.
            File.WriteAllText(Path.Combine(DataPath, "queue", name), definition ?? File.ReadAllText(Path.Combine(Root, "stubs", "data", "queue", name)));
        }

        /// <summary>
        /// The lines the stand-in Job Server wrote for posted results.
        /// </summary>
        public string[] Results()
        {
            string folder = Path.Combine(DataPath, "results");
            // The results folder may not exist before the first post, which gives an empty array
            // rather than an exception. Each element is one whole file.
            return Directory.Exists(folder) ? Array.ConvertAll(Directory.GetFiles(folder), File.ReadAllText) : new string[0];
        }

        public void StartServer()
        {
            // Only the port of JobServerURL is used, so the form's configured address reaches this
            // server.
            _server.Start(new Uri(ConfigurationManager.AppSettings["JobServerURL"]).Port);
        }

        public void StopServer()
        {
            _server.Stop();
        }

        /// <summary>
        /// Starts the form as the program does, on a fresh polling timer.
        /// </summary>
        public FormEC500 Start()
        {
            // FormEC500 keeps its polling timer in a static field. A fresh timer is set before
            // construction so the form never starts with one an earlier test stopped.
            typeof(FormEC500).GetField("_timer", Any).SetValue(null, new System.Windows.Forms.Timer());
            Form = new FormEC500();
            Form.Show();
            return Form;
        }

        public System.Windows.Forms.Timer PollTimer
        {
            // Read on each access, so it returns whichever timer the field holds now.
            get { return (System.Windows.Forms.Timer)typeof(FormEC500).GetField("_timer", Any).GetValue(null); }
        }

        public bool WorkerBusy
        {
            get { return Get<System.ComponentModel.BackgroundWorker>("backgroundWorker").IsBusy; }
        }

        public string Text(string control)
        {
            return Get<Control>(control).Text;
        }

        public T Get<T>(string field)
        {
            // Reads a field of the current Form. It throws if Start has not run or the field does
            // not exist, since GetField then returns null.
            return (T)typeof(FormEC500).GetField(field, Any).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            try
            {
                return typeof(FormEC500).GetMethod(method, Any).Invoke(Form, args);
            }
            catch (TargetInvocationException ex)
            {
                // Tests see the method's own exception instead of the reflection wrapper; throwing
                // it again resets its stack trace.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Runs the message loop until the condition holds; fails after the time given.
        /// </summary>
        public void Until(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is tested before each pump, so one already true returns at once.
                // On timeout the message and dialog texts show where the form stopped.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out; message: " + (Form == null || Form.IsDisposed ? "" : Text("txtMessage")) + "; dialogs: " + String.Join(" / ", Dialogs));
                // Runs timer ticks, worker callbacks and CloseDialogs on this thread; the short
                // sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Changes a value of App.config in the configuration that Mono's ConfigurationManager
        /// keeps: Mono reads the file once, and its RefreshSection does nothing.
        /// </summary>
        public static void SetAppSetting(string key, string value)
        {
            // configSystem and its Configuration property are internal to Mono's
            // ConfigurationManager. The key must already exist in App.config, or Settings[key] is
            // null and this throws.
            object system = typeof(ConfigurationManager).GetField("configSystem", Any).GetValue(null);
            Configuration configuration = (Configuration)system.GetType().GetProperty("Configuration", Any).GetValue(system);
            configuration.AppSettings.Settings[key].Value = value;
        }

        private void CloseDialogs(object sender, EventArgs e)
        {
            // Copied first because Close removes forms from OpenForms during the loop.
            foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>()))
            {
                if (open is FormEC500)
                    continue;
                // Where the dialog type has a msgbox_text field, its value follows the title, as
                // in "Alert: The Device Controller will close..."; control texts are appended
                // after it.
                FieldInfo message = open.GetType().GetField("msgbox_text", Any);
                string text = open.Text + ": " + (message == null ? "" : message.GetValue(open));
                foreach (Control control in open.Controls)
                    text += " " + control.Text;
                Dialogs.Add(text);
                open.Close();
            }
        }

        public void Dispose()
        {
            if (Form != null && !Form.IsDisposed)
            {
                // Waits for the worker before disposing, so its completion does not run against a
                // disposed form.
                Until(() => !WorkerBusy);
                PollTimer.Stop();
                Form.Dispose();
            }
            // Replaced even when no form was started, so code after this test finds a timer this
            // test never used.
            typeof(FormEC500).GetField("_timer", Any).SetValue(null, new System.Windows.Forms.Timer());
            _dialogCloser.Dispose();
            _server.Stop();
            // Deletes recursively, removing queued jobs, results, cached images and saved XML with
            // the folders.
            Directory.Delete(DataPath, true);
            Directory.Delete(TempPath, true);
        }

        private static void Run(string file, string arguments)
        {
            // UseShellExecute false runs bash directly; a nonzero exit fails the constructor and
            // so the test.
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static string NewFolder()
        {
            // A GUID in N format, 32 hex digits with no dashes, makes each folder name unique.
            string folder = Path.Combine(Path.GetTempPath(), "dc-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Device_Controller.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }
}
