// Stand-in for the WMI repository behind System.Management: instances come from the folder that
// the environment variable SECURITY_WMI_DATA names. Each namespace is a folder (root\cimv2 is
// root/cimv2) and each class a file <Class>.json in it, holding an array of instances, one object
// each. A value is a JSON string, number, boolean, null or array; {"UInt32": 48} gives it a CIM
// type (one of CimType's names; a DateTime is a DMTF string such as "20261214093000.000000+060").
// Untyped numbers are SInt64 or Real64. Names of namespaces, classes and properties are matched
// without regard to case, as WMI does.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class WmiData
    {
        static readonly Dictionary<CimType, Type> ClrTypes = new Dictionary<CimType, Type>
        {
            { CimType.SInt8, typeof(sbyte) }, { CimType.UInt8, typeof(byte) },
            { CimType.SInt16, typeof(short) }, { CimType.UInt16, typeof(ushort) },
            { CimType.SInt32, typeof(int) }, { CimType.UInt32, typeof(uint) },
            { CimType.SInt64, typeof(long) }, { CimType.UInt64, typeof(ulong) },
            { CimType.Real32, typeof(float) }, { CimType.Real64, typeof(double) },
            { CimType.Boolean, typeof(bool) }, { CimType.String, typeof(string) }, { CimType.DateTime, typeof(string) }
        };

        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SECURITY_WMI_DATA");
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    throw new ManagementException("Invalid namespace (SECURITY_WMI_DATA names no folder)");
                }
                return folder;
            }
        }

        // "\\.\root\cimv2", "\root\SecurityCenter2" and "root\ccm" name namespaces of this machine;
        // an empty or missing scope is the default namespace root\cimv2.
        public static string NamespaceOf(string scope)
        {
            string path = (scope ?? "").Replace('/', '\\');
            if (path.StartsWith(@"\\"))
            {
                int end = path.IndexOf('\\', 2);
                path = end < 0 ? "" : path.Substring(end);
            }
            path = path.Trim('\\');
            return path.Length == 0 ? @"root\cimv2" : path;
        }

        public static string ClassFile(string scope, string className)
        {
            string folder = Folder;
            foreach (string name in NamespaceOf(scope).Split('\\'))
            {
                folder = FindByName(Directory.GetDirectories(folder), name);
                if (folder == null)
                {
                    throw new ManagementException("Invalid namespace");
                }
            }
            string file = FindByName(Directory.GetFiles(folder, "*.json"), className + ".json");
            if (file == null)
            {
                throw new ManagementException("Invalid class");
            }
            return file;
        }

        static string FindByName(string[] paths, string name) => paths.FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));

        // Every instance holds every property of its class (the names found in any instance of the
        // file), null where it has no value.
        public static List<ManagementObject> Instances(string file)
        {
            List<List<PropertyData>> rows = JArray.Parse(File.ReadAllText(file)).Children<JObject>()
                .Select(o => o.Properties().Select(p => ToProperty(p.Name, p.Value)).ToList()).ToList();
            List<PropertyData> schema = rows.SelectMany(r => r).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            return rows.Select(r => new ManagementObject(schema.Select(s =>
                r.FirstOrDefault(p => string.Equals(p.Name, s.Name, StringComparison.OrdinalIgnoreCase)) ?? new PropertyData(s.Name, null, s.Type)))).ToList();
        }

        static PropertyData ToProperty(string name, JToken token)
        {
            CimType type;
            JProperty mark = (token as JObject)?.Properties().SingleOrDefault();
            if (mark != null && Enum.TryParse(mark.Name, out type) && ClrTypes.ContainsKey(type))
            {
                token = mark.Value;
            }
            else
            {
                JTokenType kind = (token is JArray ? token.First : token)?.Type ?? JTokenType.Null;
                type = kind == JTokenType.Boolean ? CimType.Boolean : kind == JTokenType.Integer ? CimType.SInt64 : kind == JTokenType.Float ? CimType.Real64 : CimType.String;
            }
            object value = token.Type == JTokenType.Null ? null : token.ToObject(token is JArray ? ClrTypes[type].MakeArrayType() : ClrTypes[type]);
            return new PropertyData(name, value, type);
        }

        public static CimType CimTypeOf(object value) => ClrTypes.FirstOrDefault(t => t.Value == value?.GetType()).Key;
    }
}
