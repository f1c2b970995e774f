/*
 * Sets the USB license file paths first, then hands one MasterService instance to ServiceBase.Run,
 * which blocks until the service stops.
 */
using System.ServiceProcess;

using DllLicenseMan;

namespace MasterService
{
    static class Program
    {
        static void Main()
        {
            USBLicense.initFilepath();

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            {
                new MasterService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
