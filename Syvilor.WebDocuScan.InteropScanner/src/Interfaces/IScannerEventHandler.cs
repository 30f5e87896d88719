/*
 * Pairs raw driver callbacks, which take event codes and XML scanner data by reference, with
 * higher-level events raised from them: connect and disconnect by scanner id, viewfinder frames as
 * images, and finished captures as bytes.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Interfaces
{
    using System;

    public interface IScannerEventHandler
    {
        event Action<int> OnScannerConnected;
        event Action<int> OnScannerDisconnected;
        event Action<ICapturedImage> OnViewfinderImageDataReceived;
        event Action<byte[]> OnImageCaptured;
        void OnVideoEvent(short eventType, int size, ref object videoData, ref string scannerData);
        void OnImageEvent(short eventType, int size, short format, ref object imageData, ref string scannerData);
        void OnPnPEvent(short eventType, ref string scannerData);
        void OnScannerNotificationEvent(short notificationType, ref string scannerData);
        void OnBarcodeEvent(short eventType, ref string scannerData);
    }
}
