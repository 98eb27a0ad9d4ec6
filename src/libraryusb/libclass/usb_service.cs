/*
 * Keeps one libusb context for the process, created in the static constructor, and scans it for
 * devices. FindAsync walks every listed device and wraps it as a usb_device when its first
 * configuration has an interface with both a bulk IN and a bulk OUT endpoint. It unreferences the
 * devices it rejects and then frees the list without unreferencing the entries. Each kept device
 * therefore holds its reference until its own Dispose.
 */
using System;
using System.Collections.Generic;

namespace libraryusb.libclass
{
    public class usb_service
    {
        static libFileIO.LibUsbContext context;

        static usb_service()
        {
            libFileIO.Initialize(ref context);
        }

        public static deviceasync[] FindAsync()
        {
            List<deviceasync> found = new List<deviceasync>();
            int count = (int)libFileIO.get_device_list(context, out libFileIO.Ptr<libFileIO.LibUsbDevice> list);
            foreach (libFileIO.LibUsbDevice dev in list.Get(count))
            {
                usb_device device = bulkdevice(dev);
                if (device != null)
                    found.Add(device);
                else
                    libFileIO.unref_device(dev);
            }
            // A second argument of 0 leaves the entries' references alone, so the kept devices
            // stay valid.
            libFileIO.free_device_list(list, 0);
            return found.ToArray();
        }

        static usb_device bulkdevice(libFileIO.LibUsbDevice dev)
        {
            // Devices whose first configuration descriptor cannot be read are rejected.
            if (libFileIO.get_config_descriptor(dev, 0, out libFileIO.Ptr<libFileIO.LibUsbConfigDescriptor> config) != 0)
                return null;
            libFileIO.LibUsbConfigDescriptor conf = config.Get();
            foreach (libFileIO.LibUsbInterface iface in conf.Interface.Get(conf.NumInterfaces))
            {
                // Only the first alternate setting of each interface is examined.
                libFileIO.LibUsbInterfaceDescriptor alt = iface.AltSetting.Get();
                byte epin = 0, epout = 0;
                foreach (libFileIO.LibUsbEndpointDescriptor ep in alt.Endpoint.Get(alt.NumEndpoints))
                {
                    // The low two bits of Attributes give the transfer type, and 2 means bulk. Bit
                    // 7 of the address marks an IN endpoint.
                    if ((ep.Attributes & 3) != 2)
                        continue;
                    if ((ep.EndpointAddress & 0x80) != 0)
                        epin = ep.EndpointAddress;
                    else
                        epout = ep.EndpointAddress;
                }
                // The first interface that has both directions wins. Within it, a later bulk
                // endpoint of the same direction replaces an earlier one.
                if (epin != 0 && epout != 0)
                    return new usb_device(dev, alt.InterfaceNumber, epin, epout);
            }
            return null;
        }
    }
}
