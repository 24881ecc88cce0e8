/*
 * Declares one contract for a wide set of operations on strings, times, bit values, collections,
 * named stores and the host system. Most parameters and results are typed as object, so
 * implementations must accept any runtime type and callers must check what comes back.
 */
using System.Collections.Generic;

namespace builtin;

public interface IBuiltinPlugin
{
    string platform();
    /// <summary>
    /// Results come back as string-keyed dictionaries, so callers read them by key rather than
    /// through typed members.
    /// </summary>
    Dictionary<string, object> dataitem(string name, string type, object value, string versionRequired, string usercontext, object[] platforms);
    object val(string name, object input);
    int len(object value);
    string replace(string value, string oldvalue, string newvalue);
    string[] split(string value, string separator);
    string join(object[] array, string separator);
    string trim(string value, string trimfront, string trimback);
    string strcase(string casetype, string value);
    /// <summary>
    /// time, dateparse and dateformat all carry time values as long, so the result of either of the
    /// first two fits dateformat's first parameter.
    /// </summary>
    long time();
    long dateparse(string date);
    string dateformat(long time, string format, string type);
    object env(string var);
    object clientinfo();
    object set(string name, object value, string storeName);
    object get(string name, string storeName);
    object convert(string type, object input);
    object reverse(object input);
    bool strregex(string pattern, string input);
    Dictionary<string, object> createobj(object[] array);
    Dictionary<string, object> keyvaluepair(string name, object value);
    object sequence(object[] operations, object result);
    void error(string errorString);
    /// <summary>
    /// The substring comes before the input, and both are strings, so swapped arguments still
    /// compile.
    /// </summary>
    int indexOf(string substr, string input, bool fromEnd);
    int bitwisexor(int val1, int val2);
    int bitwiseand(int val1, int val2);
    int bitwiseor(int val1, int val2);
    int rightshift(int val1, int shiftamount);
    int leftshift(int val1, int shiftamount);
    object setelem(object input, int index, object value);
    object copy(object input);
    object sort(object input, string order);
    void skip();
    string GetTypeOf(object value);
    string GetLocaleString(int lcid);
    string StringHash(string inputString, string hashType);
    object networkinfo();
    string escapestr(string str);
    string unescapestr(string str);
    bool objcompare(object first, object second);
    object usersessions();
    object consolesession();
    string usersid(string domain, string username);
    object setvalue(object obj, string key, object value);
    /// <summary>
    /// objIgnoreCase is object, not bool, so any value compiles here and its meaning rests with the
    /// implementation.
    /// </summary>
    bool startswith(string input, string match, object objIgnoreCase);
    bool endswith(string input, string match, object objIgnoreCase);
    string trigger(string simulated);
    long systemstart();
    void raiseevent(string id, string arg);
}
