// Stand-in for the game: what both sides' apis (ICoreAPI) share in the host: world, events, network, logger, mod loader, chat commands, mod config and class registration.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public abstract partial class HostApiBase : ICoreAPI
    {
        public GameHost Game { get; }
        public EnumAppSide Side { get; }
        public HostWorld World { get; }
        public HostEvents Event { get; }
        public HostNetwork Network { get; }
        public HostLogger Logger { get; }
        public HostModLoader ModLoader { get; }
        public HostChatCommands ChatCommands { get; } = new();
        public IAssetManager Assets => Game.Assets;
        public Dictionary<string, object> ObjectCache { get; } = new();

        protected HostApiBase(GameHost game, EnumAppSide side)
        {
            Game = game;
            Side = side;
            Logger = new HostLogger(game, side);
            Event = new HostEvents(this);
            Network = new HostNetwork(this);
            ModLoader = new HostModLoader(this);
            World = new HostWorld(this);
        }

        IWorldAccessor ICoreAPI.World => World;
        IEventAPI ICoreAPI.Event => Event;
        ILogger ICoreAPI.Logger => Logger;
        INetworkAPI ICoreAPI.Network => Network;
        IModLoader ICoreAPI.ModLoader => ModLoader;
        IChatCommandApi ICoreAPI.ChatCommands => ChatCommands;

        // A missing file reads as the type's default; a malformed one throws, as in the game.
        public T LoadModConfig<T>(string filename)
        {
            // Config files live in the host's ConfigFolder, which is a fresh temporary folder
            // unless one was passed to GameHost and is deleted on Dispose. The game itself keeps
            // them in its ModConfig folder under the data path.
            var path = Path.Combine(Game.ConfigFolder, filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            var path = Path.Combine(Game.ConfigFolder, filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }

        public void RegisterBlockClass(string blockClassName, Type blockType) => Game.Classes.Blocks[blockClassName] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => Game.Classes.BlockEntities[className] = blockentityType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => Game.Classes.BlockBehaviors[className] = blockBehaviorType;
        public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType) => Game.Classes.BlockEntityBehaviors[className] = blockEntityBehaviorType;
        public void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType) => Game.Classes.CollectibleBehaviors[className] = collectibleBehaviorType;

        // The game's start order on one side: StartPre, Start, StartServerSide/StartClientSide, AssetsLoaded (blocks and
        // items are loaded from JSON where the game's own loader sits, at ExecuteOrder 0.2), AssetsFinalize, then OnLoaded.
        internal void StartSide()
        {
            ModLoader.CreateSystems();
            var systems = ModLoader.Systems;
            foreach (var s in systems) s.StartPre(this);
            foreach (var s in systems) s.Start(this);
            foreach (var s in systems)
            {
                if (this is ICoreServerAPI sapi) s.StartServerSide(sapi);
                else s.StartClientSide((API.Client.ICoreClientAPI)this);
            }
            bool loaded = false;
            foreach (var s in systems)
            {
                if (!loaded && s.ExecuteOrder() >= 0.2) { new HostCollectibleLoader(this).Load(); loaded = true; }
                s.AssetsLoaded(this);
            }
            if (!loaded) new HostCollectibleLoader(this).Load();
            (this as ClientApi)?.InsertTextures();
            foreach (var s in systems) s.AssetsFinalize(this);
            foreach (var c in World.Collectibles) c.OnLoaded(this);
        }
    }

    public partial class ServerApi : HostApiBase, ICoreServerAPI
    {
        public ServerApi(GameHost game) : base(game, EnumAppSide.Server) { }

        IServerEventAPI ICoreServerAPI.Event => Event;
        IServerNetworkAPI ICoreServerAPI.Network => Network;
    }
}
