/*
 * Defines the public scanner surface: connect, query the driver, list scanners, start captures
 * tagged with a caller guid, and control aim, beep and trigger by scanner id. Results and mode
 * changes come back through events that carry the guid and scanner id of the request.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Interfaces
{
    using System;
    using System.Collections.Generic;
    using Objects;

    public interface IDocuScan
    {
        event Action<int> OnScannerConnected;
        event Action<int> OnScannerDisconnected;
        event Action<string, int, ICapturedImage> OnViewfinderImageDataReceived;
        event Action<string, int, ICapturedImage> OnImageCaptured;
        event Action<string, int, ScannerEvent> OnScannerEvent;
        bool IsConnected { get; }
        void Connect();
        bool CheckDriverAvailability();
        String GetDocuScanVersion();
        List<int> GetScannerList();
        void CaptureImage(string guid, int scannerId, ImgFormat imgFormat, bool useViewfinder);
        void ActivateScannerAim(int scannerId);
        void DeactivateScannerAim(int scannerId);
        void BeepScannerById(int scannerId);
        void PullTrigger(int scannerId);
    }
}
