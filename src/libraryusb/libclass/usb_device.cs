/*
 * Drives one USB device over libusb through libFileIO. connect opens the device and claims its
 * interface. Writes then go to the bulk OUT endpoint and reads come from the bulk IN endpoint,
 * both through the bulk helper. Read, readcustom and WriteAsync wrap readint and write, while
 * control messages and reset go straight to the handle. Dispose releases the interface, closes the
 * handle and drops the device reference.
 */
using System;

namespace libraryusb.libclass
{
    public class usb_device : deviceasync
    {
        /// <summary>
        /// Milliseconds passed to each bulk and control transfer made here.
        /// </summary>
        const int timeout = 1000;

        libFileIO.LibUsbDevice dev;
        libFileIO.LibUsbDeviceHandle handle;
        readonly int iface;
        readonly byte epin, epout;

        public usb_device(libFileIO.LibUsbDevice dev, int iface, byte epin, byte epout)
        {
            this.dev = dev;
            this.iface = iface;
            this.epin = epin;
            this.epout = epout;
        }

        public bool connect()
        {
            // && short-circuits, so the interface is claimed only when opening succeeded.
            return libFileIO.OpenDevice(dev, ref handle) == 0
                && libFileIO.claim_interface(handle, iface) == 0;
        }

        public int write(byte[] buff, int offset, int len)
        {
            byte[] data = new byte[len];
            // bulk always sends its whole array from index 0, so the slice is copied first. For
            // example, offset 1 and len 3 of {0, 3, 4, 5} sends {3, 4, 5}.
            Array.Copy(buff, offset, data, 0, len);
            return bulk(epout, data);
        }

        public int readint(byte[] buff, int offset, int len)
        {
            byte[] data = new byte[len];
            int received = bulk(epin, data);
            // Only the received count is copied, so bytes of buff past offset + received keep
            // their old values.
            Array.Copy(data, 0, buff, offset, received);
            return received;
        }

        int bulk(byte endpoint, byte[] data)
        {
            // The handle is default before connect succeeds and after Dispose.
            if (handle.Value == IntPtr.Zero)
                throw new InvalidOperationException("the device is not open");
            int transferred = 0;
            int code = libFileIO.bulk_transfer(handle, endpoint, data, data.Length, ref transferred, timeout);
            // libusb reports failures, including a timed-out transfer, as negative codes, and
            // these become exceptions here.
            if (code < 0)
                throw new Exception("libusb error " + code);
            return transferred;
        }

        public byte[] Read(byte[] buff, int offset, int len)
        {
            readint(buff, offset, len);
            return buff;
        }

        public byte[] readcustom(int len)
        {
            byte[] buff = new byte[len];
            // The array shrinks to the bytes actually received: readcustom(16) receiving 3 bytes
            // returns a 3-byte array.
            Array.Resize(ref buff, readint(buff, 0, len));
            return buff;
        }

        public bool WriteAsync(byte[] buff, int offset, int len)
        {
            // Returns true only when every one of the len bytes was transferred.
            return write(buff, offset, len) == len;
        }

        public bool SendControlMessageAsync(byte requestType, byte request, ushort value, ushort index, byte[] data)
        {
            return libFileIO.control_transfer(handle, requestType, request, value, index, data, (ushort)data.Length, timeout) >= 0;
        }

        public bool ResetAsync()
        {
            return libFileIO.reset_device(handle) == 0;
        }

        public void Dispose()
        {
            // A second Dispose finds dev already default and returns, so nothing is released
            // twice.
            if (dev.Value == IntPtr.Zero)
                return;
            if (handle.Value != IntPtr.Zero)
            {
                libFileIO.release_interface(handle, iface);
                libFileIO.close(handle);
                handle = default;
            }
            libFileIO.unref_device(dev);
            dev = default;
        }
    }
}
