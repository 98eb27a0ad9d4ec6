/*
 * Gives the program libusb-1.0 through managed bindings, so it can find USB devices, read their
 * descriptors, open and claim them, and move data with control and bulk transfers. Each native
 * function is imported twice, from a 32-bit and a 64-bit copy of the library. Each public wrapper
 * picks one by checking IntPtr.Size, so the bitness of the process alone decides which DLL gets
 * loaded. Native pointers travel as single-IntPtr structs and as Ptr<T>, which copies native
 * structs or arrays of them into managed values. A typical order is Initialize, get_device_list,
 * descriptor reads, OpenDevice, claim_interface, transfers, release_interface and close, with
 * free_device_list once the list is no longer walked.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;


namespace libraryusb.libclass
{
    public partial class libFileIO
    {
        /// <summary>
        /// Relative paths written with backslashes; the resolver in the static constructor turns
        /// them into the platform's separator before loading, so the same constants also work where
        /// '/' is the separator.
        /// </summary>
        internal const string Dll32Path = @"data\usb_driver\M32\libusb-1.0.dll";
        internal const string Dll64Path = @"data\usb_driver\M64\libusb-1.0.dll";
        internal const int LIBUSB_PACK = 0;

        /// <summary>
        /// Registers the resolver for every DllImport in this assembly, not only this class. An
        /// assembly accepts one resolver, so a second SetDllImportResolver call for it throws
        /// InvalidOperationException. Because this runs in the static constructor, it is in place
        /// before the first wrapper call reaches native code.
        /// </summary>
        static libFileIO()
        {
            NativeLibrary.SetDllImportResolver(typeof(libFileIO).Assembly, (name, assembly, searchPath) =>
                NativeLibrary.Load(name.Replace('\\', Path.DirectorySeparatorChar), assembly, searchPath));
        }

        /// <summary>
        /// Returns 0 on success, and on success libusb writes the new context pointer into
        /// context.Value.
        /// </summary>
        [DllImport(Dll32Path, EntryPoint = "libusb_init")]
        static extern int Init1(ref LibUsbContext context);
        [DllImport(Dll64Path, EntryPoint = "libusb_init")]
        static extern int Init2(ref LibUsbContext context);

        [DllImport(Dll32Path, EntryPoint = "libusb_set_option", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Option1(LibUsbContext context, [MarshalAs(UnmanagedType.U4)] int option);
        [DllImport(Dll64Path, EntryPoint = "libusb_set_option", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Option2(LibUsbContext context, [MarshalAs(UnmanagedType.U4)] int option);


        /// <summary>
        /// Returns the device count, or a negative libusb error, in an IntPtr sized like native
        /// ssize_t; list receives the address of an array of device pointers.
        /// </summary>
        [DllImport(Dll32Path, EntryPoint = "libusb_get_device_list")]
        static extern IntPtr get_device_list_1(LibUsbContext context, ref IntPtr list);
        [DllImport(Dll64Path, EntryPoint = "libusb_get_device_list")]
        static extern IntPtr get_device_list_2(LibUsbContext context, ref IntPtr list);


        /// <summary>
        /// libusb reads the second argument as a flag: a nonzero value also drops one reference
        /// from each listed device.
        /// </summary>
        [DllImport(Dll32Path, EntryPoint = "libusb_free_device_list")]
        static extern IntPtr free_device_list_1(IntPtr list, int count);
        [DllImport(Dll64Path, EntryPoint = "libusb_free_device_list")]
        static extern IntPtr free_device_list_2(IntPtr list, int count);

        [DllImport(Dll32Path, EntryPoint = "libusb_unref_device")]
        static extern bool unref_device_1(LibUsbDevice device);
        [DllImport(Dll64Path, EntryPoint = "libusb_unref_device")]
        static extern bool unref_device_2(LibUsbDevice device);

        [DllImport(Dll32Path, EntryPoint = "libusb_get_device_descriptor")]
        static extern int get_device_descriptor_1(LibUsbDevice device, ref LibUsbDeviceDescriptor descriptor);
        [DllImport(Dll64Path, EntryPoint = "libusb_get_device_descriptor")]
        static extern int get_device_descriptor_2(LibUsbDevice device, ref LibUsbDeviceDescriptor descriptor);


        [DllImport(Dll32Path, EntryPoint = "libusb_get_config_descriptor")]
        static extern int get_config_descriptor_1(LibUsbDevice device, byte index, ref IntPtr config);
        [DllImport(Dll64Path, EntryPoint = "libusb_get_config_descriptor")]
        static extern int get_config_descriptor_2(LibUsbDevice device, byte index, ref IntPtr config);


        [DllImport(Dll32Path, EntryPoint = "libusb_open")]
        static extern int open_1(LibUsbDevice device, ref LibUsbDeviceHandle handle);
        [DllImport(Dll64Path, EntryPoint = "libusb_open")]
        static extern int open_2(LibUsbDevice device, ref LibUsbDeviceHandle handle);


        [DllImport(Dll32Path, EntryPoint = "libusb_close")]
        static extern int close_1(LibUsbDeviceHandle handle);
        [DllImport(Dll64Path, EntryPoint = "libusb_close")]
        static extern int close_2(LibUsbDeviceHandle handle);

        [DllImport(Dll32Path, EntryPoint = "libusb_claim_interface")]
        static extern int claim_interface_1(LibUsbDeviceHandle handle, int interfaceNumber);
        [DllImport(Dll64Path, EntryPoint = "libusb_claim_interface")]
        static extern int claim_interface_2(LibUsbDeviceHandle handle, int interfaceNumber);


        [DllImport(Dll32Path, EntryPoint = "libusb_release_interface")]
        static extern int release_interface_1(LibUsbDeviceHandle handle, int interfaceNumber);
        [DllImport(Dll64Path, EntryPoint = "libusb_release_interface")]
        static extern int release_interface_2(LibUsbDeviceHandle handle, int interfaceNumber);


        [DllImport(Dll32Path, EntryPoint = "libusb_reset_device")]
        static extern int reset_device_1(LibUsbDeviceHandle handle);
        [DllImport(Dll64Path, EntryPoint = "libusb_reset_device")]
        static extern int reset_device_2(LibUsbDeviceHandle handle);

        /// <summary>
        /// The length is 16-bit, so one call moves at most 65535 bytes; the result is the number of
        /// bytes transferred or a negative error code.
        /// </summary>
        [DllImport(Dll32Path, EntryPoint = "libusb_control_transfer")]
        static extern int control_transfer_1(LibUsbDeviceHandle handle, byte requestType, byte request, UInt16 value, UInt16 index, [Out] byte[] data, UInt16 dataLength, int timeout);
        [DllImport(Dll64Path, EntryPoint = "libusb_control_transfer")]
        static extern int control_transfer_2(LibUsbDeviceHandle handle, byte requestType, byte request, UInt16 value, UInt16 index, [Out] byte[] data, UInt16 dataLength, int timeout);
        

        /// <summary>
        /// A byte[] is pinned rather than copied, so data read from an IN endpoint lands in the
        /// caller's array even without an [Out] marker. transferred reports how many bytes actually
        /// moved, which can be fewer than length.
        /// </summary>
        [DllImport(Dll32Path, EntryPoint = "libusb_bulk_transfer")]
        static extern int bulk_transfer_1(LibUsbDeviceHandle handle, byte endpoint,  byte[] data, Int32 length, ref Int32 transferred, Int32 timeout);
        [DllImport(Dll64Path, EntryPoint = "libusb_bulk_transfer")]
        static extern int bulk_transfer_2(LibUsbDeviceHandle handle, byte endpoint, byte[] data, Int32 length, ref Int32 transferred, Int32 timeout);
        

        /// <summary>
        /// IntPtr.Size is 4 only in a 32-bit process, so this test selects the M32 library there
        /// and the M64 library everywhere else; every wrapper below repeats it.
        /// </summary>
        public static int Initialize(ref LibUsbContext context)
        {
            if (IntPtr.Size == 4)
                return Init1(ref context);
            else
                return Init2(ref context);
        }

        public static int option(LibUsbContext context, int option)
        {
            if (IntPtr.Size == 4)
                return Option1(context, option);
            else
                return Option2(context, option);
        }

        /// <summary>
        /// The returned count, for example 3 for three devices, is what the caller needs for
        /// list.Get(count) and for free_device_list. If libusb does not write the list address,
        /// list holds IntPtr.Zero, because x starts there.
        /// </summary>
        public static IntPtr get_device_list(LibUsbContext context, out Ptr<LibUsbDevice> list)
        {
            var x = new IntPtr();
            var y = new IntPtr();

            if (IntPtr.Size == 4)
                y = get_device_list_1(context, ref x);
            else
                y = get_device_list_2(context, ref x);

            list = new Ptr<LibUsbDevice>
            {
                pointer = x
            };

            return y;
        }

        public static IntPtr free_device_list(Ptr<LibUsbDevice> list, int count)
        {
            var x = new IntPtr();

            if (IntPtr.Size == 4)
                x = free_device_list_1(list.pointer, count);
            else
                x = free_device_list_2(list.pointer, count);
            
            return x;
        }

        public static bool unref_device(LibUsbDevice device)
        {
            var x = false;

            if (IntPtr.Size == 4)
                x = unref_device_1(device);
            else
                x = unref_device_2(device);
            
            return x;
        }

        public static int get_device_descriptor(LibUsbDevice device, ref LibUsbDeviceDescriptor descriptor)
        {
            var x = 0;

            if (IntPtr.Size == 4)
                x = get_device_descriptor_1(device, ref descriptor);
            else
                x = get_device_descriptor_2(device, ref descriptor);
          
            return x;
        }

        /// <summary>
        /// config wraps the native descriptor pointer; config.Get() throws if it stayed zero after
        /// a failed call. index runs from 0 to NumConfigurations minus 1 from the device
        /// descriptor.
        /// </summary>
        public static int get_config_descriptor(LibUsbDevice device, byte index, out Ptr<LibUsbConfigDescriptor> config)
        {
            var x = new IntPtr();
            var y = 0;

            if (IntPtr.Size == 4)
                y = get_config_descriptor_1(device, index, ref x);
            else
                y = get_config_descriptor_2(device, index, ref x);

            config = new Ptr<LibUsbConfigDescriptor>
            {
                pointer = x
            };

            return y;
        }

        /// <summary>
        /// On success (0), libusb writes the new handle into handle.Value; claim_interface, the
        /// transfers and close all take that handle.
        /// </summary>
        public static int OpenDevice(LibUsbDevice device, ref LibUsbDeviceHandle handle)
        {
            var x = 0;
            
            if (IntPtr.Size == 4)
                x = open_1(device, ref handle);
            else
                x = open_2(device, ref handle);
         
            return x;
        }

        public static int close(LibUsbDeviceHandle handle)
        {
            var x = 0;

            if (IntPtr.Size == 4)
                x = close_1(handle);
            else
               x = close_2(handle);
          
            return x;
        }

        /// <summary>
        /// Claim the interface before transferring on its endpoints; release_interface undoes the
        /// claim and pairs with it before close.
        /// </summary>
        public static int claim_interface(LibUsbDeviceHandle handle, int interfaceNumber)
        {
            var x = 0;

            if (IntPtr.Size == 4)
                x = claim_interface_1(handle, interfaceNumber);
            else
                x = claim_interface_2(handle, interfaceNumber);
            
            return x;
        }

        public static int release_interface(LibUsbDeviceHandle handle, int interfaceNumber)
        {
            var x = 0;

            if (IntPtr.Size == 4)
                x = release_interface_1(handle, interfaceNumber);
            else
                x = release_interface_2(handle, interfaceNumber);
          
            return x;
        }

        public static int  reset_device(LibUsbDeviceHandle handle)
        {
            var x = 0;
            
            if (IntPtr.Size == 4)
                x = reset_device_1(handle);
            else
                x = reset_device_2(handle);
            
            return x;
        }

        /// <summary>
        /// Bit 7 of requestType sets the direction under USB rules: when it is set, the device
        /// fills data; when it is clear, data is sent to the device.
        /// </summary>
        public static int control_transfer(LibUsbDeviceHandle handle, byte requestType, byte request, UInt16 value, UInt16 index, [Out] byte[] data, UInt16 dataLength, int timeout)
        {
            var x = 0;

            if (IntPtr.Size == 4)
                x = control_transfer_1(handle, requestType, request, value, index, data, dataLength, timeout);
            else
            x = control_transfer_2(handle, requestType, request, value, index, data, dataLength, timeout);
            
            return x;
        }

        public static int bulk_transfer(LibUsbDeviceHandle handle, byte endpoint, [Out] byte[] data, Int32 length, ref Int32 transferred, Int32 timeout)
        {
            var x = 0;

            if (IntPtr.Size == 4)
                x = bulk_transfer_1(handle, endpoint, data, length, ref transferred, timeout);
            else
                x = bulk_transfer_2(handle, endpoint, data, length, ref transferred, timeout);
           
            return x;
        }
    }

    public partial class libFileIO
    {
        /// <summary>
        /// Holds a raw native address and copies what it points to into managed memory. Nothing is
        /// freed or kept alive, so the native owner must still hold the memory when Get runs.
        /// </summary>
        public struct Ptr<T>
        {
            public IntPtr pointer;

            public T Get()
            {
                if (pointer == IntPtr.Zero)
                    throw new ArgumentException("Pointer is null");

                return (T)Marshal.PtrToStructure(pointer, typeof(T));
            }

            /// <summary>
            /// Reads count consecutive structs at a stride of Marshal.SizeOf(T). LibUsbDevice is
            /// one IntPtr, so in a 64-bit process count 3 reads offsets 0, 8 and 16, which is how a
            /// device list is walked. Unlike Get(), this overload does not check for a zero
            /// pointer. Count 0 returns an empty array without touching memory, and a negative
            /// count fails when the array is allocated.
            /// </summary>
            public T[] Get(int count)
            {
                var p = new T[count];
                var s = Marshal.SizeOf(typeof(T));

                for (var index = 0; index <= count - 1; index++)
                {
                    // ToInt64 keeps the address arithmetic in 64 bits; in a 32-bit process the
                    // cast back to IntPtr still fits, because the addresses lie inside a native
                    // 32-bit array.
                    var pointer2 = (IntPtr)(pointer.ToInt64() + (index * s));
                    p[index] = (T)Marshal.PtrToStructure(pointer2, typeof(T));
                }

                return p;
            }
        }

        /// <summary>
        /// An opaque native handle: the struct carries only the address, and copying it copies the
        /// address, with no tracking of ownership or release.
        /// </summary>
        public struct LibUsbContext
        {
            public IntPtr Value;
        }

        public struct LibUsbDevice
        {
            public IntPtr Value;
        }

        /// <summary>
        /// Field order and widths follow the 18-byte USB device descriptor with no padding: Length
        /// at offset 0, USB at 2, IdVendor at 8, IdProduct at 10, Device at 12 and
        /// NumConfigurations at 17. Manufacturer, Product and SerialNumber are string descriptor
        /// indices, 0 when the device has none.
        /// </summary>
        public struct LibUsbDeviceDescriptor
        {
            public byte Length;
            public byte DescriptorType;
            public ushort USB;
            public byte DeviceClass;
            public byte DeviceSubClass;
            public byte DeviceProtocol;
            public byte MaxPacketSize0;
            public ushort IdVendor;
            public ushort IdProduct;
            public ushort Device;
            public byte Manufacturer;
            public byte Product;
            public byte SerialNumber;
            public byte NumConfigurations;
        }

        /// <summary>
        /// Mirrors libusb's configuration descriptor. Interface points to NumInterfaces
        /// LibUsbInterface entries, read with Interface.Get(NumInterfaces). Extra holds ExtraLength
        /// bytes of descriptors that libusb did not parse. Sequential layout pads the nine leading
        /// bytes up to pointer alignment, matching the native struct.
        /// </summary>
        public struct LibUsbConfigDescriptor
        {
            public byte Length;
            public byte DescriptorType;
            public ushort TotalLength;
            public byte NumInterfaces;
            public byte ConfigurationValue;
            public byte Configuration;
            public byte Attributes;
            public byte MaxPower;
            public Ptr<LibUsbInterface> Interface;
            public IntPtr Extra;
            public int ExtraLength;
        }

        /// <summary>
        /// AltSetting points to NumAltSetting interface descriptors, one for each alternate setting
        /// of this interface.
        /// </summary>
        public struct LibUsbInterface
        {
            public Ptr<LibUsbInterfaceDescriptor> AltSetting;
            public int NumAltSetting;
        }

        /// <summary>
        /// Endpoint points to NumEndpoints endpoint descriptors; endpoint 0 is not among them.
        /// </summary>
        public struct LibUsbInterfaceDescriptor
        {
            public byte Length;
            public byte DescriptorType;
            public byte InterfaceNumber;
            public byte AlternateSetting;
            public byte NumEndpoints;
            public byte InterfaceClass;
            public byte InterfaceSubClass;
            public byte InterfaceProtocol;
            public byte Interface;
            public Ptr<LibUsbEndpointDescriptor> Endpoint;
            public IntPtr Extra;
            public int ExtraLength;
        }


        public struct LibUsbEndpointDescriptor
        {
            public byte Length;
            public byte DescriptorType;
            /// <summary>
            /// Bit 7 gives the direction: 0x81 is IN endpoint 1 and 0x01 is OUT endpoint 1.
            /// bulk_transfer takes this byte as its endpoint argument.
            /// </summary>
            public byte EndpointAddress;
            /// <summary>
            /// The low two bits give the transfer type, with 2 meaning bulk.
            /// </summary>
            public byte Attributes;
            public UInt16 MaxPacketSize;
            public byte Interval;
            public byte Refresh;
            public byte SynchAddress;
            public IntPtr Extra;
            public int ExtraLength;
        }


        public struct LibUsbDeviceHandle
        {
            public IntPtr Value;
        }
    }
}
