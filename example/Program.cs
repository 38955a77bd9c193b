// The start: does the part of the host program, which is not here, and no more. It joins a
// NavbusController to a Form and a CipController, hands each argument (hex bytes; "info:" before
// them sends them as info data) to the CIP controller's navbus listeners and prints each message
// that the CIP controller received back.
using System;
using System.Windows.Forms;
using Torrimex.Cip;
using Torrimex.LoggingUtils;

namespace Torrimex.Navbus.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            CipController cip = new CipController();
            NavbusController navbus = new NavbusController(new Form(), cip);

            navbus.Start();
            Console.WriteLine("IsRunning after Start: {0}", navbus.IsRunning);

            foreach (string arg in args)
            {
                bool info = arg.StartsWith("info:");
                string hex = info ? arg.Substring("info:".Length) : arg;
                byte[] data = new byte[hex.Length / 2];

                for (int i = 0; i < data.Length; ++i)
                    data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);

                foreach (INavbusMessageListener listener in cip.NavbusListeners)
                {
                    if (info)
                        listener.NavbusInfoData(data);
                    else
                        listener.NavbusDataIn(data);
                }
            }

            foreach (byte[] message in cip.NavbusDataReceived)
                Console.Write("CIP controller received: {0}", HexDumper.GetHex(message));

            navbus.Stop();
            Console.WriteLine("IsRunning after Stop: {0}", navbus.IsRunning);
            navbus.Dispose();
        }
    }
}
