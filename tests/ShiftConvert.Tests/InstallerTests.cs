/*
 * Loads the setup program beside the test assembly as an assembly only to reach its embedded
 * payload.zip. It then checks that the archive's entry names include the program, the uninstaller
 * and NAudio's WinMM library.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ShiftConvert.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void PayloadHoldsTheProgramAndTheUninstaller()
        {
            var setup = Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShiftConvertSetup.exe"));
            using (var zip = new ZipArchive(setup.GetManifestResourceStream("payload.zip")))
            {
                var names = zip.Entries.Select(e => e.FullName).ToArray();
                Assert.Contains("ShiftConvert.exe", names);
                Assert.Contains("Uninstall.exe", names);
                Assert.Contains("NAudio.WinMM.dll", names);
            }
        }
    }
}
