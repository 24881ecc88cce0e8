namespace DalvoVel
{
    /// <summary>
    /// Class encapsulates a particular test case
    /// I.e. "check client health state", "refresh advertisements", "check services" etc.  
    /// </summary>
    public class SCCMTest
    {
        public string description;
        /// <summary>
        /// This holds the text "True", "False" or an empty string, not a bool, so it can be written
        /// to XML attributes as-is.
        /// </summary>
        public string passed;
        public string details;
        public string fixcall;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description">test description (i.e. "check client version")</param>
        /// <param name="passed">"True", "False" or empty</param>
        /// <param name="details">more detailed test information</param>
        public SCCMTest(string description, string passed, string details, string fixcall)
        {
            this.description = description;
            this.passed = passed;
            this.details = details;
            this.fixcall = fixcall;
            // Every test result is logged at the moment it is built.
            Logger.Log(description + " : " + details);
        }
    }
}
