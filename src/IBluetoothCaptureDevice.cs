/*
 * Declares what a kiosk client calls on a Bluetooth capture device: starting and stopping the
 * server, image checks, naming, the image folder, security and an inquiry cycle. Three events
 * report the inquiry results. Their handlers match the stack's inquiry callbacks, except that
 * device handles arrive as an int[] instead of a ref Array.
 */
using SS1BLUETOOTHCOMMONAPILib;

namespace Velneto.RetailPlatform.BluetoothCapture
{
    public delegate void GeneralInquiryCompleteHandler(int numDevices, int[] deviceHandles, byte status);
    public delegate void NameDiscoveryCompleteStringHandler(string devName, int handle, int status);
    public delegate void InquiryCancelledHandler(int status);

    /// <summary>What the kiosk client uses of a Bluetooth capture device.</summary>
    public interface IBluetoothCaptureDevice
    {
        event GeneralInquiryCompleteHandler GeneralInquiryComplete;
        event NameDiscoveryCompleteStringHandler NameDiscoveryCompleteString;
        event InquiryCancelledHandler InquiryCancelled;

        void StartServer();
        void StopServer();
        void CheckForImages();
        bool CheckForWirelessInputMedia();
        void CleanUpDirectory();
        void SetKioskBluetoothName(string name);
        void SetKioskBluetoothImageFolder(string path);
        int SetSecurityMode();
        bool PerformGeneralInquiry();
        bool NameDiscovery();
        void CancelInquiry();
        /// <summary>
        /// Gives, through out parameters, the class and handle of the device at index.
        /// </summary>
        bool GetBTDeviceInfo(int index, out DeviceClass classOfDevice, out int deviceHandle);
    }
}
