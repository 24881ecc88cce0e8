/*
 * Runs a WMI query against a namespace scope and turns each returned object into a dictionary
 * keyed by property name, collected in a list. Date-typed properties are converted to DateTime
 * values, and all others are copied as WMI returns them. Any failure during the query yields null
 * rather than a partial list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Management;

namespace wmicollector
{
    public class WmiUtils
    {
        /// <summary>
        /// Query WMI using the specified scope and query strings to return results
        /// </summary>
        public static List<Dictionary<string, object>> QueryWmi(string scope, string queryString)
        {
            // A query that matches nothing returns this empty list, not null.
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            try
            {
                using (ManagementObjectSearcher wmiSearcher = new ManagementObjectSearcher(scope, queryString))
                {
                    using (ManagementObjectCollection wmiRecords = wmiSearcher.Get())
                    {
                        foreach (ManagementBaseObject record in wmiRecords)
                        {
                            Dictionary<string, object> props = new Dictionary<string, object>();
                            foreach (PropertyData property in record.Properties)
                            {
                                // WMI delivers CIM DateTime values as DMTF-formatted strings; null
                                // dates skip conversion and are stored as null by the else branch.
                                if (property.Type == CimType.DateTime && property.Value != null)
                                {
                                    try
                                    {
                                        // The converted value is marked Local so that JSON
                                        // serialization carries that kind.
                                        props[property.Name] = DateTime.SpecifyKind(ManagementDateTimeConverter.ToDateTime(property.Value.ToString()), DateTimeKind.Local);
                                    }
                                    catch (Exception)
                                    {
                                        // A string the converter rejects is kept raw instead of
                                        // failing the whole record.
                                        props[property.Name] = property.Value;
                                    }
                                }
                                else
                                {
                                    props[property.Name] = property.Value;
                                }
                            }
                            result.Add(props);
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Rows gathered before the failure are discarded, and the caller reports this null
                // with exit code 1.
                result = null;
            }
            return result;
        }
    }
}
