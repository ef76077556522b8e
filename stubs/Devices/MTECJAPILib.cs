// Stand-in for the card printer's API (namespace MTECJAPI). The printer is a device that can't be
// had here, so this is a plain replacement, not the maker's code, with only the two members the
// device controller calls. Its state comes from environment variables, read on each call:
//   PRINTER_NAME         the one printer name it answers; any other name gets a nonzero code
//   PRINTER_SERIAL       the serial number the Rsn command returns
//   PRINTER_NO_CARD      when set, the card hopper is empty
//   PRINTER_COVER_OPEN   when set, the cover is open
//   PRINTER_NO_RIBBON    when set, the ribbon is missing
//   PRINTER_UNPLUGGED    when set, every call gets a nonzero code and no reply, as from an
//                        unplugged printer
//   PRINTER_JOB_FAILURE  when set, ProcessJob fails with this text as its ReturnMsg
using System;
using System.Xml;

namespace MTECJAPI
{
    public class MTECJAPILib
    {
        private const long JOB_FAILED = 1;
        private const long NOT_CONNECTED = 2;
        private const long UNKNOWN_COMMAND = 3;

        /// <summary>
        /// Answers the printer's status commands: Rsn (serial number), Rlr;f (card hopper),
        /// Rse;o (cover), Rlr;r (ribbon) and Ser (error status).
        /// </summary>
        public long GetDeviceInfo(string printerName, string command, ref string reply, int timeout)
        {
            reply = String.Empty;
            if (!IsConnected(printerName))
            {
                return NOT_CONNECTED;
            }

            switch (command.Trim('\x1b', '\r', '\0'))
            {
                case "Rsn":
                    reply = Environment.GetEnvironmentVariable("PRINTER_SERIAL") ?? String.Empty;
                    break;
                case "Rlr;f":
                    reply = IsSet("PRINTER_NO_CARD") ? "NO CARD" : "OK";
                    break;
                case "Rse;o":
                    reply = IsSet("PRINTER_COVER_OPEN") ? "0,00" : "1,00";
                    break;
                case "Rlr;r":
                    reply = IsSet("PRINTER_NO_RIBBON") ? "ERROR RIBBON" : "OK";
                    break;
                case "Ser":
                    reply = IsSet("PRINTER_JOB_FAILURE") ? Environment.GetEnvironmentVariable("PRINTER_JOB_FAILURE") : "OK";
                    break;
                default:
                    return UNKNOWN_COMMAND;
            }
            return 0;
        }

        /// <summary>
        /// Runs a DeviceSettings job and replies with its PrintStatus: the tracks it was asked to
        /// encode, read back, and the hopper the card came from. A printer that isn't connected gives
        /// no reply.
        /// </summary>
        public long ProcessJob(string printerName, string xml, ref string response)
        {
            XmlDocument job = new XmlDocument();
            long result = 0;
            string message = String.Empty;

            response = String.Empty;
            if (!IsConnected(printerName))
            {
                return NOT_CONNECTED;
            }

            try
            {
                job.LoadXml(xml);
                if (job.SelectSingleNode("/DeviceSettings/D2T2") == null)
                {
                    result = JOB_FAILED;
                    message = "The job has no DeviceSettings/D2T2 section.";
                }
                else if (IsSet("PRINTER_JOB_FAILURE"))
                {
                    result = JOB_FAILED;
                    message = Environment.GetEnvironmentVariable("PRINTER_JOB_FAILURE");
                }
            }
            catch (XmlException ex)
            {
                result = JOB_FAILED;
                message = "The job is not XML: " + ex.Message;
            }

            bool encoded = (result == 0) && (GetText(job, "/DeviceSettings/MagEncode/MagEncodeEnable").ToUpper() == "TRUE");

            XmlDocument reply = new XmlDocument();
            XmlElement status = reply.CreateElement("CommandStatus");
            reply.AppendChild(reply.CreateElement("PrintStatus")).AppendChild(status);
            AddElement(status, "ReturnCode", result.ToString());
            AddElement(status, "ReturnMsg", message);
            for (int track = 1; track <= 3; track++)
            {
                AddElement(status, "Track" + track + "Data", encoded ? GetText(job, "/DeviceSettings/MagEncode/TrackData" + track) : String.Empty);
            }
            AddElement(status, "MagnePrint", String.Empty);
            AddElement(status, "Location", (result == 0) ? "OUTPUT" : String.Empty);
            AddElement(status, "CardHopperIndex", (result == 0) ? GetText(job, "/DeviceSettings/CommandInfo/CardHopperIndex") : String.Empty);

            response = reply.OuterXml;
            return result;
        }

        private static bool IsConnected(string printerName)
        {
            return !IsSet("PRINTER_UNPLUGGED") && (printerName == Environment.GetEnvironmentVariable("PRINTER_NAME"));
        }

        private static bool IsSet(string name)
        {
            return !String.IsNullOrEmpty(Environment.GetEnvironmentVariable(name));
        }

        private static string GetText(XmlDocument document, string path)
        {
            XmlNode node = document.SelectSingleNode(path);
            return (node == null) ? String.Empty : node.InnerText;
        }

        private static void AddElement(XmlElement parent, string name, string text)
        {
            parent.AppendChild(parent.OwnerDocument.CreateElement(name)).InnerText = text;
        }
    }
}
