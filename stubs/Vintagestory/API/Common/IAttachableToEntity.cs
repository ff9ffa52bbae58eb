// Stand-in for the game's Vintagestory.API.Common.IAttachableToEntity: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial interface IAttachableToEntity
    {
        // The collectible itself, one of its behaviours, or its "attachableToEntity" attributes.
        static IAttachableToEntity FromCollectible(CollectibleObject cobj)
        {
            if (cobj is IAttachableToEntity own) return own;
            var viaBehavior = cobj?.GetCollectibleInterface<IAttachableToEntity>();
            if (viaBehavior != null) return viaBehavior;
            var attributes = cobj?.Attributes?["attachableToEntity"];
            return attributes?.Exists == true ? new AttachableFromAttributes() : null;
        }
    }

    public class AttachableFromAttributes : IAttachableToEntity
    {
    }
}
