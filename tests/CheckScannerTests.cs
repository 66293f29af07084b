using System;
using System.IO;
using System.Text;
using Affinity.PaymentGateway.PinPad.Reader.MagTek;
using Xunit;

namespace Tests
{
    public class CheckScannerTests
    {
        /// <summary>
        /// One feeder shared by all tests; test parallelization is off for the assembly, so no two
        /// tests feed it at once.
        /// </summary>
        static readonly string feeder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "readers-tests-check")).FullName;

        /// <summary>
        /// Puts a check in the feeder of stubs/mtxmlmcr.c's scanner.
        /// </summary>
        static void Feed(string micr, string front, string back)
        {
            // The stub scanner finds its feeder through MICR_STUB_DIR; with it unset there is no
            // scanner.
            Environment.SetEnvironmentVariable("MICR_STUB_DIR", feeder);
            // Deleted first, so a null micr leaves no MICR line and the scan fails.
            File.Delete(Path.Combine(feeder, "micr.txt"));
            if (micr != null)
                File.WriteAllText(Path.Combine(feeder, "micr.txt"), micr + "\n");
            File.WriteAllText(Path.Combine(feeder, "front.tif"), front);
            File.WriteAllText(Path.Combine(feeder, "back.tif"), back);
        }

        [Fact]
        public void ScanGivesTheMICRLineAndBothImages()
        {
            PelreDexReadersAccess control = new PelreDexReadersAccess();
            // The third check has an empty front image, so size 0 and empty base64 must work too.
            foreach (string[] check in new[] { new[] { "T123456780T 1234567O 1001", "front one", "back" }, new[] { "T021000021T 99887766O 2002", "front two!", "back two" }, new[] { "T021000021T 99887766O 2003", "", "back three" } })
            {
                Feed(check[0], check[1], check[2]);
                control.OpenExcellaAndProcessCheck();
                Assert.Equal(new object[] { true, "Scanner1", check[0], check[1].Length, check[2].Length },
                             new object[] { control.IsExcellaReady, control.DeviceName, control.GetMICRFromExcella(null), control.GetFrontImageSize(), control.GetBackImageSize() });
                // Images come back as base64, and each size is the decoded byte count.
                Assert.Equal(check[1], Encoding.ASCII.GetString(Convert.FromBase64String(control.GetFrontImage())));
                Assert.Equal(check[2], Encoding.ASCII.GetString(Convert.FromBase64String(control.GetBackImage())));
                control.CloseExcella();
            }
        }

        [Fact]
        public void NoScannerIsNotReady()
        {
            Environment.SetEnvironmentVariable("MICR_STUB_DIR", null);
            PelreDexReadersAccess control = new PelreDexReadersAccess();
            control.OpenExcellaAndProcessCheck();
            Assert.False(control.IsExcellaReady);
        }

        [Fact]
        public void AFailedScanThrows()
        {
            Feed(null, "front", "back");
            PelreDexReadersAccess control = new PelreDexReadersAccess();
            // The exact message is checked, and CloseExcella still runs after the failed scan so
            // later tests can open the scanner.
            Assert.Equal("Error while scanning check.", Assert.Throws<Exception>(() => control.OpenExcellaAndProcessCheck()).Message);
            control.CloseExcella();
        }

        [Fact]
        public void CloseExcellaClosesTheScanner()
        {
            Feed("T123456780T 1234567O 1001", "front", "back");
            PelreDexReadersAccess first = new PelreDexReadersAccess();
            first.OpenExcellaAndProcessCheck();
            PelreDexReadersAccess second = new PelreDexReadersAccess();
            // While the first control holds the scanner, a second open reports not ready instead
            // of throwing.
            second.OpenExcellaAndProcessCheck();
            Assert.False(second.IsExcellaReady);
            first.CloseExcella();
            second.OpenExcellaAndProcessCheck();
            Assert.True(second.IsExcellaReady);
            second.CloseExcella();
        }
    }
}
