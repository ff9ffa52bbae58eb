// Stand-in for the game's Vintagestory.API.Common.AssetLocation: only what the mod calls.
using System;

namespace Vintagestory.API.Common
{
    public partial class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain;
        public string Path;

        public AssetLocation() { }

        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath?.IndexOf(':') ?? -1;
            Domain = colon > 0 ? domainAndPath.Substring(0, colon).ToLowerInvariant() : "game";
            Path = colon >= 0 ? domainAndPath.Substring(colon + 1) : domainAndPath;
        }

        public AssetLocation(string domain, string path)
        {
            Domain = string.IsNullOrEmpty(domain) ? "game" : domain.ToLowerInvariant();
            Path = path;
        }

        public static implicit operator string(AssetLocation location) => location?.ToString();

        public static implicit operator AssetLocation(string code) => code == null ? null : new AssetLocation(code);

        public AssetLocation Clone() => new AssetLocation(Domain, Path);

        public AssetLocation WithPathPrefixOnce(string prefix)
        {
            if (!Path.StartsWith(prefix, StringComparison.Ordinal)) Path = prefix + Path;
            return this;
        }

        public AssetLocation WithPathAppendixOnce(string appendix)
        {
            if (!Path.EndsWith(appendix, StringComparison.Ordinal)) Path += appendix;
            return this;
        }

        public string ToShortString() => Domain == "game" ? Path : ToString();

        public override string ToString() => Domain + ":" + Path;

        public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;

        public override bool Equals(object obj) => obj is AssetLocation other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Domain, Path);

        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
    }

    public partial class AssetLocationAndSource : AssetLocation
    {
        public AssetLocationAndSource(AssetLocation location) : base(location.Domain, location.Path) { }
    }
}
