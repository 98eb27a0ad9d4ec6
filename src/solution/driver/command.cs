using System;
using System.Threading;

namespace libraryusb.libclass
{
    public class UsbLibrary
    {
        public static usb_respons wait;
        public static deviceasync device;
       

        public static bool IsOpen()
        {
            bool status = false;
            IsClose();
            wait = waitusbasync();
            if (wait != null)
            {
                device = (deviceasync)wait.Device;
                if (device != null)
                {
                    status = true;
                }
            }
            else
            {
                IsClose();
            }
            return status;
        }

        public static bool IsClose()
        {
            if (wait != null)
            {
                wait.Device.Dispose();
            }
            if (device != null)
            {
                device.Dispose();
            }
            return true;
        }


        static usb_respons waitusbasync()
        {
            int i = -1;
            deviceasync[] idevice;
            while (true)
            {
                i++;
                if (i > 50)
                    return null;

                idevice = usb_service.FindAsync();
                if (idevice.Length == 0)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                if (idevice.Length > 1)
                {
                    foreach (deviceasync dev in idevice)
                        dev.Dispose();
                    Thread.Sleep(1000);
                    continue;
                }

                if (!idevice[0].connect())
                {
                    idevice[0].Dispose();
                    return null;
                }
                return new usb_respons(idevice[0]);
            }
        }

        public static bool usbwrite(byte[] command, int pktsize = 0x200000)
        {
            int bytesleft = 0;
            int length;
            bool status = false;
            try
            {
                while (bytesleft < command.Length)
                {
                    length = Math.Min(pktsize, command.Length - bytesleft);
                    device.write(command, bytesleft, length);
                    bytesleft += length;
                }
                status = true;
            }
            catch (Exception ex)
            {
                device?.Dispose();
                Console.WriteLine("{0} failed, Error message: {1}{2}",
                    nameof(device.write),
                    ex.Message,
                    Environment.NewLine);
            }
            return status;
        }

        public static byte[] usbread(int resplen, int pktsize = 0x200000)
        {
            int bytesleft = 0;
            int length;
            byte[] response = new byte[resplen];
            try
            {
                while (bytesleft < resplen)
                {
                    length = Math.Min(pktsize, resplen - bytesleft);
                    bytesleft += device.readint(response, bytesleft, length);
                }
                return response;
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} failed, Error message: {1}{2}",
                    nameof(device.readint),
                    ex.Message,
                    Environment.NewLine);
                return null;
            }
        }
    }
}
