/*
 * Holds CDFs keyed by name and exposes them to the JSON serializer as an array under "CDFs";
 * Length is not serialized. A CDF whose name is null or whitespace is silently ignored, and that
 * includes any CDF rejected by its own validation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Ixbeza.CDFClientLibrary
{
    [DataContract]
    internal class CDFCollection : IEnumerable<CDF>
    {
        public int Length { get { return cdfList.Count; } }

        [DataMember(Name = "CDFs")]
        public CDF[] ArrayCollection { get { return cdfList.Values.ToArray(); } }

        private Dictionary<string, CDF> cdfList = new Dictionary<string, CDF>();

        public CDFCollection()
        {

        }

        public CDFCollection(Dictionary<string, CDF> cdfList)
        {
            // Keeps the caller's dictionary itself, not a copy, so later changes on either side
            // are shared.
            this.cdfList = cdfList;
        }

        public CDFCollection(CDF cdf)
        {
            AddCDF(cdf);
        }

        public CDFCollection(string name, string value, CDFType type)
        {
            CDF cdf = new CDF(name, value, type);
            AddCDF(cdf);
        }

        public void AddCDF(CDF cdf)
        {
            if (cdf.Name.IsNullOrWhiteSpace())
                return;

            // The indexer replaces any earlier CDF with the same name (compared case-sensitively),
            // so the last value added for a name wins.
            cdfList[cdf.Name] = cdf;
        }

        public void AddCDF(string name, string value, CDFType type)
        {
            AddCDF(new CDF(name, value, type));
        }

        public void EmptyCollection()
        {
            cdfList.Clear();
        }

        public IEnumerator<CDF> GetEnumerator()
        {
            return cdfList.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return cdfList.Values.GetEnumerator();
        }
    }
}
