/*
 * Chooses and plays the sound for putting an item on a display or taking it off.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace UniversalDisplayLib;

/// <summary>
/// Sounds played when an item is placed on or taken from a display.
/// </summary>
internal static class DisplayItemSounds
{
    /// <summary>
    /// Plays the sound at the entity, on the server side only.
    /// </summary>
    internal static void Play(IWorldAccessor world, SoundAttributes sound, Entity entity)
    {
        if (world?.Side == EnumAppSide.Server) world.PlaySoundAt(sound, entity, null, 1f);
    }

    /// <summary>The block's own place sound, or the item's pick/place roll.</summary>
    internal static SoundAttributes Resolve(ItemStack stack, bool pickup)
    {
        // A block stack with a place sound uses that sound for both placing and taking. Otherwise
        // the item's inventory pickup or place sound is chosen by the pickup flag. When that sound
        // has no location, the game's default build sound is used.
        SoundAttributes? place = stack?.Block?.Sounds?.Place;
        if (place?.Location != null) return place.Value;
        var held = stack?.Collectible?.HeldSounds;
        SoundAttributes? roll = pickup ? held?.InvPickup : held?.InvPlace;
        return roll?.Location != null ? roll.Value : Vintagestory.API.Config.GlobalConstants.DefaultBuildSound;
    }
}
