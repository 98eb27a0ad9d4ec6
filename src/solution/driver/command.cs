/*
 * Finds, connects and drives a single USB device through static helpers that share one device
 * handle. IsOpen polls for exactly one attached device, connects it and stores it in the static
 * fields. usbwrite and usbread then stream data through that stored device in chunks, so IsOpen
 * must succeed before either is called.
 */
using System;
using System.Threading;

namespace libraryusb.libclass
{
    public class UsbLibrary
    {
        public static usb_respons wait;
        public static deviceasync device;
       

        /// <summary>
        /// Releases any earlier device first, then returns true only when polling produced a
        /// response wrapper whose device is non-null.
        /// </summary>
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


        /// <summary>
        /// Polls up to 51 times, as i runs from 0 to 50, sleeping one second after each poll that
        /// finds no device or several. A failed connect returns null at once without retrying.
        /// </summary>
        static usb_respons waitusbasync()
        {
            int i = -1;
            deviceasync[] devices;
            while (true)
            {
                i++;
                if (i > 50)
                    return null;

                devices = usb_service.FindAsync();
                if (devices.Length == 0)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                // Several devices are ambiguous, so every handle found is disposed before polling
                // again.
                if (devices.Length > 1)
                {
                    foreach (deviceasync dev in devices)
                        dev.Dispose();
                    Thread.Sleep(1000);
                    continue;
                }

                if (!devices[0].connect())
                {
                    devices[0].Dispose();
                    return null;
                }
                return new usb_respons(devices[0]);
            }
        }

        /// <summary>
        /// Sends the buffer in slices of at most pktsize bytes. For a 5 MiB command and the default
        /// 2 MiB slice, this makes writes of 2, 2 and 1 MiB. Any exception disposes the shared
        /// device and returns false.
        /// </summary>
        public static bool usbwrite(byte[] command, int pktsize = 0x200000)
        {
            int offset = 0;
            int length;
            bool status = false;
            try
            {
                while (offset < command.Length)
                {
                    length = Math.Min(pktsize, command.Length - offset);
                    device.write(command, offset, length);
                    offset += length;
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
            int offset = 0;
            int length;
            byte[] response = new byte[resplen];
            try
            {
                while (offset < resplen)
                {
                    length = Math.Min(pktsize, resplen - offset);
                    // The count returned by readint advances the offset, so a short read loops to
                    // request the remainder.
                    offset += device.readint(response, offset, length);
                }
                return response;
            }
            catch (Exception ex)
            {
                // Unlike usbwrite, a failure here leaves the device undisposed and returns null
                // rather than a partial buffer.
                Console.WriteLine("{0} failed, Error message: {1}{2}",
                    nameof(device.readint),
                    ex.Message,
                    Environment.NewLine);
                return null;
            }
        }
    }
}
