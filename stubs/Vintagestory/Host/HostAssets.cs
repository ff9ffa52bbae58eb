// Stand-in for the game: the asset manager over folders of assets/<domain>/... (a later folder overrides an earlier one), and each domain's lang/en.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.Host
{
    public partial class HostAsset : IAsset
    {
        public AssetLocation Location { get; }
        public readonly string FilePath;
        byte[] data;

        public HostAsset(AssetLocation location, string filePath)
        {
            Location = location;
            FilePath = filePath;
        }

        public byte[] Data => data ??= File.ReadAllBytes(FilePath);

        public override string ToString() => Location.ToString();
    }

    public partial class HostAssets : IAssetManager
    {
        public readonly Dictionary<AssetLocation, HostAsset> All = new();

        public HostAssets(IEnumerable<string> folders)
        {
            foreach (var folder in folders)
            {
                var root = Directory.Exists(Path.Combine(folder, "assets")) ? Path.Combine(folder, "assets") : folder;
                if (!Directory.Exists(root)) continue;
                foreach (var domainDir in Directory.GetDirectories(root))
                {
                    var domain = Path.GetFileName(domainDir).ToLowerInvariant();
                    foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
                    {
                        var loc = new AssetLocation(domain, Path.GetRelativePath(domainDir, file).Replace('\\', '/').ToLowerInvariant());
                        All[loc] = new HostAsset(loc, file);
                    }
                }
            }
        }

        internal void LoadLang()
        {
            // Only each domain's lang/en.json is read here, whatever language is set, whereas the
            // game loads the file for its current language.
            foreach (var asset in All.Values.Where(a => a.Location.Path == "lang/en.json")) Lang.LoadFile(asset.Location.Domain, asset.FilePath);
        }

        public IAsset TryGet(AssetLocation location, bool loadAsset = true)
            => location != null && All.TryGetValue(new AssetLocation(location.Domain, location.Path.ToLowerInvariant()), out var a) ? a : null;

        public bool Exists(AssetLocation location) => TryGet(location) != null;

        public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true)
            => All.Values.Where(a => a.Location.Path.StartsWith(pathBegins, StringComparison.OrdinalIgnoreCase) && (domain == null || a.Location.Domain == domain))
                .OrderBy(a => a.Location.Domain, StringComparer.Ordinal).ThenBy(a => a.Location.Path, StringComparer.Ordinal).Cast<IAsset>().ToList();

        // The game's JSON is lenient: comments, unquoted keys, trailing commas.
        public static JToken Parse(byte[] data) => JToken.Parse(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'), new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
    }
}
