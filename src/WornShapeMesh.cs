/*
 * Builds, caches and places the extra mesh a wearable item shows when worn, for display stands on
 * the client. LookKey turns a stack into a key from a hash of its attributes, and TryGet looks up
 * item code plus that key in built; on a miss it records the asking position in waiting and queues
 * one main-thread task per key. That task runs Build, which attaches the item to a fresh copy of
 * its wearer's shape, blanks the wearer's own elements, tessellates what is left and moves it onto
 * the plain model's footprint. The result, null included, goes into built and every waiting
 * position is redrawn. MeshKeyPart lets callers tell a pending mesh from a finished one, and
 * ForgetAll empties every cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    // The shape an item shows when worn. It is built onto a copy of the wearer's shape through
    // EntityBehaviorContainer.addGearToShape and kept as a mesh of its own. Null when there is
    // nothing extra to show.
    public static class WornShapeMesh
    {
        /// <summary>
        /// Per item code, the cached result of the interface and attachable checks in Applies, so
        /// they run once per code.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> appliesByCode = new ConcurrentDictionary<string, bool>();

        // Built shape meshes. The dictionary holds the absence too (a null value) so that we do not keep trying.
        private static readonly ConcurrentDictionary<string, MeshData> built = new ConcurrentDictionary<string, MeshData>();

        // Positions waiting for a shape, redrawn when building is done.
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<BlockPos, byte>> waiting =
            new ConcurrentDictionary<string, ConcurrentDictionary<BlockPos, byte>>();

        /// <summary>
        /// Item codes whose build outcome was already logged, so the notification appears once per
        /// code rather than once per look.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> logged = new ConcurrentDictionary<string, byte>();

        // Clears every cached result.
        public static void ForgetAll()
        {
            // A build task already queued still writes its result into built afterwards, but the
            // positions dropped from waiting are not redrawn by it.
            appliesByCode.Clear();
            built.Clear();
            waiting.Clear();
            logged.Clear();
        }

        /// <summary>
        /// The IWearableShapeSupplier test runs on every call; only the remaining two checks are
        /// cached, and collectibles that share a code share that cached answer.
        /// </summary>
        public static bool Applies(CollectibleObject c) =>
            c?.Code != null && c is IWearableShapeSupplier &&
            // A collectible that carries its own mesh source is left out.
            appliesByCode.GetOrAdd(c.Code.ToString(), _ => c.GetCollectibleInterface<IContainedMeshSource>() == null &&
                                                           IAttachableToEntity.FromCollectible(c) != null);

        // A key for the stack's look, from a hash of its attributes; null when the item has no worn shape.
        public static string LookKey(ItemStack stack)
        {
            if (stack == null || !Applies(stack.Collectible)) return null;
            StringBuilder sb = new StringBuilder();
            Append(sb, stack.Attributes);
            // Keys differ only by attribute content, not insertion order: attributes b and a
            // holding a subtree c serialize as "{a:{c:<token>,},b:<token>,}" before hashing,
            // giving "look" plus 16 hex digits.
            return "look" + Fnv(sb.ToString()).ToString("x16");
        }

        // Transient runtime values that would make the look differ from one moment to the next.
        private static readonly HashSet<string> Volatile = new HashSet<string> { "transitionstate", "temperature" };

        /// <summary>
        /// Writes the tree as nested braces of key:value pairs, skipping volatile keys at every
        /// depth; a null tree writes nothing.
        /// </summary>
        private static void Append(StringBuilder sb, ITreeAttribute tree)
        {
            if (tree == null) return;
            sb.Append('{');
            // Ordinal ordering keeps the text the same whatever order the attributes were set in
            // and whatever the culture.
            foreach (var kv in tree.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (Volatile.Contains(kv.Key)) continue;
                sb.Append(kv.Key).Append(':');
                if (kv.Value is ITreeAttribute sub) Append(sb, sub);
                else sb.Append(kv.Value?.ToJsonToken());
                sb.Append(',');
            }
            sb.Append('}');
        }

        /// <summary>
        /// 64-bit FNV-1a over the string's UTF-16 chars: each char is XORed in, then the hash is
        /// multiplied by the prime.
        /// </summary>
        private static ulong Fnv(string s)
        {
            // Multiplication wraps modulo 2^64 here instead of throwing in a checked build.
            unchecked
            {
                ulong h = 14695981039346656037;
                foreach (char ch in s)
                {
                    h ^= ch;
                    h *= 1099511628211;
                }
                return h;
            }
        }

        // Part of a mesh cache key: the look, marked while its shape is still being built.
        public static string MeshKeyPart(ItemStack stack)
        {
            string look = LookKey(stack);
            if (look == null) return null;
            string key = stack.Collectible.Code + "|" + look;
            // Uses the same code|look key as TryGet; the "|wait" suffix vanishes once any result,
            // even null, is stored, so a mesh cached while pending gets a different key from the
            // finished one.
            return built.ContainsKey(key) ? "worn:" + look : "worn:" + look + "|wait";
        }

        // Returns null until the shape is there (and always, when it has nothing to say).
        // A setting asks with its position so that it is re-drawn when the shape is ready.
        public static MeshData TryGet(ICoreClientAPI capi, ItemStack stack, BlockPos pos, out bool pending)
        {
            pending = false;
            string look = LookKey(stack);
            if (capi == null || look == null) return null;

            // One shape per item code and look.
            string key = stack.Collectible.Code + "|" + look;
            // A stored null means the build finished with nothing extra, so this returns null with
            // pending false; a real mesh is cloned so callers can transform it without touching
            // the cached one.
            if (built.TryGetValue(key, out MeshData ready)) return ready?.Clone();

            pending = true;
            // Without a player model there is nothing to wear the shape on.
            if (capi.World?.Player?.Entity == null) return null;
            var list = waiting.GetOrAdd(key, _ => new ConcurrentDictionary<BlockPos, byte>());
            // Emptiness is read before adding, so only the first asker queues the build and later
            // ones just join the list. A call with a null pos leaves the list empty, so the next
            // call for that key queues a build too.
            bool first = list.IsEmpty;
            // A copy is stored so later changes to the caller's BlockPos do not move the entry.
            if (pos != null) list[pos.Copy()] = 0;
            if (!first) return null;

            // The task works on a snapshot, so later changes to the caller's stack do not affect
            // what is built.
            ItemStack copy = stack.Clone();
            capi.Event.EnqueueMainThreadTask(() =>
            {
                MeshData mesh = null;
                try { mesh = Build(capi, copy); }
                catch (Exception e)
                { capi.Logger.Warning("[UniversalDisplayLib] worn shape of {0} could not be built, showing its plain model: {1}", copy.Collectible.Code, e.Message); }
                // A failed build stores null as well, so it is not retried until ForgetAll.
                built[key] = mesh;
                if (logged.TryAdd(copy.Collectible.Code.ToString(), 0))
                    capi.Logger.Notification("[UniversalDisplayLib] worn shape for {0}: {1}", copy.Collectible.Code,
                        mesh == null ? "nothing extra - plain model used" : mesh.VerticesCount + " vertices (look " + look + ")");
                // Taking the whole set out at once lets each waiting display rebuild its meshes;
                // on its next TryGet the key is found in built.
                if (waiting.TryRemove(key, out var holders))
                    foreach (var p in holders.Keys)
                    {
                        (capi.World.BlockAccessor.GetBlockEntity(p) as BEUniversalDisplay)?.MarkMeshesDirty();
                        capi.World.BlockAccessor.MarkBlockDirty(p);
                    }
            }, "universaldisplaylib-wornshape");
            return null;
        }

        // Puts the item onto a copy of its wearer's shape, keeps only what the item added and
        // tesselates it, placed where the item's plain model stands.
        private static MeshData Build(ICoreClientAPI capi, ItemStack stack)
        {
            IAttachableToEntity behavior = IAttachableToEntity.FromCollectible(stack.Collectible);
            if (behavior == null) return null;
            // The wearer defaults to the player entity unless the item's attributes name another
            // in wearerEntityCode; no loaded shape means nothing can be built.
            string agent = stack.Collectible.Attributes?["wearerEntityCode"].AsString() ?? "player";
            Shape loaded = capi.World.GetEntityType(new AssetLocation(agent))?.Client?.LoadedShape;
            if (loaded?.Elements == null) return null;

            // An attached gear puts its own elements into the shape it is given and mutates the
            // ones that were there, so the shape is copied down to fresh elements first. What goes
            // in here is then known by element identity.
            Shape wearerShape = new Shape
            {
                Elements = loaded.CloneElements(), Animations = loaded.CloneAnimations(),
                AnimationsByCrc32 = loaded.AnimationsByCrc32, JointsById = loaded.JointsById,
                TextureWidth = loaded.TextureWidth, TextureHeight = loaded.TextureHeight,
                Textures = null
            };
            // Every element of the copied shape, nested children included, compared by reference,
            // so anything not in this set after attaching came from the item.
            var own = new HashSet<ShapeElement>(ReferenceEqualityComparer.Instance);
            Collect(wearerShape.Elements, own);

            var dummy = new string[0];
            // Filled during attaching and read afterwards by Textures to map the item's texture
            // codes to atlas positions.
            var codes = new Dictionary<string, CompositeTexture>();
            EntityBehaviorContainer.addGearToShape(capi, capi.World.Player?.Entity, capi.BlockTextureAtlas, wearerShape, stack,
                behavior, "default", "universaldisplaylib worn " + stack.Collectible.Code, ref dummy, codes, null);

            // Nothing of the item's own shape came back.
            bool gear = false;
            Strip(wearerShape.Elements, own, ref gear);
            // Only the wearer's elements remain, so there is nothing worth a mesh.
            if (!gear) return null;

            var textures = new Textures(capi, codes);
            capi.Tesselator.TesselateShape("universaldisplaylib worn shape", wearerShape, out MeshData data, textures);
            if (data == null || data.VerticesCount == 0) return null;
            // Missing codes were drawn with the atlas's unknown texture and are logged at debug
            // level.
            if (textures.Missing.Count > 0)
                capi.Logger.Debug("[UniversalDisplayLib] worn shape of {0}: no texture for {1}", stack.Collectible.Code,
                    string.Join(", ", textures.Missing));

            // Moved so that it stands where the plain model stands: centred on it horizontally,
            // bottoms level. Without a plain model it is centred in the cell.
            Cuboidf bounds = BEUniversalDisplay.MeshBounds(data, Identity);
            Cuboidf model = PlainBounds(capi, stack);
            // Without bounds the mesh stays where the tessellator put it.
            if (bounds != null)
            {
                // Example: plain model X 0.25 to 0.75 and Y from 0.1, worn mesh X -0.3 to 0.3 and
                // Y from 1.2, gives dx = 0.5 - 0 = 0.5 and dy = 0.1 - 1.2 = -1.1.
                float dx = (model != null ? (model.X1 + model.X2) / 2f : 0.5f) - (bounds.X1 + bounds.X2) / 2f;
                float dy = (model != null ? model.Y1 : 0) - bounds.Y1;
                float dz = (model != null ? (model.Z1 + model.Z2) / 2f : 0.5f) - (bounds.Z1 + bounds.Z2) / 2f;
                data.Translate(dx, dy, dz);
            }
            // Drawn opaque, without back-face culling.
            data.RenderPassesAndExtraBits.Fill((short)EnumChunkRenderPass.OpaqueNoCull);
            return data;
        }

        // Bounds of the item's plain model, or null when it has none.
        private static Cuboidf PlainBounds(ICoreClientAPI capi, ItemStack stack)
        {
            MeshData mesh = null;
            // Blocks use their default block mesh, items are tessellated; a stack that is neither
            // yields no bounds.
            if (stack.Class == EnumItemClass.Block)
                mesh = capi.TesselatorManager.GetDefaultBlockMesh(stack.Block);
            else if (stack.Item != null)
                capi.Tesselator.TesselateItem(stack.Item, out mesh);
            return mesh == null || mesh.VerticesCount == 0 ? null : BEUniversalDisplay.MeshBounds(mesh, Identity);
        }

        /// <summary>
        /// A 4x4 identity matrix, so MeshBounds measures the vertices as they are.
        /// </summary>
        private static readonly float[] Identity = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Depth-first walk adding every non-null element and all of its descendants.
        /// </summary>
        private static void Collect(ShapeElement[] elements, HashSet<ShapeElement> into)
        {
            if (elements == null) return;
            foreach (var element in elements)
            {
                if (element == null) continue;
                into.Add(element);
                Collect(element.Children, into);
            }
        }

        // Hides the wearer's own elements (their faces are cleared) and reports whether anything
        // else - what the worn item put in - is there.
        private static void Strip(ShapeElement[] elements, HashSet<ShapeElement> own, ref bool gear)
        {
            if (elements == null) return;
            foreach (var element in elements)
            {
                if (element == null) continue;
                // Six empty faces mean nothing is tessellated for this element, while it stays in
                // the tree with its children.
                if (own.Contains(element)) element.FacesResolved = new ShapeElementFace[6];
                else gear = true;
                Strip(element.Children, own, ref gear);
            }
        }

        /// <summary>
        /// Texture source for tessellating the worn mesh, resolving codes through the composite
        /// textures gathered while attaching.
        /// </summary>
        private sealed class Textures : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly Dictionary<string, CompositeTexture> codes;
            public readonly HashSet<string> Missing = new HashSet<string>();

            public Textures(ICoreClientAPI capi, Dictionary<string, CompositeTexture> codes)
            {
                this.capi = capi;
                this.codes = codes;
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            public TextureAtlasPosition this[string code]
            {
                get
                {
                    // Only a baked composite has an atlas sub-id to look up.
                    if (code != null && codes.TryGetValue(code, out CompositeTexture c) && c.Baked != null)
                    {
                        var pos = capi.BlockTextureAtlas.Positions[c.Baked.TextureSubId];
                        if (pos != null) return pos;
                    }
                    // Anything unresolved, a null code recorded as "?", is noted and drawn with
                    // the unknown texture.
                    Missing.Add(code ?? "?");
                    return capi.BlockTextureAtlas.UnknownTexturePosition;
                }
            }
        }
    }
}
