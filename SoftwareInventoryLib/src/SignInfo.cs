/*
 * Holds a signature status string and a list of certificate summaries. CertInfo turns an
 * X509Certificate2 into simple subject and issuer names, validity bounds in seconds, a serial
 * number and a thumbprint, and these strings carry the 1024 limit argument when serialized.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SoftwareInventoryLib
{
    public class SignInfo
    {
        public String SignStatus { get; set;  }

        /// <summary>
        /// Starts as an empty list, so entries can be added without a null check.
        /// </summary>
        public List<CertInfo> CertInfos { get; set; } = new List<CertInfo>();
    }

    public class CertInfo
    {
        /// <summary>
        /// The kind is unspecified, so the subtraction ignores time zones: a parsed 1970-01-02
        /// 00:00 gives 86400.
        /// </summary>
        static readonly DateTime epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Leaves every property at its default. Json.NET can use this constructor when
        /// deserializing.
        /// </summary>
        public CertInfo() {}

        public CertInfo(X509Certificate2 cert)
        {
            // A null certificate leaves null strings and zero dates, the same as the empty
            // constructor.
            if (cert == null)
                return;

            // The second argument selects the name: false takes the subject, and true takes the
            // issuer.
            SubjectName = cert.GetNameInfo(X509NameType.SimpleName, false);
            IssuerName = cert.GetNameInfo(X509NameType.SimpleName, true);
            
            // Seconds since 1970-01-01, from a local-time string parsed again by the current
            // culture; cast to int, so start dates past 2038 overflow and expiry dates past 2038
            // are held at int.MaxValue.
            ValidFrom = (int) (DateTime.Parse(cert.GetEffectiveDateString()) - epoch).TotalSeconds;
            ValidTo = (int)Math.Min((DateTime.Parse(cert.GetExpirationDateString()) - epoch).TotalSeconds, int.MaxValue);
            SerialNumber = cert.GetSerialNumberString();
            Thumbprint = cert.Thumbprint;
        }

        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String SubjectName { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String IssuerName { get; set; }

        public int ValidFrom { get; set; }

        public int ValidTo { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String SerialNumber { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(MaxStringLengthConverter), 1024, MaxStringLengthConverter.TruncateType.Right)]
        public String Thumbprint { get; set; }
    }
}
