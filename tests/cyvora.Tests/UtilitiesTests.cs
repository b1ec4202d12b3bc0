/*
 * Checks the utility helpers with fixed inputs: the CRC-16 against a known check value and its
 * zero residue, the MD5 helper's hex output and case handling, the temp-file and application-data
 * paths, and URL opening through a fake xdg-open placed first on PATH. The URL test changes the
 * process-wide PATH and restores it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using cyvora.Utilities;
using Xunit;

namespace cyvora.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void Crc16Ccitt()
        {
            var crc = cyvora.Utilities.Crc16Ccitt.Instance;
            var data = Encoding.ASCII.GetBytes("123456789");
            // 0x29B1 is the well-known CRC-16/CCITT-FALSE check value for the ASCII digits 1 to 9.
            // ComputeChecksumBytes gives it high byte first.
            Assert.Equal(0x29B1, crc.ComputeChecksum(data));
            Assert.Equal(new byte[] { 0x29, 0xB1 }, crc.ComputeChecksumBytes(data));
            // Appending the checksum high byte first makes the CRC over the whole run 0. The
            // simulator's bootloader relies on this property to accept a frame.
            Assert.Equal(0, crc.ComputeChecksum(data.Concat(crc.ComputeChecksumBytes(data)).ToArray()));
            // The offset/count overload over bytes 3..5 ("456") must equal the CRC of that copied
            // slice.
            Assert.Equal(crc.ComputeChecksum(data.Skip(3).Take(3).ToArray()), crc.ComputeChecksum(data, 3, 3));
        }

        [Fact]
        public void MD5Hasher()
        {
            var md5 = cyvora.Utilities.MD5Hasher.Instance;
            // Output is expected in lowercase hex. Verification accepts the uppercase form of the
            // same digest and rejects a different input.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", md5.GetMd5Hash("abc"));
            Assert.True(md5.VerifyMd5Hash("abc", "900150983CD24FB0D6963F7D28E17F72"));
            Assert.False(md5.VerifyMd5Hash("abd", "900150983cd24fb0d6963f7d28e17f72"));
        }

        [Fact]
        public void Paths()
        {
            var path = HelperFunctions.getTmpfilePathForHtmlResource("<p>no device</p>");
            Assert.Equal("<p>no device</p>", File.ReadAllText(path));

            // The application-data path is the program's folder under the user's ApplicationData,
            // and resources sit in its Resources subfolder.
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cyvora");
            Assert.Equal(appData, HelperFunctions.getApplicationDataPath());
            Assert.Equal(Path.Combine(appData, "Resources", "error.html"), HelperFunctions.getResourcePathFromApplicationData("error.html"));
        }

        [Fact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
        public void OpenUrlHandsTheUrlToTheDesktopOpener()
        {
            var bin = Directory.CreateTempSubdirectory("cyvora-opener").FullName;
            var record = Path.Combine(bin, "opened");
            var opener = Path.Combine(bin, "xdg-open");
            // The fake opener writes its first argument to a side file and renames it into place,
            // so the record is complete the moment the polling loop sees it.
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > " + record + ".new && mv " + record + ".new " + record + "\n");
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                Assert.True(HelperFunctions.openURL("https://example.org/help"));
                // The opener may still be running after openURL returns, so this polls up to 50 ×
                // 100 ms = 5 s.
                for (var i = 0; i < 50 && !File.Exists(record); i++)
                    Thread.Sleep(100);
                Assert.Equal("https://example.org/help\n", File.ReadAllText(record));

                // PATH now names only a directory that does not exist, so no opener can be found
                // and openURL is expected to return false.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(bin, "empty"));
                Assert.False(HelperFunctions.openURL("https://example.org/help"));
            }
            finally
            {
                // PATH is process-wide, so restoring it here keeps other tests unaffected even
                // when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }
    }
}
