/*
 * Contract resolver that, given a set of property names, keeps matching properties out of
 * serialized JSON while leaving them readable on deserialization.
 */
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Reflection;
using System;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    public class IgnorePropertiesResolver : DefaultContractResolver
    {
        private readonly HashSet<string> ignoreProps;

        public IgnorePropertiesResolver(IEnumerable<string> propNamesToIgnore)
        {
            this.ignoreProps = new HashSet<string>(propNamesToIgnore);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            // Matching uses the resolved JSON name and is case-sensitive, so a name must be
            // spelled exactly as it is serialized.
            if (this.ignoreProps.Contains(property.PropertyName))
            {
                property.ShouldSerialize = _ => false;
            }
            return property;
        }
    }
}
