// Stand-in for the game's Vintagestory.GameContent.BlockEntityMicroBlock: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    // A 16x16x16 voxel carving. Each voxel holds 0 (empty) or 1 + an index into BlockIds (its material).
    public partial class BlockEntityMicroBlock : BlockEntity, IRotatable
    {
        public byte[,,] Voxels = new byte[16, 16, 16];
        public List<int> BlockIds = new List<int>();
        public string BlockName = "";

        public void SetVoxel(int x, int y, int z, int material) => Voxels[x, y, z] = (byte)(material + 1);

        public bool RemoveMaterial(int material)
        {
            bool removed = false;
            foreach (var (x, y, z) in Cells())
                if (Voxels[x, y, z] == material + 1) { Voxels[x, y, z] = 0; removed = true; }
            return removed;
        }

        static IEnumerable<(int, int, int)> Cells()
        {
            for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++) yield return (x, y, z);
        }

        // One box per run of filled voxels along X in each (y, z) row, in block units.
        public Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            var boxes = new List<Cuboidf>();
            for (int y = 0; y < 16; y++)
                for (int z = 0; z < 16; z++)
                    for (int x = 0; x < 16; x++)
                    {
                        if (Voxels[x, y, z] == 0) continue;
                        int end = x;
                        while (end + 1 < 16 && Voxels[end + 1, y, z] != 0) end++;
                        boxes.Add(new Cuboidf(x / 16f, y / 16f, z / 16f, (end + 1) / 16f, (y + 1) / 16f, (z + 1) / 16f));
                        x = end;
                    }
            return boxes.ToArray();
        }

        public Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => GetSelectionBoxes(blockAccessor, pos);

        // The brightest light among the carving's materials.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetLightHsv(IBlockAccessor ba)
        {
            byte[] best = new byte[3];
            foreach (var id in BlockIds)
                if (Api?.World.GetBlock(id)?.LightHsv is byte[] hsv && hsv.Length >= 3 && hsv[2] > best[2]) best = hsv;
            return best;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Saved as one Base64 byte per voxel under "voxels", in this stub's own layout; the
            // game's version stores the carving as packed cuboids, so a tree written by one will
            // not load in the other.
            var bytes = new byte[4096];
            foreach (var (x, y, z) in Cells()) bytes[(y * 16 + z) * 16 + x] = Voxels[x, y, z];
            tree.SetString("voxels", Convert.ToBase64String(bytes));
            tree.SetString("materials", string.Join(",", BlockIds));
            tree.SetString("blockName", BlockName);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Voxels = ReadVoxels(tree);
            BlockIds = (tree.GetString("materials") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            BlockName = tree.GetString("blockName") ?? "";
        }

        static byte[,,] ReadVoxels(ITreeAttribute tree)
        {
            var voxels = new byte[16, 16, 16];
            var text = tree.GetString("voxels");
            if (text == null) return voxels;
            var bytes = Convert.FromBase64String(text);
            foreach (var (x, y, z) in Cells()) voxels[x, y, z] = bytes[(y * 16 + z) * 16 + x];
            return voxels;
        }

        // A turned or flipped paste turns the stored voxels: each 90° step (clockwise seen from above) maps x, z to 15 - z, x.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis)
        {
            var v = ReadVoxels(tree);
            for (int step = 0; step < ((degreeRotation / 90) % 4 + 4) % 4; step++)
            {
                var turned = new byte[16, 16, 16];
                foreach (var (x, y, z) in Cells()) turned[15 - z, y, x] = v[x, y, z];
                v = turned;
            }
            if (flipAxis != null)
            {
                var flipped = new byte[16, 16, 16];
                foreach (var (x, y, z) in Cells())
                    flipped[flipAxis == EnumAxis.X ? 15 - x : x, flipAxis == EnumAxis.Y ? 15 - y : y, flipAxis == EnumAxis.Z ? 15 - z : z] = v[x, y, z];
                v = flipped;
            }
            var bytes = new byte[4096];
            foreach (var (x, y, z) in Cells()) bytes[(y * 16 + z) * 16 + x] = v[x, y, z];
            tree.SetString("voxels", Convert.ToBase64String(bytes));
        }
    }
}
