/*
 * Lists the calls a web page can make on the hub: an echo, a version query, the attached scanner
 * ids, and aiming, beeping, triggering and image capture on one scanner id.
 */
using System.Collections.Generic;
using Syvilor.WebDocuScan.InteropScanner.Objects;

namespace Syvilor.WebDocuScan.SignalR2.Interfaces
{
    /// <summary>
    /// The hub methods that web pages call.
    /// </summary>
    public interface IScannerService
    {
        string Echo(string value);
        string GetDocuScanVersion();
        List<int> GetScannerList();
        void CaptureImage(int id, ImgFormat format, bool useViewfinder);
        void ActivateScannerAim(int id);
        void DeactivateScannerAim(int id);
        void BeepScannerById(int id);
        void PullTrigger(int id);
    }
}
