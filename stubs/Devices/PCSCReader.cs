// Stand-in for the smart-card reader's PC/SC wrapper (namespace MT.PCSC). The reader is a device
// that can't be had here, so this is a plain replacement, not the maker's code. The readers it
// lists come from the environment variable SMARTCARD_READERS, names separated by ';'. The card in
// a connected reader takes 200 ms to answer each command, as a chip card takes its time: 90 00 to
// every command of four bytes or more, 67 00 (wrong length) to a shorter one.
using System;
using System.Threading;

namespace MT.PCSC
{
    public class PCSCReader
    {
        private string _connectedReader;

        public string[] ListReaders()
        {
            string readers = Environment.GetEnvironmentVariable("SMARTCARD_READERS") ?? String.Empty;
            return readers.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Connect(string readerName)
        {
            if (Array.IndexOf(ListReaders(), readerName) < 0)
            {
                throw new InvalidOperationException("No smart card reader named '" + readerName + "' is attached.");
            }
            _connectedReader = readerName;
        }

        public void Disconnect()
        {
            _connectedReader = null;
        }

        /// <summary>
        /// Sends one command (APDU) to the card and returns its status word.
        /// </summary>
        public byte[] Transmit(byte[] command)
        {
            if (_connectedReader == null)
            {
                throw new InvalidOperationException("The smart card reader is not connected.");
            }
            Thread.Sleep(200);
            return (command.Length < 4) ? new byte[] { 0x67, 0x00 } : new byte[] { 0x90, 0x00 };
        }
    }
}
