// Stand-in for the game's Vintagestory.API.Common.IAssetManager and IAsset: only what the mod calls.
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Vintagestory.API.Common
{
    public partial interface IAssetManager
    {
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
        bool Exists(AssetLocation location);
        List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true);
    }

    public partial interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; }
        T ToObject<T>(JsonSerializerSettings settings = null) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Data), settings);
    }
}
