/*
 * Logs the free and total space of every ready drive each time HealthChkManager's drive-change
 * delegate is invoked. This happens only between StartService and StopService, which add
 * CheckDrives to that shared delegate and take it off again.
 */
using System.IO;

using CommonLib.Control;
using DllHealthChkMan;

namespace DllMstrServiceMan
{
    /// <summary>
    /// The master management component: while it runs, it checks the drives on each drive change.
    /// </summary>
    public class MstrServiceManager
    {
        private static readonly MstrServiceManager m_Instance = new MstrServiceManager();

        private MstrServiceManager()
        {
        }

        public static MstrServiceManager GetInstance()
        {
            return m_Instance;
        }

        public void StartService()
        {
            // Each call adds another copy of CheckDrives, so two starts log every drive twice per
            // change.
            HealthChkManager.GetInstance().driveChangeEvent += CheckDrives;
        }

        public void StopService()
        {
            HealthChkManager.GetInstance().driveChangeEvent -= CheckDrives;
        }

        private void CheckDrives()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped, since reading their space throws.
                if (drive.IsReady)
                {
                    NVRUtil.OutputDebugString(LogLevel.INFO, this, string.Format("Drive {0} : free {1} bytes, total {2} bytes", drive.Name, drive.TotalFreeSpace, drive.TotalSize));
                }
            }
        }
    }
}
