// Stand-in for the game's Vintagestory.API.Common.InventoryBase: only what the mod calls.
using System.Collections;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public delegate float CustomGetTransitionSpeedMulDelegate(EnumTransitionType transType, ItemStack stack, float mulByConfig);

    public abstract partial class InventoryBase : IEnumerable<ItemSlot>
    {
        public ICoreAPI Api;
        public string className;
        public string instanceID;
        public bool PutLocked;
        public bool TakeLocked;

        public event CustomGetTransitionSpeedMulDelegate OnAcquireTransitionSpeed;

        protected InventoryBase(string className, string instanceID, ICoreAPI api)
        {
            this.className = className;
            this.instanceID = instanceID;
            Api = api;
        }

        public virtual string InventoryID => className + "-" + instanceID;

        public abstract int Count { get; }

        public abstract ItemSlot this[int slotId] { get; set; }

        public virtual bool Empty
        {
            get
            {
                foreach (var slot in this) if (slot != null && !slot.Empty) return false;
                return true;
            }
        }

        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            int dash = inventoryID.IndexOf('-');
            className = dash < 0 ? inventoryID : inventoryID.Substring(0, dash);
            instanceID = dash < 0 ? null : inventoryID.Substring(dash + 1);
            Api = api;
            ResolveBlocksOrItems();
        }

        public virtual bool CanContain(ItemSlot sinkSlot, ItemSlot sourceSlot) => true;

        public virtual float GetTransitionSpeedMul(EnumTransitionType transType, ItemStack stack)
        {
            float mul = 1f;
            if (OnAcquireTransitionSpeed == null) return mul;
            foreach (CustomGetTransitionSpeedMulDelegate handler in OnAcquireTransitionSpeed.GetInvocationList()) mul *= handler(transType, stack, mul);
            return mul;
        }

        /// <summary>
        /// This stub only forwards to OnItemSlotModified. The game's InventoryBase also marks the
        /// slot dirty for network sync and raises its slot-modified event, so none of those side
        /// effects happen here.
        /// </summary>
        public virtual void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null) => OnItemSlotModified(slot);

        public virtual void OnItemSlotModified(ItemSlot slot) { }

        public virtual void ResolveBlocksOrItems()
        {
            if (Api?.World == null) return;
            foreach (var slot in this)
            {
                if (slot?.Itemstack != null && !slot.Itemstack.ResolveBlockOrItem(Api.World)) slot.Itemstack = null;
            }
        }

        public void DropAll(Vec3d pos, int maxStackSize = 0)
        {
            foreach (var slot in this)
            {
                if (slot == null || slot.Empty) continue;
                var stack = slot.Itemstack;
                while (maxStackSize > 0 && stack.StackSize > maxStackSize)
                {
                    Api.World.SpawnItemEntity(slot.TakeOut(maxStackSize), pos);
                }
                Api.World.SpawnItemEntity(slot.TakeOut(stack.StackSize), pos);
                slot.MarkDirty();
            }
        }

        public abstract void FromTreeAttributes(ITreeAttribute tree);

        public abstract void ToTreeAttributes(ITreeAttribute tree);

        public virtual IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class InventoryBasePlayer : InventoryBase
    {
        protected string playerUID;

        protected InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
            this.playerUID = playerUID;
        }

        public IPlayer Player => Api?.World?.PlayerByUid(playerUID);
    }
}
