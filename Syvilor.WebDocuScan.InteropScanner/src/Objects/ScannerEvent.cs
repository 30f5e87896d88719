/*
 * Scanner modes reported to callers; these numbers differ from the driver's notification codes.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Objects
{
    public enum ScannerEvent
    {
        Unknown = 0,
        BarcodeMode = 1,
        ImageMode = 2,
        VideoMode = 3,
        DeviceEnabledMode = 4,
        DeviceDisabledMode = 5
    }
}
