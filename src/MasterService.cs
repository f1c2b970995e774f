/*
 * Runs the recording server's master component as a Windows service and listens for device arrival
 * and removal. OnStart routes control codes to ServiceControlHandler, registers for
 * device-interface notifications against the service handle, and then starts the master manager.
 * Device events re-arm the USB license check timer and raise the health-check drive change event.
 * A stop or shutdown code unregisters the notification and stops the service, and OnStop disposes
 * the license object before stopping the manager.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

using CommonLib.Control;
using DllMstrServiceMan;
using DllLicenseMan;
using DllHealthChkMan;

namespace MasterService
{
    public class MasterService : ServiceBase
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        public const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
        public const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
        public const int SERVICE_CONTROL_STOP = 0x00000001;
        public const int SERVICE_CONTROL_DEVICEEVENT = 0x0000000B;
        public const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;

        public const uint GENERIC_READ = 0x80000000;
        public const uint OPEN_EXISTING = 3;
        public const uint FILE_SHARE_READ = 0x00000001;
        public const uint FILE_SHARE_WRITE = 0x00000002;
        public const uint FILE_SHARE_DELETE = 0x00000004;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        public const int DBT_DEVTYP_HANDLE = 0x00000006;

        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int WM_DEVICECHANGE = 0x0219;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Keeps the delegate handed to native code reachable, so the garbage collector cannot
        /// collect it while the control manager still calls through it.
        /// </summary>
        private ServiceControlHandlerEx usbCallback;
        private IntPtr deviceEventHandle;
        private IntPtr serviceStatusHandle;

        /// <summary>
        /// Managed mirror of the native filter structure; with Unicode and 128 name characters its
        /// marshalled size is 4+4+4+16+256 = 284 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] 
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            public byte[] dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] dbcc_name;
        }

        public delegate int ServiceControlHandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr UnregisterDeviceNotification(IntPtr Handle);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr RegisterServiceCtrlHandlerEx(string lpServiceName, ServiceControlHandlerEx cbex, IntPtr context);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// dispose
        /// </summary> 
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name comes from SystemControl.m_strServiceName, the same value the installer
        /// registers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = SystemControl.m_strServiceName;
        }

        private SystemControl m_SysCtrl = new SystemControl();
        
        public MasterService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            RegisterDeviceNotification();

            m_SysCtrl.StartService();
        }

        protected override void OnStop()
        {
            USBLicense.Dispose();
            m_SysCtrl.StopService();
        }

        /// <summary>
        /// Receives the control codes once RegisterServiceCtrlHandlerEx has installed it. Stop and
        /// shutdown are tested on control, while the device branches test only eventType, and
        /// arrival and removal-complete do identical work. Returns 0 for every code.
        /// </summary>
        private int ServiceControlHandler(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            NVRUtil.OutputDebugString(LogLevel.DEBUG, this, "ServiceControlHandler************************** " + "control : " + control + "eventType : " + eventType);

            if (control == SERVICE_CONTROL_STOP || control == SERVICE_CONTROL_SHUTDOWN)
            {
                UnregisterDeviceNotification(deviceEventHandle);
                Stop();
            }
            else if (eventType == DBT_DEVICEREMOVECOMPLETE)
            {
                USBLicense.Set_LicenseCheckTimer();

                // Copying the delegate to a local before the null check keeps a concurrent
                // unsubscribe from turning the call into a null invocation.
                HealthChkManager.DriveChange_EventHandler _driveChange = HealthChkManager.GetInstance().driveChangeEvent;
                if (_driveChange != null)
                    _driveChange();
            }
            else if (eventType == DBT_DEVICEARRIVAL)
            {
                USBLicense.Set_LicenseCheckTimer();

                HealthChkManager.DriveChange_EventHandler _driveChange = HealthChkManager.GetInstance().driveChangeEvent;
                if (_driveChange != null)
                    _driveChange();
            }

            return 0;
        } 

        /// <summary>
        /// device change callback
        /// </summary>
        private void RegisterDeviceNotification()
        {
            usbCallback = new ServiceControlHandlerEx(ServiceControlHandler);
            // Installs ServiceControlHandler for this service name, so control codes and the
            // device events requested below reach it.
            serviceStatusHandle = RegisterServiceCtrlHandlerEx(ServiceName, usbCallback, IntPtr.Zero);

            DEV_BROADCAST_DEVICEINTERFACE deviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
            // Marshal.SizeOf gives the unmanaged size (284 bytes), which must be stored in
            // dbcc_size before the structure is copied into native memory.
            int apiSize = Marshal.SizeOf(deviceInterface);
            deviceInterface.dbcc_size = apiSize;
            deviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            IntPtr buffer = Marshal.AllocHGlobal(apiSize);
            Marshal.StructureToPtr(deviceInterface, buffer, true);

            // DEVICE_NOTIFY_SERVICE_HANDLE delivers events to the service control handler rather
            // than to a window, and DEVICE_NOTIFY_ALL_INTERFACE_CLASSES ignores dbcc_classguid so
            // every interface class is reported.
            deviceEventHandle = RegisterDeviceNotification(ServiceHandle, buffer, DEVICE_NOTIFY_SERVICE_HANDLE | DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
            Marshal.FreeHGlobal(buffer);
        }

        private void UnRegisterDeviceNotification()
        {
            UnregisterDeviceNotification(deviceEventHandle);
        }
    }
}
