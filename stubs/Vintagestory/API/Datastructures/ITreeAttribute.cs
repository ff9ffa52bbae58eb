// Stand-in for the game's Vintagestory.API.Datastructures.ITreeAttribute: only what the mod calls.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public partial interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        int GetInt(string key, int defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        bool GetBool(string key, bool defaultValue = false);
        string GetString(string key, string defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        void SetInt(string key, int value);
        void SetFloat(string key, float value);
        void SetBool(string key, bool value);
        void SetString(string key, string value);
        new ITreeAttribute Clone();
        bool IsSubSetOf(IWorldAccessor worldForResolve, IAttribute other);
        bool Equals(IWorldAccessor worldForResolve, IAttribute attr, params string[] ignorePaths);
    }
}
