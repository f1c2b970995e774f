/*
 * Tests the licence timer, the drive-change wiring, the installer and the service helpers in
 * process, asserting on lines that LogCapture gathers from Trace. xUnit makes a new instance per
 * test, so each test has its own capture. Dispose clears the static licence timer and detaches the
 * listener before the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;

using DllHealthChkMan;
using DllLicenseMan;
using Xunit;

using Service = MasterService.MasterService;

namespace MasterService.Tests
{
    public class MasterServiceTests : IDisposable
    {
        private readonly LogCapture m_Log = new LogCapture();

        public void Dispose()
        {
            USBLicense.Dispose();
            m_Log.Dispose();
        }

        [Fact]
        public void LicenseCheckRunsOnceAfterTheLastDeviceChangeAndFindsNoLicense()
        {
            USBLicense.Set_LicenseCheckTimer();
            Thread.Sleep(1500);
            // Re-arming at about 1.5 s moves the single deadline from 3 s to 4.5 s. The next sleep
            // ends near 3.75 s, before that deadline, and the 2.5 s sleep after the first assert
            // ends near 6.25 s, after it, so exactly one line is expected.
            USBLicense.Set_LicenseCheckTimer();
            // The first arming alone would have fired by now.
            Thread.Sleep(USBLicense.m_nCheckDelay - 750);
            Assert.Empty(m_Log.Matching("USB license"));

            Thread.Sleep(2500);
            // The sender brackets are empty because CheckLicense logs with a null sender.
            Assert.Equal("[ERROR] [] USB license not found", Assert.Single(m_Log.Matching("USB license")));
        }

        [Fact]
        public void NoLicenseCheckRunsAfterDispose()
        {
            USBLicense.Set_LicenseCheckTimer();
            USBLicense.Dispose();
            Thread.Sleep(USBLicense.m_nCheckDelay + 1000);
            Assert.Empty(m_Log.Matching("USB license"));
        }

        [Fact]
        public void DriveChangeLogsTheReadyDrivesOnlyWhileTheManagerRuns()
        {
            SystemControl sysCtrl = new SystemControl();
            sysCtrl.StartService();
            Assert.Single(m_Log.Matching("[INFO] [SystemControl] [Start Recording Server Master Service]"));
            RaiseDriveChange();
            DriveInfo[] ready = DriveInfo.GetDrives().Where(drive => drive.IsReady).ToArray();
            Assert.NotEmpty(ready);
            foreach (DriveInfo drive in ready)
            {
                Assert.Single(m_Log.Matching("[INFO] [MstrServiceManager] Drive " + drive.Name + " : free "));
            }

            sysCtrl.StopService();
            // The count after StopService must not grow on another drive change, which holds only
            // once CheckDrives is off the delegate.
            int logged = m_Log.Matching("Drive ").Count;
            RaiseDriveChange();
            Assert.Equal(logged, m_Log.Matching("Drive ").Count);
        }

        [Fact]
        public void InstallerCarriesTheRunningServiceNameUnderLocalSystemWithManualStart()
        {
            InstallerCollection installers = new MasterServiceInstaller().Installers;
            ServiceInstaller si = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new Service().ServiceName, si.ServiceName);
            Assert.Equal(ServiceStartMode.Manual, si.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Fact]
        public void Win32ServiceHelpersReturnFalseAndLogForAnUnknownService()
        {
            Assert.False(SystemControl.StartWin32Service("No Such Service"));
            Assert.False(SystemControl.StopWin32Service("No Such Service"));
            Assert.Equal(2, m_Log.Matching("[ERROR] [] Service Interactive Change Error : ").Count);
        }

        private static void RaiseDriveChange()
        {
            // Reading the field into a local first means the null check and the call see the same
            // delegate.
            HealthChkManager.DriveChange_EventHandler driveChange = HealthChkManager.GetInstance().driveChangeEvent;
            if (driveChange != null)
            {
                driveChange();
            }
        }
    }
}
