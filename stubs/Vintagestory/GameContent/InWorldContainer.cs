// Stand-in for the game's Vintagestory.GameContent.InWorldContainer: only what the mod calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public delegate InventoryBase InventorySupplierDelegate();

    public delegate BlockPos PositionProviderDelegate();

    public partial class InWorldContainer
    {
        const int RoomRadius = 7;
        readonly InventorySupplierDelegate inventorySupplier;
        ICoreAPI Api;
        PositionProviderDelegate positionProvider;
        Room room;
        InventoryBase hooked;

        /// <summary>
        /// treeAttrKey is ignored here, whereas the game saves and loads the inventory under that
        /// key.
        /// </summary>
        public InWorldContainer(InventorySupplierDelegate inventorySupplier, string treeAttrKey)
        {
            this.inventorySupplier = inventorySupplier;
        }

        public Room Room => room ??= Api == null ? null : FindRoom();

        /// <summary>
        /// onRequireSyncToClient is ignored here, whereas the game keeps it and calls it when the
        /// contents need sending to clients.
        /// </summary>
        public void Init(ICoreAPI api, PositionProviderDelegate positionProvider, Action onRequireSyncToClient)
        {
            Api = api;
            this.positionProvider = positionProvider;
            if (hooked != null) hooked.OnAcquireTransitionSpeed -= OnAcquireTransitionSpeed;
            hooked = inventorySupplier();
            if (hooked != null) hooked.OnAcquireTransitionSpeed += OnAcquireTransitionSpeed;
        }

        public void ReloadRoom()
        {
            room = Api == null ? null : FindRoom();
        }

        float OnAcquireTransitionSpeed(EnumTransitionType transType, ItemStack stack, float baseMul)
            => transType == EnumTransitionType.Perish && Api != null ? GetPerishRate() : 1f;

        public float GetPerishRate()
        {
            var pos = positionProvider();
            float temperature = Api.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues)?.Temperature ?? 15f;
            var here = Room;
            if (here != null && here.ExitCount == 0)
            {
                // An enclosed room keeps the ground's steady 5°C the more of it is out of the sky.
                float covered = here.NonSkylightCount / (float)Math.Max(1, here.SkylightCount + here.NonSkylightCount);
                temperature += (5f - temperature) * covered;
            }
            return (float)Math.Max(0.1, Math.Min(2.4, Math.Pow(3, temperature / 19 - 1.2) - 0.1));
        }

        /// <summary>
        /// Flood-fills outward itself, up to RoomRadius blocks on each axis, whereas the game asks
        /// its room registry for the room at the position.
        /// </summary>
        Room FindRoom()
        {
            var accessor = Api.World.BlockAccessor;
            var origin = positionProvider();
            var found = new Room();
            var seen = new HashSet<(int, int, int)> { (origin.X, origin.Y, origin.Z) };
            var queue = new Queue<BlockPos>();
            queue.Enqueue(origin);
            while (queue.Count > 0)
            {
                var pos = queue.Dequeue();
                if (accessor.GetRainMapHeightAt(pos) <= pos.Y) found.SkylightCount++;
                else found.NonSkylightCount++;
                foreach (var face in BlockFacing.ALLFACES)
                {
                    var next = pos.AddCopy(face);
                    if (!seen.Add((next.X, next.Y, next.Z))) continue;
                    var block = accessor.GetBlock(next);
                    if (block != null && block.Id != 0 && block.Replaceable < 6000) continue;
                    if (Math.Abs(next.X - origin.X) > RoomRadius || Math.Abs(next.Y - origin.Y) > RoomRadius || Math.Abs(next.Z - origin.Z) > RoomRadius)
                    {
                        found.ExitCount++;
                        continue;
                    }
                    queue.Enqueue(next);
                }
            }
            return found;
        }
    }

    public partial class Room
    {
        public int ExitCount;
        public int SkylightCount;
        public int NonSkylightCount;
    }
}
