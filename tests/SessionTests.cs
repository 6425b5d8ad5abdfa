/*
 * Runs transfers, inquiries and session alerts against a started server. Each test begins with the
 * device initialised and the server running, drives SS1Dongle to send or drop files or to put
 * devices in range, and then compares the recorded events and the contents of the hot and alert
 * folders. The two transfer theories run once through Push and once through Put.
 */
using System;
using System.IO;
using System.Linq;
using SS1BLUETOOTHCOMMONAPILib;
using Xunit;

namespace Velneto.RetailPlatform.BluetoothCapture.Tests
{
    public class SessionTests : DeviceTest
    {
        public SessionTests()
        {
            _device.InitDevice();
            _device.StartServer();
            // Clears the InitData events so each test compares only its own.
            _events.Clear();
        }

        private static bool Send(string path, bool ftp)
        {
            return ftp ? SS1Dongle.Put(path) : SS1Dongle.Push(path);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SentPictureLandsInTheHotFolder(bool ftp)
        {
            Assert.True(Send(PhoneFile("photo.jpg", 9), ftp));

            // A 9-byte file arrives in three progress steps of 3 bytes each, between Request and
            // Complete.
            Assert.Equal(new[] { "Request photo.jpg", "Progress photo.jpg 3/9", "Progress photo.jpg 6/9", "Progress photo.jpg 9/9", "Complete photo.jpg" }, _events);
            Assert.Equal(9, new FileInfo(InHotFolder("photo.jpg")).Length);
            Assert.True(_device.CheckForWirelessInputMedia());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SentFileOfAnotherTypeIsRefusedAndItsCachedCopyDeleted(bool ftp)
        {
            // A copy already in the hot folder under the same name, to show that the refusal
            // deletes it.
            File.WriteAllText(InHotFolder("virus.exe"), "cached");

            Assert.False(Send(PhoneFile("virus.exe"), ftp));

            // Complete is still raised after the error, so a handler cannot treat it as success.
            Assert.Equal(new[] { "Request virus.exe", "Error FileTypeMismatch", "Complete virus.exe" }, _events);
            Assert.False(File.Exists(InHotFolder("virus.exe")));
        }

        [Fact]
        public void DroppedLinkInterruptsTheDownloadUnlessPending()
        {
            // With 0 the link drops after 5 of 10 bytes: FileDownloadInterrupt is raised, then
            // Complete, and the partial file is removed.
            Assert.False(SS1Dongle.Drop(PhoneFile("lost.jpg"), 0));

            Assert.Equal(new[] { "Request lost.jpg", "Progress lost.jpg 4/10", "Progress lost.jpg 5/10", "Error FileDownloadInterrupt", "Complete lost.jpg" }, _events);
            Assert.False(File.Exists(InHotFolder("lost.jpg")));

            _events.Clear();
            // With 19 as the second argument, no error or Complete is raised and the file stays in
            // the hot folder.
            SS1Dongle.Drop(PhoneFile("slow.jpg"), 19);

            Assert.DoesNotContain(_events, e => e.StartsWith("Error") || e.StartsWith("Complete"));
            Assert.True(File.Exists(InHotFolder("slow.jpg")));
        }

        [Fact]
        public void InquiryFindsThePhonesInRangeAndTheirNames()
        {
            int first = SS1Dongle.PutInRange("Anna's phone");
            int second = SS1Dongle.PutInRange("Ben's phone");

            Assert.True(_device.PerformGeneralInquiry());
            Assert.True(_device.NameDiscovery());
            _device.CancelInquiry();

            // Handles come in the order the devices were put in range, and each name event carries
            // its handle.
            Assert.Equal(new[] { "InquiryComplete 2 " + first + "," + second, "Name Anna's phone " + first, "Name Ben's phone " + second, "Cancelled 0" }, _events);
            // Indexes are zero-based: 1 is the second device, and 2 is past the end, so that call
            // fails.
            Assert.True(_device.GetBTDeviceInfo(1, out DeviceClass _, out int handle));
            Assert.Equal(second, handle);
            Assert.False(_device.GetBTDeviceInfo(2, out DeviceClass _, out handle));
        }

        [Fact]
        public void SecurityModeAnswersOnlyInASession()
        {
            Assert.Equal(0, _device.SetSecurityMode());

            _device.StopServer();

            // Outside a session SetSecurityMode returns 1 instead of 0, and PerformGeneralInquiry
            // fails.
            Assert.Equal(1, _device.SetSecurityMode());
            Assert.False(_device.PerformGeneralInquiry());
        }

        [Fact]
        public void SessionWritesStartAndEndAlertsWithTheCounts()
        {
            SS1Dongle.Push(PhoneFile("one.jpg"));
            SS1Dongle.Push(PhoneFile("two.jpg"));
            SS1Dongle.Drop(PhoneFile("three.jpg"), 0);

            _device.StopServer();

            // The assertions expect path order to give the start, disconnect and end alerts in
            // that order.
            string[] alerts = Directory.GetFiles(AlertFolder).OrderBy(f => f).Select(File.ReadAllText).ToArray();
            Assert.Equal(3, alerts.Length);
            Assert.StartsWith("BluetoothCapture\nSESSION_START\ndisplay_text=Session Start\n", alerts[0]);
            Assert.StartsWith("BluetoothCapture\nSESSION_DISCONNECTED\n", alerts[1]);
            // The single Drop counts as one disconnect.
            Assert.Contains("bluetooth.disconnect.count=1\n", alerts[1]);
            Assert.StartsWith("BluetoothCapture\nSESSION_END\n", alerts[2]);
            Assert.Contains("model=" + Manufacturer + "\nbluetooth.transfer.count=1\n", alerts[2]);
        }

        [Fact]
        public void CleanUpAndResetEmptyTheHotFolder()
        {
            // Empty at the start because the base constructor deleted the hot folder.
            Assert.False(_device.CheckForWirelessInputMedia());
            SS1Dongle.Push(PhoneFile("a.jpg"));

            _device.CleanUpDirectory();

            Assert.False(_device.CheckForWirelessInputMedia());
            SS1Dongle.Push(PhoneFile("b.jpg"));

            // ResetDevice also empties the hot folder, as the final check shows.
            _device.ResetDevice();

            Assert.Empty(Directory.GetFiles(HotFolder));
        }
    }
}
