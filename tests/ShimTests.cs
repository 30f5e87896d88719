/*
 * Runs the InstallShield shim executable under mono against a scratch registry and fake installer
 * scripts, and checks both the code it prints and its exit status. Folder builds a working
 * directory of shell scripts, each of which creates the driver key under the registry path and
 * exits 7. Run starts the shim in that directory with MONO_REGISTRY_PATH set to _registry. The
 * single test builds up the registry step by step, so each run sees what earlier steps wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Syvilor.WebDocuScan.Tests
{
    public class ShimTests
    {
        /// <summary>
        /// The folder is new for each test class instance and reaches the shim only through its
        /// environment, so the shim doesn't read the test process's registry.
        /// </summary>
        private readonly string _registry = TestMachine.NewFolder();

        private string Folder(params string[] installers)
        {
            var folder = TestMachine.NewFolder();
            foreach (var name in installers)
            {
                var path = Path.Combine(folder, name);
                // Every installer script does the same thing whatever its name, so only the file
                // names decide which result the shim gives.
                TestMachine.Script(path, "mkdir -p \"$MONO_REGISTRY_PATH/LocalMachine/software/motorola/motorola scanners/corescanner\"\nexit 7");
            }
            return folder;
        }

        private string Run(string folder)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Syvilor.WebDocuScan.InstallShield.Shim.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = _registry;
            using (var p = Process.Start(info))
            {
                // As a setup program runs it: the input is redirected and nothing is typed.
                Assert.True(p.WaitForExit(10000));
                var output = p.StandardOutput.ReadToEnd().Trim();
                // The exit status keeps only the low byte of the returned code.
                Assert.Equal(int.Parse(output) & 0xFF, p.ExitCode & 0xFF);
                return output;
            }
        }

        [Fact]
        public void InstallsTheDriverOnceAndReportsMissingOrAmbiguousInstallers()
        {
            // The scratch registry has no environment key yet, and the shim prints -10001.
            Assert.Equal("-10001", Run(Folder()));
            var environment = Path.Combine(_registry, "LocalMachine/system/currentcontrolset/control/session manager/environment");
            Directory.CreateDirectory(environment);
            File.WriteAllText(Path.Combine(environment, "values.xml"), "<values><value name=\"OTHER\" type=\"string\">1</value></values>");
            // The key now exists but has no PROCESSOR_ARCHITECTURE value, which gives -10002.
            Assert.Equal("-10002", Run(Folder()));
            File.WriteAllText(Path.Combine(environment, "values.xml"), "<values><value name=\"PROCESSOR_ARCHITECTURE\" type=\"string\">AMD64</value></values>");

            // With AMD64 set, a folder holding only an x86 script gives -10004, and a folder with
            // both an x64 and a 64bit script gives -10003.
            Assert.Equal("-10004", Run(Folder("driver-x86.sh")));
            Assert.Equal("-10003", Run(Folder("driver-x64.sh", "driver-64bit.sh")));
            var folder = Folder("driver-x64.sh", "driver-x86.sh");
            // The first run prints the x64 script's exit code 7. That script has created the
            // driver key, so the second run over the same folder prints 0.
            Assert.Equal("7", Run(folder));
            Assert.Equal("0", Run(folder));
        }
    }
}
