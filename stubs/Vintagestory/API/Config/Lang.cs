// Stand-in for the game's Vintagestory.API.Config.Lang: only what the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Vintagestory.API.Config
{
    // Translations keyed "domain:key", loaded by the host from each domain's lang/en.json.
    public static partial class Lang
    {
        static readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        // Adds the entries of one domain's lang file; a key that already names a domain keeps it.
        public static void LoadFile(string domain, string path)
        {
            var read = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            lock (entries)
                foreach (var pair in read) entries[pair.Key.Contains(':') ? pair.Key : domain + ":" + pair.Key] = pair.Value;
        }

        static string Full(string key) => key.Contains(':') ? key : GlobalConstants.DefaultDomain + ":" + key;

        public static bool HasTranslation(string key)
        {
            lock (entries) return entries.ContainsKey(Full(key));
        }

        // The translation with {0}, {1} ... filled from args; an unknown key gives the key itself.
        public static string Get(string key, params object[] args)
        {
            string value;
            lock (entries) if (!entries.TryGetValue(Full(key), out value)) value = key;
            if (args == null || args.Length == 0) return value;
            try { return string.Format(value, args); }
            catch (FormatException) { return value; }
        }
    }
}
