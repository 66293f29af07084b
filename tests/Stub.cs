/*
 * Stands in for the pad by writing its script to a temp file, pointing IPAD_STUB_FILE and
 * IPAD_STUB_LOG at that file and its log, and reading the log back. Every test shares one
 * directory and process-wide variables, so parallel runs are turned off.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Writes the pad file that stubs/win32.c reads and reads back the log that it writes.
    /// </summary>
    static class Stub
    {
        public const string PadPath = @"\\?\hid#vid_0801&pid_3004#7&1a2b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "readers-tests")).FullName;

        public static void Pad(params string[] lines)
        {
            // Puts the device line first so the script describes a pad; Attach alone writes only
            // the lines given.
            Attach(new[] { "device " + PadPath + " 0801 3004 0100 SN0001 IPAD" }.Concat(lines).ToArray());
        }

        public static void Attach(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(dir, "pad.txt"), lines);
            // Removing the log makes Sent return only what was logged since this call.
            File.Delete(Path.Combine(dir, "pad.log"));
            Environment.SetEnvironmentVariable("IPAD_STUB_FILE", Path.Combine(dir, "pad.txt"));
            Environment.SetEnvironmentVariable("IPAD_STUB_LOG", Path.Combine(dir, "pad.log"));
        }

        /// <summary>
        /// The feature reports that the pad received, as hex, and the notifications.
        /// </summary>
        public static string[] Sent()
        {
            string log = Path.Combine(dir, "pad.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public static string Hex(string text)
        {
            // For "AB" the bytes give "41-42", and dropping the dashes yields "4142".
            return BitConverter.ToString(Encoding.ASCII.GetBytes(text)).Replace("-", "");
        }

        public static string Text(byte[] bytes)
        {
            return bytes == null ? null : Encoding.ASCII.GetString(bytes);
        }

        public static T Next<T>(BlockingCollection<T> events)
        {
            T e;
            // Waits at most 3000 ms and fails the test with "no event" if nothing arrives.
            Assert.True(events.TryTake(out e, 3000), "no event");
            return e;
        }
    }
}
