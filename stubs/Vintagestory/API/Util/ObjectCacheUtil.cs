// Stand-in for the game's Vintagestory.API.Util.ObjectCacheUtil: only what the mod calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static partial class ObjectCacheUtil
    {
        // The object stored under key in api.ObjectCache, made by creator and stored the first time.
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> creator)
        {
            lock (api.ObjectCache)
            {
                if (api.ObjectCache.TryGetValue(key, out var cached) && cached is T found) return found;
            }
            var made = creator();
            lock (api.ObjectCache)
            {
                if (api.ObjectCache.TryGetValue(key, out var cached) && cached is T found) return found;
                api.ObjectCache[key] = made;
            }
            return made;
        }
    }
}
