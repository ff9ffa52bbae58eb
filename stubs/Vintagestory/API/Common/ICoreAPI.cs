// Stand-in for the game's Vintagestory.API.Common.ICoreAPI: only what the mod calls.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public partial interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        ILogger Logger { get; }
        INetworkAPI Network { get; }
        IModLoader ModLoader { get; }
        IAssetManager Assets { get; }
        IChatCommandApi ChatCommands { get; }
        Dictionary<string, object> ObjectCache { get; }
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
        void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType);
    }
}
