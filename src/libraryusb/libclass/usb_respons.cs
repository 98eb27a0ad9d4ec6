/*
 * Holds one idevices reference, given at construction, in a public field.
 */
namespace libraryusb.libclass
{
    public class usb_respons
    {
        public idevices Device;

        public usb_respons(idevices device)
        {
            Device = device;
        }
    }
}
