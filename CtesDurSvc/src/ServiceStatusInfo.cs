/*
 * Holds a service's current state, checkpoint and wait hint as integers.
 */
namespace CtesDurSvc
{
    public struct ServiceStatusInfo
    {
        public int CurrentState { get; set; }
        public int CheckPoint { get; set; }
        public int WaitHint { get; set; }
    }
}
