using Syvilor.WebDocuScan.InteropScanner.Interfaces;
using Syvilor.WebDocuScan.InteropScanner.Objects;

namespace Syvilor.WebDocuScan.SignalR2.Interfaces
{
    /// <summary>
    /// The client methods that the hub calls on web pages.
    /// </summary>
    public interface IScannerCallback
    {
        void OnImageCaptured(ICapturedImage image);
        void OnViewfinderImageData(ICapturedImage image);
        void OnScannerListChanged();
        void OnScannerEvent(ScannerEvent scannerEvent);
    }
}
