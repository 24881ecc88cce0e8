/*
 * Event data telling whether the system is suspending or resuming.
 */
namespace CtesDurSvc
{
    public class PowerChangedEventArgs : System.EventArgs
    {
        public enum PowerStatusEvent
        {
            Suspend = 0x00,
            Resume = 0x01,
        }

        public PowerStatusEvent PowerStatus;
    }
}
