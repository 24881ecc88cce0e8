/*
 * Carries one action's identifier, its result JSON and a termination flag.
 */
namespace CtEumAgent
{
    public class ActionResult
    {
        public string actionUid { get; set; }
        public string actionJson { get; set; }
        public bool isTerminated { get; set; }
    }
}
