/*
 * Computes an axis-aligned box around only the parts of a mesh whose textures are opaque, so a
 * displayed model can be measured by what shows rather than by its full geometry. Start resets
 * every cache, and NoteOwner records which collectible and display shape a mesh came from. Of then
 * gives asset names to the atlas positions of that owner and, once, of every collectible, so each
 * face's atlas sub-rectangle can be traced back to a texture bitmap. Each face is found through a
 * per-atlas 64x64 bucket grid, and its bitmap becomes a cached summed-area mask. The covered
 * visible pixels are mapped back through the face's UV-to-vertex affine map into the box, and
 * faces with no resolvable texture add their full corners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    public static class VisibleExtent
    {
        /// <summary>
        /// The minimum a pixel's top (alpha) byte needs for the pixel to count as visible.
        /// </summary>
        const int AlphaCutoff = 24;
        /// <summary>
        /// Atlas UV space (0..1) is split into GridCells by GridCells buckets; with 64, a UV of 0.3
        /// falls in bucket 19.
        /// </summary>
        const int GridCells = 64;
        /// <summary>
        /// Guards capi, grids, gridPositionCount and everythingNamed during a reset, a grid rebuild
        /// and the one-time naming pass.
        /// </summary>
        static readonly object gate = new object();

        // mesh -> owner: which collectible's pixels decide it
        static readonly ConditionalWeakTable<MeshData, Owner> owners = new ConditionalWeakTable<MeshData, Owner>();

        // atlas position -> asset name (block atlas, item atlas)
        static readonly ConcurrentDictionary<TextureAtlasPosition, AssetLocation> names =
            new ConcurrentDictionary<TextureAtlasPosition, AssetLocation>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Per atlas position, the loaded mask, or null when the bitmap couldn't be loaded, so a
        /// failed load isn't tried again.
        /// </summary>
        static readonly ConcurrentDictionary<TextureAtlasPosition, Mask> masks =
            new ConcurrentDictionary<TextureAtlasPosition, Mask>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Collectibles already named; TryAdd makes each one's naming pass run once until Start
        /// clears the set.
        /// </summary>
        static readonly ConcurrentDictionary<CollectibleObject, byte> namedOwners =
            new ConcurrentDictionary<CollectibleObject, byte>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// The collectible and display shape that produced a mesh, as recorded by NoteOwner.
        /// </summary>
        sealed class Owner { public CollectibleObject Collectible; public CompositeShape DisplayShape; }

        /// <summary>
        /// Null until Start gets an api and again after Stop; Of returns null while it is null.
        /// </summary>
        static ICoreClientAPI capi;
        // atlas texture id -> 64x64 buckets of atlas sub-rectangles
        static Dictionary<int, List<TextureAtlasPosition>[]> grids;
        /// <summary>
        /// Combined position count of both atlases when grids was built; a different count forces a
        /// rebuild, and -1 forces the first one.
        /// </summary>
        static int gridPositionCount = -1;
        /// <summary>
        /// Set once NameEverything has walked all collectibles; read outside the lock as a fast
        /// path and checked again inside it.
        /// </summary>
        static bool everythingNamed;

        // shape files whose textures have already been named
        static readonly ConcurrentDictionary<string, byte> namedShapes = new ConcurrentDictionary<string, byte>();

        // corner triples tried in turn to solve a face's UV-to-vertex map
        static readonly int[][] Triples = { new[] { 0, 1, 2 }, new[] { 0, 1, 3 }, new[] { 0, 2, 3 }, new[] { 1, 2, 3 } };

        /// <summary>
        /// Replaces the api and clears every name, mask and grid cache, so nothing from an earlier
        /// session is reused; the weak owners table is left alone, and its entries go when their
        /// meshes are collected.
        /// </summary>
        public static void Start(ICoreClientAPI api)
        {
            lock (gate)
            {
                capi = api;
                grids = null;
                gridPositionCount = -1;
                everythingNamed = false;
            }
            names.Clear();
            masks.Clear();
            namedOwners.Clear();
            namedShapes.Clear();
        }

        /// <summary>
        /// Passing null to Start clears the caches and makes Of return null until Start is called
        /// again.
        /// </summary>
        public static void Stop() => Start(null);

        /// <summary>
        /// Must run before Of for the mesh so the owner's textures and display shape get named; a
        /// second call for the same mesh replaces the earlier owner, and a null mesh or collectible
        /// is ignored.
        /// </summary>
        public static void NoteOwner(MeshData mesh, CollectibleObject collectible, CompositeShape displayShape)
        {
            if (mesh == null || collectible == null) return;
            owners.AddOrUpdate(mesh, new Owner { Collectible = collectible, DisplayShape = displayShape });
        }

        /// <summary>
        /// Returns {minX, minY, minZ, maxX, maxY, maxZ} in the mesh's vertex space, or null when
        /// there is no api, the mesh isn't whole quads with UVs, no face found a mask, nothing
        /// visible was found, or anything threw.
        /// </summary>
        public static float[] Of(MeshData mesh)
        {
            ICoreClientAPI api = capi;
            if (api == null || mesh?.xyz == null || mesh.Uv == null) return null;
            // Each face is four consecutive vertices, so 24 vertices make 6 faces.
            int faces = mesh.VerticesCount / 4;
            // A vertex count that isn't a multiple of four, or fewer than two UV floats per
            // vertex, would index past the arrays in the per-face loops.
            if (faces == 0 || mesh.VerticesCount % 4 != 0 || mesh.Uv.Length < mesh.VerticesCount * 2) return null;
            try
            {
                // The owner's own textures go first, including display and potted shapes that the
                // global pass doesn't reach.
                if (owners.TryGetValue(mesh, out Owner owner)) NameOwnerTextures(api, owner);
                // Naming has to finish before masks are looked up, because MaskOf only loads a
                // position that has a name.
                NameEverything(api);

                Box box = new Box();
                // Stays false unless at least one face found a mask, so a mesh whose faces all
                // fell back to corners returns null rather than its full box.
                bool any = false;
                TextureAtlasPosition lastPos = null;
                for (int f = 0; f < faces; f++)
                {
                    int v0 = f * 4;
                    int texId = TextureIdOf(api, mesh, f);
                    float u = 0, v = 0;
                    // The face's UV centre picks its atlas entry; for example corners at u 0.10,
                    // 0.12, 0.12, 0.10 give u 0.11.
                    for (int k = 0; k < 4; k++) { u += mesh.Uv[(v0 + k) * 2]; v += mesh.Uv[(v0 + k) * 2 + 1]; }
                    u /= 4; v /= 4;
                    // Neighbouring faces often share a texture, so the previous hit is tried
                    // before the grid lookup.
                    TextureAtlasPosition pos = lastPos != null && lastPos.atlasTextureId == texId && lastPos.ContainsUV(u, v) ? lastPos : Find(api, texId, u, v);
                    Mask mask = pos == null ? null : MaskOf(api, pos);
                    // A face with no mask adds all four corners, so the box never leaves out
                    // geometry whose opacity is unknown.
                    if (mask == null) { AddCorners(mesh, v0, box); continue; }
                    // Only faces with a mask become the reuse candidate.
                    lastPos = pos;
                    any = true;
                    AddVisible(mesh, v0, pos, mask, box);
                }
                if (!any || box.Empty) return null;
                return new float[] { box.X1, box.Y1, box.Z1, box.X2, box.Y2, box.Z2 };
            }
            catch (Exception ex)
            {
                api.Logger.Debug("[UniversalDisplayLib] visible extent failed, using the whole mesh: {0}", ex.Message);
                return null;
            }
        }

        // Finds the cells of the face's visible mask the face covers, and boxes
        // them by inverting the face's UV-to-vertex affine map.
        static void AddVisible(MeshData mesh, int v0, TextureAtlasPosition pos, Mask mask, Box b)
        {
            // Size of the atlas entry in UV; a zero or negative span can't be scaled into mask
            // cells, so the whole face is used.
            float aw = pos.x2 - pos.x1, ah = pos.y2 - pos.y1;
            if (aw <= 0 || ah <= 0) { AddCorners(mesh, v0, b); return; }

            float mu1 = float.MaxValue, mv1 = float.MaxValue, mu2 = float.MinValue, mv2 = float.MinValue;
            for (int k = 0; k < 4; k++)
            {
                // Scales the corner UV into mask pixels; for example with pos.x1 0.25, width
                // 0.0625 and a 16-pixel mask, u 0.28125 gives 8.
                float mu = (mesh.Uv[(v0 + k) * 2] - pos.x1) / aw * mask.W;
                float mv = (mesh.Uv[(v0 + k) * 2 + 1] - pos.y1) / ah * mask.H;
                if (mu < mu1) mu1 = mu;
                if (mu > mu2) mu2 = mu;
                if (mv < mv1) mv1 = mv;
                if (mv > mv2) mv2 = mv;
            }
            // The 0.05 nudge keeps float noise at a pixel edge from adding a whole column or row:
            // mu1 7.98 floors from 8.03 to 8, and mu2 12.03 ceils from 11.98 to 12.
            int mx1 = Math.Clamp((int)MathF.Floor(mu1 + 0.05f), 0, mask.W);
            int mx2 = Math.Clamp((int)MathF.Ceiling(mu2 - 0.05f), 0, mask.W);
            int my1 = Math.Clamp((int)MathF.Floor(mv1 + 0.05f), 0, mask.H);
            int my2 = Math.Clamp((int)MathF.Ceiling(mv2 - 0.05f), 0, mask.H);
            // A face thinner than one pixel still gets a one-cell span, moved inward when it sits
            // on the far edge; for example mx1 = mx2 = W becomes W-1..W.
            if (mx2 <= mx1) mx2 = Math.Min(mask.W, mx1 + 1);
            if (mx2 <= mx1) mx1 = mx2 - 1;
            if (my2 <= my1) my2 = Math.Min(mask.H, my1 + 1);
            if (my2 <= my1) my1 = my2 - 1;

            // Counts visible pixels in the covered rectangle with four table reads; the loops
            // after the checks below then trim empty edge columns and rows one at a time, each
            // test also a table lookup.
            int visible = mask.Count(mx1, my1, mx2, my2);
            if (visible == 0) return;                                  // fully transparent face: contributes nothing
            if (visible == (mx2 - mx1) * (my2 - my1)) { AddCorners(mesh, v0, b); return; }   // opaque rectangle: the box is exactly right

            // shrink to the visible pixels' own rectangle
            while (mx1 < mx2 && mask.Count(mx1, my1, mx1 + 1, my2) == 0) mx1++;
            while (mx2 > mx1 && mask.Count(mx2 - 1, my1, mx2, my2) == 0) mx2--;
            while (my1 < my2 && mask.Count(mx1, my1, mx2, my1 + 1) == 0) my1++;
            while (my2 > my1 && mask.Count(mx1, my2 - 1, mx2, my2) == 0) my2--;

            // mask cells -> atlas UV (also clipped to the face's own span, in case the mask covers more than this atlas entry)
            float u1 = Math.Max(pos.x1 + (float)mx1 / mask.W * aw, pos.x1 + mu1 / mask.W * aw);
            // Each UV bound takes the inner of the cell edge and the face's own edge, so the
            // rectangle never reaches past the face; cells 2..6 of a face spanning 1.5..7.0 keep
            // 2..6.
            float u2 = Math.Min(pos.x1 + (float)mx2 / mask.W * aw, pos.x1 + mu2 / mask.W * aw);
            float t1 = Math.Max(pos.y1 + (float)my1 / mask.H * ah, pos.y1 + mv1 / mask.H * ah);
            float t2 = Math.Min(pos.y1 + (float)my2 / mask.H * ah, pos.y1 + mv2 / mask.H * ah);

            // Without a solvable map the visible rectangle can't be placed in space, so the whole
            // face is used.
            if (!FaceMap(mesh, v0, out var map)) { AddCorners(mesh, v0, b); return; }
            // Because the map is affine, the images of the rectangle's four UV corners bound the
            // image of the whole rectangle.
            map.Add(mesh, u1, t1, b);
            map.Add(mesh, u2, t1, b);
            map.Add(mesh, u1, t2, b);
            map.Add(mesh, u2, t2, b);
        }

        // UV -> vertex affine map of a quad face, solved from the first triple
        // of its corners whose UVs are not degenerate; a face with none is
        // skipped rather than assumed.
        static bool FaceMap(MeshData m, int v0, out Affine a)
        {
            a = default;
            foreach (int[] tri in Triples)
            {
                int ia = v0 + tri[0], ib = v0 + tri[1], ic = v0 + tri[2];
                float ua = m.Uv[ia * 2], va = m.Uv[ia * 2 + 1];
                float du1 = m.Uv[ib * 2] - ua, dv1 = m.Uv[ib * 2 + 1] - va;
                float du2 = m.Uv[ic * 2] - ua, dv2 = m.Uv[ic * 2 + 1] - va;
                float det = du1 * dv2 - du2 * dv1;
                // A near-zero determinant means the three UVs are collinear or repeated, so the
                // next triple is tried; UVs (0,0), (1,0), (2,0) give 1·0 − 2·0 = 0.
                if (Math.Abs(det) < 1e-12f) continue;
                a = new Affine { P0 = ia, P1 = ib, P2 = ic, U0 = ua, V0 = va, Du1 = du1, Dv1 = dv1, Du2 = du2, Dv2 = dv2, Det = det };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fallback that adds a face's four vertex positions unchanged.
        /// </summary>
        static void AddCorners(MeshData m, int v0, Box b)
        {
            for (int k = 0; k < 4; k++)
            {
                int i = (v0 + k) * 3;
                b.Add(m.xyz[i], m.xyz[i + 1], m.xyz[i + 2]);
            }
        }

        /// <summary>
        /// Uses the block atlas's first texture when the mesh has no ids, and the first id when
        /// per-face indices are missing or too short; otherwise it uses the id in the face's slot.
        /// </summary>
        static int TextureIdOf(ICoreClientAPI api, MeshData m, int face)
        {
            int[] ids = m.TextureIds;
            if (ids == null || ids.Length == 0) return api.BlockTextureAtlas.AtlasTextures[0].TextureId;
            if (m.TextureIndices == null || face >= m.TextureIndices.Length) return ids[0];
            int slot = m.TextureIndices[face];
            // A slot past the id list gives 0, which Find resolves only if some atlas was bucketed
            // under that id.
            return slot < ids.Length ? ids[slot] : 0;
        }

        /// <summary>
        /// Only the bucket holding (u, v) is searched; Grids lists each entry in every bucket its
        /// span overlaps, so an entry spanning the point is listed there.
        /// </summary>
        static TextureAtlasPosition Find(ICoreClientAPI api, int texId, float u, float v)
        {
            Dictionary<int, List<TextureAtlasPosition>[]> g = Grids(api);
            if (g == null || !g.TryGetValue(texId, out List<TextureAtlasPosition>[] grid)) return null;
            List<TextureAtlasPosition> cell = grid[Cell(v) * GridCells + Cell(u)];
            if (cell == null) return null;
            foreach (TextureAtlasPosition p in cell) if (p.ContainsUV(u, v)) return p;
            return null;
        }

        /// <summary>
        /// Clamping puts 1.0 and any value outside 0..1 into an edge bucket; for example 1.0 gives
        /// 63 and -0.2 gives 0.
        /// </summary>
        static int Cell(float f) => Math.Clamp((int)(f * GridCells), 0, GridCells - 1);

        /// <summary>
        /// Rebuilds the buckets of both atlases whenever their combined position count changes, so
        /// entries added after the first build can be found; an unchanged count returns the cached
        /// grids.
        /// </summary>
        static Dictionary<int, List<TextureAtlasPosition>[]> Grids(ICoreClientAPI api)
        {
            TextureAtlasPosition[] a = api.BlockTextureAtlas.Positions, b = api.ItemTextureAtlas.Positions;
            int count = (a != null ? a.Length : 0) + (b != null ? b.Length : 0);
            lock (gate)
            {
                if (grids != null && gridPositionCount == count) return grids;
                Dictionary<int, List<TextureAtlasPosition>[]> g = new Dictionary<int, List<TextureAtlasPosition>[]>();
                foreach (TextureAtlasPosition[] arr in new[] { a, b })
                {
                    if (arr == null) continue;
                    foreach (TextureAtlasPosition p in arr)
                    {
                        // Null or zero-area entries can't contain a UV and are left out.
                        if (p == null || p.x2 <= p.x1 || p.y2 <= p.y1) continue;
                        if (!g.TryGetValue(p.atlasTextureId, out List<TextureAtlasPosition>[] grid)) g[p.atlasTextureId] = grid = new List<TextureAtlasPosition>[GridCells * GridCells];
                        // An entry spanning 0.25..0.3 fills columns 16 through 19, since 0.3 × 64
                        // = 19.2.
                        for (int y = Cell(p.y1); y <= Cell(p.y2); y++)
                            for (int x = Cell(p.x1); x <= Cell(p.x2); x++)
                                (grid[y * GridCells + x] ??= new List<TextureAtlasPosition>()).Add(p);
                    }
                }
                grids = g;
                gridPositionCount = count;
                return g;
            }
        }

        // Names the atlas textures of every collectible once, before any mesh
        // is masked.
        static void NameEverything(ICoreClientAPI api)
        {
            if (everythingNamed) return;
            lock (gate)
            {
                if (everythingNamed) return;
                // namedOwners keeps this walk from redoing collectibles that NameOwnerTextures
                // already handled.
                foreach (CollectibleObject c in api.World.Collectibles)
                {
                    if (c?.Code == null) continue;
                    NameCollectible(api, c);
                }
                everythingNamed = true;
            }
        }

        static void NameOwnerTextures(ICoreClientAPI api, Owner owner)
        {
            NameCollectible(api, owner.Collectible);

            // the display shape may differ from the collectible's own shape
            foreach (CompositeShape cs in new[] { owner.DisplayShape, ShapeOf(owner.Collectible), (owner.Collectible as Block)?.Shape })
                if (cs?.Base != null) NameShape(api, cs.Base, fromDisk: true);

            // potted props carry textures of their own
            PlantContainerProps props = BlockBehaviorDisplaySurfaces.PottedProps(owner.Collectible);
            if (props?.Textures != null) foreach (CompositeTexture t in props.Textures.Values) Name(api, t);
        }

        // The collectible's textures, its inventory textures, and those of its
        // inventory shape as well as its placed shape.
        static void NameCollectible(ICoreClientAPI api, CollectibleObject c)
        {
            // TryAdd lets only the first caller for a collectible do the work; any later or
            // concurrent call returns at once.
            if (!namedOwners.TryAdd(c, 0)) return;
            IDictionary<string, CompositeTexture> t = (c as Item)?.Textures ?? (c as Block)?.Textures;
            if (t != null) foreach (CompositeTexture ct in t.Values) Name(api, ct);
            if (c is Block blk && blk.TexturesInventory != null) foreach (CompositeTexture ct in blk.TexturesInventory.Values) Name(api, ct);

            // The inventory shape is preferred here; the placed shape of a block is named on the
            // next line too, so both are covered.
            CompositeShape cs = (c as Item)?.Shape ?? (c as Block)?.ShapeInventory ?? (c as Block)?.Shape;
            if (cs?.Base != null) NameShape(api, cs.Base, fromDisk: false);
            if (c is Block b && b.Shape?.Base != null) NameShape(api, b.Shape.Base, fromDisk: false);
        }

        static CompositeShape ShapeOf(CollectibleObject c)
            => (c as Item)?.Shape ?? (c as Block)?.ShapeInventory ?? (c as Block)?.Shape;

        // fromDisk: load the shape json when the game's shape cache doesn't
        // have it; otherwise a cache miss is left for a later call to retry.
        static void NameShape(ICoreClientAPI api, AssetLocation shapeBase, bool fromDisk)
        {
            string key = shapeBase.ToString();
            // A shape already recorded is skipped.
            if (namedShapes.ContainsKey(key)) return;
            Shape s = api.TesselatorManager.GetCachedShape(shapeBase);
            if (s == null && fromDisk) s = Shape.TryGet(api, shapeBase.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            if (s == null && !fromDisk) return;             // not ready yet: a later build retries
            // Recorded even when a disk load found nothing, so a missing file isn't read again.
            if (!namedShapes.TryAdd(key, 0)) return;
            if (s?.Textures == null) return;
            foreach (AssetLocation t in s.Textures.Values) Name(api, t);
        }

        /// <summary>
        /// Names the baked name, each baked variant and the base, so whichever name the atlas
        /// stored resolves.
        /// </summary>
        static void Name(ICoreClientAPI api, CompositeTexture ct)
        {
            if (ct == null) return;
            if (ct.Baked?.BakedName != null) Name(api, ct.Baked.BakedName);
            if (ct.Baked?.BakedVariants != null) foreach (BakedCompositeTexture v in ct.Baked.BakedVariants) if (v?.BakedName != null) Name(api, v.BakedName);
            if (ct.Base != null) Name(api, ct.Base);
        }

        static void Name(ICoreClientAPI api, AssetLocation loc)
        {
            if (loc == null) return;
            // The name is looked up in both atlases, since a mesh may draw from either; TryAdd
            // keeps the first name recorded for a position.
            TextureAtlasPosition pos = api.BlockTextureAtlas[loc];
            if (pos != null) names.TryAdd(pos, loc);
            pos = api.ItemTextureAtlas[loc];
            if (pos != null) names.TryAdd(pos, loc);
        }

        // The visible silhouette of a texture, from its bitmap.
        static Mask MaskOf(ICoreClientAPI api, TextureAtlasPosition pos)
        {
            if (masks.TryGetValue(pos, out Mask m)) return m;
            // An unnamed position gives null and isn't cached, so a later naming pass can still
            // resolve it.
            Mask mask = names.TryGetValue(pos, out AssetLocation name) && name != null ? Load(api, name) : null;
            if (name != null) masks[pos] = mask;       // failed loads are cached too
            return mask;
        }

        /// <summary>
        /// Reads the texture through the atlas's composite loader and disposes of the bitmap once
        /// the mask is built; an error or empty bitmap gives null.
        /// </summary>
        static Mask Load(ICoreClientAPI api, AssetLocation name)
        {
            IBitmap bmp = null;
            try
            {
                // the game's own composite bitmap loader
                bmp = api.BlockTextureAtlas.LoadCompositeBitmap(new AssetLocationAndSource(name));
                if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0) return null;
                return new Mask(bmp);
            }
            catch (Exception) { return null; }
            finally { (bmp as IDisposable)?.Dispose(); }
        }

        sealed class Mask
        {
            public readonly int W, H;
            readonly int[] sat;   // summed-area table of visible pixels, (W+1)x(H+1)

            public Mask(IBitmap bmp)
            {
                W = bmp.Width; H = bmp.Height;
                int[] px = bmp.Pixels;
                // The extra zero row and column let Count read corner index 0 without bounds
                // checks.
                sat = new int[(W + 1) * (H + 1)];
                for (int y = 0; y < H; y++)
                {
                    int row = 0;
                    for (int x = 0; x < W; x++)
                    {
                        if (((px[y * W + x] >> 24) & 0xFF) >= AlphaCutoff) row++;
                        // Each entry is the one above plus this row's running count, so it holds
                        // the visible pixels above and to the left of it.
                        sat[(y + 1) * (W + 1) + x + 1] = sat[y * (W + 1) + x + 1] + row;
                    }
                }
            }

            /// <summary>
            /// Visible pixels in columns x0..x1-1 and rows y0..y1-1 by inclusion-exclusion; bounds
            /// must lie in 0..W and 0..H, and Count(0, 0, W, H) is the texture's total.
            /// </summary>
            public int Count(int x0, int y0, int x1, int y1)
                => sat[y1 * (W + 1) + x1] - sat[y0 * (W + 1) + x1] - sat[y1 * (W + 1) + x0] + sat[y0 * (W + 1) + x0];
        }

        // atlas UV -> vertex: a UV point is written as an affine combination of
        // the triangle's own vertices, so it maps straight back into vertex space.
        struct Affine
        {
            /// <summary>
            /// Vertex indices of the chosen triple; U0, V0 is P0's UV, and Du1/Dv1 and Du2/Dv2 are
            /// the UV edges to P1 and P2.
            /// </summary>
            public int P0, P1, P2;
            public float U0, V0, Du1, Dv1, Du2, Dv2, Det;

            public void Add(MeshData m, float u, float v, Box b)
            {
                float du = u - U0, dv = v - V0;
                // Solves du = s·Du1 + t·Du2, dv = s·Dv1 + t·Dv2 by Cramer's rule; with edges (1,0)
                // and (0,1), Det 1 and offset (0.3, 0.6), s is 0.3 and t is 0.6.
                float s = (du * Dv2 - Du2 * dv) / Det, t = (Du1 * dv - du * Dv1) / Det;
                float[] x = m.xyz;
                // The same weights applied to the vertex edges give the point in space.
                b.Add(x[P0 * 3] + s * (x[P1 * 3] - x[P0 * 3]) + t * (x[P2 * 3] - x[P0 * 3]),
                      x[P0 * 3 + 1] + s * (x[P1 * 3 + 1] - x[P0 * 3 + 1]) + t * (x[P2 * 3 + 1] - x[P0 * 3 + 1]),
                      x[P0 * 3 + 2] + s * (x[P1 * 3 + 2] - x[P0 * 3 + 2]) + t * (x[P2 * 3 + 2] - x[P0 * 3 + 2]));
            }
        }

        sealed class Box
        {
            public float X1 = float.MaxValue, Y1 = float.MaxValue, Z1 = float.MaxValue;
            public float X2 = float.MinValue, Y2 = float.MinValue, Z2 = float.MinValue;
            /// <summary>
            /// True until the first Add, since the mins start at float.MaxValue and the maxes at
            /// float.MinValue.
            /// </summary>
            public bool Empty => X1 > X2;
            public void Add(float x, float y, float z)
            {
                if (x < X1) X1 = x; if (x > X2) X2 = x;
                if (y < Y1) Y1 = y; if (y > Y2) Y2 = y;
                if (z < Z1) Z1 = z; if (z > Z2) Z2 = z;
            }
        }
    }
}
