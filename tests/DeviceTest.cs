/*
 * Sets up a BluetoothCaptureDevice for each test: loads the settings file copied beside the test
 * binaries, plugs in SS1Dongle, wipes the hot and alert folders, and records every event as a
 * short string in _events so tests can compare the exact sequence. Dispose stops the server,
 * unplugs the dongle and deletes the per-test phone folder, so each test starts from the same
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SS1BLUETOOTHCOMMONAPILib;
using Velneto.RetailPlatform.BluetoothCapture;
using Velneto.RetailPlatform.Config;
using Xunit;

// Cfg, the dongle and the PnP table are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velneto.RetailPlatform.BluetoothCapture.Tests
{
    /// <summary>
    /// A device as the host sets it up: the shipped settings loaded, the stand-in dongle plugged in,
    /// DeviceName set, every event written down in the order raised.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected const string Manufacturer = "Test Radio Ltd";
        /// <summary>
        /// Passed as the third argument to Plug; with it InitDevice reports a model name, while an
        /// unmapped ID makes it report the raw first ID instead.
        /// </summary>
        protected const string MappedHardwareID = @"USB\VID_0A12&PID_0001&REV_0134";
        protected const string HotFolder = @"X:\BT";
        /// <summary>
        /// A relative path, so alerts land under the current directory.
        /// </summary>
        protected const string AlertFolder = "RBMAlerts";

        protected readonly BluetoothCaptureDevice _device = new BluetoothCaptureDevice { DeviceName = "Bluetooth" };
        protected readonly List<string> _events = new List<string>();
        /// <summary>
        /// A fresh temporary folder for each test instance holds the files the phone sends.
        /// </summary>
        protected readonly string _phoneFolder = Directory.CreateTempSubdirectory("phone").FullName;

        protected DeviceTest()
        {
            Cfg.Load(Path.Combine(AppContext.BaseDirectory, "BluetoothCaptureDevice.ini"));
            SS1Dongle.Plug(Manufacturer, @"USB\VID_0A12&PID_0001", MappedHardwareID);
            foreach (string folder in new[] { HotFolder, AlertFolder })
            {
                // Deleted so that files or alerts left by an earlier test can neither satisfy nor
                // break this test's assertions.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }

            _device.InitData += data => _events.Add("InitData " + data);
            // Only file names are recorded, so assertions do not depend on the hot folder path.
            _device.SourcesFound += (mediaType, mediaFormat, files) => _events.Add("SourcesFound " + mediaType + " " + string.Join(",", files.ConvertAll(Path.GetFileName)));
            _device.WirelessObjectReceiveRequest += (type, name) => _events.Add("Request " + name);
            _device.WirelessObjectReceiveProgressUpdate += (type, name, done, length) => _events.Add("Progress " + name + " " + done + "/" + length);
            _device.WirelessObjectReceiveComplete += (type, name) => _events.Add("Complete " + name);
            _device.WirelessObjectError += (type, error, message) => _events.Add("Error " + error);
            _device.GeneralInquiryComplete += (count, handles, status) => _events.Add("InquiryComplete " + count + " " + string.Join(",", handles));
            _device.NameDiscoveryCompleteString += (name, handle, status) => _events.Add("Name " + name + " " + handle);
            _device.InquiryCancelled += status => _events.Add("Cancelled " + status);
        }

        public void Dispose()
        {
            // Stopping the server ends any open session, which is when its end alert is written.
            _device.StopServer();
            SS1Dongle.Unplug();
            Directory.Delete(_phoneFolder, true);
        }

        /// <summary>A file of the given size on the phone, to send.</summary>
        protected string PhoneFile(string name, int size = 10)
        {
            string path = Path.Combine(_phoneFolder, name);
            // Zero-filled; only the size matters, since it drives the progress counts.
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        protected static string InHotFolder(string name)
        {
            return Path.Combine(HotFolder, name);
        }
    }
}
