/*
 * Exercises UsbLibrary and usb_device against loopback devices attached by usbstub_plug from the
 * loaded libusb-1.0 library. In these tests, bytes written to a device come back on a bulk read,
 * and control data sent out is returned by a control read. The tests run one at a time because
 * they share UsbLibrary's static state and the attached device count.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using libraryusb.libclass;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace libraryusb.Tests
{
    // UsbLibrary is static: each test plugs the stand-in's loopback devices anew and closes what it opened.
    public class UsbLibraryTests : IDisposable
    {
        /// <summary>
        /// n sets how many devices enumeration sees, and IsOpen expects exactly one.
        /// </summary>
        [DllImport("data/usb_driver/M64/libusb-1.0.dll")]
        static extern void usbstub_plug(int n);

        public UsbLibraryTests()
        {
            usbstub_plug(1);
        }

        public void Dispose()
        {
            UsbLibrary.IsClose();
        }

        [Fact]
        public void IsOpen_connects_the_one_loopback_and_IsClose_lets_it_go()
        {
            Assert.True(UsbLibrary.IsOpen());
            Assert.True(UsbLibrary.IsClose());
            Assert.False(UsbLibrary.usbwrite(new byte[] { 1, 2, 3 }));

            deviceasync held = usb_service.FindAsync()[0];
            Assert.True(held.connect());
            // While held keeps the interface claimed, IsOpen is expected to fail.
            Assert.False(UsbLibrary.IsOpen());
            held.Dispose();

            // Clearing device directly checks that usbwrite returns false whenever no device is
            // set, not only after IsClose.
            UsbLibrary.device = null;
            Assert.False(UsbLibrary.usbwrite(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void usbread_gives_back_what_usbwrite_sent_in_packets()
        {
            byte[] command = Encoding.ASCII.GetBytes("libraryusb loopback");
            Assert.True(UsbLibrary.IsOpen());

            // Write and read get different second arguments, 4 and 5, yet the command must come
            // back whole.
            Assert.True(UsbLibrary.usbwrite(command, 4));
            Assert.Equal(command, UsbLibrary.usbread(command.Length, 5));
        }

        [Fact]
        public void usbread_is_null_when_the_device_sent_nothing()
        {
            Assert.True(UsbLibrary.IsOpen());

            Assert.Null(UsbLibrary.usbread(8));
        }

        [Fact]
        public void IsOpen_waits_while_two_devices_are_attached()
        {
            usbstub_plug(2);
            Stopwatch watch = Stopwatch.StartNew();
            // Only after 2000 ms does this thread leave a single device for IsOpen to accept, so
            // at least that much time must pass.
            Thread unplug = new Thread(() => { Thread.Sleep(2000); usbstub_plug(1); });
            unplug.Start();

            Assert.True(UsbLibrary.IsOpen());
            Assert.True(watch.ElapsedMilliseconds >= 2000);
            unplug.Join();
        }

        [Fact]
        public void device_keeps_control_data_resets_its_queue_and_reads_what_it_received()
        {
            Assert.True(UsbLibrary.IsOpen());
            deviceasync device = UsbLibrary.device;
            byte[] kept = new byte[4];

            Assert.True(device.SendControlMessageAsync(0x40, 1, 0, 0, new byte[] { 9, 8, 7 }));
            Assert.True(device.SendControlMessageAsync(0xC0, 1, 0, 0, kept));
            // The 4-byte control read receives the 3 stored bytes and leaves the last byte 0.
            Assert.Equal(new byte[] { 9, 8, 7, 0 }, kept);

            Assert.True(device.WriteAsync(new byte[] { 1, 2 }, 0, 2));
            // Reset discards the queued {1, 2}, so the later read returns only {3, 4, 5}.
            Assert.True(device.ResetAsync());
            Assert.True(device.WriteAsync(new byte[] { 0, 3, 4, 5 }, 1, 3));
            // readcustom(16) shrinks its buffer to the 3 bytes received.
            Assert.Equal(new byte[] { 3, 4, 5 }, device.readcustom(16));
        }
    }
}
