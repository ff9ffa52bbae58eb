// Stand-in for the game's Vintagestory.API.Common.IPlayer (and IPlayerInventoryManager, IWorldPlayerData): only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
        BlockSelection CurrentBlockSelection { get; }
        bool HasPrivilege(string privilegeCode);
    }

    public partial interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        ItemSlot OffhandHotbarSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    public partial interface IWorldPlayerData
    {
        EntityControls EntityControls { get; }
        EnumGameMode CurrentGameMode { get; }
    }

    /// <summary>
    /// The game's EnumGameMode also has Spectator after Creative, but this stub lists only Guest,
    /// Survival and Creative.
    /// </summary>
    public enum EnumGameMode
    {
        Guest,
        Survival,
        Creative
    }
}
