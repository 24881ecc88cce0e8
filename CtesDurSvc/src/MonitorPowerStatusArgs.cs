/*
 * Event data for a monitor power change: off, on or dimmed, numbered 0 to 2.
 */
namespace CtesDurSvc
{
    public class MonitorPowerStatusArgs : System.EventArgs
    {
        public enum MonitorPowerStatus
        {
            MonitorOff      = 0x00,
            MonitorOn       = 0x01,
            MonitorDimmed   = 0x02
        };

        public MonitorPowerStatus PowerStatus;
    }
}
