namespace DalvoVel
{
    /// <summary>
    /// A health check test that did not pass, and the repair that mends it.
    /// </summary>
    public class FailedTest
    {
        public string description;
        public string fixcall;

        public FailedTest(SCCMTest test)
        {
            this.description = test.description;
            this.fixcall = test.fixcall;
        }
    }
}
