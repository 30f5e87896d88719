// Stand-in for the scanner driver's COM class (CoreScanner), which needs Windows and real scanners.
// It simulates scanners from the folder that the environment variable CORESCANNER_DEVICES names:
// each <id>.png|jpg|bmp is an attached scanner with that id and the picture it captures, and an
// optional <id>.txt holds what it reads in barcode mode: a symbology code, a space, the text.
namespace CoreScanner
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Xml;

    public class CCoreScanner
    {
        private static readonly string[] PictureExtensions = { ".png", ".jpg", ".bmp" };
        private readonly HashSet<int> _imageMode = new HashSet<int>();
        private readonly HashSet<int> _viewfinder = new HashSet<int>();
        private string _folder;
        private int _registeredEvents;
        private List<int> _attached;
        private Timer _watcher;

        public event _ICoreScannerEvents_BarcodeEventEventHandler BarcodeEvent;
        public event _ICoreScannerEvents_ImageEventEventHandler ImageEvent;
        public event _ICoreScannerEvents_PNPEventEventHandler PNPEvent;
        public event _ICoreScannerEvents_ScannerNotificationEventEventHandler ScannerNotificationEvent;
        public event _ICoreScannerEvents_VideoEventEventHandler VideoEvent;

        /// <summary>Status 1 when the scanner folder does not exist.</summary>
        public void Open(int reserved, short[] scannerTypes, short lengthOfTypes, out int status)
        {
            // scannerTypes and lengthOfTypes are ignored, so every file-backed scanner is opened
            // whatever types are asked for, whereas the driver opens only the types listed.
            _folder = Environment.GetEnvironmentVariable("CORESCANNER_DEVICES");
            status = Directory.Exists(_folder) ? 0 : 1;
            if (status != 0) return;
            _attached = Attached();
            _watcher = new Timer(WatchFolder, null, 500, Timeout.Infinite);
        }

        /// <summary>A closed driver raises no more events.</summary>
        public void Close(int reserved, out int status)
        {
            _registeredEvents = 0;
            status = 0;
        }

        public void GetScanners(out short numberOfScanners, int[] scannerIdList, out string outXml, out int status)
        {
            var ids = Attached();
            ids.CopyTo(scannerIdList);
            numberOfScanners = (short)ids.Count;
            // Each entry carries only the id, without the model, serial number and other fields
            // that the driver lists.
            outXml = "<scanners>" + string.Concat(ids.Select(id => "<scanner type=\"SNAPI\"><scannerID>" + id + "</scannerID></scanner>")) + "</scanners>";
            status = 0;
        }

        public void ExecCommand(int opcode, ref string inXml, out string outXml, out int status)
        {
            outXml = "";
            status = 0;
            var args = new XmlDocument();
            args.LoadXml(inXml);
            if (opcode == 1001) // REGISTER_FOR_EVENTS
            {
                _registeredEvents = args.GetElementsByTagName("arg-int").Item(1).InnerText.Split(',').Aggregate(0, (mask, id) => mask | int.Parse(id));
                return;
            }

            var scannerId = int.Parse(args.GetElementsByTagName("scannerID").Item(0).InnerText);
            if (!Attached().Contains(scannerId))
            {
                status = 108;
                return;
            }

            switch (opcode)
            {
                case 2002: // DEVICE_AIM_OFF
                case 2003: // DEVICE_AIM_ON
                    // Aim here, and beep below, only print a console line instead of acting on a
                    // device.
                    Console.WriteLine("Scanner {0} aim {1}", scannerId, opcode == 2003 ? "on" : "off");
                    break;
                case 2016: // DEVICE_SET_PARAMETERS: only the viewfinder attribute, 324, is simulated
                    foreach (XmlElement attribute in args.GetElementsByTagName("attribute"))
                    {
                        if (attribute["id"].InnerText != "324") continue;
                        if (attribute["value"].InnerText == "1") _viewfinder.Add(scannerId);
                        else _viewfinder.Remove(scannerId);
                    }
                    break;
                case 3000: // DEVICE_CAPTURE_IMAGE
                    _imageMode.Add(scannerId);
                    Notify(2, scannerId);
                    if (_viewfinder.Contains(scannerId) && VideoEvent != null && Registered(4))
                    {
                        object frame = File.ReadAllBytes(Picture(scannerId));
                        var xml = EventXml(scannerId, "");
                        VideoEvent(1, ((byte[])frame).Length, ref frame, ref xml);
                    }
                    break;
                case 2011: // DEVICE_PULL_TRIGGER
                    if (_imageMode.Remove(scannerId))
                        SendImage(scannerId);
                    else
                        SendBarcode(scannerId);
                    break;
                case 6000: // SET_ACTION
                    Console.WriteLine("Scanner {0} beeps (code {1})", scannerId, args.GetElementsByTagName("arg-int").Item(0).InnerText);
                    break;
                default:
                    status = 113;
                    break;
            }
        }

        /// <summary>Sends the picture as a complete image and goes back to barcode mode.</summary>
        private void SendImage(int scannerId)
        {
            var path = Picture(scannerId);
            object data = File.ReadAllBytes(path);
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // The driver's imageFormat codes: 1 JPEG, 3 BMP; it has none for PNG.
            short format = (short)(extension == ".jpg" ? 1 : extension == ".bmp" ? 3 : 0);
            var xml = EventXml(scannerId, "<arg-xml></arg-xml>");
            if (ImageEvent != null && Registered(2)) ImageEvent(1, ((byte[])data).Length, format, ref data, ref xml);
            Notify(1, scannerId);
        }

        private void SendBarcode(int scannerId)
        {
            var path = Path.Combine(_folder, scannerId + ".txt");
            if (!File.Exists(path) || BarcodeEvent == null || !Registered(1)) return;
            var read = File.ReadAllText(path).Trim().Split(new[] { ' ' }, 2);
            var label = string.Join(" ", Encoding.ASCII.GetBytes(read[1]).Select(b => "0x" + b.ToString("X2")));
            var xml = EventXml(scannerId, "<arg-xml><scandata><datatype>" + read[0] + "</datatype><datalabel>" + label +
                                          "</datalabel><rawdata>" + label + "</rawdata></scandata></arg-xml>");
            BarcodeEvent(1, ref xml);
        }

        private void Notify(short notificationType, int scannerId)
        {
            var xml = EventXml(scannerId, "");
            if (ScannerNotificationEvent != null && Registered(32)) ScannerNotificationEvent(notificationType, ref xml);
        }

        /// <summary>Raises PnP attached (0) and detached (1) for files added and removed.</summary>
        private void WatchFolder(object state)
        {
            var now = Attached();
            foreach (var id in now.Except(_attached)) Plug(0, id);
            foreach (var id in _attached.Except(now)) Plug(1, id);
            _attached = now;
            _watcher.Change(500, Timeout.Infinite);
        }

        private void Plug(short eventType, int scannerId)
        {
            var xml = "<outArgs><arg-xml><scanners><scanner type=\"SNAPI\"><scannerID>" + scannerId +
                      "</scannerID></scanner></scanners><status>1</status></arg-xml></outArgs>";
            if (PNPEvent != null && Registered(16)) PNPEvent(eventType, ref xml);
        }

        private bool Registered(int eventId)
        {
            return (_registeredEvents & eventId) != 0;
        }

        private List<int> Attached()
        {
            int id;
            return Directory.GetFiles(_folder)
                            .Where(IsPicture)
                            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out id) ? id : -1)
                            .Where(i => i >= 0).Distinct().OrderBy(i => i).ToList();
        }

        private string Picture(int scannerId)
        {
            return Directory.GetFiles(_folder, scannerId + ".*").First(IsPicture);
        }

        private static bool IsPicture(string path)
        {
            return PictureExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        private static string EventXml(int scannerId, string argXml)
        {
            return "<outArgs><scannerID>" + scannerId + "</scannerID>" + argXml + "</outArgs>";
        }
    }
}
