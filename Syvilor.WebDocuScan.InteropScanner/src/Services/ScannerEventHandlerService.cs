/*
 * Translates the scanner driver's COM callbacks into typed events. PnP attach and detach become
 * scanner ids, mode notifications become ScannerEvent values, video frames become viewfinder
 * images, and completed image events become raw bytes. The constructor subscribes to the adapter's
 * Scanner, and DocuScanService constructs this service only after the adapter has connected.
 * Scanner ids come from the adapter parsing each event's XML. Barcode events are decoded and
 * logged only, and no event is raised for them.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Services
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using CoreScanner;
    using Interfaces;
    using Objects;

    public class ScannerEventHandlerService : IScannerEventHandler
    {
        /// <summary>
        /// Used to parse scanner ids from the XML sent with each event.
        /// </summary>
        private readonly CoreScannerAdapter _scannerAdapter;

        public event Action<int> OnScannerConnected;
        public event Action<int> OnScannerDisconnected;
        public event Action<ScannerEvent> OnScannerEvent;
        public event Action<ICapturedImage> OnViewfinderImageDataReceived;
        public event Action<byte[]> OnImageCaptured;

        /// <summary>
        /// Wires the driver's events of the connected adapter to the handler methods.
        /// </summary>
        public ScannerEventHandlerService(CoreScannerAdapter scannerAdapter)
        {
            _scannerAdapter = scannerAdapter;
            var scanner = scannerAdapter.Scanner;
            scanner.ImageEvent += new _ICoreScannerEvents_ImageEventEventHandler(OnImageEvent);
            scanner.VideoEvent += new _ICoreScannerEvents_VideoEventEventHandler(OnVideoEvent);
            scanner.PNPEvent += new _ICoreScannerEvents_PNPEventEventHandler(OnPnPEvent);
            scanner.ScannerNotificationEvent += new _ICoreScannerEvents_ScannerNotificationEventEventHandler(OnScannerNotificationEvent);
            scanner.BarcodeEvent += new _ICoreScannerEvents_BarcodeEventEventHandler(OnBarcodeEvent);
        }

        #region IScannerEventHandler Members

        public void OnVideoEvent(short eventType, int size, ref object videoData, ref string scannerData)
        {
            // Unlike OnImageEvent, eventType is not checked here, so every video callback raises a
            // frame.
            Console.WriteLine("Scanner got video event size: " + size);

            // The SafeArray arrives as an object; casting to Array and copying into a new byte[]
            // gives managed bytes, and every frame is labelled JPG.
            var data = (Array)videoData;
            var image = new byte[data.LongLength];
            data.CopyTo(image, 0);

            var eventHandler = OnViewfinderImageDataReceived;
            if (eventHandler != null) eventHandler(new CapturedImage(ImgFormat.JPG, image));
        }

        public void OnImageEvent(short eventType, int size, short format, ref object imageData, ref string scannerData)
        {
            if (eventType != 1) return; // Check if data is completed = 1

            // The id is parsed only for logging; the event carries bytes alone, so DocuScanService
            // attaches the requested scanner id instead.
            var scannerId = this._scannerAdapter.GetScannerId(scannerData);
            Console.WriteLine(@"Scanner {0} got image - Size: {1}", scannerId, size);

            var data = (Array)imageData;
            var image = new byte[data.LongLength];
            data.CopyTo(image, 0);

            var eventHandler = OnImageCaptured;
            if (eventHandler != null) eventHandler(image);
        }

        public void OnPnPEvent(short eventType, ref string scannerData)
        {
            var scannerId = this._scannerAdapter.GetScannerId(scannerData);
            // Event codes other than 0 and 1 raise nothing.
            if (eventType == 0)
            {
                Console.WriteLine(@"Scanner " + scannerId + " attached");
                var eventHandler = this.OnScannerConnected;
                if (eventHandler != null) eventHandler(scannerId);
            }
            else if (eventType == 1)
            {
                Console.WriteLine(@"Scanner " + scannerId + " detached");
                var eventHandler = this.OnScannerDisconnected;
                if (eventHandler != null) eventHandler(scannerId);
            }
        }

        public void OnScannerNotificationEvent(short notificationType, ref string scannerData)
        {
            var returnEvent = ScannerEvent.Unknown;
            var scannerId = this._scannerAdapter.GetScannerId(scannerData);
            // Driver codes are remapped, so 13 and 14 become DeviceEnabledMode (4) and
            // DeviceDisabledMode (5); any other code leaves Unknown.
            switch (notificationType)
            {
                case 1:
                    returnEvent = ScannerEvent.BarcodeMode;
                    Console.WriteLine(@"Scanner " + scannerId + @" is in barcode capture mode");
                    break;
                case 2:
                    returnEvent = ScannerEvent.ImageMode;
                    Console.WriteLine(@"Scanner " + scannerId + @" is in image capture mode");
                    break;
                case 3:
                    returnEvent = ScannerEvent.VideoMode;
                    Console.WriteLine(@"Scanner " + scannerId + @" is in video capture mode");
                    break;
                case 13:
                    returnEvent = ScannerEvent.DeviceEnabledMode;
                    Console.WriteLine(@"Scanner " + scannerId + @" device enabled");
                    break;
                case 14:
                    returnEvent = ScannerEvent.DeviceDisabledMode;
                    Console.WriteLine(@"Scanner " + scannerId + @" device disabled");
                    break;
            }

            // Raised for every notification, Unknown included; DocuScanService ignores Unknown
            // when deciding whether to free the capture slot.
            var eventHandler = this.OnScannerEvent;
            if (eventHandler != null) eventHandler(returnEvent);
        }

        public void OnBarcodeEvent(short eventType, ref string scannerData)
        {
            var scannerId = this._scannerAdapter.GetScannerId(scannerData);
            var doc = new XmlDocument();
            // A null resolver keeps LoadXml from fetching external DTDs or entities named in the
            // driver's XML.
            doc.XmlResolver = null;
            doc.LoadXml(scannerData);

            var str = "";
            // Item(0) returns null when the element is missing, and reading InnerText then throws
            // NullReferenceException.
            var label = doc.DocumentElement.GetElementsByTagName("datalabel").Item(0).InnerText;
            var type = doc.DocumentElement.GetElementsByTagName("datatype").Item(0).InnerText;
            // Each space-separated entry of datalabel is parsed as base 16 and becomes one
            // character, with empty entries from repeated spaces dropped; for example, "41 42"
            // gives "AB".
            var values = label.Split(' ');

            values.Where(x => string.IsNullOrEmpty(x) == false).ToList().ForEach(number => {
                    str += ((char)Convert.ToInt32(number, 16)).ToString(CultureInfo.InvariantCulture);
            });

            // datatype is parsed as a decimal code and looked up to name the symbology in the log
            // line.
            var symbology = Definitions.GetSymbology(Convert.ToInt32(type));

            // The decoded text is only written to the console.
            Console.WriteLine(@"Scanner " + scannerId + @" - " + symbology + @": " + str);
        }


        #endregion
    }
}
