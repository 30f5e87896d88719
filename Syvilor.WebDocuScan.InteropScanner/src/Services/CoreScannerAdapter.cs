namespace Syvilor.WebDocuScan.InteropScanner.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using CoreScanner;
    using Microsoft.Win32;

    /// <summary>
    /// Opens the CoreScanner driver and sends it the opcodes with the inXML it defines; a non-zero
    /// status throws.
    /// </summary>
    public class CoreScannerAdapter
    {
        private const int RegisterForEvents = 1001;
        private const int DeviceAimOff = 2002;
        private const int DeviceAimOn = 2003;
        private const int DevicePullTrigger = 2011;
        private const int DeviceSetParameters = 2016;
        private const int DeviceCaptureImage = 3000;
        private const int SetAction = 6000;
        private const int ViewfinderAttribute = 324;
        /// <summary>Two short high beeps.</summary>
        private const int BeepCode = 1;

        internal CCoreScanner Scanner { get; private set; }

        /// <summary>
        /// Opens the driver for all scanner types and registers for the barcode (1), image (2),
        /// video (4), PnP (16) and notification (32) events. A driver object opened before is
        /// closed first, so its events don't reach the earlier handler twice.
        /// </summary>
        public void Connect()
        {
            int status;
            if (Scanner != null)
                Scanner.Close(0, out status);
            var scanner = new CCoreScanner();
            scanner.Open(0, new short[] { 1 }, 1, out status);
            CheckStatus("Open", status);
            Scanner = scanner;
            Execute(RegisterForEvents, "<inArgs><cmdArgs><arg-int>5</arg-int><arg-int>1,2,4,16,32</arg-int></cmdArgs></inArgs>");
        }

        /// <summary>
        /// The driver's installer creates this key; the install shim looks for the same one.
        /// </summary>
        public bool CheckDriverAvailability()
        {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = machine.OpenSubKey(@"SOFTWARE\Motorola\Motorola Scanners\CoreScanner"))
            {
                return key != null;
            }
        }

        public List<int> GetScanners()
        {
            short count;
            string outXml;
            int status;
            var ids = new int[255];
            Scanner.GetScanners(out count, ids, out outXml, out status);
            CheckStatus("GetScanners", status);
            return ids.Take(count).ToList();
        }

        public void ToggleViewFinder(int scannerId, bool on)
        {
            Execute(DeviceSetParameters, ScannerArgs(scannerId, "<cmdArgs><arg-xml><attrib_list><attribute><id>" + ViewfinderAttribute +
                                                                "</id><datatype>B</datatype><value>" + (on ? 1 : 0) +
                                                                "</value></attribute></attrib_list></arg-xml></cmdArgs>"));
        }

        public void BeginImageCapture(int scannerId)
        {
            Execute(DeviceCaptureImage, ScannerArgs(scannerId, ""));
        }

        public void ToggleScannerAim(int scannerId, bool on)
        {
            Execute(on ? DeviceAimOn : DeviceAimOff, ScannerArgs(scannerId, ""));
        }

        public void BeepScanner(int scannerId)
        {
            Execute(SetAction, ScannerArgs(scannerId, "<cmdArgs><arg-int>" + BeepCode + "</arg-int></cmdArgs>"));
        }

        public void PullTrigger(int scannerId)
        {
            Execute(DevicePullTrigger, ScannerArgs(scannerId, ""));
        }

        /// <summary>
        /// The first scannerID element wherever it stands, as PnP events nest it inside arg-xml.
        /// </summary>
        public int GetScannerId(string scannerData)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(scannerData);
            return Convert.ToInt32(doc.GetElementsByTagName("scannerID").Item(0).InnerText);
        }

        private static string ScannerArgs(int scannerId, string cmdArgs)
        {
            return "<inArgs><scannerID>" + scannerId + "</scannerID>" + cmdArgs + "</inArgs>";
        }

        private void Execute(int opcode, string inXml)
        {
            string outXml;
            int status;
            Scanner.ExecCommand(opcode, ref inXml, out outXml, out status);
            CheckStatus("Opcode " + opcode, status);
        }

        private static void CheckStatus(string call, int status)
        {
            if (status != 0)
                throw new InvalidOperationException(call + " failed with CoreScanner status " + status);
        }
    }
}
