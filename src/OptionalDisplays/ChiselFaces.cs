/*
 * Numbers the embedded shelf's surfaces and converts between a facing plus a depth and that
 * number, with axis helpers used by the face hit tests. Floor slots are 1–16, walls are 17–80 in
 * the order south, east, north, west, and the ceiling is 81–96.
 */
using System;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib.OptionalDisplays
{
    /// <summary>Numbering of the embedded shelf's surfaces: one floor range, four wall ranges and one
    /// ceiling range, each with one slot per sixteenth of depth.</summary>
    public static class ChiselFaces
    {
        public const int Depths = 16;
        public const int FloorBase = 1;
        public const int WallBase = FloorBase + Depths;
        public const int CeilingBase = WallBase + 4 * Depths;
        /// <summary>
        /// One past the last ceiling slot, which is 97; surface 0 is never produced.
        /// </summary>
        public const int Count = FloorBase + 6 * Depths;

        private static readonly BlockFacing[] WallOrder = {
            BlockFacing.SOUTH, BlockFacing.EAST, BlockFacing.NORTH, BlockFacing.WEST
        };

        /// <summary>
        /// Up is excluded because floor aims take a separate path.
        /// </summary>
        public static bool Handles(BlockFacing face) => face != null && (face.IsHorizontal || face == BlockFacing.DOWN);
        /// <summary>
        /// Axis index 0 is X, 1 is Y and 2 is Z, matching Comp, Lo and Hi.
        /// </summary>
        public static int Axis(BlockFacing face) =>
            face.Axis == EnumAxis.Y ? 1 : (face.Axis == EnumAxis.X ? 0 : 2);

        /// <summary>Whether the facing points along the positive direction of its axis.</summary>
        public static bool Positive(BlockFacing face) => face.Normali.X + face.Normali.Y + face.Normali.Z > 0;

        public static double Comp(Vec3d v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;
        public static float Lo(Cuboidf b, int axis) => axis == 0 ? b.X1 : axis == 1 ? b.Y1 : b.Z1;
        public static float Hi(Cuboidf b, int axis) => axis == 0 ? b.X2 : axis == 1 ? b.Y2 : b.Z2;

        /// <summary>Surface for a facing and a distance from it, or -1 for a face with no slots here.</summary>
        public static int SurfaceFor(BlockFacing face, int depth)
        {
            // A depth outside 0–15 gives -1; an east wall at depth 5 is 17 + 16·1 + 5 = 38.
            if (face == null || depth < 0 || depth >= Depths) return -1;
            if (face == BlockFacing.UP) return FloorBase + depth;
            if (face == BlockFacing.DOWN) return CeilingBase + depth;
            int wall = Array.IndexOf(WallOrder, face);
            return wall < 0 ? -1 : WallBase + Depths * wall + depth;
        }

        public static bool IsWall(int surface) => surface >= WallBase && surface < CeilingBase;
        public static bool IsCeiling(int surface) => surface >= CeilingBase && surface < Count;

        /// <summary>
        /// Any surface that is neither wall nor ceiling, including 0 or out-of-range numbers, reads
        /// as up.
        /// </summary>
        public static BlockFacing FaceOf(int surface) =>
            IsCeiling(surface) ? BlockFacing.DOWN : IsWall(surface)
                ? WallOrder[(surface - WallBase) / Depths] : BlockFacing.UP;

        /// <summary>Which wall surface a surface becomes when turned by the given number of quarter turns;
        /// floor and ceiling surfaces are unchanged.</summary>
        public static int TurnedSurface(int surface, int quarters)
        {
            if (!IsWall(surface)) return surface;
            int wall = (surface - WallBase) / Depths, depth = (surface - WallBase) % Depths;
            // The double modulo keeps negative turns in range: surface 38 turned by -2 gives wall
            // 3 (west), at 17 + 48 + 5 = 70.
            return WallBase + Depths * (((wall + quarters) % 4 + 4) % 4) + depth;
        }

        /// <summary>Quarter turns applied to a spot on a surface: none on walls, reversed on the ceiling.</summary>
        public static int SpotQuarters(int surface, int quarters) =>
            IsWall(surface) ? 0 : IsCeiling(surface) ? (4 - quarters % 4) % 4 : quarters;
    }
}
