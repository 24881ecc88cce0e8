/*
 * Carries an app manifest string, serialized via MaxStringLengthConverter with limit 1024 and
 * TruncateType.Middle.
 */
using Ixbeza.Common;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class AppxManifestEvidence
    {
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Middle)]
        public string AppxManifest { get; set; }
    }
}
