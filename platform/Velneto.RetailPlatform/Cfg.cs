using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Velneto.RetailPlatform.Config
{
    /// <summary>
    /// The platform's configuration: registry-style keys joined by '\', read from a settings file
    /// of [Key\Path] sections holding Name=Value lines. Keys and value names are case-insensitive.
    /// </summary>
    public static class Cfg
    {
        private static readonly Dictionary<string, Dictionary<string, string>> _keys =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        #region Loading

        /// <summary>Replaces the whole configuration with the settings file at path.</summary>
        public static void Load(string path)
        {
            _keys.Clear();
            Dictionary<string, string> values = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    values = AddKey(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }

                int equals = line.IndexOf('=');
                if (values == null || equals < 0)
                    throw new FormatException(string.Format("{0}: '{1}' is not a Name=Value line of a [Key] section", path, line));
                values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        // A key exists with all its parents, as in the registry.
        private static Dictionary<string, string> AddKey(string key)
        {
            int separator = key.LastIndexOf('\\');
            if (separator > 0)
                AddKey(key.Substring(0, separator));
            if (!_keys.TryGetValue(key, out Dictionary<string, string> values))
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _keys.Add(key, values);
            }
            return values;
        }

        #endregion Loading

        #region Reading

        /// <summary>The value valueName of key; throws when either is missing.</summary>
        public static string GetString(string key, string valueName)
        {
            if (!GetKey(key).TryGetValue(valueName, out string value))
                throw new KeyNotFoundException(string.Format("Config value '{0}' not found in key '{1}'", valueName, key));
            return value;
        }

        /// <summary>The names of the keys directly below key; throws when key is missing.</summary>
        public static string[] GetSubKeyNames(string key)
        {
            GetKey(key);
            string prefix = key + "\\";
            return _keys.Keys
                .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && k.IndexOf('\\', prefix.Length) < 0)
                .Select(k => k.Substring(prefix.Length))
                .ToArray();
        }

        private static Dictionary<string, string> GetKey(string key)
        {
            if (!_keys.TryGetValue(key, out Dictionary<string, string> values))
                throw new KeyNotFoundException(string.Format("Config key '{0}' not found", key));
            return values;
        }

        #endregion Reading
    }
}
