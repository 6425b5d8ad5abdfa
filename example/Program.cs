// The start: a console host doing the part of the platform's device manager, which is not in the
// repository. It loads the settings, plugs in the stand-in dongle, loads the Bluetooth capture
// device and calls one of its entry points for each command read from standard input.
using System;
using System.IO;
using SS1BLUETOOTHCOMMONAPILib;
using Velneto.RetailPlatform.BluetoothCapture;
using Velneto.RetailPlatform.Config;

namespace Velneto.RetailPlatform.Example
{
    /// <summary>
    /// Reads commands from standard input, one per line, until end of input or "quit", and prints
    /// each command with its result, or "done" when the command gives none.
    /// </summary>
    public static class Program
    {
        // The status the stand-in phone's link reports when it is lost.
        private const int LINK_LOST = 1;

        public static void Main(string[] args)
        {
            // The settings path can be given as the first argument. Without one,
            // BluetoothCaptureDevice.ini beside the program is used. A malformed settings file
            // throws here, outside the command loop, so the program ends before any command is
            // read.
            Cfg.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BluetoothCaptureDevice.ini"));
            // The dongle is plugged in before any command runs. This puts its PnP row in place
            // before init, and Initialize on the stack fails while no dongle is plugged in.
            SS1Dongle.Plug("Example Radio Co", @"USB\VID_0A12&PID_0001&REV_0134");

            // With DeviceName "Bluetooth", the device reads its settings from
            // DeviceManagerPrivate\Bluetooth and DeviceManagerValues\Bluetooth.
            BluetoothCaptureDevice device = new BluetoothCaptureDevice { DeviceName = "Bluetooth" };
            IBluetoothCaptureDevice bluetooth = device;
            device.InitData += data => Console.WriteLine("InitData {0}", data);
            // mediaFormat can arrive null when the device's validation is off, so it is printed as
            // "(no format)".
            device.SourcesFound += (mediaType, mediaFormat, files) => Console.WriteLine("SourcesFound {0} {1} {2}", mediaType, mediaFormat ?? "(no format)", string.Join(" ", files));
            device.WirelessObjectReceiveRequest += (type, name) => Console.WriteLine("WirelessObjectReceiveRequest {0} {1}", type, name);
            device.WirelessObjectReceiveProgressUpdate += (type, name, done, length) => Console.WriteLine("WirelessObjectReceiveProgressUpdate {0} {1} {2}/{3}", type, name, done, length);
            device.WirelessObjectReceiveComplete += (type, name) => Console.WriteLine("WirelessObjectReceiveComplete {0} {1}", type, name);
            device.WirelessObjectError += (type, error, message) => Console.WriteLine("WirelessObjectError {0} {1} {2}", type, error, message);
            bluetooth.GeneralInquiryComplete += (count, handles, status) => Console.WriteLine("GeneralInquiryComplete {0} [{1}] {2}", count, string.Join(",", handles), status);
            bluetooth.NameDiscoveryCompleteString += (name, handle, status) => Console.WriteLine("NameDiscoveryCompleteString {0} {1} {2}", name, handle, status);
            bluetooth.InquiryCancelled += status => Console.WriteLine("InquiryCancelled {0}", status);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The line splits only at its first space, so an argument may contain spaces. For
                // example, "push C:\my pics\a.jpg" gives the command "push" and the argument
                // "C:\my pics\a.jpg". A blank line gives the command "".
                string[] words = line.Trim().Split(' ', 2);
                string command = words[0];
                string argument = words.Length > 1 ? words[1].Trim() : "";
                // A command that leaves result null is reported as "done".
                object result = null;
                try
                {
                    switch (command)
                    {
                        // continue skips the result line, so a blank line prints nothing.
                        case "": continue;
                        case "quit": return;
                        // The bool result of InitDevice is joined to the health text, giving for
                        // example "True (ErrorCode Ok, healthy True)".
                        case "init": result = device.InitDevice() + Health(device); break;
                        case "reset": device.ResetDevice(); result = "done" + Health(device); break;
                        case "mediatype": result = device.GetMediaType(); break;
                        case "start": bluetooth.StartServer(); break;
                        case "stop": bluetooth.StopServer(); break;
                        case "push": result = SS1Dongle.Push(argument); break;
                        case "put": result = SS1Dongle.Put(argument); break;
                        // drop writes half the file's bytes, then reports a disconnect with status
                        // LINK_LOST. It always prints False, because a dropped transfer never
                        // counts as taken in whole.
                        case "drop": result = SS1Dongle.Drop(argument, LINK_LOST); break;
                        case "check": bluetooth.CheckForImages(); break;
                        case "hasmedia": result = bluetooth.CheckForWirelessInputMedia(); break;
                        case "cleanup": bluetooth.CleanUpDirectory(); break;
                        case "name": bluetooth.SetKioskBluetoothName(argument); break;
                        case "folder": bluetooth.SetKioskBluetoothImageFolder(argument); break;
                        // Phone handles start above the sending phone's link handle, so the first
                        // "nearby" prints "handle 2" and the next prints "handle 3".
                        case "nearby": result = "handle " + SS1Dongle.PutInRange(argument); break;
                        case "inquiry": result = bluetooth.PerformGeneralInquiry(); break;
                        case "names": result = bluetooth.NameDiscovery(); break;
                        case "cancel": bluetooth.CancelInquiry(); break;
                        case "security": result = bluetooth.SetSecurityMode(); break;
                        // Unplugging also clears every phone in range, so a later inquiry, push or
                        // put finds no ready stack.
                        case "unplug": SS1Dongle.Unplug(); break;
                        case "info":
                            // A non-numeric argument makes int.Parse throw, and the catch below
                            // reports it as the result. The class of device is discarded.
                            bool found = bluetooth.GetBTDeviceInfo(int.Parse(argument), out DeviceClass _, out int handle);
                            result = found + " handle " + handle;
                            break;
                        default:
                            // An unknown command is echoed, and continue skips the result line.
                            Console.WriteLine("Unknown command: {0}", line);
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a command becomes its result text, so one failing command
                    // does not end the loop.
                    result = "error: " + ex.Message;
                }
                Console.WriteLine("{0} -> {1}", command, result ?? "done");
            }
        }

        /// <summary>
        /// Gives the text appended after init and reset, for example " (ErrorCode NotFound, healthy
        /// False)".
        /// </summary>
        private static string Health(BluetoothCaptureDevice device)
        {
            return string.Format(" (ErrorCode {0}, healthy {1})", device.ErrorCode, device.DeviceHealthy);
        }
    }
}
