// Stand-in for the members of the framework's System.Management (WMI) that the tree calls; Mono's
// own System.Management throws NotImplementedException. Instances come from the data folder that
// SECURITY_WMI_DATA names (see WmiData.cs), queries are WQL (see WqlQuery.cs).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Objects answer from WmiData's JSON folder rather than a WMI service. A searcher's Get parses
    /// its query with WqlQuery and reads the class file again on each call, and the scope, path and
    /// option types only hold what they are given, whereas System.Management connects to the
    /// namespace and runs the query in WMI.
    /// </summary>
    public enum CimType
    {
        None = 0,
        SInt16 = 2,
        SInt32 = 3,
        Real32 = 4,
        Real64 = 5,
        String = 8,
        Boolean = 11,
        SInt8 = 16,
        UInt8 = 17,
        UInt16 = 18,
        UInt32 = 19,
        SInt64 = 20,
        UInt64 = 21,
        DateTime = 101
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value, CimType type)
        {
            Name = name;
            Value = value;
            Type = type;
        }

        public string Name { get; }
        public object Value { get; internal set; }
        public CimType Type { get; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        internal readonly List<PropertyData> Items;

        internal PropertyDataCollection(IEnumerable<PropertyData> items)
        {
            Items = items.ToList();
        }

        // WMI property names are case-insensitive.
        internal PropertyData Find(string name) => Items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(IEnumerable<PropertyData> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set
            {
                PropertyData property = Properties.Find(propertyName);
                if (property != null)
                {
                    property.Value = value;
                }
                else
                {
                    Properties.Items.Add(new PropertyData(propertyName, value, WmiData.CimTypeOf(value)));
                }
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            PropertyData property = Properties.Find(propertyName);
            if (property == null)
            {
                throw new ManagementException("Not found");
            }
            return property.Value;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IEnumerable<PropertyData> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string _scope;
        readonly string _query;

        public ManagementObjectSearcher(string queryString) : this(null, queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(new WqlQuery(_query).Run(_scope));

        public void Dispose()
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementClass : ManagementObject
    {
        readonly string _scope;
        readonly string _className;

        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(Enumerable.Empty<PropertyData>())
        {
            _scope = scope;
            _className = path;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Ignores methodName and returns an object with no properties, so callers add each
            // parameter through the indexer; System.Management's GetMethodParameters returns the
            // method's declared in-parameters instead.
            WmiData.ClassFile(_scope, _className);
            return new ManagementBaseObject(Enumerable.Empty<PropertyData>());
        }

        // The call is appended to the file "calls" of the data folder, one line each:
        // namespace class method name=value...
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // Nothing is executed and ReturnValue is always 0, unlike System.Management, which
            // runs the method through WMI and returns its out-parameters.
            string file = WmiData.ClassFile(_scope, _className);
            IEnumerable<string> parameters = inParameters?.Properties.Items.Select(p => p.Name + "=" + p.Value) ?? Enumerable.Empty<string>();
            string line = string.Join(" ", new[] { WmiData.NamespaceOf(_scope), Path.GetFileNameWithoutExtension(file), methodName }.Concat(parameters));
            File.AppendAllText(Path.Combine(WmiData.Folder, "calls"), line + Environment.NewLine);
            return new ManagementBaseObject(new[] { new PropertyData("ReturnValue", 0u, CimType.UInt32) });
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public static class ManagementDateTimeConverter
    {
        // A DMTF date is yyyyMMddHHmmss.ffffff followed by the signed offset from UTC in minutes;
        // the result is the same moment in local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time;
            int offset;
            if (dmtfDate == null || dmtfDate.Length != 25 || (dmtfDate[21] != '+' && dmtfDate[21] != '-')
                || !DateTime.TryParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                || !int.TryParse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out offset))
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc), TimeZoneInfo.Local);
        }
    }
}
