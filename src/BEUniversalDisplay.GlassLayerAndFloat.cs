/*
 * Builds client-side overlay meshes over a rotated host block model and works out how displayed
 * contents float. AddLayerPiece finds the host quads marked as glass and facing one side, and
 * keeps the outermost and, when needed, the innermost quad per rectangle. It then lays rain tiles,
 * board or frost panes and, through AddDampWood, weathered wood over them. It uploads the results
 * into a GlassPiece kept in LayerPieces until DisposeLayerPieces frees them. Every generated
 * vertex is built in the turned frame and mapped back through the inverse rotation. The levitation
 * half reads motion from item attributes, which stored per-spot tunings override, and it decides
 * which collectible floats for a spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
	/// <summary>
	/// Lays the glass panes, rain and boards for one side of the host mesh, plus its weathered wood.
	/// Returns false when nothing was added.
	/// </summary>
	private bool AddLayerPiece(MeshData source, BlockFacing side, int joint)
	{
		// Quads are classified by their uvs and measured by their positions, so a mesh lacking
		// either yields nothing.
		if (source?.xyz == null || source.Uv == null) return false;
		// turn rotates about the block centre (.5, 0, .5) into the frame where side's normal is
		// compared; unturn is its inverse and is applied to every generated vertex so layers land
		// on the host mesh as drawn.
		float[] turn = new Matrixf().Translate(.5f, 0, .5f).RotateY(MeshAngleRad).Translate(-.5f, 0, -.5f).Values;
		float[] unturn = new Matrixf().Translate(.5f, 0, .5f).RotateY(-MeshAngleRad).Translate(-.5f, 0, -.5f).Values;
		Vec3i n = side.Normali;
		bool depthX = n.X != 0;
		// One entry per wall rectangle, keyed in 1/32 block units, holding the quad farthest out
		// along the side normal, so a pane's coincident front and back faces collapse to the outer
		// one.
		Dictionary<(int, int, int, int), (float Inset, float W1, float W2, float Y1, float Y2, Vec3f[] Corners)>
			cells = [];
		// Inner faces only get their own layer in snow mode for a jointed piece.
		bool backs = SnowOnly && joint >= 0;
		Dictionary<(int, int, int, int), (float Inset, float W1, float W2, float Y1, float Y2, Vec3f[] Corners)>
			boards = [];
		Vec3f[] c = new Vec3f[4];
		for (int i = 0; i + 3 < source.VerticesCount; i += 4)
		{
			float fu = 0, fv = 0;
			for (int k = 0; k < 4; k++)
			{
				fu += source.Uv[(i + k) * 2];
				fv += source.Uv[(i + k) * 2 + 1];
			}

			// The marker test uses the quad's average uv, so a quad counts as glass only if its
			// centre falls in the glass marker.
			if (!GlassMarkerSource.IsGlass(fu / 4, fv / 4)) continue;
			for (int k = 0; k < 4; k++)
			{
				int a = (i + k) * 3;
				float[] t = Mat4f.MulWithVec4(turn,
					[source.xyz[a], source.xyz[a + 1], source.xyz[a + 2], 1]);
				c[k] = new Vec3f(t[0], t[1], t[2]);
			}

			Vec3f nor = (c[1] - c[0]).Cross(c[2] - c[0]);
			float nl = nor.Length();
			// Keeps quads whose normal lies within about 45 degrees of the side axis in either
			// direction (|cos| of at least .7) and drops zero-area quads.
			if (nl < 1e-6f || Math.Abs(nor.X * n.X + nor.Z * n.Z) < .7f * nl) continue;
			float inset = 0;
			float w1 = float.MaxValue, w2 = float.MinValue, y1 = float.MaxValue, y2 = float.MinValue;
			for (int k = 0; k < 4; k++)
			{
				// inset is depth measured along n: for n = (-1,0,0) and X = .9 it is -.9, so a
				// larger inset always means farther out.
				inset += (depthX ? c[k].X * n.X : c[k].Z * n.Z) / 4;
				float w = depthX ? c[k].Z : c[k].X;
				w1 = Math.Min(w1, w);
				w2 = Math.Max(w2, w);
				y1 = Math.Min(y1, c[k].Y);
				y2 = Math.Max(y2, c[k].Y);
			}

			// A rectangle spanning w .5 to 1.5 gets key parts 16 and 48.
			if (w2 - w1 < RoomOverlap || y2 - y1 < RoomOverlap) continue;
			(int, int, int, int) cell = ((int)Math.Round(w1 * 32f), (int)Math.Round(w2 * 32f),
				(int)Math.Round(y1 * 32f), (int)Math.Round(y2 * 32f));
			Vec3f[] corners = [c[0].Clone(), c[1].Clone(), c[2].Clone(), c[3].Clone()];
			if (!cells.TryGetValue(cell, out (float Inset, float W1, float W2, float Y1, float Y2, Vec3f[] Corners) of) ||
			    inset > of.Inset)
				cells[cell] = (inset, w1, w2, y1, y2, corners);
			if (backs && (!boards.TryGetValue(cell, out (float Inset, float W1, float W2, float Y1, float Y2, Vec3f[] Corners) ob) ||
			    inset < ob.Inset))
				boards[cell] = (inset, w1, w2, y1, y2, corners);
		}

		GlassPiece piece = new() { Joint = joint };
		// A negative joint leaves both facings unset.
		if (joint >= 0)
		{
			piece.FrontFacing = Unturned(unturn, n.X, n.Z);
			piece.BackFacing = Unturned(unturn, -n.X, -n.Z);
		}

		bool wood = AddDampWood(piece, source, turn, unturn, n, backs);
		// Without glass faces the piece is kept only when damp wood was laid.
		if (cells.Count == 0)
		{
			if (!wood) return false;
			LayerPieces.Add(piece);
			return true;
		}

		MeshData[] rains = new MeshData[3], rainBacks = new MeshData[3];
		foreach ((float inset, float w1, float w2, float y1, float y2, Vec3f[] corners) in cells.Values)
		{
			// Snow mode tiles by interpolating the quad's corners; otherwise rain is laid on one
			// axis-aligned plane.
			if (SnowOnly)
				AddFaceCells(corners, depthX, false, unturn, n.X * DropLift, 0, n.Z * DropLift, (w, d) =>
				{
					int v = RainVariant(w, d, joint);
					return (rains[v % 3] ??= new MeshData(64, 96, false, true, true, true), v >= 3);
				});
			else
			{
				// For n = -X and a face at X = .9, inset is -.9 and plane is .9 - DropLift, so
				// rain always sits DropLift outside the face.
				float plane = (inset + DropLift) * (depthX ? n.X : n.Z);
				// Walks the whole block cells the rectangle touches and clips each cell to the
				// rectangle.
				for (float w = (float)Math.Floor(w1); w < w2; w++)
				for (float y = (float)Math.Floor(y1); y < y2; y++)
				{
					float a = Math.Max(w1, w), b = Math.Min(w2, w + 1);
					float ya = Math.Max(y1, y), yb = Math.Min(y2, y + 1);
					if (b - a < RoomOverlap || yb - ya < RoomOverlap) continue;
					int v = RainVariant((int)w, (int)y, joint);
					// Meshes are created lazily, one per variant modulo 3, and sized from the
					// number of cells.
					MeshData m = rains[v % 3] ??= new MeshData(cells.Count * 16, cells.Count * 24, false,
						true, true, true);
					float u1 = a - w, u2 = b - w;
					// Variants 3 to 5 mirror u, and v runs 1 minus the fraction so the texture top
					// meets the cell's upper edge.
					if (v >= 3) { u1 = 1 - u1; u2 = 1 - u2; }
					AddLayerQuad(m, unturn, depthX, plane, a, b, ya, yb, u1, u2, 1 - (ya - y), 1 - (yb - y));
				}
			}

			MeshData mesh = new(4, 6, false, true, true, true);
			float lift = SnowOnly ? BoardLift : FrostLift;
			AddCornerQuad(mesh, unturn, depthX, corners, n.X * lift, n.Z * lift, w1, w2, y1, y2,
				SnowOnly ? BoardFlip(w1, y1) : 0);
			(int pw, int ph) = PaneArt.SizeFor(w2 - w1, y2 - y1);
			// Panes and Facing grow in step, one entry per pane, so an index pairs a pane with its
			// facing.
			piece.Panes.Add((capi.Render.UploadMesh(mesh), pw, ph, y1, false));
			piece.Facing.Add(backs ? Unturned(unturn, n.X, n.Z) : null);
		}

		if (backs)
			foreach (((int, int, int, int) cell, (float inset, float w1, float w2, float y1, float y2, Vec3f[] corners)) in boards)
			{
				// Skips rectangles whose innermost quad lies within RoomOverlap of the outermost,
				// meaning the pane has only one face to cover.
				if (cells.TryGetValue(cell, out (float Inset, float W1, float W2, float Y1, float Y2, Vec3f[] Corners) placed) &&
				    placed.Inset - inset < RoomOverlap) continue;
				AddFaceCells(corners, depthX, false, unturn, -n.X * DropLift, 0, -n.Z * DropLift, (w, d) =>
				{
					// Offsetting d by 7, and y1 by 7 in BoardFlip, makes the inner layer's pick
					// differ from the front layer's in the same cell.
					int v = RainVariant(w, d + 7, joint);
					return (rainBacks[v % 3] ??= new MeshData(64, 96, false, true, true, true), v >= 3);
				});
				MeshData mesh = new(4, 6, false, true, true, true);
				AddCornerQuad(mesh, unturn, depthX, corners, -n.X * BoardLift, -n.Z * BoardLift,
					w1, w2, y1, y2, BoardFlip(w1, y1 + 7));
				(int pw, int ph) = PaneArt.SizeFor(w2 - w1, y2 - y1);
				piece.Panes.Add((capi.Render.UploadMesh(mesh), pw, ph, y1, false));
				piece.Facing.Add(Unturned(unturn, -n.X, -n.Z));
			}

		// Only non-empty meshes are uploaded, so Rain and RainBack slots may stay null.
		for (int i = 0; i < 3; i++)
		{
			if (rains[i]?.VerticesCount > 0) piece.Rain[i] = capi.Render.UploadMesh(rains[i]);
			if (rainBacks[i]?.VerticesCount > 0) piece.RainBack[i] = capi.Render.UploadMesh(rainBacks[i]);
		}

		LayerPieces.Add(piece);
		return true;
	}

	/// <summary>
	/// Lays weathered wood over the wood faces of the host mesh (the glass faces in snow mode):
	/// outward faces, top faces and, when <paramref name="backs"/> is set, inward faces.
	/// Returns true when any mesh was uploaded.
	/// </summary>
	private bool AddDampWood(GlassPiece piece, MeshData source, float[] turn, float[] unturn, Vec3i n, bool backs)
	{
		bool depthX = n.X != 0;
		float side = depthX ? n.X : n.Z;
		MeshData[] fronts = new MeshData[3], backMeshes = new MeshData[3];
		Vec3f[] c = new Vec3f[4];
		for (int i = 0; i + 3 < source.VerticesCount; i += 4)
		{
			float fu = 0, fv = 0;
			for (int k = 0; k < 4; k++)
			{
				fu += source.Uv[(i + k) * 2];
				fv += source.Uv[(i + k) * 2 + 1];
			}

			fu /= 4;
			fv /= 4;
			// Snow mode weathers the glass faces; otherwise it weathers the wood faces.
			if (!(SnowOnly ? GlassMarkerSource.IsGlass(fu, fv) : GlassMarkerSource.IsWood(fu, fv))) continue;
			for (int k = 0; k < 4; k++)
			{
				int a = (i + k) * 3;
				float[] t = Mat4f.MulWithVec4(turn, [source.xyz[a], source.xyz[a + 1], source.xyz[a + 2], 1]);
				c[k] = new Vec3f(t[0], t[1], t[2]);
			}

			Vec3f nor = (c[1] - c[0]).Cross(c[2] - c[0]);
			float nl = nor.Length();
			if (nl < 1e-6f) continue;
			float f = (nor.X * n.X + nor.Z * n.Z) / nl;
			// top marks a face whose normal points mostly upward; back marks any other face
			// turned against n.
			bool top = nor.Y / nl > .7f, back = !top && f < 0;
			// Outward faces need f of at least .7; inward ones need backs and f below -.7; top
			// faces always pass.
			if (!top && f < .7f && !(backs && f < -.7f)) continue;
			float wall = (depthX ? c[0].X + c[1].X + c[2].X + c[3].X : c[0].Z + c[1].Z + c[2].Z + c[3].Z) / 4;
			// For n = +X, an outward face at X = .4 gives (.4 - .5) * 1 = -.1, so it is skipped as
			// lying inside the block's middle.
			if (!SnowOnly && !back && (wall - .5f) * side < -.05f) continue;
			(int, int, int, int, int, int) cell = (
				(int)Math.Round((c[0].X + c[2].X) * 64f), (int)Math.Round((c[0].Y + c[2].Y) * 64f),
				(int)Math.Round((c[0].Z + c[2].Z) * 64f), (int)Math.Round((c[1].X + c[3].X) * 64f),
				(int)Math.Round((c[1].Y + c[3].Y) * 64f), back ? 1 : top ? 2 : 0);
			// Keyed by both diagonal sums scaled by 64 plus the kind (0 out, 1 in, 2 top).
			// Top faces pass for every side, so the field-held set lays each face once across
			// calls.
			if (!_dampSeen.Add(cell)) continue;
			float lift = back ? -BoardLift : BoardLift;
			Vec3f[] corners = [c[0].Clone(), c[1].Clone(), c[2].Clone(), c[3].Clone()];
			MeshData[] into = back ? backMeshes : fronts;
			// A different salt per kind keeps outward, inward and top tiles from repeating the
			// same pattern.
			int salt = back ? 53 : top ? 97 : 29;
			Func<int, int, (MeshData Mesh, bool Flip)> cellOf = (w, d) =>
			{
				// Keeps the top three bits of the mixed hash, 0 to 7; the mesh is v % 3 and v of 3
				// or more mirrors the tile.
				int v = (int)((uint)((int)(w * 73856093u ^ d * 19349663u) ^ salt) * 0x9E3779B1u >> 29);
				return (into[v % 3] ??= new MeshData(64, 96, false, true, true, true), v >= 3);
			};
			// Top faces are tiled over the horizontal plane and lifted upward instead of along n.
			if (top) AddFaceCells(corners, depthX, true, unturn, 0, BoardLift, 0, cellOf);
			else AddFaceCells(corners, depthX, false, unturn, n.X * lift, 0, n.Z * lift, cellOf);
		}

		bool got = false;
		for (int i = 0; i < 3; i++)
		{
			if (fronts[i]?.VerticesCount > 0) { piece.DampFront[i] = capi.Render.UploadMesh(fronts[i]); got = true; }
			if (backMeshes[i]?.VerticesCount > 0) { piece.DampBack[i] = capi.Render.UploadMesh(backMeshes[i]); got = true; }
		}

		return got;
	}

	/// <summary>
	/// Splits a quad into one tile per block cell, each placed by interpolating the quad's four corners,
	/// so quads of any shape or tilt are covered.
	/// <paramref name="cell"/> picks the mesh and the mirroring for a cell.
	/// </summary>
	private static void AddFaceCells(Vec3f[] corners, bool depthX, bool top, float[] unturn,
		float liftX, float liftY, float liftZ, Func<int, int, (MeshData Mesh, bool Flip)> cell)
	{
		// A runs along the wall; B runs up for walls or across the depth axis for top faces.
		float A(Vec3f p) => depthX ? p.Z : p.X;
		float B(Vec3f p) => top ? (depthX ? p.X : p.Z) : p.Y;
		float a1 = float.MaxValue, a2 = float.MinValue, b1 = float.MaxValue, b2 = float.MinValue;
		foreach (Vec3f p in corners)
		{
			a1 = Math.Min(a1, A(p));
			a2 = Math.Max(a2, A(p));
			b1 = Math.Min(b1, B(p));
			b2 = Math.Max(b2, B(p));
		}

		if (a2 - a1 < RoomOverlap || b2 - b1 < RoomOverlap) return;
		Vec3f[] q = new Vec3f[4];
		foreach (Vec3f p in corners)
		{
			// Each corner goes to a quadrant of the bounding box: q[0] low/low, q[1] high A, q[2]
			// high both, q[3] high B. Two corners sharing a quadrant, as on a diamond, leave a
			// gap.
			bool x = A(p) - a1 > (a2 - a1) / 2, y = B(p) - b1 > (b2 - b1) / 2;
			q[y ? x ? 2 : 3 : x ? 1 : 0] = p;
		}

		// A quad that leaves any quadrant empty cannot be interpolated and is dropped.
		if (q.Any(p => p == null)) return;

		Vec3f S(float sa, float sb)
		{
			// Bilinear mapping: s and t are fractions of the bounding box, interpolated along the
			// low and high edges, then between them.
			float s = (sa - a1) / (a2 - a1), t = (sb - b1) / (b2 - b1);
			float lx = q[0].X + (q[1].X - q[0].X) * s, ly = q[0].Y + (q[1].Y - q[0].Y) * s, lz = q[0].Z + (q[1].Z - q[0].Z) * s;
			float hx = q[3].X + (q[2].X - q[3].X) * s, hy = q[3].Y + (q[2].Y - q[3].Y) * s, hz = q[3].Z + (q[2].Z - q[3].Z) * s;
			return new Vec3f(lx + (hx - lx) * t, ly + (hy - ly) * t, lz + (hz - lz) * t);
		}

		// For a1 = .25 and a2 = 1.75 this yields cells w = 0 over [.25, 1] and w = 1 over [1,
		// 1.75].
		for (float w = (float)Math.Floor(a1); w < a2; w++)
		for (float d = (float)Math.Floor(b1); d < b2; d++)
		{
			float a = Math.Max(a1, w), aw = Math.Min(a2, w + 1);
			float da = Math.Max(b1, d), db = Math.Min(b2, d + 1);
			if (aw - a < RoomOverlap || db - da < RoomOverlap) continue;
			(MeshData m, bool flip) = cell((int)w, (int)d);
			// Horizontal uvs are mirrored for flipped cells.
			float u1 = a - w, u2 = aw - w;
			if (flip)
			{
				u1 = 1 - u1;
				u2 = 1 - u2;
			}

			int vf = m.VerticesCount;
			foreach ((float Ca, float Db, float Hu, float Tu) in new (float, float, float, float)[]
			 {
				 (a, da, u1, 1 - (da - d)),
				 (aw, da, u2, 1 - (da - d)),
				 (aw, db, u2, 1 - (db - d)),
				 (a, db, u1, 1 - (db - d)),
			 })
			{
				Vec3f p = S(Ca, Db);
				// The lift is added in the turned frame before unturn, so it follows the side
				// normal.
				float[] t = Mat4f.MulWithVec4(unturn, [p.X + liftX, p.Y + liftY, p.Z + liftZ, 1]);
				m.AddVertexWithFlags(t[0], t[1], t[2], Hu, Tu, -1, 0);
			}

			// Two triangles sharing the first and third corners cover the tile.
			m.AddIndices(vf, vf + 1, vf + 2, vf, vf + 2, vf + 3);
		}
	}

	/// <summary>Tile flip for the cell holding (<paramref name="w1"/>, <paramref name="y1"/>).</summary>
	private static int BoardFlip(float w1, float y1)
	{
		// Hashes the corner snapped to 1/32 and takes bits 7 and 8, giving 0 to 3.
		uint h = (uint)((int)Math.Round(w1 * 32) * 73856093 ^ (int)Math.Round(y1 * 32) * 19349663);
		return (int)(h >> 7 & 3);
	}

	/// <summary>Rain variant for a wall cell, 0..5: the mesh is the variant modulo 3, and 3..5 are mirrored.</summary>
	private int RainVariant(int alongWall, int up, int joint)
	{
		// Adding 2 to joint keeps joint -1 from zeroing its term.
		uint h = PosSeed(41) ^ (uint)(alongWall * 73856093) ^ (uint)(up * 19349663) ^ (uint)((joint + 2) * 83492791);
		// Shift-multiply-shift mixing spreads the combined bits before the modulo picks one of six
		// variants.
		h ^= h >> 13;
		h *= 0x5bd1e995u;
		h ^= h >> 15;
		return (int)(h % 6);
	}

	/// <summary>A horizontal direction through the inverse mesh rotation.</summary>
	private static Vec3f Unturned(float[] unturn, float x, float z)
	{
		// w = 0 drops the matrix's translation, so only the rotation applies.
		float[] r = Mat4f.MulWithVec4(unturn, [x, 0, z, 0]);
		return new Vec3f(r[0], r[1], r[2]);
	}

	/// <summary>
	/// Lays one rectangle over a quad from the host model, by its four corners.
	/// <paramref name="flip"/> mirrors the uvs: bit 1 horizontally, bit 2 vertically.
	/// </summary>
	private static void AddCornerQuad(MeshData layer, float[] unturn, bool depthX, Vec3f[] corners,
		float liftX, float liftZ, float w1, float w2, float y1, float y2, int flip = 0)
	{
		int vf = layer.VerticesCount;
		foreach (Vec3f p in corners)
		{
			// u is normalised over the rectangle; the 1e-6 floor avoids dividing by zero on a flat
			// span.
			float w = depthX ? p.Z : p.X, u = (w - w1) / Math.Max(1e-6f, w2 - w1);
			float v = 1 - (p.Y - y1) / Math.Max(1e-6f, y2 - y1);
			if ((flip & 1) != 0) u = 1 - u;
			if ((flip & 2) != 0) v = 1 - v;
			// Only horizontal lift is applied, so panes keep the host quad's height.
			float[] t = Mat4f.MulWithVec4(unturn, [p.X + liftX, p.Y, p.Z + liftZ, 1]);
			layer.AddVertexWithFlags(t[0], t[1], t[2], u, v, -1, 0);
		}

		layer.AddIndices(vf, vf + 1, vf + 2, vf, vf + 2, vf + 3);
	}

	private static void AddLayerQuad(MeshData layer, float[] unturn, bool depthX, float plane, float w1, float w2,
		float y1, float y2, float u1, float u2, float v1, float v2)
	{
		int vf = layer.VerticesCount;
		AddLayerVertex(layer, unturn, depthX, plane, w1, y1, u1, v1);
		AddLayerVertex(layer, unturn, depthX, plane, w2, y1, u2, v1);
		AddLayerVertex(layer, unturn, depthX, plane, w2, y2, u2, v2);
		AddLayerVertex(layer, unturn, depthX, plane, w1, y2, u1, v2);
		layer.AddIndices(vf, vf + 1, vf + 2,
			vf, vf + 2, vf + 3);
	}

	/// <summary>One layer corner from wall coordinates through the inverse mesh rotation.</summary>
	private static void AddLayerVertex(MeshData layer, float[] unturn, bool depthX, float plane, float w, float y,
		float u, float v)
	{
		// When depthX is set, plane is the X coordinate and w runs along Z; otherwise plane is Z
		// and w is X.
		float[] it = Mat4f.MulWithVec4(unturn, depthX ? [plane, y, w, 1] : [w, y, plane, 1]);
		layer.AddVertexWithFlags(it[0], it[1], it[2], u, v, -1, 0);
	}

	/// <summary>Drops the overlay meshes and lets the host shape render its own again.</summary>
	private void DisposeLayerPieces()
	{
		foreach (GlassPiece p in LayerPieces)
		{
			// Every uploaded MeshRef is freed; slots that were never filled are null and skipped.
			foreach (MeshRef r in p.Rain) r?.Dispose();
			foreach (MeshRef r in p.RainBack) r?.Dispose();
			foreach (MeshRef r in p.DampFront) r?.Dispose();
			foreach (MeshRef r in p.DampBack) r?.Dispose();
			foreach ((MeshRef r, _, _, _, _) in p.Panes) r?.Dispose();
		}

		LayerPieces.Clear();
		LayerAnimator = null;
	}

	/// <summary>Restores the host block's own mesh after a mesh-layering mode is removed.</summary>
	private void StopGlassLayer()
	{
		Layered.Remove(this);
		DisposeLayerPieces();
		_layerKey = null;
	}

	/// <summary>Is the glass element's plane orthogonal to X? Null while it cannot be measured.</summary>
	private bool? GlassDepthIsX()
	{
		if (capi == null || LayerCodes.Count == 0) return null;
		Shape copy = PaneShapeCopy();
		if (copy == null) return null;
		// Only faces of the pane shape copy count, minus surface elements and the block shape's
		// ignored elements, with marker uvs so glass can be recognised.
		capi.Tesselator.TesselateShape(
			new TesselationMetaData
			{
				TexSource = new GlassMarkerSource(capi, LayerCodes, null),
				IgnoreElements = (SurfaceBehavior?.SurfaceElementNames ?? [])
					.Concat(Block.Shape?.IgnoreElements ?? []).ToArray()
			}, copy, out MeshData glass);
		if (glass?.xyz == null || glass.Uv == null) return null;
		float[] turn = new Matrixf().Translate(.5f, 0, .5f).RotateY(MeshAngleRad).Translate(-.5f, 0, -.5f).Values;
		Vec3f[] c = new Vec3f[3];
		double dx = 0, dz = 0;
		for (int i = 0; i + 3 < glass.VerticesCount; i += 4)
		{
			float fu = 0, fv = 0;
			for (int k = 0; k < 4; k++)
			{
				fu += glass.Uv[(i + k) * 2];
				fv += glass.Uv[(i + k) * 2 + 1];
			}

			if (!GlassMarkerSource.IsGlass(fu / 4, fv / 4)) continue;
			// Three corners are enough to get the quad's normal.
			for (int k = 0; k < 3; k++)
			{
				int a = (i + k) * 3;
				float[] t = Mat4f.MulWithVec4(turn, [glass.xyz[a], glass.xyz[a + 1], glass.xyz[a + 2], 1]);
				c[k] = new Vec3f(t[0], t[1], t[2]);
			}

			Vec3f nor = (c[1] - c[0]).Cross(c[2] - c[0]);
			// The unnormalised cross product weights each face by its size, so larger panes decide
			// the axis.
			dx += Math.Abs(nor.X);
			dz += Math.Abs(nor.Z);
		}

		// Null when no glass face was found; ties go to Z.
		return dx == 0 && dz == 0 ? null : dx > dz;
	}

	//
	// LEVITATING DISPLAY
	//

	/// <summary>True when the placed collectible sets the levitating display attribute in its item JSON.</summary>
	internal static bool IsLevitatingDisplay(CollectibleObject collectible) =>
		collectible?.Attributes?[LevitatingDisplayAttribute].AsBool(false) == true;

	/// <summary>True when this block, not embedded, levitates as a whole.</summary>
	internal bool IsFloatBlock => !IsEmbedded && IsLevitatingDisplay(Block);

	/// <summary>
	/// Reads motion from item attributes, clamping rise to 0-16, bob to 0-8, bob period to at least
	/// .1 s and ease to at least 0, and wrapping tilts. A null collectible gives all defaults.
	/// </summary>
	internal static FloatMotion MotionOf(CollectibleObject collectible)
	{
		JsonObject attrs = collectible?.Attributes;
		return new FloatMotion(
			Math.Clamp(Number(attrs, "levitateRiseVoxels", 2.5f), 0f, 16f),
			Math.Clamp(Number(attrs, "levitateBobVoxels", .5f), 0f, 8f),
			Math.Max(.1f, Number(attrs, "levitateBobSeconds", 2f)),
			Number(attrs, "levitateTurnSeconds", 9f),
			Math.Max(0f, Number(attrs, "levitateEaseSeconds", 1f)),
			FloatTuning.WrapDegrees(Number(attrs, "levitateTiltDeg", 0f)),
			0f,
			FloatTuning.WrapDegrees(Number(attrs, "levitateTiltForwardDeg", 0f)),
			0f,
			0f);
	}

	/// <summary>A spot's stored tuning, overriding whatever the item JSON declared.</summary>
	internal FloatMotion MotionAt(string spotId, CollectibleObject collectible)
	{
		FloatMotion json = MotionOf(collectible);
		if (spotId == null || !floatTunings.TryGetValue(spotId, out FloatTuning t)) return json;
		// Stored spin is per minute: 6 gives a 10 s turn, 0 gives no turn. The ease time always
		// comes from JSON.
		return new FloatMotion(t.Rise, t.Bob, t.BobSeconds,
			t.Spin == 0f ? 0f : 60f / t.Spin, json.EaseSeconds, t.Tilt, t.Rot, t.TiltForward,
			t.OffsetX, t.OffsetZ);
	}

	/// <summary>One spot's tuning, JSON defaults where none was set.</summary>
	internal FloatTuning TuningAt(string spotId)
	{
		return spotId != null && floatTunings.TryGetValue(spotId, out FloatTuning t) ? t : DefaultTuningAt(spotId);
	}

	internal FloatTuning DefaultTuningAt(string spotId)
	{
		FloatMotion m = MotionOf(FloatSourceOf(DisplaySlotId.Decode(spotId)));
		// The inverse of MotionAt's conversion: the default 9 s turn becomes a spin of about 6.67.
		return new FloatTuning(m.RiseVoxels, m.TiltDeg, 0, m.TurnSeconds == 0 ? 0 : 60 / m.TurnSeconds,
			m.BobVoxels, m.BobSeconds, m.TiltForwardDeg, m.OffsetXVoxels, m.OffsetZVoxels);
	}

	private static float Number(JsonObject attrs, string key, float fallback) =>
		attrs == null || !attrs[key].Exists ? fallback : attrs[key].AsFloat(fallback);

	private static ItemStack StackAt(
		KeyValuePair<string, ItemSlot>[] slots, string slotId)
	{
		// Linear search by key; a missing or empty slot gives null.
		foreach (KeyValuePair<string, ItemSlot> kv in slots)
		{
			if (kv.Key != slotId) continue;
			ItemSlot slot = kv.Value;
			return slot is not { Empty: false } ? null : kv.Value.Itemstack;
		}

		return null;
	}

	/// <summary>
	/// What, if anything, floats for one display spot.
	/// At the base level that is the block itself when it levitates; on the first level above it,
	/// unless the spot is free-placed, the levitating stack held at the base level below it.
	/// </summary>
	internal CollectibleObject FloatSourceOf(DisplaySlotId loc,
		KeyValuePair<string, ItemSlot>[] slots = null)
	{
		if (loc == null) return null;
		// At the base level only the block itself can float.
		if (loc.Y <= 0) return IsFloatBlock ? Block : null;
		// Free-placed spots and levels above the first never float.
		if (loc.Y != 1 || FreeData(loc.Encoded) != null) return null;
		// The first level inherits from the stack at the same spot on the base level, read from a
		// fresh snapshot when none is given.
		ItemStack stack = StackAt(slots ?? SlotsSnapshot(), loc.WithY(0).Encoded);
		return IsLevitatingDisplay(stack?.Collectible) ? stack.Collectible : null;
	}

	/// <summary>How far one spot's contents float above it.</summary>
	private float FloatRiseVoxels(DisplaySlotId loc,
		KeyValuePair<string, ItemSlot>[] slots)
	{
		CollectibleObject source = FloatSourceOf(loc, slots);
		// A spot with nothing levitating beneath it rises 0 voxels.
		return source == null ? 0f : MotionAt(loc.Encoded, source).RiseVoxels;
	}

}
