namespace wmicollector
{
    /// <summary>
    /// Class defining parameters required to execute a WMI query
    /// </summary>
    public class WmiCommand
    {
        /// <summary>
        /// Property names must match the keys in the JSON request, matched by Newtonsoft.Json.
        /// </summary>
        public string NameSpace { get; set; }
        public string Query { get; set; }
    }
}
