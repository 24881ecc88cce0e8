/*
 * Exposes read-only Windows registry queries as plugin functions: reading one value, listing a
 * key's values, listing its subkey names and checking that a key or a named value exists. Every
 * query first resolves its hive, view and path through GetRegistryKey, which opens a base key and
 * then a subkey. When the subkey can't be opened, the query returns a default (null, an empty
 * collection or false). Values are converted by registry kind: binary data becomes hex text, DWord
 * and QWord become nullable integers, multi-strings become string arrays and plain or expandable
 * strings stay strings. An empty path or an unrecognised hive raises ArgumentException.
 */
using System;
using System.Collections.Generic;
using Ixbeza.PluginCore;
using Microsoft.Win32;

namespace Ixbeza.RegistryPlugin
{
    internal interface IRegistryPlugin : IPlugin
    {
        object regvalue(string hive, string view, string path, string keyname);
        Dictionary<string, object> regenumvals(string hive, string view, string path);
        string[] regenumkeys(string hive, string view, string path);
        bool regkeyexists(string hive, string view, string path, string key);
    }

    public class RegistryPlugin : PluginBase, IRegistryPlugin
    {
        public override string Name => "RegistryPlugin";

        /// <summary>
        /// componentPath is ignored and initialisation always reports success.
        /// </summary>
        public override bool Initialize(string componentPath)
        {
            return true;
        }

        [Plugin("regvalue", TargetPlatform.Windows)]
        public object regvalue(string hive, string view, string path, string keyname)
        {
            object result = null;
            var regKey = GetRegistryKey(hive, view, path);

            if (regKey is not null)
            {
                // A missing value name gives null here, so the method returns null without asking
                // for the kind.
                var value = regKey.GetValue(keyname);

                if (value is not null)
                {
                    var kind = regKey.GetValueKind(keyname);

                    // Kinds not handled below, such as None or Unknown, leave result null.
                    if (kind == RegistryValueKind.Binary)
                    {
                        value = regKey.GetValue(keyname);
                        if (value is byte[] valueBytes)
                        {
                            // Bytes are joined with spaces, so {0x01, 0xA0} becomes "01 A0".
                            result = BitConverter.ToString(valueBytes).Replace("-", " ");
                        }
                    }
                    else if (kind == RegistryValueKind.DWord)
                    {
                        // The registry returns DWord data as a boxed int, so this cast keeps the
                        // number rather than yielding null.
                        result = value as int?;
                    }
                    else if (kind == RegistryValueKind.QWord)
                    {
                        result = value as long?;
                    }
                    else if (kind == RegistryValueKind.MultiString)
                    {
                        result = value as string[];
                    }
                    else if (kind == RegistryValueKind.String || kind == RegistryValueKind.ExpandString)
                    {
                        result = value as string;
                    }
                }
                else
                {
                    result = null;
                }
            }

            return result;
        }

        [Plugin("regenumvals", TargetPlatform.Windows)]
        public Dictionary<string, object> regenumvals(string hive, string view, string path)
        {
            var result = new Dictionary<string, object>();
            var regKey = GetRegistryKey(hive, view, path);

            if (regKey is not null)
            {
                var values = regKey.GetValueNames();

                // Every name is read again by kind, and a name whose kind matches no branch is
                // left out of the dictionary.
                foreach (var value in values)
                {
                    var kind = regKey.GetValueKind(value);

                    if (kind == RegistryValueKind.Binary)
                    {
                        if (regKey.GetValue(value) is byte[] valueBytes)
                        {
                            // Unlike regvalue, no separator is kept here, so {0x01, 0xA0} becomes
                            // "01A0".
                            result.Add(value, BitConverter.ToString(valueBytes).Replace("-", ""));
                        }
                    }
                    else if (kind == RegistryValueKind.DWord)
                    {
                        var data = regKey.GetValue(value) as int?;
                        result.Add(value, data);
                    }
                    else if (kind == RegistryValueKind.QWord)
                    {
                        var data = regKey.GetValue(value) as long?;
                        result.Add(value, data);
                    }
                    else if (kind == RegistryValueKind.MultiString)
                    {
                        var data = regKey.GetValue(value) as string[];
                        result.Add(value, data);
                    }
                    else if (kind == RegistryValueKind.String || kind == RegistryValueKind.ExpandString)
                    {
                        var data = regKey.GetValue(value) as string;
                        result.Add(value, data);
                    }
                }
            }

            return result;
        }

        [Plugin("regenumkeys", TargetPlatform.Windows)]
        public string[] regenumkeys(string hive, string view, string path)
        {
            // An empty array, not null, is returned when the subkey can't be opened.
            var result = new string[] { };

            var regKey = GetRegistryKey(hive, view, path);

            if (regKey is not null)
            {
                result = regKey.GetSubKeyNames();
            }

            return result;
        }

        [Plugin("regkeyexists", TargetPlatform.Windows)]
        public bool regkeyexists(string hive, string view, string path, string key)
        {
            // The result starts true and is cleared only when the subkey is missing or the named
            // value is null.
            var result = true;
            var regKey = GetRegistryKey(hive, view, path);

            if (regKey is not null)
            {
                // With a null or empty name, only the subkey's existence is tested.
                if (!String.IsNullOrEmpty(key))
                {
                    // The name is looked up as a value of the opened subkey, not as a child key.
                    if (regKey.GetValue(key) is null)
                    {
                        result = false;
                    }
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        private RegistryKey GetRegistryKey(string hive, string view, string path)
        {
            RegistryHive? regHive = null;
            // Any view other than "x32" or "x64", including null, keeps the default view.
            var regView = RegistryView.Default;

            // The path is checked before the hive, so an empty path is reported even when the hive
            // is also invalid.
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Invalid registry path was specified");
            }

            // Hive names must match exactly and case-sensitively; any other hive, such as
            // CurrentConfig, raises the exception below.
            if (hive == "LocalMachine")
            {
                regHive = RegistryHive.LocalMachine;
            }
            else if (hive == "CurrentUser")
            {
                regHive = RegistryHive.CurrentUser;
            }
            else if (hive == "ClassesRoot")
            {
                regHive = RegistryHive.ClassesRoot;
            }
            else if (hive == "Users")
            {
                regHive = RegistryHive.Users;
            }

            if (!regHive.HasValue)
            {
                throw new ArgumentException("A valid registry hive was not specified");
            }

            if (view == "x32")
            {
                regView = RegistryView.Registry32;
            }
            else if (view == "x64")
            {
                regView = RegistryView.Registry64;
            }

            // Leading and trailing backslashes are trimmed, so "\SOFTWARE\Foo\" opens
            // "SOFTWARE\Foo". OpenSubKey opens the key read-only and returns null when it doesn't
            // exist, which is the null every caller tests for.
            return RegistryKey.OpenBaseKey(regHive.Value, regView).OpenSubKey(path.Trim('\\'));
        }
    }
}
