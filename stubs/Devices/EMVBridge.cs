// Stand-in for the EMV chip personalization library and its data-prep web service (namespace
// EMVBridgeLibrary), which can't be had here: a plain replacement, not the maker's code. The
// data-prep service's URL comes from the environment variable EMV_DATAPREP_URL; unset, the
// service counts as unreachable. A chip script is one command a line, each a hex APDU that is sent
// to the card in SCReader.
using System;
using MT.PCSC;

namespace EMVBridgeLibrary
{
    public class SmartCardPersoResponse
    {
        public int ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public string Detail { get; set; }
    }

    public class EMVBridge
    {
        private const int NO_DATAPREP = 1;
        private const int NOT_HEX = 2;
        private const int READER_ERROR = 3;
        private const int CARD_ERROR = 4;

        public PCSCReader SCReader { get; set; }
        public string PrinterName { get; set; }

        public string EMVDataPrepWSURL
        {
            get { return Environment.GetEnvironmentVariable("EMV_DATAPREP_URL") ?? String.Empty; }
        }

        public int CheckDataPrepConnection()
        {
            return String.IsNullOrEmpty(EMVDataPrepWSURL) ? NO_DATAPREP : 0;
        }

        /// <summary>
        /// Runs the script's commands in order and stops at the first that fails, naming it in
        /// Detail.
        /// </summary>
        public SmartCardPersoResponse ProcessSmartCardScripts(string script)
        {
            foreach (string line in script.Split('\n'))
            {
                string command = line.Replace(" ", String.Empty).Trim();
                if (command.Length == 0)
                {
                    continue;
                }

                byte[] apdu = new byte[command.Length / 2];
                try
                {
                    if (command.Length % 2 != 0)
                    {
                        throw new FormatException();
                    }
                    for (int index = 0; index < apdu.Length; index++)
                    {
                        apdu[index] = Convert.ToByte(command.Substring(index * 2, 2), 16);
                    }
                }
                catch (FormatException)
                {
                    return Respond(NOT_HEX, "The chip script command is not hex.", command);
                }

                byte[] status;
                try
                {
                    status = SCReader.Transmit(apdu);
                }
                catch (Exception ex)
                {
                    return Respond(READER_ERROR, ex.Message, command);
                }

                if ((status[0] != 0x90) || (status[1] != 0x00))
                {
                    return Respond(CARD_ERROR, "The chip card answered " + BitConverter.ToString(status), command);
                }
            }

            return Respond(0, String.Empty, String.Empty);
        }

        private static SmartCardPersoResponse Respond(int errorCode, string errorText, string detail)
        {
            return new SmartCardPersoResponse { ErrorCode = errorCode, ErrorText = errorText, Detail = detail };
        }
    }
}
