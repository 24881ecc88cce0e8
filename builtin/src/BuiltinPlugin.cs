using System.Collections;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Ixbeza.Common;
using Ixbeza.PluginCore;

namespace builtin;

/// <summary>
/// The functions every rule can call besides the JsonLogic operators. Times are milliseconds since
/// the Unix epoch in UTC, as the file plugin reports them. Arrays come in and go out as object[],
/// objects as Dictionary&lt;string, object&gt;.
/// </summary>
public class BuiltinPlugin : PluginBase, IBuiltinPlugin
{
    private readonly ISessionManagement _sessionManagement = new SessionManagement(new FakeLogger());

    public override string Name => "builtin";

    public override bool Initialize(string componentPath)
    {
        return true;
    }

    [Plugin("platform")]
    public string platform()
    {
        return GetOSPlatformName();
    }

    /// <summary>
    /// Wraps the value under its key, which is what PayloadGenerator merges into the payload. The
    /// item is left out (null) when platforms names other systems only, or when versionRequired is
    /// newer than this plugin. Type and user context are read from the rule by PayloadGenerator.
    /// </summary>
    [Plugin("dataitem")]
    public Dictionary<string, object> dataitem(string name, string type, object value, string versionRequired, string usercontext, object[] platforms)
    {
        if (platforms != null && platforms.Length > 0 &&
            !platforms.Any(p => string.Equals(p?.ToString(), platform(), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        if (!string.IsNullOrEmpty(versionRequired) && Version.Parse(versionRequired) > GetType().Assembly.GetName().Version)
        {
            return null;
        }
        return new Dictionary<string, object> { [name] = value };
    }

    /// <summary>
    /// The value under a key of an object, or at an index of an array; null when absent.
    /// </summary>
    [Plugin("val")]
    public object val(string name, object input)
    {
        if (input is IDictionary<string, object> dict)
        {
            return dict.TryGetValue(name, out var value) ? value : null;
        }
        if (input is IList list && int.TryParse(name, out int index))
        {
            return index >= 0 && index < list.Count ? list[index] : null;
        }
        return null;
    }

    [Plugin("len")]
    public int len(object value)
    {
        return value switch
        {
            null => 0,
            string s => s.Length,
            ICollection c => c.Count,
            IEnumerable e => e.Cast<object>().Count(),
            _ => value.ToString().Length
        };
    }

    [Plugin("replace")]
    public string replace(string value, string oldvalue, string newvalue)
    {
        return value?.Replace(oldvalue, newvalue ?? "");
    }

    [Plugin("split")]
    public string[] split(string value, string separator)
    {
        return value?.Split(separator);
    }

    [Plugin("join")]
    public string join(object[] array, string separator)
    {
        return string.Join(separator, array ?? new object[0]);
    }

    /// <summary>
    /// trimfront and trimback list the characters to strip at each end: null strips white space,
    /// an empty string strips nothing.
    /// </summary>
    [Plugin("trim")]
    public string trim(string value, string trimfront, string trimback)
    {
        if (value == null)
        {
            return null;
        }
        value = trimfront == null ? value.TrimStart() : value.TrimStart(trimfront.ToCharArray());
        return trimback == null ? value.TrimEnd() : value.TrimEnd(trimback.ToCharArray());
    }

    /// <summary>
    /// casetype is upper, lower or title.
    /// </summary>
    [Plugin("strcase")]
    public string strcase(string casetype, string value)
    {
        switch (casetype?.ToLowerInvariant())
        {
            case "upper":
                return value?.ToUpperInvariant();
            case "lower":
                return value?.ToLowerInvariant();
            case "title":
                return value == null ? null : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
            default:
                throw new ArgumentException($"Unknown case type '{casetype}', expected upper, lower or title");
        }
    }

    [Plugin("time")]
    public long time()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// A date without a zone is taken as UTC.
    /// </summary>
    [Plugin("dateparse")]
    public long dateparse(string date)
    {
        var parsed = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        return new DateTimeOffset(parsed, TimeSpan.Zero).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Formats with a .NET format string (ISO 8601 "o" when empty); type "local" gives the local
    /// time, anything else UTC.
    /// </summary>
    [Plugin("dateformat")]
    public string dateformat(long time, string format, string type)
    {
        var date = DateTimeOffset.FromUnixTimeMilliseconds(time);
        if (string.Equals(type, "local", StringComparison.OrdinalIgnoreCase))
        {
            date = date.ToLocalTime();
        }
        return date.ToString(string.IsNullOrEmpty(format) ? "o" : format, CultureInfo.InvariantCulture);
    }

    [Plugin("env")]
    public object env(string var)
    {
        return Environment.GetEnvironmentVariable(var);
    }

    [Plugin("clientinfo")]
    public object clientinfo()
    {
        return new Dictionary<string, object>
        {
            ["hostname"] = Environment.MachineName,
            ["platform"] = platform(),
            ["distro"] = Distro,
            ["osversion"] = RuntimeInformation.OSDescription,
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["version"] = GetType().Assembly.GetName().Version.ToString()
        };
    }

    /// <summary>
    /// Keeps the value for the rest of the evaluation, or in the named persisted store; returns the
    /// value.
    /// </summary>
    [Plugin("set")]
    public object set(string name, object value, string storeName)
    {
        DataContext.set(name, value, storeName ?? "");
        return value;
    }

    [Plugin("get")]
    public object get(string name, string storeName)
    {
        return DataContext.get(name, storeName ?? "");
    }

    /// <summary>
    /// type is string, int, long, double (or number) or bool; numbers and dates follow the
    /// invariant culture.
    /// </summary>
    [Plugin("convert")]
    public object convert(string type, object input)
    {
        switch (type?.ToLowerInvariant())
        {
            case "string":
                return Convert.ToString(input, CultureInfo.InvariantCulture);
            case "int":
                return Convert.ToInt32(input, CultureInfo.InvariantCulture);
            case "long":
                return Convert.ToInt64(input, CultureInfo.InvariantCulture);
            case "double":
            case "number":
                return Convert.ToDouble(input, CultureInfo.InvariantCulture);
            case "bool":
                return Convert.ToBoolean(input, CultureInfo.InvariantCulture);
            default:
                throw new ArgumentException($"Unknown type '{type}' to convert to");
        }
    }

    [Plugin("reverse")]
    public object reverse(object input)
    {
        return input switch
        {
            string s => new string(s.Reverse().ToArray()),
            IEnumerable e => e.Cast<object>().Reverse().ToArray(),
            _ => input
        };
    }

    [Plugin("strregex")]
    public bool strregex(string pattern, string input)
    {
        return Regex.IsMatch(input ?? "", pattern);
    }

    /// <summary>
    /// Merges objects (such as keyvaluepair results) and [key, value] pairs into one object; a later
    /// key replaces an earlier one.
    /// </summary>
    [Plugin("createobj")]
    public Dictionary<string, object> createobj(object[] array)
    {
        var result = new Dictionary<string, object>();
        foreach (var element in array ?? new object[0])
        {
            if (element is IDictionary<string, object> dict)
            {
                foreach (var kv in dict)
                {
                    result[kv.Key] = kv.Value;
                }
            }
            else if (element is object[] pair && pair.Length == 2)
            {
                result[pair[0].ToString()] = pair[1];
            }
            else
            {
                throw new ArgumentException($"createobj expects objects or [key, value] pairs, got '{element}'");
            }
        }
        return result;
    }

    [Plugin("keyvaluepair")]
    public Dictionary<string, object> keyvaluepair(string name, object value)
    {
        return new Dictionary<string, object> { [name] = value };
    }

    /// <summary>
    /// The operations have run, in order, as the arguments were resolved; the last argument is the
    /// result.
    /// </summary>
    [Plugin("sequence")]
    public object sequence(object[] operations, object result)
    {
        return result;
    }

    /// <summary>
    /// Fails the evaluation of the item with the given message.
    /// </summary>
    [Plugin("error")]
    public void error(string errorString)
    {
        throw new Exception(errorString);
    }

    [Plugin("indexof")]
    public int indexOf(string substr, string input, bool fromEnd)
    {
        return fromEnd ? input.LastIndexOf(substr, StringComparison.Ordinal) : input.IndexOf(substr, StringComparison.Ordinal);
    }

    [Plugin("bitwisexor")]
    public int bitwisexor(int val1, int val2)
    {
        return val1 ^ val2;
    }

    [Plugin("bitwiseand")]
    public int bitwiseand(int val1, int val2)
    {
        return val1 & val2;
    }

    [Plugin("bitwiseor")]
    public int bitwiseor(int val1, int val2)
    {
        return val1 | val2;
    }

    [Plugin("rightshift")]
    public int rightshift(int val1, int shiftamount)
    {
        return val1 >> shiftamount;
    }

    [Plugin("leftshift")]
    public int leftshift(int val1, int shiftamount)
    {
        return val1 << shiftamount;
    }

    /// <summary>
    /// A copy of the array with the element at index replaced, or appended when index is the
    /// length.
    /// </summary>
    [Plugin("setelem")]
    public object setelem(object input, int index, object value)
    {
        var list = ((IEnumerable)input ?? new object[0]).Cast<object>().ToList();
        if (index == list.Count)
        {
            list.Add(value);
        }
        else
        {
            list[index] = value;
        }
        return list.ToArray();
    }

    /// <summary>
    /// A new array or object holding the same elements; other values are returned as they are.
    /// </summary>
    [Plugin("copy")]
    public object copy(object input)
    {
        return input switch
        {
            IDictionary<string, object> dict => new Dictionary<string, object>(dict),
            string s => s,
            IEnumerable e => e.Cast<object>().ToArray(),
            _ => input
        };
    }

    /// <summary>
    /// Sorts an array ascending, or descending when order is "desc"; numbers compare by value,
    /// anything else by its text.
    /// </summary>
    [Plugin("sort")]
    public object sort(object input, string order)
    {
        var comparer = Comparer<object>.Create((a, b) =>
            IsNumber(a) && IsNumber(b)
                ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b))
                : string.CompareOrdinal(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture)));
        var items = ((IEnumerable)input).Cast<object>();
        return (string.Equals(order, "desc", StringComparison.OrdinalIgnoreCase)
            ? items.OrderByDescending(x => x, comparer)
            : items.OrderBy(x => x, comparer)).ToArray();
    }

    /// <summary>
    /// Ends the evaluation of the item without an error, so it is left out of the payload.
    /// </summary>
    [Plugin("skip")]
    public void skip()
    {
        throw new EvaluationCancelledException("data item skipped");
    }

    /// <summary>
    /// null, string, number, boolean, object or array.
    /// </summary>
    [Plugin("typeof")]
    public string GetTypeOf(object value)
    {
        return value switch
        {
            null => "null",
            string => "string",
            bool => "boolean",
            IDictionary => "object",
            IEnumerable => "array",
            _ when IsNumber(value) => "number",
            _ => value.GetType().Name.ToLowerInvariant()
        };
    }

    /// <summary>
    /// The culture name of a Windows locale id, e.g. 1033 gives en-US.
    /// </summary>
    [Plugin("localestring")]
    public string GetLocaleString(int lcid)
    {
        return CultureInfo.GetCultureInfo(lcid).Name;
    }

    /// <summary>
    /// Lower-case hex digest of the UTF-8 text; hashType is MD5, SHA1 or SHA256.
    /// </summary>
    [Plugin("strhash")]
    public string StringHash(string inputString, string hashType)
    {
        return new HashUtils().GetHash(inputString, Enum.Parse<HashType>(hashType, true));
    }

    /// <summary>
    /// One object per network adapter of a known kind (the loopback is not one).
    /// </summary>
    [Plugin("networkinfo")]
    public object networkinfo()
    {
        var adapters = new List<object>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!DotnetSupportedNetworkTypes.dictNetworkInterfaceTypeEnumToStr.TryGetValue(adapter.NetworkInterfaceType, out var type))
            {
                continue;
            }
            var addresses = adapter.GetIPProperties().UnicastAddresses;
            adapters.Add(new Dictionary<string, object>
            {
                ["name"] = adapter.Name,
                ["description"] = adapter.Description,
                ["type"] = type,
                ["status"] = adapter.OperationalStatus.ToString(),
                ["mac"] = string.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                ["ipv4"] = addresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => (object)a.Address.ToString()).ToArray(),
                ["ipv6"] = addresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).Select(a => (object)a.Address.ToString()).ToArray()
            });
        }
        return adapters.ToArray();
    }

    /// <summary>
    /// Escapes the text so strregex matches it literally; unescapestr undoes it.
    /// </summary>
    [Plugin("escapestr")]
    public string escapestr(string str)
    {
        return Regex.Escape(str);
    }

    [Plugin("unescapestr")]
    public string unescapestr(string str)
    {
        return Regex.Unescape(str);
    }

    /// <summary>
    /// Deep comparison: objects by keys and values, arrays element by element, numbers by value.
    /// </summary>
    [Plugin("objcompare")]
    public bool objcompare(object first, object second)
    {
        if (first is IDictionary<string, object> d1 && second is IDictionary<string, object> d2)
        {
            return d1.Count == d2.Count && d1.All(kv => d2.TryGetValue(kv.Key, out var v) && objcompare(kv.Value, v));
        }
        if (first is not string && second is not string && first is IEnumerable e1 && second is IEnumerable e2)
        {
            var l1 = e1.Cast<object>().ToList();
            var l2 = e2.Cast<object>().ToList();
            return l1.Count == l2.Count && l1.Zip(l2).All(p => objcompare(p.First, p.Second));
        }
        if (IsNumber(first) && IsNumber(second))
        {
            return Convert.ToDouble(first) == Convert.ToDouble(second);
        }
        return Equals(first, second);
    }

    [Plugin("usersessions")]
    public object usersessions()
    {
        return _sessionManagement.EnumerateSessions().Select(s => (object)SessionToObject(s)).ToArray();
    }

    /// <summary>
    /// The session of the active console, or null when no session is active.
    /// </summary>
    [Plugin("consolesession")]
    public object consolesession()
    {
        uint id = _sessionManagement.GetActiveConsoleSession();
        return _sessionManagement.EnumerateSessions()
            .Where(s => s.Id == id && s.State == WTS_CONNECTSTATE_CLASS.WTSActive)
            .Select(SessionToObject).FirstOrDefault();
    }

    [Plugin("usersid", TargetPlatform.Windows)]
    public string usersid(string domain, string username)
    {
        return ((SessionManagement)_sessionManagement).GetUserSid($"{domain}\\{username}");
    }

    /// <summary>
    /// Sets the key of an object (or the index of an array) in place and returns it.
    /// </summary>
    [Plugin("setvalue")]
    public object setvalue(object obj, string key, object value)
    {
        if (obj is IDictionary<string, object> dict)
        {
            dict[key] = value;
        }
        else if (obj is IList list)
        {
            list[int.Parse(key)] = value;
        }
        else
        {
            throw new ArgumentException($"setvalue expects an object or an array, got '{obj}'");
        }
        return obj;
    }

    [Plugin("startswith")]
    public bool startswith(string input, string match, object objIgnoreCase)
    {
        return input != null && input.StartsWith(match, Comparison(objIgnoreCase));
    }

    [Plugin("endswith")]
    public bool endswith(string input, string match, object objIgnoreCase)
    {
        return input != null && input.EndsWith(match, Comparison(objIgnoreCase));
    }

    /// <summary>
    /// The name of the trigger that started this evaluation, or simulated when there is none (an
    /// evaluation run by hand).
    /// </summary>
    [Plugin("trigger")]
    public string trigger(string simulated)
    {
        var triggerId = DataContext?.triggerId;
        return string.IsNullOrEmpty(triggerId) ? simulated : triggerId;
    }

    /// <summary>
    /// When the system started.
    /// </summary>
    [Plugin("systemstart")]
    public long systemstart()
    {
        return time() - Environment.TickCount64;
    }

    /// <summary>
    /// Raises the custom event id with its argument: the evaluator records it and the payloads with a
    /// "custom:id" trigger run.
    /// </summary>
    [Plugin("raiseevent")]
    public void raiseevent(string id, string arg)
    {
        throw new EventRaisedException(id, arg);
    }

    private static Dictionary<string, object> SessionToObject(SessionInfo session)
    {
        return new Dictionary<string, object>
        {
            ["id"] = session.Id,
            ["username"] = session.Username,
            ["domain"] = session.Domain,
            ["state"] = session.State.ToString(),
            ["locked"] = !session.IsUnlocked,
            ["remote"] = session.IsRemote,
            ["winstation"] = session.WinStationName
        };
    }

    private static StringComparison Comparison(object objIgnoreCase)
    {
        return objIgnoreCase != null && Convert.ToBoolean(objIgnoreCase, CultureInfo.InvariantCulture)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
    }

    private static bool IsNumber(object value)
    {
        return value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;
    }
}
