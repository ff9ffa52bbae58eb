/*
 * Keeps display items in an inventory that grows as needed, with each slot created for the display
 * category of its surface, and runs the life of that block entity. Initialize takes one of two
 * paths. Embedded instances start their effects and a mesh sweep. Full instances set up light,
 * support following, pane auto-close, glass, sound and the animator, and start a 250 ms client
 * tick that drives all later visual updates. OnAcquireTransitionSpeed changes how fast stored food
 * spoils, based on the room, open panes and sunlight. Removal, unload and breaking all set
 * _removed and end in Cleanup, which unhooks listeners and disposes the animator and sound.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    /// <summary>
    /// Slots are made on demand by the factory passed in the constructor, so every slot is an
    /// ItemSlotDisplayBags tied to its surface's display category.
    /// </summary>
    protected InventoryInfinite inv;

    public float MeshAngleRad;
    public Dictionary<string, float> customRotationDegBySlot;
    public Dictionary<string, float> customHeightBySlot;
    public Dictionary<int, string> lockedSlotBySurface;

    protected ICoreClientAPI capi;
    protected MeshData blockMesh;
    protected bool meshesGenerated;

    Cuboidf[] _padOnlyBoxes;
    Cuboidf[] _allBoxes;
    volatile bool _itemBoxNeedsMesh;
    Cuboidf[] _collisionBoxes;

    /// <summary>
    /// The most extra spoilage a shut wall window gets from full sunlight, 20%, applied in
    /// ShutWindowSunBump.
    /// </summary>
    const float WindowSunBump = 0.2f;
    /// <summary>
    /// Caps the wall-window rate (room rate times sun bump) before it is turned into a multiplier,
    /// so spoilage there never goes above 2.4.
    /// </summary>
    const float MaxPerishRate = 2.4f;
    /// <summary>
    /// _insideRate, _insideRateAt and _insideRateValue together cache the room rate for one second;
    /// see InsideRoomRate.
    /// </summary>
    InsideRoomContainer _insideRate;
    long _insideRateAt;
    volatile Cuboidf[] _support;
    [ThreadStatic] static bool inPlacingPreviewCheck;
    Cuboidf[] _collisionWithGuests;
    volatile RotatedPadCache _rotatedPads;
    /// <summary>
    /// _variantWaitTicks counts client ticks (FloatStaggerMs apart) during which MaterialsReady is
    /// false; it is only incremented in OnClientTick.
    /// </summary>
    const int MaxVariantWaitTicks = 8;
    int _variantWaitTicks;
    bool _snapNextAnimationUpdate;
    bool _animates;
    PaneAnimTicker _animTicker;

    public const string WindowBoxId = "window";
    public const string PartBoxPrefix = "part";
    public const string HiddenPartBoxPrefix = "solidpart";

    (int Id, float Angle, HashSet<(int, int, int)> Cells) ownCells;
    (int Id, float Angle, HashSet<(int, int, int)> Cells) lightCells;
    ConcurrentDictionary<(int, int, int), (Cuboidf[] Raw, Cuboidf[] Pads, Cuboidf[] Result)> _cutCells;
    [ThreadStatic] static int regenDepth;

    public const string GuestBoxPrefix = "guest:";
    volatile BEUniversalDisplay[] guests;

    public const string EmbeddedBoxPrefix = "embedded:";
    volatile FootprintCache _footprints;
    internal const float FitSlackVoxels = 0.5f;
    internal const float FitSlack = 0.03125f;
    bool embeddedQueued;
    bool embeddedFailureLogged;
    long embeddedEffectsListener;
    bool embeddedEffectsQueued;
    bool embeddedEffectsFailureLogged;
    int embeddedEffectsIdleTicks;
    const int EmbeddedEffectsSafetyTicks = 10;

    public override InventoryBase Inventory => inv;

    public override string InventoryClassName => "universaldisplay";

    /// <summary>
    /// Falls back to false when the block or its attributes are missing.
    /// </summary>
    bool ItemCollision => Block?.Attributes?["itemCollision"].AsBool(false) ?? false;

    /// <summary>
    /// Embedded instances read light from their effects snapshot, not from _cachedLightHsv.
    /// </summary>
    public byte[] CachedLightHsv => IsEmbedded ? embeddedEffects.Light : _cachedLightHsv;

    public BlockBehaviorDisplaySurfaces SurfaceBehavior => Block?.GetBehavior<BlockBehaviorDisplaySurfaces>();

    public string AttributeTransformCode => "onUniversalDisplayTransform";

    /// <summary>
    /// The cache is held per Api through ObjectCacheUtil, so all display instances share it, and
    /// clearing it in ApplyTransformEdit drops every instance's item meshes.
    /// </summary>
    protected ConcurrentDictionary<string, MeshData> MeshCache => ObjectCacheUtil.GetOrCreate(Api, "universaldisplaylib-itemmeshes", () => new ConcurrentDictionary<string, MeshData>());

    ConcurrentDictionary<string, byte> StandInMeshes => ObjectCacheUtil.GetOrCreate(Api, "universaldisplaylib-itemmeshes-standin", () => new ConcurrentDictionary<string, byte>());

    bool IsStandInMesh(ItemSlot slot) => StandInMeshes.ContainsKey(GetItemMeshCacheKey(slot));

    /// <summary>
    /// Defaults to true when the attribute is absent, while NoPlacementJitter below defaults to
    /// false.
    /// </summary>
    public bool CanOpen => Block?.Attributes?["canOpen"].AsBool(true) ?? true;

    public bool NoPlacementJitter => Block?.Attributes?["noPlacementJitter"].AsBool() ?? false;

    /// <summary>
    /// The config check is '== false', so a missing config does not suppress jitter; only an
    /// explicit false setting or the block attribute does.
    /// </summary>
    bool JitterSuppressed => UniversalDisplayLibConfig.Current?.PlacementJitter == false || NoPlacementJitter;

    /// <summary>
    /// True while any pane that seals the room stands open.
    /// </summary>
    public bool IsAnySealingPaneOpen
    {
        // Pane state i is paired with frame group i, and the loop stops at the shorter array, so
        // extra entries on either side are ignored.
        get
        {
            var groups = SurfaceBehavior?.FrameBoxGroups;
            if (groups == null || paneStates == null) return false;
            for (int i = 0; i < paneStates.Length && i < groups.Length; i++)
                if (groups[i].SealsRoom && paneStates[i]) return true;
            return false;
        }
    }

    /// <summary>
    /// A render-only copy for the placement preview. Client-side.
    /// </summary>
    public static BEUniversalDisplay Phantom(ICoreClientAPI capi, Block block, BlockPos pos)
    {
        // Initialize is not called here, so the copy gets no tick listeners, sound, light or
        // inventory hook; only its support is refreshed when it follows support.
        var host = new BEUniversalDisplay
        {
            Api = capi,
            capi = capi,
            Pos = pos.Copy(),
            Block = block,
        };
        if (host.FollowSupport) host.RefreshSupport(false);
        return host;
    }

    /// <summary>
    /// Parallel to SurfaceBehavior.FrameBoxGroups, true meaning open; ClampPaneStatesToBlock keeps
    /// the lengths matched.
    /// </summary>
    public bool[] paneStates = Array.Empty<bool>();

    public Dictionary<string, float[]> TfMatrices = new();

    /// <summary>
    /// These start at -1 or NaN so the first comparison against a real block id or angle always
    /// differs and forces a rebuild.
    /// </summary>
    int _boxesGeneration = -1;
    float _animatorAngleRad = float.NaN;
    int _meshBlockId = -1;
    /// <summary>
    /// OnClientTick compares this with Block.Id, so a block swap on the client re-clamps pane
    /// states and re-measures turned boxes once.
    /// </summary>
    int _paneStateBlockId = -1;
    /// <summary>
    /// Returned until InsideRoomRate first computes a real value.
    /// </summary>
    float _insideRateValue = 1f;
    int _animatesBlockId = -1;
    volatile AutoLayout autoLayout = AutoLayout.Empty;
    List<(int Zone, int Surface, int Cell)> autoHeld = new();

    readonly ConcurrentDictionary<(int Surface, int X3, int Y3), DisplayBoxCache> fillerSelectionCache = new();
    readonly ConcurrentDictionary<(int Surface, int X3, int Y3), DisplayBoxCache> fillerCollisionCache = new();

    HashSet<string> _turnedPadIds = NoTurnedPads;

    volatile Dictionary<(int Zone, int Surface, int Cell), Cuboidf[]> _itemCells = new();
    volatile Dictionary<(int Zone, int Surface, int Cell), Cuboidf[]> _itemCollisionCells = new();
    HashSet<(int Zone, int Surface, int Cell)> _itemCellsSynced = new();
    volatile Dictionary<(int Zone, int Surface, int Cell), Cuboidf[]> _padCells = new();
    bool[] paneFallback = Array.Empty<bool>();
    readonly ConcurrentDictionary<string, byte> _floatingSlots = new();

    int _hauntOpenPane = -1;
    int _hauntOpenSeen = -1;
    int _creakPane = -1;
    int[] _openSeq = Array.Empty<int>();

    internal Vec3i LightCell = new();

    float _litRotY = float.NaN;
    volatile EmbeddedMesh[] embeddedMeshes = Array.Empty<EmbeddedMesh>();
    bool embeddedDirty = true;
    volatile EmbeddedEffectsSnapshot embeddedEffects = NoEmbeddedEffects;
    readonly object embeddedParticleLock = new();
    bool embeddedEffectsStale = true;

    volatile FreeProposal freeProposal;
    volatile Dictionary<string, FreeStackData> freeStacks = new();

    const int SnowSteps = 16;

    const int SnowMeltSteps = 3;

    const float SnowMeltAbove = 2f;
    const string GlassKind = "glass";
    const float FrostStartsBelow = -1f;
    const float FullFrostAt = -25f;

    internal float FrostThick = -1f;

    const float BehindShutterThick = 0.6f;

    internal long WetUntilMs;

    const int WetAfterThawMs = 90_000;

    const int FrostVariants = 3;

    const int FrostCheckMs = 10_000;

    int _frostLevel;
    long _frostCheckAt;
    HashSet<string> _glassCodes;
    const float FrostRange = 64f;
    HashSet<string> _overlayCodes;
    HashSet<string> _woodCodes;
    bool _snowOnly;
    bool _glassSettled;

    const long WeatherHandOffMs = 3_000;

    bool? _depthIsX;
    int _glassCodesFor = -1;
    int _frostVariant = -1;
    int _depthFor = -1;
    float _depthAngle = float.NaN;

    internal const int DropFrames = 32;
    internal const int DropFrameMs = 90;

    internal const int DropLevels = 3;
    internal const int DropPatterns = 3;

    const float DropRange = 32f;

    const int LayerCheckMs = 1000;

    const float DropLift = 0.006f;
    const float FrostLift = 0.003f;
    const float BoardLift = 0.004f;
    internal const float FrostCreepPerSecond = 0.25f;
    internal const float SnowCreepPerSecond = 0.35f;

    internal float RainShown;
    internal const float RainBuildPerSecond = 0.08f;
    internal const float RainDryPerSecond = 0.15f;
    internal float RainClock;
    internal const float RainSlowest = 0.5f;
    internal const float RainFastest = 1.25f;
    internal int DampTarget;
    internal float DampShown;
    internal const float DampSoakPerSecond = 0.18f;
    internal const float DampDryPerSecond = 0.053f;
    internal bool DampSheltered;
    internal const float DampShelteredDryPerSecond = 0.5f;
    readonly HashSet<(int, int, int, int, int, int)> _dampSeen = new();
    int _windPanesFor = -1;

    bool _rainSettled;
    internal int FrostTarget;
    internal float FrostShown;
    internal int SnowTarget;
    internal float SnowShown;
    internal int GrimeTarget;
    internal float GrimeShown;
    internal float GrimeThickTarget;
    internal float FrostGrowRate = FrostCreepPerSecond;
    internal float FrostMeltRate = FrostCreepPerSecond;
    bool _grimeSettled;

    internal const float GrimeGrowPerSecond = 0.5f;
    internal const float GrimeClearPerSecond = 0.3f;

    internal float FrostThickTarget;

    internal readonly List<GlassPiece> LayerPieces = new();

    string _layerKey;
    long _layerCheckAt;
    string _layerShape;
    internal AnimatorBase LayerAnimator;

    internal int DropLevel;

    internal float GrimeThick = -1f;

    const float RoomOverlap = 0.015625f;

    internal Vec3i LayerSideNormal = new();

    float _layerAngle = float.NaN;

    internal const float UpperSnowShare = 0.5f;

    volatile Dictionary<string, FloatTuning> floatTunings = new();

    readonly ConcurrentDictionary<string, FloatingItemRenderer> _hovers = new();
    readonly Dictionary<string, string> _hoverKnown = new();
    long _hoverEaseFrom = long.MaxValue;

    public const string LevitatingDisplayAttribute = "udlLevitatingDisplay";
    const double HoverNearBlocks = 18d;
    const double HoverFarBlocks = 22d;

    const int LeftOutRedrawRetryMs = 1000;
    volatile int _leftOutVersion;
    volatile int _leftOutDrawn;
    long _leftOutRetryAt;

    MeshData _animBaseMesh;
    volatile bool _drawerItemsInAnim;
    int _drawerMeshQueued;
    bool _drawerMeshWarned;

    bool _latched;
    string _latchedBy;
    string _latchedByName;
    bool[] _windPanes;
    bool[] _foldsFlat;
    public const string LatchSound = "game:sounds/effect/latch";

    const int CoverReach = 3;
    const int MaxCanopyScan = 48;
    const float WobbleRange = 32f;
    const long SettleMs = 1500L;
    float _wobbleStrength;
    long _wobbleCheckAt;
    readonly Dictionary<int, PaneWobble> _wobbles = new();
    readonly List<PaneWobble> _wobbleFrameList = new();
    float _loopLevel = -1f;
    float _loopStrength = -1f;
    long _paneMovedAtMs = long.MinValue / 2;
    float _wobbleLee = 1f;

    /// <summary>
    /// Also the client tick interval registered in Initialize.
    /// </summary>
    const int FloatStaggerMs = 250;
    int _floatSeq;
    int _floatMsServer;
    int _floatSeqSeen;
    string _floatSlotServer;
    public const string SlamSound = "game:sounds/block/barrelclose";
    public const float SlamBodyPitch = 1.1f;

    bool _haunted;
    bool _slamFast;
    bool _rattle;

    const float SlamSpeedFactor = 5f;
    const float HauntOpenSpeedFactor = 0.35f;

    BlockEntityAnimationUtil animUtil;
    DisplaySoundHandler soundHandler;
    ILoadedSound _creak;

    const float SqueakLeadInSeconds = 0.2f;

    const int SqueakGraceMs = 60;

    bool _fillerCheckQueued;
    /// <summary>
    /// Period of the embedded client mesh refresh registered in Initialize.
    /// </summary>
    const int ItemSizesSweepMs = 500;
    static int itemSizesQueued;

    byte[] _cachedLightHsv;
    bool _removed;

    string _animatorShapeKey;
    long _clientTickListener;
    [ThreadStatic] static CollectibleObject _nowTesselatingObj;
    [ThreadStatic] static Shape _nowTesselatingShape;
    AnimatableRenderer _litRenderer;
    Vec3d _litBase;
    Vec3d _litPos;
    Vec3i _litFor;

    /// <summary>
    /// The factory decodes the slot id to find its surface; when decoding gives null it uses
    /// surface 0, and without the behaviour the category is "shelf".
    /// </summary>
    public BEUniversalDisplay()
    {
        inv = new InventoryInfinite((slotId, invBase) =>
        {
            var id = DisplaySlotId.Decode(slotId);
            string category = SurfaceBehavior?.GetDisplayCategory(id != null ? id.SurfaceIndex : 0) ?? "shelf";
            return new ItemSlotDisplayBags(invBase, category);
        });
    }

    /// <summary>
    /// Runs on both sides; the order matters because later steps read paneStates and the surface
    /// behaviour.
    /// </summary>
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        capi = api as ICoreClientAPI;
        _removed = false;

        int groupCount = SurfaceBehavior?.FrameBoxGroups.Length ?? 0;
        // Loaded pane states may not match the block's current group count; clamping keeps index i
        // in step with FrameBoxGroups[i].
        if (paneStates == null || paneStates.Length != groupCount) ClampPaneStatesToBlock();

        // Subscribed here and removed in Cleanup, so repeated initialize and cleanup cycles never
        // stack handlers.
        inv.OnAcquireTransitionSpeed += OnAcquireTransitionSpeed;

        // Embedded instances return early and skip light, locks, support, auto-close, glass, sound
        // and the animator.
        if (IsEmbedded)
        {
            StartEmbeddedEffects();
            if (Api.Side == EnumAppSide.Server) ScheduleItemFillerCheck();
            if (capi != null)
            {
                LiveClientInstances.Add(this);
                _clientTickListener = RegisterGameTickListener(_ => RefreshEmbeddedMeshes(), ItemSizesSweepMs);
                RefreshEmbeddedMeshes();
            }
            return;
        }

        UpdateLightCache();
        // Light is applied later on the main thread rather than inside Initialize.
        if (capi != null) Api.Event.EnqueueMainThreadTask(ApplyLight, "udl-initial-stored-light");
        if (api.Side == EnumAppSide.Server) AdoptPreExistingLocks();
        AutoBoxesMeasureTurned();

        if (FollowSupport)
        {
            RefreshSupport(false);
            // Support is checked again every second for as long as the block follows support.
            RegisterGameTickListener(_ => RefreshSupport(true), 1000);
        }

        if (api.Side == EnumAppSide.Server) Reach.LegacyTallWindows.Schedule(this);
        if (api.Side == EnumAppSide.Server) LiveServerInstances[this] = 0;
        if (api.Side == EnumAppSide.Server)
        {
            // One second after load, each pane already open gets an auto-close scheduled, so panes
            // left open when saved still close.
            RegisterDelayedCallback(_ =>
            {
                for (int i = 0; i < paneStates.Length; i++)
                    if (paneStates[i]) ScheduleAutoClose(i);
            }, 1000);
        }

        if (capi != null)
        {
            RestoreGlass();
            TakeWeatherHandOff();
            soundHandler = new DisplaySoundHandler(this, capi);
            EnsureAnimatorCurrent();
            UpdateAnimationState();
            _clientTickListener = RegisterGameTickListener(OnClientTick, FloatStaggerMs);
            LiveClientInstances.Add(this);
        }
    }

    /// <summary>
    /// The ghost is always marked stale, but meshes and boxes are rebuilt only when the local
    /// player is within 20 blocks.
    /// </summary>
    public void ApplyTransformEdit()
    {
        PlacementGhostRenderer.MarkStale();
        var playerEntity = capi?.World.Player?.Entity;
        if (playerEntity == null || Pos == null) return;
        if (Pos.DistanceTo(playerEntity.Pos.XYZ) > 20f) return;

        MeshCache.Clear();
        InvalidateBoxes();
        MarkMeshesDirty();
    }

    /// <summary>
    /// Stops once removed or when the block is gone; the update calls that follow run in a fixed
    /// order every tick.
    /// </summary>
    void OnClientTick(float dt)
    {
        if (_removed || capi == null || Block == null) return;
        if (!MaterialsReady) _variantWaitTicks++;

        // A changed block id means the block was swapped, so pane states are fitted to the new
        // block's group count before the animator is checked.
        if (_paneStateBlockId != Block.Id)
        {
            _paneStateBlockId = Block.Id;
            ClampPaneStatesToBlock();
            AutoBoxesMeasureTurned();
        }

        EnsureAnimatorCurrent();
        UpdateAnimationState();
        soundHandler?.Tick();
        UpdateHovers();
        RecheckLeftOutRedraw();
        UpdateFrost();
        UpdateGlassLayer();
        UpdateBorrowedLight();
        UpdateWobble();
    }

    /// <summary>
    /// Pane states are fitted first; then the server syncs fillers and sends the update, and the
    /// client refreshes its animator.
    /// </summary>
    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        ClampPaneStatesToBlock();
        if (Api?.Side == EnumAppSide.Server) SyncFillers();
        if (Api?.Side == EnumAppSide.Server) MarkDirty(true);
        else RefreshAnimator();
    }

    /// <summary>
    /// The embedded path releases held auto boxes on the server and skips weather, glass, guests,
    /// host notice and light.
    /// </summary>
    public override void OnBlockRemoved()
    {
        if (IsEmbedded)
        {
            _removed = true;
            if (Api?.Side == EnumAppSide.Server) AutoBoxes.ReleaseAll(Api.World, Pos, autoHeld);
            Cleanup();
            base.OnBlockRemoved();
            return;
        }

        // Weather is handed off and glass forgotten before _removed is set; the hosts are then
        // told with the current layout.
        LiveServerInstances.TryRemove(this, out _);
        if (Api?.Side == EnumAppSide.Server) AutoBoxes.ReleaseAll(Api.World, Pos, autoHeld);
        HandOffWeather();
        ForgetGlass();
        FreeGuests();
        _removed = true;
        TellHosts(new[] { autoLayout });
        RemoveLight();
        Cleanup();
        base.OnBlockRemoved();
    }

    /// <summary>
    /// Unlike removal, glass is remembered rather than forgotten, and light and auto boxes are left
    /// in place.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        if (IsEmbedded)
        {
            _removed = true;
            Cleanup();
            base.OnBlockUnloaded();
            return;
        }

        LiveServerInstances.TryRemove(this, out _);
        RememberGlass();
        _removed = true;
        TellHosts(new[] { autoLayout });
        Cleanup();
        base.OnBlockUnloaded();
    }

    /// <summary>
    /// Scale and tilt data are stripped from every stack before base.OnBlockBroken runs.
    /// </summary>
    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        _removed = true;
        RemoveLight();
        Cleanup();
        foreach (ItemSlot slot in inv)
        {
            ItemScale.StripIfStacks(slot?.Itemstack);
            ItemTilt.Strip(slot?.Itemstack);
        }
        base.OnBlockBroken(byPlayer);
    }

    /// <summary>
    /// Shared by removal, unload and breaking; the listener id is zeroed and disposals are
    /// null-conditional, so the steps still hold when a handle is already gone.
    /// </summary>
    void Cleanup()
    {
        if (IsEmbedded) StopEmbeddedEffects();
        // Publishing the current cells against an empty set withdraws this block's storage reach.
        PublishStorageReach(_itemCells.Keys, Array.Empty<(int, int, int)>());
        LiveClientInstances.Remove(this);
        ForgetWobbles();
        StopGlassLayer();
        ForgetDrawerModel();
        inv.OnAcquireTransitionSpeed -= OnAcquireTransitionSpeed;

        if (_clientTickListener != 0)
        {
            UnregisterGameTickListener(_clientTickListener);
            _clientTickListener = 0;
        }

        ReleaseAnimTick();
        animUtil?.Dispose();
        animUtil = null;
        soundHandler?.Dispose();
        soundHandler = null;
        blockMesh = null;
        meshesGenerated = false;
        _animatorShapeKey = null;
        _animatorAngleRad = float.NaN;
    }

    /// <summary>
    /// Copies the overlapping prefix into an array sized to the block's groups. For example, 3
    /// states on a 2-group block keep the first two; 1 state on a 3-group block gains two closed
    /// (false) entries. Boxes are then invalidated because they depend on pane states.
    /// </summary>
    public void ClampPaneStatesToBlock()
    {
        int groupCount = SurfaceBehavior?.FrameBoxGroups.Length ?? 0;
        var states = new bool[groupCount];
        if (paneStates != null) Array.Copy(paneStates, states, Math.Min(paneStates.Length, groupCount));
        paneStates = states;
        InvalidateBoxes();
    }

    /// <summary>
    /// Returns null for an empty id, an unknown slot or an empty slot. Emptiness is checked again
    /// after ResolveBlocksOrItems, so callers only get a slot that is still filled afterward.
    /// </summary>
    public ItemSlot SlotById(string slotId)
    {
        if (string.IsNullOrEmpty(slotId) || inv == null) return null;
        if (!inv.SlotsByslotId.TryGetValue(slotId, out var slot) || slot == null || slot.Empty) return null;
        inv.ResolveBlocksOrItems();
        return slot.Empty ? null : slot;
    }

    /// <summary>
    /// Client only; the server has no animator.
    /// </summary>
    public void RefreshAnimator()
    {
        if (capi == null) return;
        EnsureAnimatorCurrent();
        UpdateAnimationState();
    }

    /// <summary>
    /// The animator is rebuilt on the client, while the light cache is recomputed on both sides.
    /// </summary>
    public void RefreshAfterSwap()
    {
        InvalidateBoxes();
        MarkMeshesDirty();
        if (capi != null)
        {
            InitializeAnimator();
            UpdateAnimationState();
        }
        UpdateLightCache();
    }

    /// <summary>
    /// Returns a multiplier on the container's perish rate, so their product is the rate wanted,
    /// and only perishing is affected. A zero perish rate returns 1 to avoid dividing by zero.
    /// </summary>
    float OnAcquireTransitionSpeed(EnumTransitionType type, ItemStack stack, float baseMul)
    {
        if (type != EnumTransitionType.Perish || Api == null) return 1f;

        if (IsWallWindow)
        {
            float perishRate = container.GetPerishRate();
            // Example: a room rate of 1.0 and a bump of 1.2 give 1.2; with a perish rate of 0.8
            // this returns 1.5. A room rate of 2.2 gives 2.64, which is capped at 2.4.
            return perishRate > 0f ? Math.Min(MaxPerishRate, InsideRoomRate() * ShutWindowSunBump()) / perishRate : 1f;
        }

        if (IsEmbedded)
        {
            float perishRate = container.GetPerishRate();
            // Only applies the room rate when some open face leads to open space; otherwise the
            // rate is unchanged.
            return perishRate > 0f && EmbeddedOpenSpace() != null ? InsideRoomRate() / perishRate : 1f;
        }

        if (!HasOpeningPanes) return 1f;

        Room room = container.Room;
        // With RoomSafeOpening on, only a room with an exit vents; otherwise an open sealing pane
        // also vents. An unvented cabinet spoils at half speed, and a null room with the rule on
        // counts as unvented.
        bool vented = ServerRules.RoomSafeOpening
            ? room != null && room.ExitCount > 0
            : IsAnySealingPaneOpen || room != null && room.ExitCount > 0;
        return vented ? 1f : 0.5f;
    }

    float ShutWindowSunBump()
    {
        if (IsAnySealingPaneOpen) return 1f;
        int sunLight = Api.World.BlockAccessor.GetLightLevel(Pos, EnumLightLevelType.OnlySunLight);
        // Sunlight of 11 or less gives 1; each level above adds 0.02, up to 1.2 at 21. Example:
        // level 16 gives 1 + 0.2 × 0.5 = 1.1. An open sealing pane always gives 1.
        return 1f + WindowSunBump * GameMath.Clamp((sunLight - 11) / 10f, 0f, 1f);
    }

    /// <summary>
    /// The stack argument is null because the method ignores it; the product is the effective
    /// perish rate.
    /// </summary>
    float StoredPerishRate() => container.GetPerishRate() * OnAcquireTransitionSpeed(EnumTransitionType.Perish, null, 1f);

    /// <summary>
    /// Narrower than HasOpeningPanes: a group must both seal the room and have an open animation.
    /// </summary>
    bool IsWallWindow => CanOpen && (SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>()).Any(g => g.SealsRoom && !string.IsNullOrEmpty(g.AnimOpen));

    /// <summary>
    /// The cached value is returned for one second after each computation. The container gets its
    /// position as a delegate: the open neighbour (or its own position) when embedded, otherwise
    /// the block opposite the face placed outside.
    /// </summary>
    float InsideRoomRate()
    {
        long now = Api.World.ElapsedMilliseconds;
        if (_insideRate != null && now - _insideRateAt < 1000) return _insideRateValue;

        _insideRate ??= new InsideRoomContainer(Api, () => IsEmbedded ? EmbeddedOpenSpace() ?? Pos.Copy() : Pos.AddCopy(PlacedOutside().Opposite));
        _insideRateValue = _insideRate.RateNow();
        _insideRateAt = now;
        return _insideRateValue;
    }

    /// <summary>
    /// The first face in EmbeddedOpenFaces order that holds nothing, air (id 0) or a block with
    /// Replaceable of 6000 or more wins; null means none is open.
    /// </summary>
    BlockPos EmbeddedOpenSpace()
    {
        var accessor = Api?.World?.BlockAccessor;
        if (accessor == null) return null;
        foreach (var face in EmbeddedOpenFaces)
        {
            var neighbourPos = Pos.AddCopy(face);
            var neighbour = accessor.GetBlock(neighbourPos);
            if (neighbour == null || neighbour.Id == 0 || neighbour.Replaceable >= 6000) return neighbourPos;
        }
        return null;
    }

    bool HasOpeningPanes => CanOpen && (SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>()).Any(g => !string.IsNullOrEmpty(g.AnimOpen));

    /// <summary>
    /// Boxes and meshes are invalidated before light and hovers are refreshed. MarkDirty(true)
    /// comes last so the update sent reflects all of these.
    /// </summary>
    public void OnContentsChanged()
    {
        if (IsEmbedded) RefreshEmbeddedEffects();
        InvalidateBoxes();
        MarkMeshesDirty();
        if (Api != null) RefreshStoredLight();
        PruneFloatTunings();
        UpdateHovers();
        MarkDirty(true);
    }
}
