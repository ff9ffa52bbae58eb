// Stand-in for the game: the client side's api (ICoreClientAPI) of the in-process host, with its renderer, tesselator,
// input, gui, texture atlases and settings.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public partial class ClientApi : HostApiBase, ICoreClientAPI
    {
        public HostRender Render { get; }
        public HostTesselator Tesselator { get; }
        public HostInput Input { get; }
        public HostGui Gui { get; } = new HostGui();
        public HostTextureAtlas BlockTextureAtlas { get; }
        public HostTextureAtlas ItemTextureAtlas { get; }
        public HostSettings Settings { get; } = new HostSettings();
        int lastTextureId;

        public ClientApi(GameHost game) : base(game, EnumAppSide.Client)
        {
            Render = new HostRender(this);
            Tesselator = new HostTesselator(this);
            Input = new HostInput(this);
            BlockTextureAtlas = new HostTextureAtlas(this);
            ItemTextureAtlas = new HostTextureAtlas(this);
        }

        IClientWorldAccessor ICoreClientAPI.World => World;
        IClientEventAPI ICoreClientAPI.Event => Event;
        IClientNetworkAPI ICoreClientAPI.Network => Network;
        IRenderAPI ICoreClientAPI.Render => Render;
        ITesselatorAPI ICoreClientAPI.Tesselator => Tesselator;
        ITesselatorManager ICoreClientAPI.TesselatorManager => Tesselator;
        IInputAPI ICoreClientAPI.Input => Input;
        IGuiAPI ICoreClientAPI.Gui => Gui;
        ITextureAtlasAPI ICoreClientAPI.BlockTextureAtlas => BlockTextureAtlas;
        ITextureAtlasAPI ICoreClientAPI.ItemTextureAtlas => ItemTextureAtlas;
        ISettings ICoreClientAPI.Settings => Settings;

        public HostEvents ClientEvents => Event;
        public long ElapsedMilliseconds => Game.ElapsedMilliseconds;

        // Recorded on the host (Game.IngameErrors) and logged, as the game would show it over the hotbar.
        public void TriggerIngameError(object sender, string errorCode, string text)
        {
            Game.IngameErrors.Add(new IngameError(sender, errorCode, text));
            Logger.Notification("[ingame error] {0}: {1}", errorCode, text);
        }

        internal int NewTextureId() => ++lastTextureId;

        // As the game does while it loads assets: every block's textures (its inventory ones too) and item's textures go
        // into the atlases; into both, since items shown in a block are drawn from the block atlas (last, so that a
        // texture's sub-id is its block atlas one).
        internal void InsertTextures()
        {
            foreach (var c in World.Collectibles)
                foreach (var ct in c is Block b ? b.Textures.Values.Concat(b.TexturesInventory.Values) : ((Item)c).Textures.Values)
                {
                    ItemTextureAtlas.GetOrInsertTexture(ct, out _, out _);
                    BlockTextureAtlas.GetOrInsertTexture(ct, out _, out _);
                }
        }
    }

    public partial class HostGui : IGuiAPI
    {
        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName, bounds);
    }

    // The client settings: values by key, a missing key reads as the type's default.
    public partial class HostSettings : ISettings
    {
        public ISettingsClass<float> Float { get; } = new HostSettingsClass<float> { ["wireframethickness"] = 1f };
    }

    public partial class HostSettingsClass<T> : ISettingsClass<T>
    {
        readonly Dictionary<string, T> values = new Dictionary<string, T>();

        public T this[string key]
        {
            get => values.TryGetValue(key, out var v) ? v : default;
            set => values[key] = value;
        }
    }
}
