/*
 * Sends each command-line argument as UTF-8 bytes to the one attached device and prints its UTF-8
 * reply. It returns 1 when IsOpen finds no single device, and 0 after closing it.
 */
using System;
using System.Text;
using libraryusb.libclass;

namespace example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (!UsbLibrary.IsOpen())
            {
                Console.WriteLine("No single device was found.");
                return 1;
            }
            foreach (string arg in args)
            {
                byte[] command = Encoding.UTF8.GetBytes(arg);
                UsbLibrary.usbwrite(command);
                // Asks the device for as many bytes as were sent.
                byte[] response = UsbLibrary.usbread(command.Length);
                if (response != null)
                {
                    Console.WriteLine(Encoding.UTF8.GetString(response));
                }
            }
            UsbLibrary.IsClose();
            return 0;
        }
    }
}
