/*
 * Runs the hub end to end over HTTP on a loopback port, with the SignalR .NET client and plain web
 * requests. All four tests share the fixture's scanner folder and the machine's driver registry
 * key, so a test that changes either one restores it before it ends. Callbacks arrive on client
 * threads and are collected in a BlockingCollection, and each batch is sorted before it is
 * compared, since the order of arrival is not fixed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Syvilor.WebDocuScan.InteropScanner.Objects;
using Xunit;

namespace Syvilor.WebDocuScan.Tests
{
    /// <summary>
    /// The hub served by Startup, found by WebApp.Start as the service finds it, on a loopback port.
    /// </summary>
    public class HubServer : IDisposable
    {
        private readonly IDisposable _server;

        public HubServer()
        {
            // The hub's driver connects once, to the scanner folder of its first call.
            Scanners = TestMachine.Scanners(1);
            // Binding port 0 lets the OS choose a free loopback port; the listener is then stopped
            // so that WebApp.Start can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            _server = WebApp.Start(Url);
        }

        public string Scanners { get; private set; }
        public string Url { get; private set; }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one HubServer for all tests in this class and dispose it
    /// after the last test, so the tests share one server and one scanner folder.
    /// </summary>
    public class HubTests : IClassFixture<HubServer>
    {
        private readonly HubServer _server;

        public HubTests(HubServer server)
        {
            _server = server;
        }

        [Fact]
        public async Task ServesEachCallAndSendsTheCaptureToItsCaller()
        {
            using (var connection = new HubConnection(_server.Url))
            {
                var hub = connection.CreateHubProxy("ScannerService");
                var received = new BlockingCollection<string>();
                hub.On<JObject>("OnViewfinderImageData", image => received.Add("viewfinder " + image["Width"]));
                hub.On<JObject>("OnImageCaptured", image => received.Add("image " + image["Width"] + "x" + image["Height"] + " " +
                                                                        image["Format"] + " " + ((string)image["DataURL"]).Substring(0, 22)));
                hub.On<ScannerEvent>("OnScannerEvent", scannerEvent => received.Add("event " + scannerEvent));
                await connection.Start();

                Assert.Equal("hi hi", await hub.Invoke<string>("Echo", "hi"));
                Assert.Equal("1.2.0", await hub.Invoke<string>("GetDocuScanVersion"));
                Assert.Equal(new List<int> { 1 }, await hub.Invoke<List<int>>("GetScannerList"));
                await hub.Invoke("ActivateScannerAim", 1);
                await hub.Invoke("DeactivateScannerAim", 1);
                await hub.Invoke("BeepScannerById", 1);
                // With the viewfinder on, this capture brings a viewfinder frame and an ImageMode
                // event; the trigger pull then delivers the image and a BarcodeMode event, four
                // callbacks in all.
                await hub.Invoke("CaptureImage", 1, ImgFormat.PNG, true);
                await hub.Invoke("PullTrigger", 1);

                var callbacks = new[] { TestMachine.Take(received), TestMachine.Take(received), TestMachine.Take(received), TestMachine.Take(received) }.OrderBy(x => x);
                Assert.Equal(new[] { "event BarcodeMode", "event ImageMode", "image 101x51 0 data:image/png;base64,", "viewfinder 101" }, callbacks);
            }
        }

        [Fact]
        public async Task TellsEveryClientWhenAScannerIsAttachedOrDetached()
        {
            using (var first = new HubConnection(_server.Url))
            using (var second = new HubConnection(_server.Url))
            {
                var received = new BlockingCollection<string>();
                var hub = first.CreateHubProxy("ScannerService");
                hub.On("OnScannerListChanged", () => received.Add("first"));
                second.CreateHubProxy("ScannerService").On("OnScannerListChanged", () => received.Add("second"));
                await first.Start();
                await second.Start();
                // A completed round trip shows that the hub is serving before the folder changes
                // and the broadcast goes out.
                await hub.Invoke<string>("Echo", "connect");

                // A new picture file for id 2 makes the simulated driver report an attach, and
                // both clients must get OnScannerListChanged, not just the one that made a call.
                TestMachine.AddScanner(_server.Scanners, 2);
                Assert.Equal(new[] { "first", "second" }, new[] { TestMachine.Take(received), TestMachine.Take(received) }.OrderBy(x => x));
                // The detach must also reach both clients, and deleting the file leaves the shared
                // folder with only scanner 1 again.
                File.Delete(Path.Combine(_server.Scanners, "2.png"));
                Assert.Equal(new[] { "first", "second" }, new[] { TestMachine.Take(received), TestMachine.Take(received) }.OrderBy(x => x));
            }
        }

        [Fact]
        public void AnswersCrossSiteRequestsOnlyFromTheListedPagesAndNoJsonp()
        {
            using (var client = new WebClient())
            {
                var negotiate = _server.Url + "signalr/negotiate?clientProtocol=2.1";
                client.Headers["Origin"] = "http://page.example";
                client.DownloadString(negotiate);
                Assert.Equal("http://page.example", client.ResponseHeaders["Access-Control-Allow-Origin"]);
                client.Headers["Origin"] = "http://other.example";
                client.DownloadString(negotiate);
                Assert.Null(client.ResponseHeaders["Access-Control-Allow-Origin"]);
                // A callback parameter asks for JSONP, which the hub refuses with 403 Forbidden.
                var jsonp = Assert.Throws<WebException>(() => client.DownloadString(negotiate + "&callback=page"));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)jsonp.Response).StatusCode);
            }
        }

        [Fact]
        public async Task RefusesEveryCallWhileTheDriverIsNotInstalled()
        {
            // Deleting under HKEY_LOCAL_MACHINE needs administrator rights; while the key is
            // missing, every hub call is expected to fail with error 1000.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(TestMachine.DriverKey);
            try
            {
                using (var connection = new HubConnection(_server.Url))
                {
                    var hub = connection.CreateHubProxy("ScannerService");
                    await connection.Start();
                    var error = await Assert.ThrowsAsync<HubException>(() => hub.Invoke<string>("Echo", "hi"));
                    Assert.Equal("Error 1000: Scanner drivers are not installed", error.Message);
                }
            }
            finally
            {
                // An empty key is enough to restore availability, because CheckDriverAvailability
                // only tests that the key exists.
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(TestMachine.DriverKey).Close();
            }
        }
    }
}
