/*
 * Registers the master service under the LocalSystem account with manual start, using the same
 * name the service reports at runtime.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace MasterService
{
    [RunInstaller(true)]
    public class MasterServiceInstaller : Installer
    {
        public MasterServiceInstaller()
        {
            var sp = new ServiceProcessInstaller();
            var si = new ServiceInstaller();

            // service install
            sp.Account = ServiceAccount.LocalSystem;
            sp.Password = null;
            sp.Username = null;

            si.Description = "Master service of Recording Server software";
            si.DisplayName = "Recording Server Master Service";
            si.ServiceName = SystemControl.m_strServiceName;
            // Manual start means the service is not launched at boot and must be started
            // explicitly.
            si.StartType = ServiceStartMode.Manual;

            Installers.AddRange(new Installer[] {si, sp});
        }
    }
}
