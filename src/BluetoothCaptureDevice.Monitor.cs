/*
 * Starts and ends a Bluetooth session on the SS1 stack. Starting creates and initialises the stack
 * and hooks its inquiry events. It then registers this object as the sink for transfer and
 * disconnect callbacks and applies the kiosk name and folder. Finally it resets the session
 * counters and raises a start alert. Stopping raises the end alert with the disconnect count,
 * removes the share and unhooks everything. Both the start's failure paths and the stop end in
 * ReleaseSS1Stack. A null _ssCommon means no session is open.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SS1BLUETOOTHCOMMONAPILib;
using Velneto.RetailPlatform.LoggingHelper;

namespace Velneto.RetailPlatform.BluetoothCapture
{
    public partial class BluetoothCaptureDevice
    {
        // Variable to track internal count of dropped links
        private int m_sessionDisconnectCounter = 0;

        #region Bluetooth monitor

        private void StartWirelessMonitor(string friendlyName, string folder)
        {
            // The stack writes incoming files straight into the hot folder.
            Directory.CreateDirectory(folder);
            try
            {
                _ssCommon = new SS1BluetoothCOMAPIClass();
                // A non-success status releases the stack, which leaves _ssCommon null, so a later
                // StopWirelessMonitor returns at once.
                int status = _ssCommon.Initialize();
                if (status != (int)BtStatus.SUCCESS)
                {
                    _eventLogger.LogErr("StartWirelessMonitor: SS1 Initialize returned {0}, no Bluetooth session is started.", status);
                    ReleaseSS1Stack();
                    return;
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("StartWirelessMonitor: error creating SS1BluetoothCOMAPIClass. Exception = {0}", ex);
                ReleaseSS1Stack();
                return;
            }

            _ssCommon.OnGeneralInquiryComplete += OnGeneralInquiryComplete;
            _ssCommon.OnNameDiscoveryCompleteString += OnNameDiscoveryCompleteString;
            _ssCommon.OnInquiryCancelled += OnInquiryCancelled;
            // From here on, the stack's push, FTP and disconnect callbacks are delivered to this
            // object.
            _ssCommon.RegisterMonitorEvents(this);

            SetKioskBluetoothName(friendlyName);
            SetKioskBluetoothImageFolder(folder);

            // Both counters restart for each session. The disconnect count is what
            // StopWirelessMonitor reports in the end alert.
            m_sessionPictureCounter = 0;
            m_sessionDisconnectCounter = 0;
            RaiseSessionStartAlert();
        }

        private void StopWirelessMonitor()
        {
            if (null == _ssCommon)
                return;

            // The end alert is raised before teardown, while the stack reference is still held.
            RaiseSessionEndAlert(m_sessionDisconnectCounter);

            // A handle of 0 means no folder is shared. Setting it back to 0 keeps a second stop
            // from removing the share again.
            if (0 != m_shareHandle)
            {
                _ssCommon.RemoveShare(m_shareHandle);
                m_shareHandle = 0;
            }
            _ssCommon.UnregisterMonitorEvents();
            _ssCommon.OnGeneralInquiryComplete -= OnGeneralInquiryComplete;
            _ssCommon.OnNameDiscoveryCompleteString -= OnNameDiscoveryCompleteString;
            _ssCommon.OnInquiryCancelled -= OnInquiryCancelled;
            ReleaseSS1Stack();
        }

        // As after the dongle check: no COM reference to the stack is left alive. A release that
        // fails (not a COM object) is ignored.
        private void ReleaseSS1Stack()
        {
            if (null == _ssCommon)
                return;
            try
            {
                Marshal.FinalReleaseComObject(_ssCommon);
            }
            catch
            {
            }
            // Clearing the field marks that no session is open, which both methods check first.
            _ssCommon = null;
        }

        #endregion Bluetooth monitor
    }
}
