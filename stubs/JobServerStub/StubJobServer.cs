// Stand-in for the remote Job Server, which can't be had here: a plain HttpListener program, not
// the real server, that answers the device controller's JobServer client on localhost from a data
// folder:
//   devices.txt  one registered serial number a line; "SERIAL disabled" marks a disabled device
//   queue/       job definitions, handed out once each (per run), in name order
//   images/      images, named ID.TYPE (42.png is image 42 of type png)
//   results/     written here: one file per posted result, named by its transaction ID
// Run: JobServerStub.exe PORT DATA_FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Device_Controller;

namespace JobServerStub
{
    public class StubJobServer
    {
        private const int UNKNOWN_IMAGE = 404;

        private readonly string _dataPath;
        private readonly HashSet<string> _handedOut = new HashSet<string>();
        // transaction ID -> serial number of the device it was handed to
        private readonly Dictionary<string, string> _transactions = new Dictionary<string, string>();
        private HttpListener _listener;

        public StubJobServer(string dataPath)
        {
            _dataPath = dataPath;
        }

        public static void Main(string[] args)
        {
            StubJobServer server = new StubJobServer(args[1]);
            server.Start(Int32.Parse(args[0]));
            Console.WriteLine("Stand-in Job Server on http://localhost:" + args[0] + "/ with data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://localhost:" + port + "/");
            _listener.Start();
            HttpListener listener = _listener;
            Thread thread = new Thread(() => Serve(listener));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;     // stopped
                }

                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                string action = context.Request.Url.Segments.Last();

                XmlDocument reply = new XmlDocument();
                reply.AppendChild(reply.CreateElement("Reply"));
                int code = Answer(action, request, reply);
                reply.DocumentElement.PrependChild(reply.CreateElement("ReturnCode")).InnerText = code.ToString();

                byte[] body = Encoding.UTF8.GetBytes(reply.OuterXml);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private int Answer(string action, XmlDocument request, XmlDocument reply)
        {
            string serial = Field(request, "DSN");
            switch (action)
            {
                case "CheckHealth":
                    Add(reply, "ReturnMsg", "stand-in ready");
                    return 0;

                case "GetCardJob":
                    string device = File.ReadAllLines(Path.Combine(_dataPath, "devices.txt"))
                        .Select(entry => entry.Trim()).FirstOrDefault(entry => entry.Split(' ')[0] == serial);
                    if (device == null)
                        return (int)ActionCode.ECNOTREGISTERED;
                    if (device.EndsWith(" disabled"))
                        return (int)ActionCode.ECDISABLEDMODE;

                    string job = Directory.GetFiles(Path.Combine(_dataPath, "queue")).OrderBy(name => name, StringComparer.Ordinal)
                        .FirstOrDefault(name => !_handedOut.Contains(name));
                    if (job == null)
                        return (int)ActionCode.PASS;
                    _handedOut.Add(job);

                    string definition = File.ReadAllText(job);
                    try
                    {
                        new XmlDocument().LoadXml(definition);
                    }
                    catch (XmlException)
                    {
                        return (int)ActionCode.ECDECRYPTIONERROR;
                    }

                    string idTransaction = Guid.NewGuid().ToString();
                    _transactions[idTransaction] = serial;
                    Add(reply, "IDTransaction", idTransaction);
                    Add(reply, "DeviceSettings", definition);
                    return 0;

                case "GetImage":
                    string imageID = Field(request, "ImageID");
                    string image = Directory.GetFiles(Path.Combine(_dataPath, "images"))
                        .FirstOrDefault(name => Path.GetFileNameWithoutExtension(name) == imageID);
                    if (image == null)
                    {
                        Add(reply, "ReturnMsg", "Unknown image " + imageID);
                        return UNKNOWN_IMAGE;
                    }
                    Add(reply, "ImageData", Convert.ToBase64String(File.ReadAllBytes(image)));
                    Add(reply, "ImageType", Path.GetExtension(image).TrimStart('.'));
                    return 0;

                case "PostJobResult":
                    string transaction = Field(request, "IDTransaction");
                    string handedTo;
                    if (!_transactions.TryGetValue(transaction, out handedTo) || (handedTo != serial))
                        return (int)ActionCode.ECTRANSACTIONMISSING;
                    _transactions.Remove(transaction);

                    string line = "Result " + transaction + " DSN=" + serial + " ReturnCode=" + Field(request, "Result") + " " + Field(request, "Response");
                    Directory.CreateDirectory(Path.Combine(_dataPath, "results"));
                    File.WriteAllText(Path.Combine(_dataPath, "results", transaction + ".txt"), line);
                    Console.WriteLine(line);
                    return 0;

                default:
                    Add(reply, "ReturnMsg", "Unknown call " + action);
                    return (int)ActionCode.NOPERMISSION;
            }
        }

        private static string Field(XmlDocument request, string name)
        {
            XmlNode node = request.SelectSingleNode("/Request/" + name);
            return (node == null) ? String.Empty : node.InnerText;
        }

        private static void Add(XmlDocument reply, string name, string text)
        {
            reply.DocumentElement.AppendChild(reply.CreateElement(name)).InnerText = text;
        }
    }
}
