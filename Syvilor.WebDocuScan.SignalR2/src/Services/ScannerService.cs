/*
 * SignalR hub that exposes one shared scanner driver object to web clients. Each call first checks
 * the drivers and connects on demand, then forwards to the driver. Scanner events flow back the
 * other way: to the one connection whose id came with the event, or to all clients when the
 * scanner list changes. CaptureImage passes in the caller's connection id, which is how captured
 * images reach the requesting page.
 */
using System.Collections.Generic;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Syvilor.WebDocuScan.InteropScanner.Interfaces;
using Syvilor.WebDocuScan.InteropScanner.Objects;
using Syvilor.WebDocuScan.InteropScanner.Services;
using Syvilor.WebDocuScan.SignalR2.Interfaces;

namespace Syvilor.WebDocuScan.SignalR2.Services
{
    [HubName("ScannerService")]
    public class ScannerService : Hub<IScannerCallback>, IScannerService
    {
        /// <summary>
        /// Static, so every hub instance shares the same driver state and event subscriptions.
        /// </summary>
        private static readonly IDocuScan DocuScan = new DocuScanService();
        private static bool _wiredUp;
        private static readonly object WiringLock = new object();

        public ScannerService()
        {
            // Only the first hub constructed attaches the handlers. Setting the flag under the
            // lock stops two concurrent constructors from both subscribing, which would deliver
            // each event twice.
            lock (WiringLock)
            {
                if (_wiredUp) return;
                _wiredUp = true;
            }
            DocuScan.OnImageCaptured += (guid, i, image) =>
                Clients.Client(guid).OnImageCaptured(image);
            DocuScan.OnViewfinderImageDataReceived += (guid, i, image) =>
                Clients.Client(guid).OnViewfinderImageData(image);

            DocuScan.OnScannerConnected += i => Clients.All.OnScannerListChanged();
            DocuScan.OnScannerDisconnected += i => Clients.All.OnScannerListChanged();
            DocuScan.OnScannerEvent += (guid, i, scannerEvent) => Clients.Client(guid).OnScannerEvent(scannerEvent);
        }

        /// <summary>
        /// When drivers are missing, the call fails with a HubException whose message reaches the
        /// client. Otherwise the driver is connected the first time it is needed.
        /// </summary>
        private void CheckDriverAvailability()
        {
            if (!DocuScan.CheckDriverAvailability())
            {
                throw new HubException("Error 1000: Scanner drivers are not installed");
            }
            if (!DocuScan.IsConnected)
                DocuScan.Connect();
        }

        /// <summary>
        /// Returns the input twice with a space between, so 'ok' gives 'ok ok'. It runs the same
        /// driver check first.
        /// </summary>
        public string Echo(string value)
        {
            CheckDriverAvailability();
            return value + " " + value;
        }

        public string GetDocuScanVersion()
        {
            CheckDriverAvailability();
            return DocuScan.GetDocuScanVersion();
        }

        public List<int> GetScannerList()
        {
            CheckDriverAvailability();
            return DocuScan.GetScannerList();
        }

        public void CaptureImage(int id, ImgFormat format, bool useViewfinder)
        {
            CheckDriverAvailability();
            DocuScan.CaptureImage(Context.ConnectionId, id, format, useViewfinder);
        }

        public void ActivateScannerAim(int id)
        {
            CheckDriverAvailability();
            DocuScan.ActivateScannerAim(id);
        }

        public void DeactivateScannerAim(int id)
        {
            CheckDriverAvailability();
            DocuScan.DeactivateScannerAim(id);
        }

        public void BeepScannerById(int id)
        {
            CheckDriverAvailability();
            DocuScan.BeepScannerById(id);
        }

        public void PullTrigger(int id)
        {
            CheckDriverAvailability();
            DocuScan.PullTrigger(id);
        }
    }
}
