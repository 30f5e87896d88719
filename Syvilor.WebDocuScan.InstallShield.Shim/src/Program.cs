/*
 * Installs a scanner driver package only when its registry key is missing. It reads the processor
 * architecture from the machine environment and checks for the install key in the matching
 * registry view. If the key is absent, it runs the one installer file in the current directory
 * whose name marks that architecture and returns the installer's exit code. Negative codes mark
 * each failed precondition, and 1000 marks any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Syvilor.WebDocuScan.InstallShield.Shim
{
    class Program
    {
        static int Main()
        {
            int r = Install();
            Console.WriteLine(r);
            // At a console this waits for Enter before the exit code is returned; a setup program
            // that redirects the input gets the code at once.
            if (!Console.IsInputRedirected)
                Console.ReadLine();
            return r;
        }

        static int Install()
        {
            try
            {
                using (RegistryKey environment = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                {
                    if (environment == null)
                        return -10001;

                    string architecture = environment.GetValue("PROCESSOR_ARCHITECTURE") as string;
                    if (architecture == null)
                        return -10002;

                    var files = Directory.GetFiles(Directory.GetCurrentDirectory());
                    RegistryKey subkey;
                    List<string> subfiles;
                    // Any architecture string containing "86", such as x86, takes this branch;
                    // values like AMD64 or ARM64 take the 64-bit one.
                    if (architecture.IndexOf("86", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        subkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Motorola\Motorola Scanners\CoreScanner");
                        // GetFiles returns full paths, so the markers match anywhere in the path,
                        // directory names included.
                        subfiles = files.Where(x => x.IndexOf("32bit", StringComparison.OrdinalIgnoreCase) >= 0 || x.IndexOf("x86", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    }
                    else
                    {
                        // Opening the 64-bit view explicitly keeps a 32-bit process from being
                        // redirected to the 32-bit registry node.
                        using (var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                            subkey = hklm64.OpenSubKey(@"SOFTWARE\Motorola\Motorola Scanners\CoreScanner");
                        subfiles = files.Where(x => x.IndexOf("64bit", StringComparison.OrdinalIgnoreCase) >= 0 || x.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    }
                    // An existing key means the package is already installed, so 0 is returned
                    // without running anything.
                    if (subkey != null)
                    {
                        subkey.Close();
                        return 0;
                    }
                    // Two or more matching files are ambiguous, so nothing is run.
                    if (subfiles.Count > 1)
                        return -10003;
                    string file = subfiles.FirstOrDefault();
                    if (file == null)
                        return -10004;

                    // The file name is already rooted, so Path.Combine returns it unchanged.
                    string path = Path.Combine(Directory.GetCurrentDirectory(), file);
                    var p = new System.Diagnostics.Process
                    {
                        StartInfo = { FileName = path }
                    };
                    p.Start();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch
            {
            }
            // Reached only when an exception was swallowed above.
            return 1000;
        }
    }
}
