/*
 * Defines the base of hot-folder capture devices. A subclass supplies DoInitDevice, the drives and
 * the media type and format. DoInitObject loads the semicolon-separated file filters from the
 * device's private settings key. checkMediaForSources then visits each drive letter in InputDrives
 * and searches that drive's folder with every filter. It raises SourcesFound for each drive that
 * yields files. InitDevice and ResetDevice both rerun the subclass's DoInitDevice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.Device;
using Velneto.RetailPlatform.Logging;
using Velneto.RetailPlatform.LoggingHelper;

namespace Velneto.RetailPlatform.FileCaptureDevice
{
    public delegate void InitDataHandler(string data);
    public delegate void SourcesFoundHandler(string mediaType, string mediaFormat, List<string> files);

    /// <summary>
    /// The base of the devices that bring pictures into the kiosk as files in a hot folder:
    /// InputDrives + ":\" + FileFolders for each drive letter.
    /// </summary>
    public abstract class FileCaptureDevice
    {
        /// <summary>
        /// Names the settings value under PrivateConfigurationKey that holds the filename patterns,
        /// separated by semicolons.
        /// </summary>
        private const string FILE_FILTERS = "FileFilters";

        protected EventLogger _eventLogger = new EventLogger();
        /// <summary>
        /// The device reports NotFound and unhealthy until an initialisation changes these fields.
        /// </summary>
        protected DeviceStatusCode _errorCode = DeviceStatusCode.NotFound;
        protected bool _deviceHealthy = false;
        protected List<string> _deviceInfo = new List<string>();
        protected List<string> _fileFilters = new List<string>();
        /// <summary>
        /// When true, a drive whose GetMediaFormat returns null is skipped. When false, such a
        /// drive is still searched.
        /// </summary>
        protected bool _validate = true;

        #region Properties

        /// <summary>Set by the host; names the device's configuration keys.</summary>
        public string DeviceName { get; set; }

        public DeviceStatusCode ErrorCode
        {
            get { return _errorCode; }
        }

        public bool DeviceHealthy
        {
            get { return _deviceHealthy; }
        }

        /// <summary>
        /// Each character is one drive letter. For example, "DE" means the drives D and E are
        /// searched.
        /// </summary>
        public string InputDrives { get; protected set; }

        /// <summary>
        /// Appended after the drive letter and ":\". For example, drive 'D' with "Pictures" gives
        /// the folder "D:\Pictures".
        /// </summary>
        public string FileFolders { get; protected set; }

        protected string PrivateConfigurationKey
        {
            // With DeviceName "Bluetooth", this key is "DeviceManagerPrivate\Bluetooth".
            get { return @"DeviceManagerPrivate\" + DeviceName; }
        }

        protected string ValueConfigurationKey
        {
            get { return @"DeviceManagerValues\" + DeviceName; }
        }

        #endregion Properties

        #region Events

        /// <summary>A line of information on the hardware found by the initialisation.</summary>
        public event InitDataHandler InitData;

        /// <summary>Files found in a hot folder, with the device's media type and format.</summary>
        public event SourcesFoundHandler SourcesFound;

        #endregion Events

        #region Initialisation

        public bool InitDevice()
        {
            return DoInitDevice();
        }

        /// <summary>
        /// Reruns the subclass initialisation and drops its result, so callers read ErrorCode and
        /// DeviceHealthy afterwards.
        /// </summary>
        public virtual void ResetDevice()
        {
            DoInitDevice();
        }

        protected abstract bool DoInitDevice();

        protected bool DoInitObject()
        {
            _deviceInfo.Clear();
            try
            {
                // Empty entries are dropped and the rest are trimmed, so "*.jpg; *.png;" gives
                // "*.jpg" and "*.png". If reading the value throws, the previous filter list is
                // kept.
                _fileFilters = new List<string>(Cfg.GetString(PrivateConfigurationKey, FILE_FILTERS)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                return true;
            }
            catch (Exception ex)
            {
                // A missing key or value throws KeyNotFoundException from Cfg. It is logged here
                // and the method returns false.
                _eventLogger.LogErr("Could not read the file filters of device '{0}'. Exception = {1}", DeviceName, ex);
                return false;
            }
        }

        protected void SendInitDataEvent(string data)
        {
            InitData?.Invoke(data);
        }

        #endregion Initialisation

        #region Media

        protected abstract void GetDeviceDrives();

        public abstract string GetMediaType();

        protected abstract string GetMediaFormat(char driveLetter);

        protected bool FilesExistInPath(string path, string pattern)
        {
            return Directory.GetFiles(path, pattern).Length > 0;
        }

        protected void checkMediaForSources()
        {
            // A null InputDrives is treated as no drives.
            foreach (char drive in InputDrives ?? "")
            {
                string mediaFormat = GetMediaFormat(drive);
                string folder = drive + ":\\" + FileFolders;
                // A drive that shows no media format holds no media, unless validation is off.
                if ((_validate && mediaFormat == null) || !Directory.Exists(folder))
                    continue;

                List<string> files = new List<string>();
                // Filters match filenames regardless of case. A file matched by two filters is
                // added once for each filter.
                EnumerationOptions options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
                foreach (string filter in _fileFilters)
                    files.AddRange(Directory.GetFiles(folder, filter, options));

                // Raised at most once for each drive, and only when that drive's folder gave at
                // least one file.
                if (files.Count > 0)
                    SourcesFound?.Invoke(GetMediaType(), mediaFormat, files);
            }
        }

        #endregion Media
    }
}
