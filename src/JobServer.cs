using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Device_Controller
{
    /// <summary>
    /// Client of the Job Server. Each call is an HTTP POST to URL + "/" + the call's name, with a
    /// &lt;Request&gt; of text elements as its body and the device certificate attached. The server
    /// answers &lt;Reply&gt; with ReturnCode, ReturnMsg and the call's own elements.
    /// </summary>
    public class JobServer
    {
        /// <summary>
        /// Returned by the int calls when the Job Server can't be reached; none of ActionCode's.
        /// </summary>
        public const int NOTREACHABLE = -1;

        private X509Certificate2 _certificate;

        public string URL { get; private set; }
        public string CertificateExpDate { get; private set; }
        public string CertificateSN { get; private set; }

        /// <summary>
        /// Thrown by CheckHealthWS when the server answers with an error; the message is the
        /// server's.
        /// </summary>
        public class JobServerException : Exception
        {
            public JobServerException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Reads the URL from the JobServerURL setting and finds the device certificate, whose
        /// subject name is the serial number, in the current user's personal store. webResult is
        /// empty when both are found, else the error text.
        /// </summary>
        public JobServer(string serialNumber, out string webResult)
        {
            webResult = String.Empty;

            URL = ConfigurationManager.AppSettings["JobServerURL"];
            if (String.IsNullOrEmpty(URL))
            {
                webResult = "The Job Server URL (JobServerURL) is not defined.";
                return;
            }

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySubjectName, serialNumber, false);
                if (found.Count == 0)
                {
                    webResult = "Unable to find the device certificate for " + serialNumber + " in the personal certificate store.";
                    return;
                }
                _certificate = found[0];
            }
            finally
            {
                store.Close();
            }

            CertificateExpDate = _certificate.GetExpirationDateString();
            CertificateSN = _certificate.SerialNumber;
        }

        /// <summary>
        /// Returns the server's health text, or String.Empty when the server can't be reached.
        /// </summary>
        public string CheckHealthWS()
        {
            XmlDocument reply = Call("CheckHealth");
            if (reply == null)
            {
                return String.Empty;
            }

            if (GetReturnCode(reply) != 0)
            {
                throw new JobServerException(GetText(reply, "ReturnMsg"));
            }

            return GetText(reply, "ReturnMsg");
        }

        /// <summary>
        /// 0: a job was handed out, with its transaction ID and definition. PASS: none is queued.
        /// </summary>
        public int GetCardJobWS(string DSN, string jobType, ref string idTransaction, ref string deviceSettings)
        {
            XmlDocument reply = Call("GetCardJob", "DSN", DSN, "JobType", jobType);
            if (reply == null)
            {
                return NOTREACHABLE;
            }

            int result = GetReturnCode(reply);
            if (result == 0)
            {
                idTransaction = GetText(reply, "IDTransaction");
                deviceSettings = GetText(reply, "DeviceSettings");
            }

            return result;
        }

        /// <summary>
        /// 0: the image came back as base64 text, with its type (PNG, JPG, GIF).
        /// </summary>
        public int GetImageWS(string DSN, string imageID, ref string encodedImageData, ref string imageType)
        {
            XmlDocument reply = Call("GetImage", "DSN", DSN, "ImageID", imageID);
            if (reply == null)
            {
                return NOTREACHABLE;
            }

            int result = GetReturnCode(reply);
            if (result == 0)
            {
                encodedImageData = GetText(reply, "ImageData");
                imageType = GetText(reply, "ImageType");
            }

            return result;
        }

        /// <summary>
        /// 0: the server took the job's result code and its CommandStatus response.
        /// </summary>
        public int PostJobResultWS(string DSN, string idTransaction, string result, string response)
        {
            XmlDocument reply = Call("PostJobResult", "DSN", DSN, "IDTransaction", idTransaction, "Result", result, "Response", response);
            if (reply == null)
            {
                return NOTREACHABLE;
            }

            return GetReturnCode(reply);
        }

        /// <summary>
        /// Sends the name and value pairs as the request; null when the server can't be reached or
        /// its answer isn't XML.
        /// </summary>
        private XmlDocument Call(string action, params string[] fields)
        {
            XmlDocument request = new XmlDocument();
            request.AppendChild(request.CreateElement("Request"));
            for (int index = 0; index < fields.Length; index += 2)
            {
                XmlElement field = request.CreateElement(fields[index]);
                field.InnerText = fields[index + 1];
                request.DocumentElement.AppendChild(field);
            }

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(URL.TrimEnd('/') + "/" + action);
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml; charset=utf-8";
                webRequest.ClientCertificates.Add(_certificate);

                byte[] body = Encoding.UTF8.GetBytes(request.OuterXml);
                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }

                XmlDocument reply = new XmlDocument();
                using (WebResponse webResponse = webRequest.GetResponse())
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    reply.Load(responseStream);
                }
                return reply;
            }
            catch (WebException)
            {
                return null;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static int GetReturnCode(XmlDocument reply)
        {
            int result;
            if (!Int32.TryParse(GetText(reply, "ReturnCode"), out result))
            {
                result = NOTREACHABLE;
            }
            return result;
        }

        private static string GetText(XmlDocument reply, string name)
        {
            XmlNode node = reply.SelectSingleNode("/Reply/" + name);
            return (node == null) ? String.Empty : node.InnerText;
        }
    }
}
