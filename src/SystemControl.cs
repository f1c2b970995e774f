/*
 * Wraps the master service manager singleton for start and stop, logging failures instead of
 * throwing. It also offers static helpers that drive a named Windows service to Running or Stopped
 * through ServiceController. The helpers block until the target state is reached and report
 * success as a boolean.
 */
using System;
using System.ServiceProcess;
using System.Management;
using CommonLib.Control;
using DllMstrServiceMan;

namespace MasterService
{
    class SystemControl
    {
        #region Service Control
        public SystemControl()
        {

        }
        ~SystemControl()
        {

        }

        /// <summary>
        /// Exceptions from the manager are logged at error level and swallowed, so OnStart returns
        /// normally even when startup fails.
        /// </summary>
        public void StartService()
        {
            try
            {
                MstrServiceManager.GetInstance().StartService();
                NVRUtil.OutputDebugString(LogLevel.INFO, this, "[Start Recording Server Master Service]");
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(LogLevel.ERROR, this, string.Format("[Fail to start Recording Server Master Service]\n # {0}", ex.Message));
            }
        }

        public void StopService()
        {
            try
            {
                MstrServiceManager.GetInstance().StopService();
                NVRUtil.OutputDebugString(LogLevel.INFO, this, "[Stop Recording Server Master Service]");
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(LogLevel.ERROR, this, string.Format("[Fail to stop Recording Server Master Service]\n # {0}", ex.Message));
            }
        }
        #endregion

        #region Common Functions
        /// <summary>
        /// Running is not in the list, so an already running service is left alone and true is
        /// returned. From StopPending it waits for Stopped and then starts, Paused or PausePending
        /// is resumed with Continue, and StartPending or ContinuePending only wait. WaitForStatus
        /// has no timeout, so the call can block indefinitely. Any exception, such as one for an
        /// unknown service name, is logged and yields false.
        /// </summary>
        public static bool StartWin32Service(string strServiceName)
        {
            try
            {
                using (ServiceController _control = new ServiceController())
                {
                    _control.ServiceName = strServiceName;
                    if (_control.Status == ServiceControllerStatus.Stopped ||
                        _control.Status == ServiceControllerStatus.StartPending ||
                        _control.Status == ServiceControllerStatus.StopPending ||
                        _control.Status == ServiceControllerStatus.ContinuePending ||
                        _control.Status == ServiceControllerStatus.PausePending ||
                        _control.Status == ServiceControllerStatus.Paused)
                    {
                        if (_control.Status == ServiceControllerStatus.StopPending)
                            _control.WaitForStatus(ServiceControllerStatus.Stopped);
                        if (_control.Status == ServiceControllerStatus.Stopped)
                            _control.Start();
                        else if (_control.Status == ServiceControllerStatus.Paused || _control.Status == ServiceControllerStatus.PausePending)
                            _control.Continue();
                        _control.WaitForStatus(ServiceControllerStatus.Running);
                    }
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(LogLevel.ERROR, null, "Service Interactive Change Error : " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stopped is not in the list, so a stopped service returns true untouched. A StopPending
        /// service is only waited on, not sent Stop again. Every other listed state gets Stop and
        /// then an unbounded wait for Stopped. Exceptions are logged and return false.
        /// </summary>
        public static bool StopWin32Service(string strServiceName)
        {
            try
            {
                string path = string.Format("Win32_Service.Name='{0}'", strServiceName);
                ManagementPath p = new ManagementPath(path);
                if (null != p)
                {
                    using (ServiceController _control = new ServiceController())
                    {
                        _control.ServiceName = strServiceName;
                        if (_control.Status == ServiceControllerStatus.StartPending ||
                            _control.Status == ServiceControllerStatus.StopPending ||
                            _control.Status == ServiceControllerStatus.Running ||
                            _control.Status == ServiceControllerStatus.ContinuePending ||
                            _control.Status == ServiceControllerStatus.PausePending ||
                            _control.Status == ServiceControllerStatus.Paused
                            )
                        {
                            if (_control.Status != ServiceControllerStatus.StopPending)
                                _control.Stop();
                            _control.WaitForStatus(ServiceControllerStatus.Stopped);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(LogLevel.ERROR, null, "Service Interactive Change Error : " + ex.Message);
                return false;
            }
            return true;
        }
       #endregion

        /// <summary>
        /// Read by both InitializeComponent and the installer, so the registered service name and
        /// the running instance's name come from this one value.
        /// </summary>
        public static string m_strServiceName = "Recording Server Master";
    }
}
