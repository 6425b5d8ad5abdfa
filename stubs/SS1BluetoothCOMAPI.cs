// Stand-in for SS1BLUETOOTHCOMMONAPILib, the interop library of the SS1 Bluetooth stack, and for
// the stack's USB dongle: a vendor driver and a device, which cannot be had here. It is plain and
// synchronous: a callback runs inside the call that causes it. SS1Dongle is its device side, for
// the example and the tests only: plug or unplug the dongle, put phones in range, and have a phone
// push a file, put one over FTP, or drop the link part-way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace SS1BLUETOOTHCOMMONAPILib
{
    public struct BTDeviceInfo
    {
        public int lDeviceHandle;
    }

    public struct DeviceClass
    {
    }

    public delegate void GeneralInquiryCompleteEventHandler(int numDevices, ref Array sa, byte status);
    public delegate void NameDiscoveryCompleteStringEventHandler(string devName, int handle, int status);
    public delegate void InquiryCancelledEventHandler(int lStatus);

    /// <summary>The stack's Bluetooth monitor callbacks: OBEX push, FTP and the loss of a link.</summary>
    public interface IBluetoothMonitorEvents
    {
        void OnDisconnect(int hDevice, int lStatus);
        void ObjectReceiveRequest(string ObjectName);
        void ObjectTransferProgressUpdate(string ObjectName, int BytesComplete, int ObjectLen);
        void ObjectTransferComplete(string ObjectName);
        void FileTransferRequest(string fileName, int txType);
        void FileTransferProgressUpdate(string fileName, int txType, int bytesComplete, int objectLen);
        void FileTransferComplete(string fileName, int txType);
    }

    public class SS1BluetoothCOMAPIClass
    {
        private const int SUCCESS = 0;
        private const int FAILED = 1;
        private const int FTP_PUT = 1;
        private const int CHUNKS = 3;

        private static int s_nextShareHandle = 0;

        private bool _initialized = false;
        private IBluetoothMonitorEvents _sink;
        private string _sharedFolder;
        private int _shareHandle;
        private bool _accepted;

        public event GeneralInquiryCompleteEventHandler OnGeneralInquiryComplete;
        public event NameDiscoveryCompleteStringEventHandler OnNameDiscoveryCompleteString;
        public event InquiryCancelledEventHandler OnInquiryCancelled;

        /// <summary>The name the kiosk broadcasts to phones.</summary>
        public string Name { get; set; }

        private bool Ready
        {
            get { return _initialized && SS1Dongle.PluggedIn; }
        }

        #region Stack

        public int Initialize()
        {
            _initialized = SS1Dongle.PluggedIn;
            if (_initialized)
                SS1Dongle.Stack = this;
            return _initialized ? SUCCESS : FAILED;
        }

        public int SecurityMode3(int mode, int flags)
        {
            return Ready ? SUCCESS : FAILED;
        }

        public void RegisterMonitorEvents(IBluetoothMonitorEvents sink)
        {
            _sink = sink;
        }

        public void UnregisterMonitorEvents()
        {
            _sink = null;
        }

        public void ShareFolder(string path, string name, int properties, out int handle)
        {
            _sharedFolder = path;
            _shareHandle = handle = ++s_nextShareHandle;
        }

        public void RemoveShare(int handle)
        {
            if (handle == _shareHandle)
                _sharedFolder = null;
        }

        // The answers to a push request and to an FTP put request.
        public void GetObject(int accept)
        {
            _accepted = accept == 1;
        }

        public void ApproveTransfer(int approve)
        {
            _accepted = approve == 1;
        }

        #endregion Stack

        #region Inquiry

        public int GeneralInquiry()
        {
            if (!Ready)
                return 0;
            Array handles = SS1Dongle.Phones.ConvertAll(phone => phone.Handle).ToArray();
            OnGeneralInquiryComplete?.Invoke(handles.Length, ref handles, SUCCESS);
            return 1;
        }

        public int NameDiscovery(object devices)
        {
            if (!Ready)
                return 0;
            foreach ((int Handle, string Name) phone in SS1Dongle.Phones)
                OnNameDiscoveryCompleteString?.Invoke(phone.Name, phone.Handle, SUCCESS);
            return 1;
        }

        public void CancelInquiry()
        {
            OnInquiryCancelled?.Invoke(SUCCESS);
        }

        public void GetDeviceInfo(int index, out BTDeviceInfo info)
        {
            // A bad index throws, as the stack does.
            info = new BTDeviceInfo { lDeviceHandle = SS1Dongle.Phones[index].Handle };
        }

        #endregion Inquiry

        #region Transfer

        // A phone sends the file at path: the request, then, if accepted, the bytes into the
        // shared folder in a few chunks with progress, then the completion or, for a dropped link,
        // the disconnect half way.
        internal bool Transfer(string path, bool ftp, int? dropStatus)
        {
            if (!Ready || _sink == null || _sharedFolder == null)
                return false;
            string name = Path.GetFileName(path);
            byte[] data = File.ReadAllBytes(path);

            _accepted = false;
            if (ftp)
                _sink.FileTransferRequest(name, FTP_PUT);
            else
                _sink.ObjectReceiveRequest(name);
            if (!_accepted)
                return false;

            int length = dropStatus.HasValue ? data.Length / 2 : data.Length;
            int chunk = Math.Max(1, (data.Length + CHUNKS - 1) / CHUNKS);
            using (FileStream file = File.Create(Path.Combine(_sharedFolder, name)))
            {
                for (int done = 0; done < length; )
                {
                    int count = Math.Min(chunk, length - done);
                    file.Write(data, done, count);
                    file.Flush();
                    done += count;
                    if (ftp)
                        _sink.FileTransferProgressUpdate(name, FTP_PUT, done, data.Length);
                    else
                        _sink.ObjectTransferProgressUpdate(name, done, data.Length);
                }
            }

            if (dropStatus.HasValue)
                _sink.OnDisconnect(SS1Dongle.PHONE_LINK, dropStatus.Value);
            else if (ftp)
                _sink.FileTransferComplete(name, FTP_PUT);
            else
                _sink.ObjectTransferComplete(name);
            return !dropStatus.HasValue;
        }

        #endregion Transfer
    }

    /// <summary>The device side of the stand-in: the dongle and the phones around the kiosk.</summary>
    public static class SS1Dongle
    {
        // The handle of the link a sending phone holds.
        internal const int PHONE_LINK = 1;

        private static Dictionary<string, object> s_pnpEntity;
        private static int s_nextPhoneHandle = PHONE_LINK;

        internal static readonly List<(int Handle, string Name)> Phones = new List<(int Handle, string Name)>();

        // The stack that was initialised last, which phones reach.
        internal static SS1BluetoothCOMAPIClass Stack;

        public static bool PluggedIn
        {
            get { return s_pnpEntity != null; }
        }

        /// <summary>Plugs the dongle in: it shows as a PnP entity of the SS1 USB driver.</summary>
        public static void Plug(string manufacturer, params string[] hardwareIds)
        {
            Unplug();
            s_pnpEntity = new Dictionary<string, object>
            {
                { "Service", "SS1BTUSB" },
                { "Manufacturer", manufacturer },
                { "HardwareID", hardwareIds },
            };
            PnpEntities.Rows.Add(s_pnpEntity);
        }

        /// <summary>Pulls the dongle out; without it no phone is in range.</summary>
        public static void Unplug()
        {
            PnpEntities.Rows.Remove(s_pnpEntity);
            s_pnpEntity = null;
            Phones.Clear();
        }

        /// <summary>Brings a phone in range and gives its device handle.</summary>
        public static int PutInRange(string phoneName)
        {
            Phones.Add((++s_nextPhoneHandle, phoneName));
            return s_nextPhoneHandle;
        }

        /// <summary>A phone pushes the file (OBEX push); true when it was taken in whole.</summary>
        public static bool Push(string path)
        {
            return Stack != null && Stack.Transfer(path, false, null);
        }

        /// <summary>A phone puts the file over FTP; true when it was taken in whole.</summary>
        public static bool Put(string path)
        {
            return Stack != null && Stack.Transfer(path, true, null);
        }

        /// <summary>A phone pushes the file and loses the link half way, with the status given.</summary>
        public static bool Drop(string path, int status)
        {
            return Stack != null && Stack.Transfer(path, false, status);
        }
    }
}
