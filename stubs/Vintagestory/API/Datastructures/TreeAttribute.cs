// Stand-in for the game's Vintagestory.API.Datastructures.TreeAttribute: only what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public partial class TreeAttribute : ITreeAttribute
    {
        protected Dictionary<string, IAttribute> attributes = new Dictionary<string, IAttribute>();

        public IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out var value) ? value : null;
            set => attributes[key] = value;
        }

        public int Count => attributes.Count;
        public bool HasAttribute(string key) => attributes.ContainsKey(key);
        public void RemoveAttribute(string key) => attributes.Remove(key);

        public int GetInt(string key, int defaultValue = 0) => this[key] switch
        {
            IntAttribute i => i.value,
            FloatAttribute f => (int)f.value,
            _ => defaultValue
        };

        public float GetFloat(string key, float defaultValue = 0) => this[key] switch
        {
            FloatAttribute f => f.value,
            IntAttribute i => i.value,
            _ => defaultValue
        };

        public bool GetBool(string key, bool defaultValue = false) => this[key] is BoolAttribute b ? b.value : defaultValue;
        public string GetString(string key, string defaultValue = null) => this[key] is StringAttribute s ? s.value : defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (this[key] is ITreeAttribute tree) return tree;
            var added = new TreeAttribute();
            attributes[key] = added;
            return added;
        }

        public void SetInt(string key, int value) => attributes[key] = new IntAttribute(value);
        public void SetFloat(string key, float value) => attributes[key] = new FloatAttribute(value);
        public void SetBool(string key, bool value) => attributes[key] = new BoolAttribute(value);
        public void SetString(string key, string value) => attributes[key] = new StringAttribute(value);

        public object GetValue() => this;

        // A deep copy: nested trees and item stacks are copied too.
        public TreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var pair in attributes) copy.attributes[pair.Key] = pair.Value?.Clone();
            return copy;
        }
        ITreeAttribute ITreeAttribute.Clone() => Clone();
        IAttribute IAttribute.Clone() => Clone();

        // True when every attribute here is also in other with an equal value (nested trees: a subset there too).
        public bool IsSubSetOf(IWorldAccessor worldForResolve, IAttribute other)
            => other is ITreeAttribute tree && Within(worldForResolve, this, tree, "", null);

        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr) => Equals(worldForResolve, attr, null);

        // Equal trees hold the same keys with equal values, leaving out the paths ("key" or "key/subkey") ignored.
        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr, params string[] ignorePaths)
            => attr is ITreeAttribute tree && Within(worldForResolve, this, tree, "", ignorePaths) && Within(worldForResolve, tree, this, "", ignorePaths);

        static bool Within(IWorldAccessor world, ITreeAttribute a, ITreeAttribute b, string path, string[] ignorePaths)
        {
            foreach (var pair in a)
            {
                var at = path + pair.Key;
                if (ignorePaths != null && Array.IndexOf(ignorePaths, at) >= 0) continue;
                var theirs = b[pair.Key];
                if (pair.Value is ITreeAttribute mine && theirs is ITreeAttribute sub)
                {
                    if (!Within(world, mine, sub, at + "/", ignorePaths)) return false;
                }
                else if ((theirs == null || pair.Value == null) ? theirs != pair.Value : !pair.Value.Equals(world, theirs)) return false;
            }
            return true;
        }

        public string ToJsonToken() => "{ " + string.Join(", ", attributes.Select(p => JsonConvert.ToString(p.Key) + ": " + (p.Value?.ToJsonToken() ?? "null"))) + " }";
        public override string ToString() => ToJsonToken();

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
