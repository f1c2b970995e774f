using System.Collections.Generic;
using System.IO;
using System.Threading;

using CommonLib.Control;

namespace DllLicenseMan
{
    /// <summary>
    /// Checks the licence file on the removable drives. The check runs a few seconds after each
    /// device change, so that a drive that has just arrived is mounted before it is read.
    /// </summary>
    public static class USBLicense
    {
        public const string m_strLicenseFileName = "MasterService.lic";
        public const int m_nCheckDelay = 3000;

        private static readonly object m_Lock = new object();
        private static List<string> m_FilePaths = new List<string>();
        private static Timer m_CheckTimer;

        /// <summary>
        /// Prepares one licence path at the root of each ready removable drive.
        /// </summary>
        public static void initFilepath()
        {
            List<string> paths = new List<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                {
                    paths.Add(Path.Combine(drive.RootDirectory.FullName, m_strLicenseFileName));
                }
            }
            m_FilePaths = paths;
        }

        /// <summary>
        /// Arms the one-shot check, or moves it ahead again when it is already armed.
        /// </summary>
        public static void Set_LicenseCheckTimer()
        {
            lock (m_Lock)
            {
                if (m_CheckTimer == null)
                {
                    m_CheckTimer = new Timer(CheckLicense);
                }
                m_CheckTimer.Change(m_nCheckDelay, Timeout.Infinite);
            }
        }

        public static void Dispose()
        {
            lock (m_Lock)
            {
                if (m_CheckTimer != null)
                {
                    m_CheckTimer.Dispose();
                    m_CheckTimer = null;
                }
            }
        }

        private static void CheckLicense(object state)
        {
            initFilepath();
            foreach (string path in m_FilePaths)
            {
                if (File.Exists(path))
                {
                    NVRUtil.OutputDebugString(LogLevel.INFO, null, "USB license found : " + path);
                    return;
                }
            }
            NVRUtil.OutputDebugString(LogLevel.ERROR, null, "USB license not found");
        }
    }
}
