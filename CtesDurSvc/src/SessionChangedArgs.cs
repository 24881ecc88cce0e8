/*
 * Event data pairing a session ID with its SessionChangeReason.
 */
using System.ServiceProcess;

namespace CtesDurSvc
{
    public class SessionChangedArgs : System.EventArgs
    {
        public int SessionId;
        public SessionChangeReason Reason;
    }
}
