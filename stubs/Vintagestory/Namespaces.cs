// Stand-in for the game: namespaces the mod names in using lines but takes no type from.
namespace Vintagestory.API { internal static class NamespaceAnchor { } }
namespace Vintagestory.ServerMods { internal static class NamespaceAnchor { } }
namespace Vintagestory.GameContent.Mechanics { internal static class NamespaceAnchor { } }
