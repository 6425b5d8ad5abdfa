/*
 * Declares the shared device vocabulary: status codes, the wireless device kind, the transfer
 * error kinds, and four handler signatures. IWirelessEvents groups these four events, which a
 * wireless capture device raises for each object it receives.
 */
namespace Velneto.RetailPlatform.Device
{
    public enum DeviceStatusCode
    {
        Ok,
        NotFound,
    }

    public enum WirelessDeviceType
    {
        Bluetooth,
    }

    public enum ErrorType
    {
        FileTypeMismatch,
        FileDownloadInterrupt,
    }

    public delegate void WirelessObjectReceiveRequestHandler(WirelessDeviceType deviceType, string objectName);
    /// <summary>
    /// bytesComplete counts the bytes received so far, out of objectLength bytes for the whole
    /// object.
    /// </summary>
    public delegate void WirelessObjectReceiveProgressUpdateHandler(WirelessDeviceType deviceType, string objectName, int bytesComplete, int objectLength);
    public delegate void WirelessObjectReceiveCompleteHandler(WirelessDeviceType deviceType, string objectName);
    public delegate void WirelessObjectErrorHandler(WirelessDeviceType deviceType, ErrorType error, string message);

    /// <summary>What a wireless capture device tells the kiosk client about each transfer.</summary>
    public interface IWirelessEvents
    {
        event WirelessObjectReceiveRequestHandler WirelessObjectReceiveRequest;
        event WirelessObjectReceiveProgressUpdateHandler WirelessObjectReceiveProgressUpdate;
        event WirelessObjectReceiveCompleteHandler WirelessObjectReceiveComplete;
        event WirelessObjectErrorHandler WirelessObjectError;
    }
}
