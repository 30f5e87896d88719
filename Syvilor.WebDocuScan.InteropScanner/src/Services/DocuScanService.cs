/*
 * Wraps the driver adapter behind IDocuScan, forwarding driver events with the guid and scanner id
 * of the current request attached. Connect must run before captures can report back: it connects
 * the adapter and creates the event handler service that feeds the private handlers here.
 * CaptureImage records the request in shared fields and starts the capture. Whichever handler ends
 * the request clears _shouldRelease before releasing the one-slot semaphore, so the flag stops the
 * slot from being released twice.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Services
{
    using Interfaces;
    using Objects;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Serialises captures: only one capture request is in flight at a time, and the slot is held
    /// from CaptureImage until an image, a non-image-mode notification, a detach of the current
    /// scanner or a failed start of the capture releases it.
    /// </summary>
    public class DocuScanService : IDocuScan
    {
        /// <summary>
        /// Initial count 1 and maximum 1 give a single capture slot; releasing it while already
        /// free would throw SemaphoreFullException, which is why every release checks
        /// _shouldRelease first.
        /// </summary>
        private readonly Semaphore _semaphore = new Semaphore(1,1);
        private CoreScannerAdapter _scannerAdapter;
        /// <summary>
        /// Stays -1 until the first capture; every forwarded image or mode event reports this id,
        /// not an id parsed from the event's own XML.
        /// </summary>
        private int _curScannerId = -1;
        /// <summary>
        /// True while a capture holds the slot; each releasing path sets it false before calling
        /// Release.
        /// </summary>
        private bool _shouldRelease;
        /// <summary>
        /// The guid and format of the latest request; outgoing events are tagged with the guid, and
        /// captured bytes are labelled with the format.
        /// </summary>
        private String _curGuid = String.Empty;
        private ImgFormat _curImgFormat = ImgFormat.JPG;
        private ScannerEventHandlerService _scannerEventHandler;
        public event Action<int> OnScannerConnected;
        public event Action<int> OnScannerDisconnected;
        public event Action<string, int, ICapturedImage> OnViewfinderImageDataReceived;
        public event Action<string, int, ICapturedImage> OnImageCaptured;
        public event Action<string, int, ScannerEvent> OnScannerEvent;

        public bool IsConnected { get; private set; }

        public DocuScanService()
        {
            _scannerAdapter = new CoreScannerAdapter();
        }

        public void Connect()
        {
            try
            {
                _scannerAdapter.Connect();
                // The handler service is built only after the adapter connects; if that
                // construction throws, the catch below resets this flag to false.
                this.IsConnected = true;
                _scannerEventHandler = new ScannerEventHandlerService(this._scannerAdapter);
                _scannerEventHandler.OnImageCaptured += OnImageCapturedFromScanner;
                _scannerEventHandler.OnScannerConnected += OnScannerConnectedHandler;
                _scannerEventHandler.OnScannerDisconnected += OnScannerDisconnectedHandler;
                _scannerEventHandler.OnViewfinderImageDataReceived += OnViewfinderImageDataFromScanner;
                _scannerEventHandler.OnScannerEvent += OnScannerEventHandler;
            }
            catch (Exception)
            {
                this.IsConnected = false;
                // The handler can be non-null here when the failure came after construction, or
                // when one remains from an earlier Connect; its subscriptions are removed and the
                // reference dropped.
                if (_scannerEventHandler != null)
                {
                    _scannerEventHandler.OnImageCaptured -= OnImageCapturedFromScanner;
                    _scannerEventHandler.OnScannerConnected -= OnScannerConnectedHandler;
                    _scannerEventHandler.OnScannerDisconnected -= OnScannerDisconnectedHandler;
                    _scannerEventHandler.OnViewfinderImageDataReceived -= OnViewfinderImageDataFromScanner;
                    _scannerEventHandler.OnScannerEvent -= OnScannerEventHandler;
                }
                _scannerEventHandler = null;
            }
        }

        private void OnScannerEventHandler(ScannerEvent evt)
        {
            // Copying the delegate before the null check keeps an unsubscribe between the check
            // and the call from causing a null invocation.
            var eventHandler = OnScannerEvent;
            if (eventHandler != null) eventHandler(_curGuid, _curScannerId, evt);

            // Any mode except ImageMode or Unknown ends the pending capture: a BarcodeMode
            // notification after CaptureImage frees the slot, while ImageMode keeps it held.
            if (evt != ScannerEvent.ImageMode && evt != ScannerEvent.Unknown && this._shouldRelease)
            {
                this._shouldRelease = false;
                this._semaphore.Release();
            }
        }

        private void OnScannerConnectedHandler(int scannerId)
        {
            var eventHandler = OnScannerConnected;
            if (eventHandler != null) eventHandler(scannerId);
        }

        private void OnScannerDisconnectedHandler(int scannerId)
        {
            var eventHandler = OnScannerDisconnected;
            if (eventHandler != null) eventHandler(scannerId);

            // Only a detach of the scanner that owns the pending capture frees the slot; detaching
            // any other scanner leaves it held.
            if (scannerId == this._curScannerId && this._shouldRelease)
            {
                this._shouldRelease = false;
                this._semaphore.Release();
            }
        }

        private void OnViewfinderImageDataFromScanner(ICapturedImage image)
        {
            var eventHandler = OnViewfinderImageDataReceived;
            if (eventHandler != null) eventHandler(_curGuid, _curScannerId, image);
        }

        private void OnImageCapturedFromScanner(byte[] image)
        {
            var eventHandler = OnImageCaptured;
            // The format comes from the current request, read at the moment the image arrives.
            if (eventHandler != null) eventHandler(_curGuid, _curScannerId,
                                                   new CapturedImage(_curImgFormat, image));

            // Checked because the slot may already have been freed, for example by a mode
            // notification that arrived first.
            if (this._shouldRelease)
            {
                this._shouldRelease = false;
                this._semaphore.Release();
            }
        }

        public bool CheckDriverAvailability()
        {
            var available = _scannerAdapter.CheckDriverAvailability();
            // A missing driver marks the service disconnected, but a found driver does not set
            // IsConnected back to true; only Connect does.
            if(!available)
                IsConnected = false;
            return available;
        }

        public string GetDocuScanVersion()
        {
            return "1.2.0";
        }

        public List<int> GetScannerList()
        {
            return _scannerAdapter.GetScanners();
        }

        public void CaptureImage(string guid, int scannerId, ImgFormat imgFormat, bool useViewfinder)
        {
            // A repeat request with the guid of the capture in progress returns at once instead of
            // blocking on its own slot; a different guid waits its turn.
            if (this._shouldRelease && guid == _curGuid)
            {
                return;
            }

            // Blocks the calling thread until the previous capture ends, with no timeout.
            this._semaphore.WaitOne();

            // The state is set before the driver calls so that events raised during them already
            // see this request's guid and id.
            this._shouldRelease = true;
            this._curScannerId = scannerId;
            this._curGuid = guid;
            this._curImgFormat = imgFormat;
            try
            {
                this._scannerAdapter.ToggleViewFinder(scannerId, useViewfinder);
                this._scannerAdapter.BeginImageCapture(scannerId);
            }
            catch (Exception)
            {
                // A capture that fails to start ends here, so the slot is freed for the next one.
                if (this._shouldRelease)
                {
                    this._shouldRelease = false;
                    this._semaphore.Release();
                }
                // The slot is freed first, then the driver error still reaches the caller.
                throw;
            }
        }

        public void ActivateScannerAim(int scannerId)
        {
            this._scannerAdapter.ToggleScannerAim(scannerId, true);
        }

        public void DeactivateScannerAim(int scannerId)
        {
            this._scannerAdapter.ToggleScannerAim(scannerId, false);
        }

        public void BeepScannerById(int scannerId)
        {
            this._scannerAdapter.BeepScanner(scannerId);
        }

        public void PullTrigger(int scannerId)
        {
            this._scannerAdapter.PullTrigger(scannerId);
        }
    }
}
