/*
 * Drives the scanner service and its lower layers directly against the simulated driver, with most
 * tests first preparing their own scanner folder. Connected asserts that the driver key exists and
 * that the connection opens. Output redirects the process-wide Console.Out around one action to
 * read what was logged. Started runs a call that may block on its own thread, so a Join timeout
 * can tell a waiting call from a finished one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Syvilor.WebDocuScan.InteropScanner.Interfaces;
using Syvilor.WebDocuScan.InteropScanner.Objects;
using Syvilor.WebDocuScan.InteropScanner.Services;
using Xunit;

namespace Syvilor.WebDocuScan.Tests
{
    public class ScannerTests
    {
        private static DocuScanService Connected()
        {
            var service = new DocuScanService();
            Assert.True(service.CheckDriverAvailability());
            service.Connect();
            Assert.True(service.IsConnected);
            return service;
        }

        private static string Output(Action action)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Console.Out is restored in finally, so an action that throws does not leave later
            // output redirected.
            try { action(); }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }

        private static Thread Started(ThreadStart action)
        {
            var thread = new Thread(action);
            thread.Start();
            return thread;
        }

        [Fact]
        public void CapturesTheImageInTheAskedFormatWithViewfinderAndModeEvents()
        {
            TestMachine.Scanners(1, 2);
            var service = Connected();
            Assert.Equal(new List<int> { 1, 2 }, service.GetScannerList());
            var images = new List<ICapturedImage>();
            var frames = new List<string>();
            var events = new List<ScannerEvent>();
            service.OnImageCaptured += (guid, id, image) => { Assert.Equal("page", guid); Assert.Equal(2, id); images.Add(image); };
            // Each frame is recorded as guid, id and the first 22 characters of its data URL,
            // which are exactly "data:image/jpeg;base64".
            service.OnViewfinderImageDataReceived += (guid, id, image) => frames.Add(guid + id + image.DataURL.Substring(0, 22));
            service.OnScannerEvent += (guid, id, evt) => events.Add(evt);

            service.CaptureImage("page", 2, ImgFormat.BMP, true);
            service.PullTrigger(2);

            // The viewfinder frame is JPEG, while the captured image checked below is the BMP that
            // was asked for.
            Assert.Equal(new[] { "page2data:image/jpeg;base64" }, frames);
            // ImageMode comes from the capture command, then BarcodeMode from the trigger pull
            // that delivers the image.
            Assert.Equal(new List<ScannerEvent> { ScannerEvent.ImageMode, ScannerEvent.BarcodeMode }, events);
            var captured = Assert.Single(images);
            Assert.Equal(ImgFormat.BMP, captured.Format);
            Assert.Equal(102, captured.Width);
            Assert.Equal(52, captured.Height);
            Assert.Equal("data:image/bmp;base64," + captured.Base64Data, captured.DataURL);
            // Every BMP file starts with the bytes "BM", so this checks that the data itself is a
            // bitmap, not only the reported format.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(captured.Base64Data), 0, 2));
        }

        [Fact]
        public void ReportsScannersAttachedAndDetached()
        {
            var folder = TestMachine.Scanners(1);
            var service = Connected();
            var changes = new BlockingCollection<string>();
            service.OnScannerConnected += id => changes.Add("attached " + id);
            service.OnScannerDisconnected += id => changes.Add("detached " + id);

            TestMachine.AddScanner(folder, 5);
            // The wait covers the simulated driver's 500 ms folder poll, which raises the event on
            // its own thread.
            Assert.Equal("attached 5", TestMachine.Take(changes));
            File.Delete(Path.Combine(folder, "1.png"));
            Assert.Equal("detached 1", TestMachine.Take(changes));
            Assert.Equal(new List<int> { 5 }, service.GetScannerList());
        }

        [Fact]
        public void LogsADecodedBarcodeWithItsSymbology()
        {
            var folder = TestMachine.Scanners(3);
            // Code 28 is "QR Code" in Definitions; the simulated driver sends Hello as hex bytes,
            // and the log line must show the text decoded.
            File.WriteAllText(Path.Combine(folder, "3.txt"), "28 Hello");
            var service = Connected();
            Assert.Contains("Scanner 3 - QR Code: Hello", Output(() => service.PullTrigger(3)));
        }

        [Fact]
        public void StaysDisconnectedWhenTheDriverCannotOpen()
        {
            // A missing folder makes the simulated driver's Open fail with status 1; Connect is
            // expected not to throw and to leave the service disconnected.
            Environment.SetEnvironmentVariable("CORESCANNER_DEVICES", Path.Combine(TestMachine.NewFolder(), "missing"));
            var service = new DocuScanService();
            service.Connect();
            Assert.False(service.IsConnected);
        }

        [Fact]
        public void HoldsOneCaptureAtATimeUntilADetachItsImageOrAFailedStart()
        {
            var folder = TestMachine.Scanners(1, 2);
            var service = Connected();

            // A capture that can't start, on a scanner not attached, doesn't keep the slot.
            Assert.Throws<InvalidOperationException>(() => service.CaptureImage("gone", 9, ImgFormat.PNG, false));
            // The first capture keeps the slot after it returns, yet a repeat by the same caller
            // on the same scanner is not blocked.
            Assert.True(Started(() => service.CaptureImage("first", 1, ImgFormat.PNG, false)).Join(2000));
            Assert.True(Started(() => service.CaptureImage("first", 1, ImgFormat.PNG, false)).Join(2000));
            var second = Started(() => service.CaptureImage("second", 2, ImgFormat.PNG, false));
            // Another caller waits while scanner 1's capture holds the slot, and detaching scanner
            // 1 frees the slot.
            Assert.False(second.Join(500));
            File.Delete(Path.Combine(folder, "1.png"));
            Assert.True(second.Join(10000));

            var third = Started(() => service.CaptureImage("third", 2, ImgFormat.PNG, false));
            // Now the second caller holds the slot until PullTrigger delivers its image.
            Assert.False(third.Join(500));
            service.PullTrigger(2);
            Assert.True(third.Join(2000));
        }

        [Fact]
        public void MapsNotificationsAndDecodesHexLabels()
        {
            TestMachine.Scanners(1);
            var adapter = new CoreScannerAdapter();
            adapter.Connect();
            var handler = new ScannerEventHandlerService(adapter);
            var events = new List<ScannerEvent>();
            handler.OnScannerEvent += events.Add;
            // Notification codes 1, 2, 3, 13 and 14 map to the five modes in that order, and 4
            // falls through to Unknown.
            foreach (short code in new short[] { 1, 2, 3, 13, 14, 4 })
            {
                var xml = "<outArgs><scannerID>1</scannerID></outArgs>";
                handler.OnScannerNotificationEvent(code, ref xml);
            }
            Assert.Equal(new List<ScannerEvent> { ScannerEvent.BarcodeMode, ScannerEvent.ImageMode, ScannerEvent.VideoMode,
                                 ScannerEvent.DeviceEnabledMode, ScannerEvent.DeviceDisabledMode, ScannerEvent.Unknown }, events);

            // The label has a doubled and a trailing space; 0x41 and 0x62 are the ASCII codes of A
            // and b, and datatype 99 is not in the symbology table.
            var barcode = "<outArgs><scannerID>1</scannerID><arg-xml><scandata><datatype>99</datatype><datalabel>0x41  0x62 </datalabel></scandata></arg-xml></outArgs>";
            Assert.Contains("Scanner 1 - Unknown: Ab", Output(() => handler.OnBarcodeEvent(1, ref barcode)));
        }

        [Fact]
        public void ParsesParameterDefinitionsAndFormatsSignedValues()
        {
            // The param_ prefix is dropped and the fields are trimmed; with a PVT_BYTE range that
            // starts at -128, the raw 255 reads as the signed byte -1.
            var signedByte = new ParamDefs(new[] { "param_Volume ", "140", "PCT_MISC", "PVT_BYTE", "-128", "127", " Beeper volume ", " low,high " });
            Assert.Equal("Volume", signedByte.Name);
            Assert.Equal("Beeper volume", signedByte.Descr);
            Assert.Equal("low,high", signedByte.Enums);
            Assert.Equal("-1", signedByte.ToString(255));

            // With only six fields the description is empty, and a PVT_WORD whose minimum is below
            // zero reads 65535 as -1.
            var signedWord = new ParamDefs(new[] { "Offset", "2", "PCT_CODEOPT", "PVT_WORD", "-1", "10" });
            Assert.Equal("Offset", signedWord.Name);
            Assert.Equal(string.Empty, signedWord.Descr);
            Assert.Equal("-1", signedWord.ToString(65535));
            // A minimum of 0 keeps the value unsigned, so 255 stays 255.
            Assert.Equal("255", new ParamDefs(new[] { "Length", "3", "PCT_CODELEN", "PVT_BYTE", "0", "255" }).ToString(255));
        }
    }
}
