// Stand-in for the game's Vintagestory.API.Common.Shape: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Vintagestory.API.Common
{
    public partial class Shape
    {
        [JsonProperty(ItemConverterType = typeof(LocationConverter))] public Dictionary<string, AssetLocation> Textures;
        public ShapeElement[] Elements;
        public Animation[] Animations;
        [JsonIgnore] public Dictionary<uint, Animation> AnimationsByCrc32 = new Dictionary<uint, Animation>();
        [JsonIgnore] public Dictionary<int, AnimationJoint> JointsById = new Dictionary<int, AnimationJoint>();
        public int TextureWidth = 16;
        public int TextureHeight = 16;

        class LocationConverter : JsonConverter<AssetLocation>
        {
            public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existingValue, bool hasExistingValue, JsonSerializer serializer)
                => reader.Value is string s ? new AssetLocation(s) : null;
            public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
        }

        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            var shape = api.Assets.TryGet(shapePath, true)?.ToObject<Shape>();
            shape?.ResolveAndFindJoints();
            return shape;
        }

        public ShapeElement[] CloneElements() => Elements?.Select(e => e?.Clone()).ToArray();

        public Animation[] CloneAnimations() => Animations?.Select(a => a?.Clone()).ToArray();

        public Shape Clone()
        {
            var copy = (Shape)MemberwiseClone();
            copy.Elements = CloneElements();
            copy.Animations = CloneAnimations();
            copy.Textures = Textures == null ? null : new Dictionary<string, AssetLocation>(Textures);
            copy.ResolveAndFindJoints();
            return copy;
        }

        public IEnumerable<ShapeElement> AllElements()
        {
            var stack = new Stack<ShapeElement>((Elements ?? Array.Empty<ShapeElement>()).Where(e => e != null).Reverse());
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                yield return e;
                foreach (var c in (e.Children ?? Array.Empty<ShapeElement>()).Where(c => c != null).Reverse()) stack.Push(c);
            }
        }

        public ShapeElement GetElementByName(string name, StringComparison comparison = StringComparison.InvariantCultureIgnoreCase)
            => AllElements().FirstOrDefault(e => string.Equals(e.Name, name, comparison));

        // Animations are indexed by the crc32 of their lower-cased code, and every element a key frame moves gets a joint id (1, 2, ...).
        public void ResolveAndFindJoints()
        {
            AnimationsByCrc32 = new Dictionary<uint, Animation>();
            JointsById = new Dictionary<int, AnimationJoint>();
            foreach (var e in AllElements()) e.JointId = 0;
            foreach (var anim in Animations ?? Array.Empty<Animation>())
            {
                if (anim == null) continue;
                anim.Code ??= anim.Name?.ToLowerInvariant();
                if (anim.Code != null) AnimationsByCrc32[AnimationMetaData.Crc32(anim.Code.ToLowerInvariant())] = anim;
                foreach (var kf in anim.KeyFrames ?? Array.Empty<AnimationKeyFrame>())
                {
                    if (kf?.Elements == null) continue;
                    foreach (var code in kf.Elements.Keys)
                    {
                        var el = GetElementByName(code);
                        if (el == null || el.JointId > 0) continue;
                        el.JointId = JointsById.Count + 1;
                        JointsById[el.JointId] = new AnimationJoint();
                    }
                }
            }
        }
    }

    public partial class AnimationJoint
    {
    }
}
