// Stand-in for the game's Vintagestory.GameContent.InventoryInfinite: only what the mod calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public partial class InventoryInfinite : InventoryBase
    {
        readonly Func<string, InventoryBase, ItemSlot> createSlot;
        readonly List<string> slotIds = new();
        public Dictionary<string, ItemSlot> SlotsByslotId = new();

        public InventoryInfinite(Func<string, InventoryBase, ItemSlot> createSlot) : base("infinite", null, null)
        {
            this.createSlot = createSlot;
        }

        public override int Count => slotIds.Count;

        public override ItemSlot this[int slotId]
        {
            get => slotId >= 0 && slotId < slotIds.Count ? SlotsByslotId[slotIds[slotId]] : null;
            set => SlotsByslotId[slotIds[slotId]] = value;
        }

        public ItemSlot this[string slotId] => slotId != null && SlotsByslotId.TryGetValue(slotId, out var slot) ? slot : null;

        public ItemSlot Allocate(string slotId)
        {
            if (SlotsByslotId.TryGetValue(slotId, out var slot)) return slot;
            slot = createSlot(slotId, this);
            SlotsByslotId[slotId] = slot;
            slotIds.Add(slotId);
            return slot;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            var slots = new TreeAttribute();
            foreach (var pair in SlotsByslotId)
            {
                if (pair.Value?.Itemstack != null) slots[pair.Key] = new ItemstackAttribute(pair.Value.Itemstack.Clone());
            }
            tree["slots"] = slots;
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            var present = new HashSet<string>();
            var slots = tree?.GetTreeAttribute("slots");
            if (slots != null)
            {
                foreach (var pair in slots)
                {
                    if (pair.Value is not ItemstackAttribute { value: { } stack }) continue;
                    Allocate(pair.Key).Itemstack = stack.Clone();
                    present.Add(pair.Key);
                }
            }
            foreach (var pair in SlotsByslotId)
            {
                if (!present.Contains(pair.Key)) pair.Value.Itemstack = null;
            }
        }
    }
}
