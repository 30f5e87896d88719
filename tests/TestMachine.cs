using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

// The tests share environment variables, the registry and the hub's driver, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syvilor.WebDocuScan.Tests
{
    /// <summary>
    /// A registry with the scanner driver installed, and scanner folders for the driver stand-in.
    /// </summary>
    internal static class TestMachine
    {
        public const string DriverKey = @"SOFTWARE\Motorola\Motorola Scanners\CoreScanner";

        static TestMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DriverKey).Close();
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void Script(string path, string commands)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + commands + "\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>Scanner n captures a picture of 100 + n by 50 + n pixels.</summary>
        public static string Scanners(params int[] ids)
        {
            var folder = NewFolder();
            foreach (var id in ids)
                AddScanner(folder, id);
            Environment.SetEnvironmentVariable("CORESCANNER_DEVICES", folder);
            return folder;
        }

        /// <summary>Waits up to ten seconds for what another thread adds.</summary>
        public static string Take(BlockingCollection<string> received)
        {
            string item;
            Assert.True(received.TryTake(out item, 10000));
            return item;
        }

        public static void AddScanner(string folder, int id)
        {
            using (var picture = new Bitmap(100 + id, 50 + id))
                picture.Save(Path.Combine(folder, id + ".png"), ImageFormat.Png);
        }
    }
}
