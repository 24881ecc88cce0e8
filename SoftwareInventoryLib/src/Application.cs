/*
 * Holds one installed application's inventory record for Newtonsoft JSON output. Id is a cached
 * SHA1 over the padded, normalized Publisher, Name, Version, Major and Minor, and each of those
 * setters clears the cache so the next read rebuilds it. Per-field converters cap string lengths
 * on output. ShouldSerialize methods drop install details when Evidence names services or an OS
 * component, and also drop an empty InstallSource and a non-positive VersionNumeric. The full
 * constructor builds the Evidence from the logger and file record helper it receives.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace SoftwareInventoryLib
{
    public class Application
    {
        public Application()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SoftwareInventoryLib.Application" /> class.
        /// </summary>
        /// <param name="logger">Reference to the active log.</param>
        public Application(Ixbeza.Common.ILogService logger, Ixbeza.Common.IHashUtils hashUtils, IFileRecordUtils fileRecordUtils)
        {
            Logger = logger;
            HashUtils = hashUtils;
            // Evidence gets the same logger and file record helper passed here; the parameterless
            // constructor leaves it null.
            _evidence = new Evidence(logger, fileRecordUtils); // => to support perf tests
            FileRecordUtils = fileRecordUtils;
        }

        /// <summary>
        /// Application Id as hash of dependent fields:
        /// {Publisher + Name + Version + Major + Minor}
        /// </summary>
        /// <value>The Id.</value>
        public string Id
        {
            get
            {
                // _hash is null at first and after any identity setter runs, so the hash is
                // computed lazily once per change.
                if (_hash == null)
                {
                    StringBuilder sb = new StringBuilder();
                    // Each field is right-padded to a fixed width before normalizing, which keeps
                    // field boundaries apart. Publisher "ab" becomes "ab" plus 30 spaces, so
                    // "ab"+"c" and "a"+"bc" as Publisher and Name give different text. PadRight
                    // never truncates, and a null field appends nothing.
                    sb.Append(Publisher?.PadRight(32).Normalize(NormalizationForm.FormKD)); // max column length
                    sb.Append(Name?.PadRight(64).Normalize(NormalizationForm.FormKD)); // max column length
                    sb.Append(Version?.PadRight(32).Normalize(NormalizationForm.FormKD)); // max category column length
                    sb.Append(Major?.PadRight(15).Normalize(NormalizationForm.FormKD));
                    sb.Append(Minor?.PadRight(15).Normalize(NormalizationForm.FormKD));

                    // Only these five fields feed the hash; InstallLocation, dates and the other
                    // properties do not change Id.
                    var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    _hash = HashUtils.GetHash(bytes, Ixbeza.Common.HashType.SHA1);
                }

                // The cached value is kept as GetHash returned it and is uppercased on every read.
                return _hash.ToUpper();
            }
        }
        public bool ShouldSerializeProductCode() => false;
        [JsonIgnore]
        public Ixbeza.Common.ILogService Logger { get; set; }
        [JsonIgnore]
        public Ixbeza.Common.IHashUtils HashUtils { get; set; }
        [JsonIgnore]
        public IFileRecordUtils FileRecordUtils { get; set; }
        private string _hash;
        private const int _maxPublisherLength = 100;

        private string _publisher = string.Empty;
        private string _name = string.Empty;
        private string _version = string.Empty;
        private string _major = string.Empty;
        private string _minor = string.Empty;
        private Evidence _evidence;

        [JsonConverter(typeof(MaxStringLengthListConverter), 1024, TruncateType.Right)]
        public List<string> ProductCodes { get; set; } = new List<string>();

        /// <summary>
        /// Unlike InstallDate's format, this one writes up to seven fraction digits with trailing
        /// zeros dropped, plus K for the kind's offset. InstallDate always writes three digits and
        /// a fixed Z.
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "yyyy'-'MM'-'ddTHH'\\:'mm'\\:'ss'.'FFFFFFFK")]
        public DateTime LastModifiedUtc { get; set; } = DateTime.MinValue;
        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                _hash = null; // signal to rebuild
            }
        }

        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string Version
        {
            get { return _version; }
            set
            {
                _version = value;
                _hash = null; // signal to rebuild
            }
        }

        public string Publisher
        {
            get { return _publisher; }
            set
            {
                // A null value compares false here and is stored as null. A 101-character
                // publisher is replaced by an empty string, not truncated.
                if (value?.Length > _maxPublisherLength)
                    _publisher = String.Empty;
                else
                    _publisher = value;
                _hash = null; // signal to rebuild
            }
        }

        [JsonConverter(typeof(DateFormatConverter), "yyyy'-'MM'-'ddTHH'\\:'mm'\\:'ss'.'fffZ")]
        public DateTime InstallDate { get; set; } // ESP-12977 --> remove nullability to prevent >omitted misrepresented result<
        public bool ShouldSerializeInstallDate()
        {
            // (Count > 0) == false is true when the count is zero or when any link in the Evidence
            // chain is null. So the install date is written only when there are no service names
            // and no OS component name. LanguageId and HelpLink use the same rule.
            return Evidence?.Service?.ServiceNames?.Count > 0 == false && string.IsNullOrWhiteSpace(Evidence?.OsComponent?.OsComponentName);
        }

        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Middle)]
        public string InstallLocation { get; set; }

        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string Major
        {
            get { return _major; }
            set
            {
                _major = value;
                _hash = null; // signal to rebuild
            }
        }

        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string Minor
        {
            get { return _minor; }
            set
            {
                _minor = value;
                _hash = null; // signal to rebuild
            }
        }

        [JsonConverter(typeof(MaxStringLengthConverter), 100, TruncateType.Right)]
        public string LanguageId { get; set; } // ESP-12977 --> remove nullability to prevent >omitted misrepresented result<
        public bool ShouldSerializeLanguageId()
        {
            return Evidence?.Service?.ServiceNames?.Count > 0 == false && string.IsNullOrWhiteSpace(Evidence?.OsComponent?.OsComponentName);
        }

        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Right)]
        public string HelpLink { get; set; } // ESP-12977 --> remove nullability to prevent >omitted misrepresented result<
        public bool ShouldSerializeHelpLink()
        {
            return Evidence?.Service?.ServiceNames?.Count > 0 == false && string.IsNullOrWhiteSpace(Evidence?.OsComponent?.OsComponentName);
        }

        [JsonConverter(typeof(MaxStringLengthConverter), 1024, TruncateType.Middle)]
        public string InstallSource { get; set; }
        public bool ShouldSerializeInstallSource()
        {
            // InstallSource is left out when null or empty.
            return string.IsNullOrEmpty(InstallSource) == false;
        }

        public int VersionNumeric { get; set; }
        public bool ShouldSerializeVersionNumeric()
        {
            // VersionNumeric is left out at zero or below.
            return VersionNumeric > 0;
        }

        public string AppHash { get; set; }
        /// <summary>
        /// Replacing Evidence changes the outcome of the ShouldSerialize checks above; a null
        /// Evidence lets those fields serialize.
        /// </summary>
        public Evidence Evidence
        {
            get { return _evidence; }
            set
            {
                _evidence = value;
            }
        }
        public AVProduct Antivirus { get; set; }
        public EsProduct Encryption { get; set; }

        public bool IsVisible { get; set; }
        /// <summary>
        /// AddedOrUpdated and QuickScanFound are runtime flags kept out of JSON output.
        /// </summary>
        [JsonIgnore]
        public bool AddedOrUpdated { get; set; }

        [JsonIgnore]
        public bool QuickScanFound { get; set; }
    }
}
