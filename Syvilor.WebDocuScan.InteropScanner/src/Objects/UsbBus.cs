/*
 * Names three USB bus kinds, HID, IMAGE and BULK, as 0 to 2.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Objects
{
    public enum usbBus
    {
        HID = 0,
        IMAGE = 1,
        BULK = 2
    }
}
