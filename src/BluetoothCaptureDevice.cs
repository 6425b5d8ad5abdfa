/*
 * Drives a Bluetooth receiver that accepts files pushed from phones into a configured folder and
 * reports each transfer to subscribers through the Wireless* events. DoInitDevice checks the
 * adapter through the SS1 COM class, reads adapter details from WMI and loads the drive, folder
 * and broadcast name from config. SS1 callbacks (ObjectReceiveRequest, FileTransferRequest, the
 * progress and completion handlers, OnDisconnect) accept or reject each file by its extension and
 * raise Request, Progress, Error and Complete in order. Files that are rejected or cut off are
 * deleted from the folder, but only after their path is confirmed to lie inside it. Session start,
 * disconnect and end alerts go to an RBM helper that is loaded by reflection and skipped if it is
 * absent or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.Device;
using Velneto.RetailPlatform.FileCaptureDevice;
using Velneto.RetailPlatform.LoggingHelper;
using SS1BLUETOOTHCOMMONAPILib;
using System.Runtime.InteropServices;
using Velneto.RetailPlatform.Logging;
using CollectionOfStrings = System.Collections.Generic.List<string>;
using System.Management;
using System.Reflection;


namespace Velneto.RetailPlatform.BluetoothCapture
{
    public partial class BluetoothCaptureDevice : FileCaptureDevice.FileCaptureDevice, IWirelessEvents, IBluetoothCaptureDevice, IBluetoothMonitorEvents
    {
        /// <summary>
        /// Win32 imports whose window handles and results are carried as plain int.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int FindWindow(string _ClassName, string _WindowName);

        [DllImport("user32.dll")]
        static extern int SendMessage(int _WindowHandler, int _WM_USER, int _data, int _id);

        /// <summary>
        /// Names of config values read by GetDeviceDrives, under ValueConfigurationKey and
        /// PrivateConfigurationKey.
        /// </summary>
        private const string BLUETOOTH_BROADCAST_NAME = "BluetoothBroadcastName";
        private const string FOLDER_NAMES = "FileFolderNames";
        private const string INPUT_MEDIA_TYPE = "MediaTypeKey";

        private const int COD_MINOR_COMP_DESKTOP = 0x04;
        private const int COD_MAJOR_COMPUTER = 0x0100;
        private const int COD_OBJECT_TRANSFER = 0x100000;

        /// <summary>
        /// Bit flags that SetKioskBluetoothImageFolder ORs together for ShareFolder:
        /// 0x01|0x02|0x04|0x100|0x00800000 gives 0x00800107.
        /// </summary>
        private const int BTFX_FILEREAD_PROPERTY = 0x01;
        private const int BTFX_FILEWRITE_PROPERTY = 0x02;
        private const int BTFX_FILEDELETE_PROPERTY = 0x04;
        private const int BTFX_AUTHORIZE_PROPERTY = 0x00800000;
        private const int BTFX_HIDDENREAD_PROPERTY = 0x00000100;
        /// <summary>
        /// OnDisconnect ignores a disconnect reported with this status, so it neither counts it as
        /// a dropped link nor deletes the current file.
        /// </summary>
        private const int BT_STATUS_PENDING = 19;

        /// <summary>
        /// Status convention for SS1 Initialize and SetSecurityMode, where 0 means success.
        /// GeneralInquiry and NameDiscovery are read the other way round: 1 counts as success
        /// there.
        /// </summary>
        public enum BtStatus
        {
            SUCCESS = 0,        // Success or Connected
            FAILED = 1,     // Failed to initialize or other failures.
            PENDING = 2,        // Waiting to initialize or initializing.
        }

        private bool _configLoaded = false;
        /// <summary>
        /// Set by CheckForUSBBluetoothDongle, which releases it and sets it back to null. While it
        /// is null, every wrapper below that checks it does nothing.
        /// </summary>
        private SS1BluetoothCOMAPIClass _ssCommon = null;
        /// <summary>
        /// Share handle written by ShareFolder; 0 means no share is registered yet, so there is
        /// nothing to remove first.
        /// </summary>
        private int m_shareHandle = 0;
        /// <summary>
        /// Guards against reporting the same push transfer as complete twice. ObjectReceiveRequest
        /// and each progress update clear it, and the first ObjectTransferComplete sets it.
        /// </summary>
        private bool _pushTransferComplete = false;
        /// <summary>
        /// Same guard for the FileTransfer* callbacks, cleared by FileTransferRequest and progress
        /// updates and set by the first FileTransferComplete.
        /// </summary>
        private bool _fileTransferComplete = false;
        /// <summary>
        /// Name of the last file accepted. OnDisconnect reports it as complete and deletes it from
        /// the hot folder.
        /// </summary>
        private string _currentFile;
        // Variable to track internal count of picture xfer
        private int m_sessionPictureCounter = 0;

        private string m_KioskFriendlyName = "";
        private string m_HotFolder = "";
        /// <summary>
        /// Manufacturer text from WMI, reused as the "model" value in every RBM alert.
        /// </summary>
        private string m_adapterModel = "";


        // RBM alert properties and methods.
        Type RBMHelper_type;
        /// <summary>
        /// Both stay null if the RBM assembly or its members cannot be found. Each alert call then
        /// throws inside its own try and only logs.
        /// </summary>
        MethodInfo WriteComponentAlertMsgFile_method;
        PropertyInfo Enabled_property;

        #region ctor

        public BluetoothCaptureDevice()
        {
            // Turns off validation in the base class.
            _validate = false; // don't validate for bluetooth

            // Create objects required to use RBM capability if it is enabled.
            try
            {
                // Type.GetType returns null when the assembly cannot be loaded. The next line then
                // throws NullReferenceException, which lands in the catch below, and RBM reporting
                // is left off.
                RBMHelper_type = Type.GetType("Velneto.RetailPlatform.RBMSupport.RBMHelper, Velneto.RetailPlatform.RBMSupport");
                Enabled_property = RBMHelper_type.GetProperty("Enabled");

                // The method is looked up by its exact parameter list (string, string,
                // List<string>, List<string>), so the keys and values lists built by the alert
                // methods must keep that type.
                WriteComponentAlertMsgFile_method = RBMHelper_type.GetMethod("WriteComponentAlertMsgFile", new Type[] { typeof(string), typeof(string), typeof(CollectionOfStrings), typeof(CollectionOfStrings) });
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("There were problems initializing bluetooth RBM reporting. Reporting will be turned off for now. Exception:{0}{0}{1}", Environment.NewLine, ex.ToString());
            }
        }

        #endregion ctor


        #region IDevice implementation

        /// <summary>
        /// Order matters: base init first, then the dongle check, which sets _errorCode and
        /// _deviceHealthy, then WMI adapter info, then the config drives. Failed device and WMI
        /// checks are only logged, so the method returns false only when the base init fails.
        /// </summary>
        protected override bool DoInitDevice()
        {
            if (!base.DoInitObject())
            {
                return false;
            }

            // 1\ Do global init
            // check if dongel plugged in
            CheckForUSBBluetoothDongle();

            // 2\	Get device specific info
            try
            {
                // Each matching device's Manufacturer overwrites m_adapterModel, so with several
                // SS1BTUSB devices the last one wins. With none, the field keeps its previous
                // value, "" on first init.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Manufacturer from Win32_PNPEntity where Service='SS1BTUSB'"))
                using (ManagementObjectCollection queryObjects = searcher.Get())
                foreach (ManagementObject queryObj in queryObjects)
                using (queryObj)
                {
                    //PropertyDataCollection:
                    PropertyDataCollection properties = queryObj.Properties;
                    foreach (PropertyData pd in properties)
                    {
                        m_adapterModel = (string)pd.Value;
                    }
                }
                // Added even when empty. GetAdapterDataFromHardwareID may then add a second entry
                // with the mapped model or the raw hardware ID.
                _deviceInfo.Add(m_adapterModel);
                // now, let's try to determine if the registry-set driver is compatible with whatever the current driver is running...
                GetAdapterDataFromHardwareID();
            }
            catch (Exception ex)
            {
                _eventLogger.LogWarn("Unable to determine Bluetooth manufacturer, continuing without it. Exception:{0}{0}{1}", Environment.NewLine, ex.ToString());
            }

            // send out the information on the connected Bluetooth adapter
            foreach (string s in _deviceInfo)
                SendInitDataEvent(s);

            // get the drives and folders from config
            GetDeviceDrives();
            // Returns true even when the adapter was not found. Callers must read _errorCode and
            // _deviceHealthy to learn the adapter state.
            return true;
        }


        /// <summary>
        /// Probes the adapter by creating the SS1 COM object, initializing it and applying
        /// SecurityMode3(0, 0). Only a 0 result from both calls sets _deviceHealthy and
        /// DeviceStatusCode.Ok.
        /// </summary>
        private void CheckForUSBBluetoothDongle()
        {
            _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - about to execute: _errorCode = DeviceStatusCode.NotFound; ");
            // Set before any call that can fail, so every early exit or exception leaves the
            // status at NotFound.
            _errorCode = DeviceStatusCode.NotFound;
            _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - successfully executed: _errorCode = DeviceStatusCode.NotFound; ");

            try
            {
                _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - about to execute: _ssCommon = new SS1BluetoothCOMAPIClass(); ");
                _ssCommon = new SS1BluetoothCOMAPIClass();
                _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - successfully executed: _ssCommon = new SS1BluetoothCOMAPIClass(); ");

                // Only a successful Initialize gets as far as SecurityMode3. Any other return
                // value skips the block, leaving the device NotFound.
                if (_ssCommon.Initialize() == (int)BtStatus.SUCCESS)
                {
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - about to execute: int lStatus = _ssCommon.SecurityMode3(0,0); ");
                    int lStatus = _ssCommon.SecurityMode3(0, 0);
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - successfully executed: int lStatus = _ssCommon.SecurityMode3(0,0); lStatus=" + lStatus);
                    _deviceHealthy = lStatus == 0;
                    _errorCode = _deviceHealthy ? DeviceStatusCode.Ok : DeviceStatusCode.NotFound;
                    // Dont allow this object to float too long before releasing it as it conflicts with the config dialog.
                    // Let's try to release the config class so that it is available for use of config dialog..
                    // no clue as to why this method fixed this issue, but at this unpleasant time, it causes the odd crash, it works...
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - about to execute: _ssCommon = null; ");
                    try
                    {
                        // ReleaseComObject returns the remaining reference count. Looping until it
                        // reaches 0 drops every runtime-callable-wrapper reference this process
                        // holds on the object, and the empty catch ignores a release failure.
                        do
						{
						} while (System.Runtime.InteropServices.Marshal.ReleaseComObject(_ssCommon) > 0);
                    }
                    catch
                    {
                    }
                    // After this, the wrapper methods such as GetObject and ApproveTransfer do
                    // nothing while _ssCommon stays null.
                    _ssCommon = null;
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - successfully executed: _ssCommon = null; ");
                }
            }
            catch (Exception err)
            {
                string s = "Error creating SS1BluetoothCOMAPIClass, exception = ";
                s += err.ToString();
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, s);
            }
            finally
            {
                // A failed Initialize, or a throw, leaves the object behind: release it too.
                ReleaseSS1Stack();
            }
        }


        /// <summary>
        /// Cleared first, so if any config read throws, _configLoaded stays false and
        /// CleanUpDirectory refuses to delete anything.
        /// </summary>
        protected override void GetDeviceDrives()
        {
            _configLoaded = false;

            try
            {
                // get the path to the input folders
                InputDrives = Cfg.GetString(PrivateConfigurationKey, "Drive");

                // get the name of the input folder
                FileFolders = Cfg.GetString(PrivateConfigurationKey, FOLDER_NAMES);

                // get our friendly name
                m_KioskFriendlyName = Cfg.GetString(ValueConfigurationKey, BLUETOOTH_BROADCAST_NAME);

                // Reached only when all three reads succeeded.
                _configLoaded = true;
            }
            catch (Exception err)
            {
                string s = "Could not load device drives/folders from config: " + err.ToString();
                // Failure is logged at Information severity, and the fields read before the throw
                // keep their new values.
                _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, s);
            }
        }


        public override string GetMediaType()
        {
            // Return the common media type for all drives on this device.
            return Cfg.GetString(PrivateConfigurationKey, INPUT_MEDIA_TYPE);
        }


        /// <summary>
        /// No media format is reported for any drive.
        /// </summary>
        protected override string GetMediaFormat(char driveLetter)
        {
            return null;
        }

        private string RBMName
        {
            get
            {
                // Reads the value named by DeviceName under the RBM Name config key; it is passed
                // to the RBM helper as the component name.
                return Cfg.GetString(@"DeviceManagerValues\RBM Name", DeviceName);
            }
        }

        /// <summary>
        /// keys and values are parallel lists: entry i of keys names entry i of values.
        /// </summary>
        private void RaiseSessionStartAlert()
        {
            CollectionOfStrings keys = new CollectionOfStrings();
            CollectionOfStrings values = new CollectionOfStrings();

            keys.Add("display_text"); values.Add("Session Start");
            keys.Add("message_text"); values.Add("Session Start");
            keys.Add("model"); values.Add(m_adapterModel);

            // Protect ourselves in case the call fails -- RBM alert will just get turned off
            // until ServiceManager gets restarted.
            try
            {
                // Enabled is read as a static property on every call, so turning RBM on or off
                // takes effect on the next alert.
                if ((bool)Enabled_property.GetValue(null, null))
                {
                    WriteComponentAlertMsgFile_method.Invoke(null, new object[] { RBMName, "SESSION_START", keys, values });
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("Failed to call RBM alert method. RBM alert will not be sent. Exception:{0}{0}{1}", Environment.NewLine, ex.ToString());
            }
        }

        /// <summary>
        /// Adds the drop count to the common fields. It is called only from RaiseSessionEndAlert,
        /// and only when the count is positive.
        /// </summary>
        private void RaiseSessionDisconnectAlert(int disconnects)
        {
            CollectionOfStrings keys = new CollectionOfStrings();
            CollectionOfStrings values = new CollectionOfStrings();

            keys.Add("display_text"); values.Add("Session Disconnected");
            keys.Add("message_text"); values.Add("Session Disconnected");
            keys.Add("model"); values.Add(m_adapterModel);

            // Sent as a decimal string, like all alert values.
            keys.Add("bluetooth.disconnect.count"); values.Add(disconnects.ToString());


            // Protect ourselves in case the call fails -- RBM alert will just get turned off
            // until ServiceManager gets restarted.
            try
            {
                if ((bool)Enabled_property.GetValue(null, null))
                {
                    WriteComponentAlertMsgFile_method.Invoke(null, new object[] { RBMName, "SESSION_DISCONNECTED", keys, values });
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("Failed to call RBM alert method. RBM alert will not be sent. Exception:{0}{0}{1}", Environment.NewLine, ex.ToString());
            }
        }

        /// <summary>
        /// Transfer count = pictures counted by ObjectTransferComplete minus disconnects; for
        /// example 5 pictures and 2 dropped links report "3". Files received through
        /// FileTransferComplete are not counted.
        /// </summary>
        private void RaiseSessionEndAlert(int disconnects)
        {
            CollectionOfStrings keys = new CollectionOfStrings();
            CollectionOfStrings values = new CollectionOfStrings();

            keys.Add("display_text"); values.Add("Session End");
            keys.Add("message_text"); values.Add("Session End");
            keys.Add("model"); values.Add(m_adapterModel);

            keys.Add("bluetooth.transfer.count"); values.Add((m_sessionPictureCounter - disconnects).ToString());

            // the session is over, check for disconnect alert
            if (disconnects > 0)
            {
                // Sent before SESSION_END, so the helper receives the disconnect alert first.
                RaiseSessionDisconnectAlert(disconnects);
            }

            // Protect ourselves in case the call fails -- RBM alert will just get turned off
            // until ServiceManager gets restarted.
            try
            {
                if ((bool)Enabled_property.GetValue(null, null))
                {
                    WriteComponentAlertMsgFile_method.Invoke(null, new object[] { RBMName, "SESSION_END", keys, values });
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("Failed to call RBM alert method. RBM alert will not be sent. Exception:{0}{0}{1}", Environment.NewLine, ex.ToString());
            }
        }

        #endregion IDevice implementation

        #region SS1Bluetooth Interface

        /// <summary>
        /// accept 1 takes the pending push object; any other value rejects it and is logged as an
        /// error.
        /// </summary>
        private void GetObject(int accept)
        {
            if (null != _ssCommon)
            {
                _ssCommon.GetObject(accept);
                if (1 == accept)
                {
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "BluetoothCaptureDevice::GetObject called - transfer accepted.");
                }
                else
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::GetObject called - transfer not accepted.");
                }
            }
        }

        /// <summary>
        /// Same accept convention as GetObject, but for file-transfer requests.
        /// </summary>
        private void ApproveTransfer(int accept)
        {
            if (null != _ssCommon)
            {
                _ssCommon.ApproveTransfer(accept);
                if (1 == accept)
                {
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ApproveTransfer called - transfer accepted.");
                }
                else
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ApproveTransfer called - transfer not accepted.");
                }
            }
        }

        [HandleProcessCorruptedStateExceptions]     // had to be added to catch AccessViolationExceptions that occured in SS1BluetoothCOMAPIClass in release mode
        public override void ResetDevice()
        {
            // The base reset runs first. If it throws, CleanUpDirectory is skipped and the
            // exception is only logged.
            try
            {
                base.ResetDevice();
                CleanUpDirectory();
            }
            catch (Exception e)
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "Exception caght reseting device" + e.ToString());
            }
        }

        /// <summary>
        /// The name is stored even without a COM object. StartServer reloads it from config through
        /// GetDeviceDrives, which replaces a value set here.
        /// </summary>
        public void SetKioskBluetoothName(string name)
        {
            m_KioskFriendlyName = name;
            if (null != _ssCommon)
            {
                _ssCommon.Name = m_KioskFriendlyName;
            }
        }

        /// <summary>
        /// m_HotFolder is what CheckForWirelessInputMedia checks. Deletions and StartServer use the
        /// config-built InputDrives/FileFolders path instead.
        /// </summary>
        public void SetKioskBluetoothImageFolder(string path)
        {
            m_HotFolder = path;
            if (null != _ssCommon)
            {
                try
                {
                    // Removes the previous share first so the folder is not registered twice. A
                    // failed removal is logged and sharing still goes ahead.
                    if (0 != m_shareHandle)
                    {
                        _ssCommon.RemoveShare(m_shareHandle);
                    }
                }
                catch (Exception err)
                {
                    string s = "Error removing shared folder, exception = ";
                    s += err.Message;
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, s);
                }

                try
                {
                    // Shares the folder under the kiosk name with read, write, delete, hidden-read
                    // and authorization flags; the new handle overwrites m_shareHandle.
                    _ssCommon.ShareFolder(path, m_KioskFriendlyName, BTFX_FILEREAD_PROPERTY | BTFX_FILEWRITE_PROPERTY | BTFX_FILEDELETE_PROPERTY | BTFX_AUTHORIZE_PROPERTY | BTFX_HIDDENREAD_PROPERTY, out m_shareHandle);
                }
                catch (Exception err)
                {
                    string s = "Error setting shared folder, exception = ";
                    s += err.Message;
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, s);
                }
            }
        }

        /// <summary>
        /// Returns true only when the SS1 call returns 1; it also returns false when there is no
        /// COM object.
        /// </summary>
        public bool PerformGeneralInquiry()
        {
            bool bStatus = false;
            if (null != _ssCommon)
            {
                int lStatus = _ssCommon.GeneralInquiry();
                bStatus = lStatus == 1;
            }
            return bStatus;
        }

        public void CancelInquiry()
        {
            if (null != _ssCommon)
            {
                _ssCommon.CancelInquiry();
            }
        }

        public int SetSecurityMode()
        {
            if (null != _ssCommon)
            {
                return _ssCommon.SecurityMode3(0, 0);
            }
            // Without a COM object this returns BtStatus.FAILED.
            return (int)BtStatus.FAILED;
        }

        /// <summary>
        /// Returns false with deviceHandle -1 when there is no COM object or the call throws. Only
        /// the device handle is taken from btInfo; classOfDevice stays at its default value.
        /// </summary>
        public bool GetBTDeviceInfo(int index, out DeviceClass classOfDevice, out int deviceHandle)
        {
            bool retVal = false;
            deviceHandle = -1;
            classOfDevice = default(DeviceClass);
            try
            {
                BTDeviceInfo btInfo = new BTDeviceInfo();

                if (null != _ssCommon)
                {
                    _ssCommon.GetDeviceInfo(index, out btInfo);
                    retVal = true;
                    deviceHandle = btInfo.lDeviceHandle;
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("GetBTDeviceInfo: exception during processing. Exception = {0}", ex);
            }
            return retVal;
        }

        public bool NameDiscovery()
        {
            bool bStatus = false;
            if (null != _ssCommon)
            {
                // Passes null to the SS1 call; the result comes back through
                // OnNameDiscoveryCompleteString.
                int lStatus = _ssCommon.NameDiscovery(null);
                bStatus = lStatus == 1;
            }
            return bStatus;
        }

        //callbacks from SS1Bluetooth
        protected void OnGeneralInquiryComplete(int numDevices, ref Array sa, byte status)
        {
            // Copies the COM array into an int[] for subscribers. A null array becomes an empty
            // one, so subscribers never receive null.
            int[] intArray = null;
            if (null != sa)
            {
                intArray = new int[sa.Length];
                if (sa.Length > 0)
                    sa.CopyTo(intArray, 0);
            }
            else
                intArray = new int[0];
            // numDevices is passed through as given, not recomputed from the array length.
            GeneralInquiryComplete(numDevices, intArray, status);
        }

        protected void OnNameDiscoveryCompleteString(string devName, int handle, int status)
        {
            NameDiscoveryCompleteString(devName, handle, status);
        }

        protected void OnInquiryCancelled(int lStatus)
        {
            InquiryCancelled(lStatus);
        }

        #endregion SS1Bluetooth Interface

        #region IBluetoothCaptureDevice Interface

        public void OnDisconnect(int hDevice, int lStatus)
        {
            // Every other status counts as a dropped link. The counter feeds RaiseSessionEndAlert,
            // where it is subtracted from the picture count.
            if (lStatus != BT_STATUS_PENDING)
            {
                // Increment internal counter to track dropped links
                m_sessionDisconnectCounter += 1;
                // The error event is raised before the completion event so clients see the
                // interruption before the transfer closes. If there is no error subscriber,
                // neither event is raised.
                if (null != WirelessObjectError)
                {
                    try
                    {
                        WirelessObjectError(WirelessDeviceType.Bluetooth, ErrorType.FileDownloadInterrupt, "");
                        WirelessObjectReceiveComplete(WirelessDeviceType.Bluetooth, _currentFile);
                    }
                    catch (Exception e)
                    {
                        _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::OnDisconnect called - WirelessObjectError, or WirelessObjectReceiveComplete call to client threw an exception - {0}.", e.Message);
                    }
                }
                try
                {
                    // Deletes the partly received file. A null path means the name resolved
                    // outside the hot folder and is left alone, and any delete failure is ignored.
                    string filePath = GetHotFolderFilePath(_currentFile);
                    if (filePath != null)
                        System.IO.File.Delete(filePath);
                }
                catch
                {
                }
                _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "BluetoothCaptureDevice::OnDisconnect called");
            }
        }
        /// <summary>
        /// Push-transfer entry point: with no request subscriber the object is rejected at once.
        /// Otherwise the extension decides between accept and a Request, Error, Complete sequence
        /// that tells the client the file was refused.
        /// </summary>
        public void ObjectReceiveRequest(string ObjectName)
        {
            _pushTransferComplete = false; // this is a push transfer so reset this

            if (null == WirelessObjectReceiveRequest)
            {
                // There's probably a linger event so just abort the file transfer.
                GetObject(0);
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest called - WirelessObjectReceiveRequest is null.");
                return;
            }
            // Matches the name's ending against each configured filter; see IsValidFileType.
            if (IsValidFileType(ObjectName))
            {
                _currentFile = ObjectName;
                try
                {
                    // Subscriber and accept calls sit in separate try blocks, so a throwing
                    // subscriber still lets GetObject(1) run.
                    WirelessObjectReceiveRequest(WirelessDeviceType.Bluetooth, ObjectName); // tells the rep session to flush so we can display the message box
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest called - WirelessObjectReceiveRequest, call to client threw an exception - {0}.", e.Message);
                }
                try
                {
                    GetObject(1);
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest called - IsValidFileType returned True, ObjectName is {0}.", ObjectName);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest called - GetObject(1) call threw an exception - {0}.", e.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest called - IsValidFileType returned FALSE.");
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest called - Filename is {0}.", ObjectName);
                try
                {
                    // Check to see if there's a linger event.
                    // Bluemonitor will cache a request for a file name so abort it
                    // so that it doesn't bother us (display a message etc).
                    GetObject(0);
                    // A throw from any call here is logged by the catch below and skips the
                    // remaining calls in the sequence.
                    WirelessObjectReceiveRequest(WirelessDeviceType.Bluetooth, ObjectName);
                    WirelessObjectError(WirelessDeviceType.Bluetooth, ErrorType.FileTypeMismatch, "");
                    WirelessObjectReceiveComplete(WirelessDeviceType.Bluetooth, ObjectName);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest called - WirelessObjectReceiveRequest,WirelessObjectError,WirelessObjectReceiveComplete or GetObject(1) call to client threw an exception - {0}.", e.Message);
                }
                try
                {
                    // Removes any same-named file left in the hot folder, but only when its full
                    // path stays inside that folder.
                    string filePath = GetHotFolderFilePath(ObjectName);
                    if (filePath != null)
                        System.IO.File.Delete(filePath);
                }
                catch
                { }
            }
        }

        public void ObjectTransferProgressUpdate(string ObjectName, int BytesComplete, int ObjectLen)
        {
            // A new progress update clears the completion guard, so the next
            // ObjectTransferComplete is reported. Two completes with no update between them report
            // once, and the second is logged.
            _pushTransferComplete = false; // this is a push transfer so reset this
            if (null != WirelessObjectReceiveProgressUpdate)
            {
                try
                {
                    WirelessObjectReceiveProgressUpdate(WirelessDeviceType.Bluetooth, ObjectName, BytesComplete, ObjectLen);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferProgressUpdate called - WirelessObjectReceiveProgressUpdate call to client threw an exception - {0}.", e.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferProgressUpdate called - WirelessObjectReceiveProgressUpdate is null.");
            }
        }

        public void ObjectTransferComplete(string ObjectName)
        {
            // A complete that arrives while nobody is subscribed is neither reported nor counted.
            if (null != WirelessObjectReceiveComplete && false == _pushTransferComplete)
            {
                _pushTransferComplete = true;
                // Increment internal counter to track xfered pictures
                m_sessionPictureCounter += 1;
                try
                {
                    WirelessObjectReceiveComplete(WirelessDeviceType.Bluetooth, ObjectName);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete called - WirelessObjectReceiveComplete call to client threw an exception - {0}.", e.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete called - WirelessObjectReceiveComplete is null or _pushTransferComplete is true.");
            }
        }

        /// <summary>
        /// File-transfer entry point, which approves or refuses with ApproveTransfer. Otherwise it
        /// follows the same accept and refuse rules as ObjectReceiveRequest.
        /// </summary>
        public void FileTransferRequest(string fileName, int txType)
        {
            _fileTransferComplete = false; // this is a push transfer so reset this

            if (null == WirelessObjectReceiveRequest)
            {
                try
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest called - WirelessObjectReceiveRequest is null.");
                    ApproveTransfer(0);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest called - ApproveTransfer(0) call to SS1 threw an exception - {0}.", e.Message);
                }
                return;
            }
            if (IsValidFileType(fileName))
            {
                _currentFile = fileName;
                try
                {

                    // Both calls share one try, so a throw from the subscriber skips
                    // ApproveTransfer(1) and the request is never approved here.
                    WirelessObjectReceiveRequest(WirelessDeviceType.Bluetooth, fileName); // tells the rep session to flush so we can display the message box
                    ApproveTransfer(1);
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest called - IsValidFileType returned True, fileName is {0}.", fileName);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest called - ApproveTransfer(1), or WirelessObjectReceiveRequest call to client threw an exception - {0}.", e.Message);
                }
            }
            else
            {
                try
                {
                    // Check to see if there's a linger event.
                    // Bluemonitor will cache a request for a file name so abort it
                    // so that it doesn't bother us (display a message etc).
                    ApproveTransfer(0);
                    _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest called - IsValidFileType returned False fileName is {0}.", fileName);
                    // Raises Request, Error (FileTypeMismatch), then Complete so the client can
                    // show and close the refusal. A throw stops the sequence.
                    WirelessObjectReceiveRequest(WirelessDeviceType.Bluetooth, fileName);
                    WirelessObjectError(WirelessDeviceType.Bluetooth, ErrorType.FileTypeMismatch, "");
                    WirelessObjectReceiveComplete(WirelessDeviceType.Bluetooth, fileName);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest called - ApproveTransfer(0),WirelessObjectReceiveRequest,WirelessObjectError, or WirelessObjectReceiveComplete call to client threw an exception - {0}.", e.Message);
                }
                try
                {
                    // Same in-folder check as ObjectReceiveRequest before deleting a refused file.
                    string filePath = GetHotFolderFilePath(fileName);
                    if (filePath != null)
                        System.IO.File.Delete(filePath);
                }
                catch
                { }
            }
        }

        public void FileTransferProgressUpdate(string fileName, int txType, int bytesComplete, int objectLen)
        {
            // A progress update clears the guard so the following FileTransferComplete is
            // reported.
            _fileTransferComplete = false; // this is a push transfer so reset this
            if (null != WirelessObjectReceiveProgressUpdate)
            {
                try
                {
                    WirelessObjectReceiveProgressUpdate(WirelessDeviceType.Bluetooth, fileName, bytesComplete, objectLen);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferProgressUpdate called - WirelessObjectReceiveProgressUpdate call to client threw an exception - {0}.", e.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferProgressUpdate called - WirelessObjectReceiveProgressUpdate is null.");
            }
        }

        public void FileTransferComplete(string fileName, int txType)
        {
            // this callback seems to fire whenever a file is sent, even if it's too small, etc. rinse repeat
            if (null != WirelessObjectReceiveComplete && false == _fileTransferComplete)
            {
                // Unlike ObjectTransferComplete, this does not add to m_sessionPictureCounter, so
                // these files are left out of the session-end transfer count.
                _fileTransferComplete = true;
                try
                {
                    WirelessObjectReceiveComplete(WirelessDeviceType.Bluetooth, fileName);
                }
                catch (Exception e)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete called - WirelessObjectReceiveComplete call to client threw an exception - {0}.", e.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete called - WirelessObjectReceiveComplete is null, or _fileTransferComplete is true.");
            }
        }

        //  Interfaces to BluetoothMonitor.h callbacks
        public void StartServer()
        {
            // Reloads drive, folder and friendly name from config, replacing any name set with
            // SetKioskBluetoothName, then starts the monitor on the folder path, for example
            // "E:\BTImages".
            GetDeviceDrives(); // just to get some defaults (this call does not send a service event)
            StartWirelessMonitor(m_KioskFriendlyName, InputDrives + ":\\" + FileFolders);
        }

        public void StopServer()
        {
            try
            {
                // Failures are logged only, so StopServer never throws to its caller.
                StopWirelessMonitor();
            }
            catch (Exception err)
            {
                string s = "Error stopping bluetooth server: " + err.ToString();
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, s);
            }
        }

        public void CheckForImages()
        {
            // Hands off to the base class's media scan.
            checkMediaForSources();
        }

        #endregion IBluetoothCaptureDevice Interface

        /// <summary>
        /// Returns false when m_HotFolder is unset or missing; Directory.Exists("") is false.
        /// Otherwise it returns true if any file matches "*.*".
        /// </summary>
        public bool CheckForWirelessInputMedia()
        {
            bool retVal = false;
            if (System.IO.Directory.Exists(m_HotFolder)) //make sure the path exists
            {
                if (FilesExistInPath(m_HotFolder, "*.*"))
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        public void CleanUpDirectory()
        {
            // Without a loaded config the path would be built from stale or empty values, so
            // nothing is deleted.
            if (!_configLoaded)
                return;

            string sPath = InputDrives + ":\\" + FileFolders;
            try
            {
                // Only files directly in the folder are deleted, not subfolders. The first failed
                // delete stops the loop, and the remaining files stay.
                string[] files = System.IO.Directory.GetFiles(sPath);
                foreach (string file in files)
                    System.IO.File.Delete(file);
            }
            catch (Exception e)
            {
                string s = string.Format("Error deleting files from directory: {0}, {1}", sPath, e.ToString());
                _eventLogger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, s);
            }
        }

        /// <summary>
        /// Returns the full path of fileName inside the hot folder, or null if it resolves
        /// elsewhere. Example: folder "E:\BTImages\" with "..\x.jpg" resolves to "E:\x.jpg", which
        /// fails the prefix test and gives null.
        /// </summary>
        private string GetHotFolderFilePath(string fileName)
        {
            // GetFullPath normalises the folder, and the trailing separator (a backslash on
            // Windows) makes the prefix test stop at a folder boundary. A folder named "X:\Pics"
            // then does not match a sibling such as "X:\Pics2".
            string folder = Path.GetFullPath(InputDrives + ":\\" + FileFolders + Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(folder + fileName);
            // The comparison ignores case, matching Windows file-name rules.
            if (!fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                return null;
            return fullPath;
        }

        /// <summary>
        /// Each filter loses its first character and is compared case-insensitively with the end of
        /// the name. "*.jpg" becomes ".JPG", and "photo.jpg" ends in ".jpg", so it is valid.
        /// </summary>
        private bool IsValidFileType(string filename)
        {
            bool retVal = false;
            foreach (string f in _fileFilters)
            {
                try
                {
                    string s = f.Substring(1).ToUpper();
                    // A name shorter than the filter makes Substring throw. The catch logs a
                    // warning and moves on to the next filter, so such a name is only accepted if
                    // a later, shorter filter matches.
                    if (filename.Substring(filename.Length - s.Length).ToUpper() == s)
                    {
                        retVal = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    string s = string.Format("Error checking for valid filename type\nfilename={0}\nerror={1}", filename, e.ToString());
                    _eventLogger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, s);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Adds one entry to _deviceInfo: the model mapped from config for the first hardware ID
        /// that has one. If none match, it adds "HW ID: " followed by the first ID of the last
        /// array read.
        /// </summary>
        private void GetAdapterDataFromHardwareID()
        {
            // figure out what this adapter maps to
            try
            {
                Dictionary<string, string> hardwareIDToAdapterModelMap = GetHardwareIDMap();
                string adapterModel = null;
                string[] hardwareIDs = null;

                string outAdapterInfo;

                // we should only find the one adapter we're interested in...
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select HardwareID from Win32_PNPEntity where Service='SS1BTUSB'"))
                using (ManagementObjectCollection queryObjects = searcher.Get())
                foreach (ManagementObject queryObj in queryObjects)
                using (queryObj)
                {
                    PropertyDataCollection properties = queryObj.Properties;
                    foreach (PropertyData prop in properties)
                    {
                        // we care about all the available hardware ids, loop through the array
                        hardwareIDs = (string[])prop.Value;
                        foreach (string hardwareID in hardwareIDs)
                        {
                            // if we find a registry map for any of the hardware ids, consider it found
                            if (hardwareIDToAdapterModelMap.ContainsKey(hardwareID))
                            {
                                // Dictionary lookup uses the default ordinal, case-sensitive
                                // comparer, so config IDs must match the WMI text exactly.
                                adapterModel = hardwareIDToAdapterModelMap[hardwareID];
                                break; // from inner foreach
                            }
                        }
                        // This break leaves only the property loop. A later device in the query
                        // can still replace adapterModel with its own match.
                        if (!string.IsNullOrEmpty(adapterModel))
                            break; // from outer foreach
                    }
                }

                outAdapterInfo = null; // if we find a matching hardware ID, we'll simply output the adapter model found in the registry map
                // Example: map {"A": "ModelX"} with IDs ["B", "A"] gives "ModelX"; IDs ["B", "C"]
                // give "HW ID: B".
                if (string.IsNullOrEmpty(adapterModel) && hardwareIDs != null && hardwareIDs.Length > 0)  
                    outAdapterInfo = "HW ID: " + hardwareIDs[0]; // otherwise pick the first hardware ID we found
                else
                    outAdapterInfo = adapterModel; // we found a match (for at least one hardware ID)

                if (!string.IsNullOrEmpty(outAdapterInfo))
                    _deviceInfo.Add(outAdapterInfo);
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("GetAdapterDataFromHardwareID: exception during processing. Exception = {0}", ex);
            }
        }

        /// <summary>
        /// Each subkey of HardwareIDToAdapterMap holds a HardwareID and AdapterModel pair.
        /// </summary>
        private Dictionary<string, string> GetHardwareIDMap()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();

            try
            {
                // walk through the map and collect all settings
                string mapPath = PrivateConfigurationKey + "\\HardwareIDToAdapterMap";
                string[] keyNames = Cfg.GetSubKeyNames(mapPath);
                foreach (var keyName in keyNames)
                {
                    string tempPath = mapPath + "\\" + keyName;
                    string hardwareID = Cfg.GetString(tempPath, "HardwareID");
                    string adapterModel = Cfg.GetString(tempPath, "AdapterModel");
                    _eventLogger.LogInfo("GetHardwareIDMap: adding key = {0} and value = {1} to the hardware ID map", hardwareID, adapterModel);
                    // A duplicate HardwareID makes Add throw. The catch then returns only the
                    // entries added before it, so later subkeys are ignored.
                    map.Add(hardwareID, adapterModel);
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("GetHardwareIDMap: exception during processing. Exception = {0}", ex);
            }

            return map;
        }

        #region Event Handlers
        /// <summary>
        /// A transfer reaches subscribers as Request, then any number of ProgressUpdate events,
        /// then Complete. On a refused or interrupted transfer, Error comes just before Complete.
        /// </summary>
        public event WirelessObjectReceiveRequestHandler WirelessObjectReceiveRequest;
        public event WirelessObjectReceiveProgressUpdateHandler WirelessObjectReceiveProgressUpdate;
        public event WirelessObjectReceiveCompleteHandler WirelessObjectReceiveComplete;
        public event WirelessObjectErrorHandler WirelessObjectError;
        /// <summary>
        /// Raised directly by the SS1 inquiry and name-discovery callbacks above, with no null
        /// check or try around them.
        /// </summary>
        public event GeneralInquiryCompleteHandler GeneralInquiryComplete;
        public event NameDiscoveryCompleteStringHandler NameDiscoveryCompleteString;
        public event InquiryCancelledHandler InquiryCancelled;
        #endregion
    }
}
