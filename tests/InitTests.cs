/*
 * Checks what InitDevice reports through InitData, ErrorCode and DeviceHealthy for a plugged,
 * unmapped or missing dongle and for a device name without settings. It also checks the media type
 * and the hot-folder scan done by CheckForImages.
 */
using System.IO;
using SS1BLUETOOTHCOMMONAPILib;
using Velneto.RetailPlatform.Device;
using Xunit;

namespace Velneto.RetailPlatform.BluetoothCapture.Tests
{
    public class InitTests : DeviceTest
    {
        [Fact]
        public void PluggedInDongleIsHealthyAndReportsManufacturerAndModel()
        {
            Assert.True(_device.InitDevice());

            Assert.Equal(DeviceStatusCode.Ok, _device.ErrorCode);
            Assert.True(_device.DeviceHealthy);
            // InitData fires twice: the manufacturer first, then the model mapped from the
            // hardware ID.
            Assert.Equal(new[] { "InitData " + Manufacturer, "InitData Class 1 USB Bluetooth Adapter" }, _events);
        }

        [Fact]
        public void UnmappedHardwareIDIsReportedByItsFirstID()
        {
            // Plugging again replaces the dongle plugged by the base constructor.
            SS1Dongle.Plug(Manufacturer, @"USB\VID_FFFF&PID_0001", @"USB\VID_FFFF");

            _device.InitDevice();

            Assert.Equal(new[] { "InitData " + Manufacturer, @"InitData HW ID: USB\VID_FFFF&PID_0001" }, _events);
        }

        [Fact]
        public void NoDongleIsNotFoundButInitialises()
        {
            SS1Dongle.Unplug();

            // Initialisation still succeeds; the missing dongle shows only in ErrorCode and
            // DeviceHealthy.
            Assert.True(_device.InitDevice());

            Assert.Equal(DeviceStatusCode.NotFound, _device.ErrorCode);
            Assert.False(_device.DeviceHealthy);

            // The failed check holds no stack object: stopping ends no session.
            _device.StopServer();
            Assert.False(Directory.Exists(AlertFolder));
        }

        [Fact]
        public void MissingDeviceSettingsFailInitialisation()
        {
            _device.DeviceName = "NoSuchDevice";

            // With no settings for the name, InitDevice fails before raising any event.
            Assert.False(_device.InitDevice());
            Assert.Empty(_events);
        }

        [Fact]
        public void MediaTypeComesFromSettings()
        {
            _device.InitDevice();

            Assert.Equal("Bluetooth", _device.GetMediaType());
        }

        [Fact]
        public void CheckForImagesReportsOnlyHotFolderFilesMatchingTheFilters()
        {
            _device.InitDevice();
            Directory.CreateDirectory(HotFolder);
            File.WriteAllText(InHotFolder("beach.JPG"), "");
            File.WriteAllText(InHotFolder("notes.txt"), "");
            // Drops the InitData events so that only the scan's event is compared.
            _events.Clear();

            _device.CheckForImages();

            // The upper-case .JPG is reported and the .txt is not, so the extension match ignores
            // case.
            Assert.Equal(new[] { "SourcesFound Bluetooth beach.JPG" }, _events);
        }
    }
}
