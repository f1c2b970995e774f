namespace DllHealthChkMan
{
    /// <summary>
    /// Carries the drive change that the service announces to whoever listens to it.
    /// </summary>
    public class HealthChkManager
    {
        public delegate void DriveChange_EventHandler();

        /// <summary>
        /// A plain delegate field, not an event, so that callers can read it and invoke it.
        /// </summary>
        public DriveChange_EventHandler driveChangeEvent;

        private static readonly HealthChkManager m_Instance = new HealthChkManager();

        private HealthChkManager()
        {
        }

        public static HealthChkManager GetInstance()
        {
            return m_Instance;
        }
    }
}
