/*
 * Captures one Windows service's configuration for JSON output, from a SERVICE_CONFIG record plus
 * a name and a delayed-start flag. The image path and executable file are JsonIgnore, so they
 * never reach the JSON. The executable file starts as an empty string here. Matching between
 * entries uses the service name alone, ignoring case.
 */
using Newtonsoft.Json;
using System;
using System.ServiceProcess;

namespace SoftwareInventoryLib
{
    public class ServiceDetails
    {
        /// <summary>
        /// The config record is passed by ref but only read. Each field is copied into a property,
        /// so later changes to the record do not affect this object.
        /// </summary>
        public ServiceDetails(String srvName, ref SERVICE_CONFIG config, Boolean isDelayed)
        {
            serviceName = srvName;
            displayName = config.DisplayName;
            imagePath = config.BinaryPathName;
            executableFile = String.Empty;
            serviceStartName = config.ServiceStartName;
            startType = config.StartType;
            delayedAutostart = isDelayed;
            serviceType = config.ServiceType;
        }

        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String serviceName { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String displayName { get; set; }

        public ServiceStartType startType { get; set; }

        public Boolean delayedAutostart { get; set; }

        /// <summary>
        /// Path and any arguments
        /// </summary>
        [JsonIgnore]
        public String imagePath { get; set; }

        [JsonIgnore]
        public String executableFile { get; set; }

        /// <summary>
        /// The start name gets a limit argument of 100, where the other strings get 1024.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 100, MaxStringLengthConverter.TruncateType.Right)]
        /// <summary>
        /// starting name of the service
        /// </summary>
        public String serviceStartName { get; set; }

        /// <summary>
        /// type of service
        /// </summary>
        public ServiceType serviceType { get; set; }

        /// <summary>
        /// Two entries match when they are the same object, or when their names compare equal under
        /// the invariant culture ignoring case. A null other counts as a null name, which matches
        /// only when this name is also null.
        /// </summary>
        public Boolean IsMatched(ServiceDetails other)
        {
            if (this == other)
                return true;

            return String.Compare(this.serviceName, other?.serviceName, StringComparison.InvariantCultureIgnoreCase) == 0;
        }
    }
}
