using System;
using System.Diagnostics;
using System.Threading;
using Affinity.PaymentGateway.PinPad.Reader.MagTek;
using IPADLib;

namespace ReadersExample
{
    /// <summary>
    /// Does the part of the web page that creates PelreDexReadersAccess and scripts it, one job a
    /// run, chosen by the first argument.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // With no argument the job is empty, so it matches no case and falls through to the
            // usage line with exit code 2.
            string job = args.Length > 0 ? args[0] : "";
            if (job == "list")
            {
                // The list job needs no reader; it prints every USB device found, with VID, PID
                // and Version as four hex digits.
                DeviceManager manager = new DeviceManager();
                manager.CreateList();
                foreach (DeviceManager.USBDevInfo dev in manager.USBDevices)
                    Console.WriteLine("{0}\t{1:X4}\t{2:X4}\t{3:X4}\t{4}", dev.Choose, dev.VID, dev.PID, dev.Version, dev.Path);
                return 0;
            }

            // Every other job shares this reader, and any exception from a job is printed and
            // turns into exit code 1.
            PelreDexReadersAccess reader = new PelreDexReadersAccess();
            try
            {
                switch (job)
                {
                    case "pin":
                        return Read(reader, reader.ReadPin, reader.GetPinReadStatus, reader.GetPin);
                    case "pan":
                        return Read(reader, reader.ReadPan, reader.GetPanReadStatus, reader.GetPan);
                    case "ports":
                        Console.WriteLine(reader.GetAvailablePort());
                        return 0;
                    case "bt90":
                        // The bt90 job needs the PORT argument in args[1].
                        Console.WriteLine("IsBT90DeviceReady: " + reader.IsBT90DeviceReady(args[1]));
                        Console.WriteLine(reader.GetDataFromBT90(args[1]));
                        return 0;
                    case "check":
                        reader.OpenExcellaAndProcessCheck();
                        Console.WriteLine("IsExcellaReady: " + reader.IsExcellaReady);
                        // When the scanner is not ready, no MICR line or image is read and
                        // CloseExcella is not called.
                        if (!reader.IsExcellaReady)
                            return 1;
                        Console.WriteLine("DeviceName: " + reader.DeviceName);
                        Console.WriteLine("MICR: " + reader.GetMICRFromExcella(null));
                        Console.WriteLine("Front: " + reader.GetFrontImageSize() + " bytes " + reader.GetFrontImage());
                        Console.WriteLine("Back: " + reader.GetBackImageSize() + " bytes " + reader.GetBackImage());
                        reader.CloseExcella();
                        return 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            Console.Error.WriteLine("usage: ReadersExample list|pin|pan|ports|bt90 PORT|check");
            return 2;
        }

        static int Read(PelreDexReadersAccess reader, Action read, Func<string> status, Func<string> value)
        {
            Console.WriteLine("IsIPadAvaialable: " + reader.IsIPadAvaialable());
            reader.Open();
            read();
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms until the status leaves "Reading" or 30 s pass; a read still
            // running then returns 1.
            while (status() == "Reading" && watch.ElapsedMilliseconds < 30000)
                Thread.Sleep(100);
            Console.WriteLine(status());
            Console.WriteLine(value());
            reader.Close();
            // Exit code 0 only when the final status is "Success".
            return status() == "Success" ? 0 : 1;
        }
    }
}
