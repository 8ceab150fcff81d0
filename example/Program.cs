// Connects to a reader module on the given port and prints its version, one tag's EPC and TID,
// and the work mode and EPC size of its parameters.
using System;
using RfidSdk;

namespace RfidExample
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: RfidExample <port>");
                return 1;
            }
            RfidSerialReader reader = new RfidSerialReader();
            if (!reader.ConnectDevice(args[0], 115200))
            {
                Console.WriteLine("could not open port " + args[0]);
                return 1;
            }

            Print("version", reader.GetSoftWareVersion());
            Print("EPC", reader.RfidIdentifySingleTag());
            Print("TID", reader.RfidReadTagBlock(EnRfidTagMemBank.RFID_TAG_MEMBANK_TID, 0, 6));
            RfidParameter parameter = reader.RfidQueryDevParams();
            if (parameter == null)
            {
                Console.WriteLine("device parameters: no answer");
            }
            else
            {
                Console.WriteLine("work mode: " + parameter.workMode.ToString("X2") + ", EPC size: " + parameter.epcSize.ToString("X2"));
            }

            reader.DisConnectDevice();
            reader.EndReceiveThread();
            return 0;
        }

        private static void Print(string name, byte[] bytes)
        {
            Console.WriteLine(name + ": " + (bytes == null ? "no answer" : Convert.ToHexString(bytes)));
        }
    }
}
