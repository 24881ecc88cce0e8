using Ixbeza.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Writes Application objects only; reading is not supported.
    /// </summary>
    public class ApplicationJsonConverter : JsonConverter
    {
        public bool AllowNonVisible { get; set; } = false;
        public bool IncludeFileEvidence { get; set; }
        public bool IncludeMetaData { get; set; }

        /// <summary>
        /// Hash utilities. When set, an AppHash is calculated for each item written.
        /// </summary>
        public IHashUtils HashUtils { get; set; }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Application);
        }

        public override bool CanRead => false;

        public override bool CanWrite => true;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var application = value as Application;
            if (application != null && !AllowNonVisible)
            {
                // Non-visible entries are written only when they carry antivirus data or
                // AllowNonVisible is set.
                if (!application.IsVisible && application.Antivirus == null)
                {
                    return;
                }
            }

            // Converter causes recursion: take it out before serializing 
            serializer.Converters.Remove(this);
            var token = JToken.FromObject(value, serializer);
            // Re-added right away so later applications in the same run still pass through this
            // converter.
            serializer.Converters.Add(this);

            if (!IncludeFileEvidence)
            {
                // These lookups need the serializer to produce the names "evidence", "fileSystem",
                // "files" and "metaData"; with any other casing nothing is removed.
                var container = token["evidence"];
                if (container != null)
                {
                    if (container?["fileSystem"] != null)
                    {

                        if (!IncludeMetaData)
                        {
                            // Removing the parent property drops fileSystem entirely, metaData
                            // included.
                            container["fileSystem"].Parent.Remove();
                        }
                        else if (IncludeMetaData)
                        {
                            // parent does not contain metaData, we remove only files and retain metaData
                            if (container?["fileSystem"]?["files"] != null)
                            {
                                container["fileSystem"]["files"].Parent.Remove();
                            }
                        }
                    }
                }
            }

            // ESP-16106 ~ if IncludeMetaData is false and fileSystem is not a null value, remove metaData
            if (!IncludeMetaData && token["evidence"] is JObject evidence && evidence["fileSystem"] is JValue == false)
            {
                // Only reached when fileSystem is not a JValue, because indexing a JValue such as
                // null by name would throw.
                if (token?["evidence"]?["fileSystem"]?["metaData"] != null)
                {
                    token["evidence"]["fileSystem"]["metaData"].Parent.Remove();
                }
            }

            // serialize apphash if setter is defined
            if (HashUtils != null)
            {
                // The hash is taken from a clone, so the run fields stripped for hashing remain in
                // the output. It covers the token after the evidence filtering above, so the
                // include flags change the hash.
                JToken hashToken = token.DeepClone();
                token["AppHash"] = CalculatePayloadAppHash(hashToken);
            }

            token.WriteTo(writer);
        }

        private string CalculatePayloadAppHash(JToken hashToken)
        {
            RemoveRecencyRunFields(hashToken);
            // JToken.ToString() writes indented JSON, and the hash depends on that exact text.
            var bytes = Encoding.UTF8.GetBytes(hashToken.ToString());
            return HashUtils.GetHash(bytes, HashType.SHA1).ToUpper();
        }

        //compatibility fix: OS14/15 have realtime executable file timestamp. 
        //Omitting the following fields ensures hash is computed on the different view of the application.
        private static void RemoveRecencyRunFields(JToken appToken)
        {
            // File entries that are not objects are left as they are.
            var files = appToken?["evidence"]?["fileSystem"]?["files"] as JArray;
            if (files != null)
                foreach (JToken file in files)
                    if (file is JObject fileObj)
                    {
                        fileObj.Remove("processStartCount");
                        fileObj.Remove("firstStartTimeUtc");
                        fileObj.Remove("lastStartTimeUtc");
                    }
        }
    }
}
