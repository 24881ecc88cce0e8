/*
 * One component's policy; JSON key version1 holds its content, and PolicyConfig sets PolicyHash
 * and Name after loading.
 */
using Newtonsoft.Json;

namespace pluggableshared
{
    public class Policy : IPolicy
    {
        [JsonProperty("version1")]
        public IPolicyV1 PolicyVersion1 { get; set; }

        public string PolicyHash { get; set; }

        public string Name { get; set; }

        public Policy()
        {

        }           
    }
}
