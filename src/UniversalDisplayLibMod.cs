/*
 * Wires the display add-on into the game on both sides. Start runs everywhere: it loads settings,
 * registers block classes and listens for config-save signals. The server half registers a channel
 * whose handlers remember each player's pending placement turn, height, size and tilt, apply
 * stored-item edits after a reach and claim check, and push the placement rules when a player
 * joins and when a reload changes them. The client half registers hotkeys, resets session state
 * and routes the mouse wheel: HeldAdjust picks an axis from the held keys, a TryWheel method
 * decides whether a placement preview or a stored item is the target, and then either the local
 * pending value changes and is sent, or an edit request goes to the server.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Client;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    /// <summary>
    /// One instance runs per side. The static channels, Mode and lastServerRules are shared by
    /// everything in the process, while ghostRenderer, tuner, floatTuner, modeHud and capi belong
    /// to the client instance and are only set in StartClientSide.
    /// </summary>
    public class UniversalDisplayLibMod : ModSystem
    {
        /// <summary>
        /// Null until the server half registers it; every send goes through ?. and does nothing
        /// while it is null.
        /// </summary>
        public static IServerNetworkChannel ServerChannel;
        /// <summary>
        /// Set in StartClientSide; the wheel and slot-change paths send through ?., so nothing goes
        /// out while it is still null.
        /// </summary>
        public static IClientNetworkChannel ClientChannel;

        /// <summary>
        /// Created only when the PlacementGhost setting is on at client start; Dispose unregisters
        /// and disposes it.
        /// </summary>
        private PlacementGhostRenderer ghostRenderer;
        /// <summary>
        /// The item tuner opened by the udedit chat command; it is closed and dropped in Dispose.
        /// </summary>
        private GuiDialogItemTuner tuner;
        /// <summary>
        /// At most one float tuner exists: a new open request closes the previous dialog before
        /// replacing it.
        /// </summary>
        private GuiDialogFloatTuner floatTuner;

        /// <summary>
        /// Which axis the turn key adjusts, picked with Adjust Mode while the turn key is
        /// held. It starts back on Turn whenever a client session starts.
        /// </summary>
        public enum AdjustMode
        {
            /// <summary>
            /// The ordinal order matters. ModeName indexes ModeLangKeys by it, and the Adjust Mode
            /// handlers cycle by adding or subtracting one modulo ModeLangKeys.Length, so a new
            /// axis needs a matching language key at the same position.
            /// </summary>
            Turn, TiltForward, TiltSideways, Height, Size,
        }

        /// <summary>
        /// The axis the generic turn key currently drives. Only the Adjust Mode hotkeys change it,
        /// and HeldAdjust reads it when the turn key is held.
        /// </summary>
        public static AdjustMode Mode = AdjustMode.Turn;

        /// <summary>
        /// Standalone bindings, each tied to one fixed axis whatever Mode holds. Their order breaks
        /// ties: HeldAdjust only replaces its pick on a strictly larger key count, so on a tie the
        /// earlier entry keeps it.
        /// </summary>
        private static readonly (string Code, AdjustMode Axis)[] OwnAdjustKeys =
        {
            (RotateHotKey, AdjustMode.Turn),
            (SizeHotKey, AdjustMode.Size),
            (HeightHotKey, AdjustMode.Height),
            (TiltForwardHotKey, AdjustMode.TiltForward),
            (TiltSidewaysHotKey, AdjustMode.TiltSideways),
        };

        /// <summary>
        /// Which axis any of our adjust keys is holding — the binding with the most keys wins
        /// when two overlap (see <see cref="KeysIn"/>).
        /// </summary>
        public static AdjustMode? HeldAdjust(ICoreClientAPI capi)
        {
            AdjustMode? found = null;
            // Starts at 0, so any held binding replaces an empty pick; a held binding always has a
            // mapping and so counts at least 1.
            var bestOverlap = 0;

            // The turn key is checked first, so on an equal key count it beats every standalone
            // binding. Example: turn is on Ctrl and Size is on Ctrl+X. With both held, the turn
            // key scores 1 and Size scores 2, so Size wins and the wheel resizes even while Mode
            // is Turn.
            if (HotKeyHeld(capi, TurnHotKey))
            {
                found = Mode;
                bestOverlap = KeysIn(capi, TurnHotKey);
            }

            foreach (var own in OwnAdjustKeys)
            {
                if (!HotKeyHeld(capi, own.Code)) continue;

                var overlap = KeysIn(capi, own.Code);
                // The comparison is strict. With Height on Shift and Turn on Ctrl, holding both
                // gives each a count of 1, and the turn key's pick stands.
                if (overlap > bestOverlap)
                {
                    found = own.Axis;
                    bestOverlap = overlap;
                }
            }

            return found;
        }

        /// <summary>How many keys a binding needs — used to break ties between held keys.</summary>
        private static int KeysIn(ICoreClientAPI capi, string code)
        {
            // A missing api, input, hotkey or mapping counts as zero keys, which can never win in
            // HeldAdjust.
            var mapping = capi?.Input?.GetHotKeyByCode(code)?.CurrentMapping;
            if (mapping == null) return 0;
            // One for the main key, plus one each for a second key, Ctrl, Alt and Shift: Shift+R
            // counts 2 and Ctrl+Shift+R counts 3.
            return 1 + (mapping.SecondKeyCode.HasValue ? 1 : 0)
                   + (mapping.Ctrl ? 1 : 0) + (mapping.Alt ? 1 : 0) + (mapping.Shift ? 1 : 0);
        }

        /// <summary>
        /// Indexed by the AdjustMode ordinal, so its order must follow the enum. Its length also
        /// sets the cycle size for the Adjust Mode keys.
        /// </summary>
        private static readonly string[] ModeLangKeys =
        {
            "adjust-turn", "adjust-tilt-forward", "adjust-tilt-sideways", "adjust-height", "adjust-size",
        };

        /// <summary>Short localised word for an axis, for the hover-text overlays.</summary>
        public static string ModeName(AdjustMode mode)
        {
            // The key is prefixed with the add-on's language domain. The ordinal must be a valid
            // index, which the modulo cycling in the Adjust Mode handlers keeps.
            return Lang.Get("universaldisplaylib:" + ModeLangKeys[(int)mode]);
        }

        /// <summary>
        /// Whether every key of the hotkey's current mapping is held right now.
        /// </summary>
        internal static bool HotKeyHeld(ICoreClientAPI capi, string code)
        {
            // Reads the live keyboard array rather than input events, so it reflects the keys down
            // at this moment. A null api, a missing mapping or missing key state all read as not
            // held.
            var mapping = capi?.Input?.GetHotKeyByCode(code)?.CurrentMapping;
            var keys = capi?.Input?.KeyboardKeyState;
            if (mapping == null || keys == null) return false;

            // Key codes outside the array count as not held instead of indexing past its end.
            bool ks(int key) => key >= 0 && key < keys.Length && keys[key];

            // Only the required keys are checked; extra held keys do not fail the test. So a plain
            // R binding also reads as held while Shift+R is pressed.
            if (!ks(mapping.KeyCode)) return false;
            if (mapping.SecondKeyCode is int second && !ks(second)) return false;
            // Each modifier flag accepts either the left or the right key of its pair.
            if (mapping.Ctrl && !ks((int)GlKeys.ControlLeft) && !ks((int)GlKeys.ControlRight)) return false;
            if (mapping.Alt && !ks((int)GlKeys.AltLeft) && !ks((int)GlKeys.AltRight)) return false;
            if (mapping.Shift && !ks((int)GlKeys.ShiftLeft) && !ks((int)GlKeys.ShiftRight)) return false;

            return true;
        }

        /// <summary>
        /// These codes both register the bindings in StartClientSide and look them up in HotKeyHeld
        /// and KeysIn, so each string has to match in both places.
        /// </summary>
        public const string TurnHotKey = "universaldisplaylib-turn";
        /// <summary>
        /// Cycles Mode forward, but only while the turn key is held; it defaults to R.
        /// </summary>
        public const string AdjustModeHotKey = "universaldisplaylib-adjustmode";

        /// <summary>
        /// Keys for the axes that also have a standalone binding. Scroll only responds
        /// while its own key is held.
        /// </summary>
        public const string RotateHotKey = "universaldisplaylib-rotate";
        /// <summary>
        /// Height defaults to left Shift, Size to left Alt and the two tilts to Y and Z; see the
        /// registrations in StartClientSide.
        /// </summary>
        public const string HeightHotKey = "universaldisplaylib-height";
        public const string SizeHotKey = "universaldisplaylib-size";
        public const string TiltForwardHotKey = "universaldisplaylib-tiltforward";
        public const string TiltSidewaysHotKey = "universaldisplaylib-tiltsideways";
        /// <summary>
        /// Cycles Mode backward. It defaults to Shift+R, which overlaps the forward R binding, so
        /// the forward handler stands aside while this one is held.
        /// </summary>
        public const string AdjustModeBackHotKey = "universaldisplaylib-adjustmodeback";

        /// <summary>
        /// The server rules last pushed to players. A config reload pushes them again only
        /// when one of them actually changed.
        /// </summary>
        private static (float, bool, bool, bool, int, int, bool)? lastServerRules;

        /// <summary>
        /// One channel carries every packet in both directions. The server and client registrations
        /// list the same message types in the same order.
        /// </summary>
        public const string ChannelName = "universaldisplaylib-linkedopen";

        /// <summary>
        /// The attribute name of the extra transform-editor entry, and also the target value that
        /// the get and set event listeners filter on.
        /// </summary>
        private const string TransformTarget = "onUniversalDisplayTransform";

        public override void Start(ICoreAPI api)
        {
            // Runs on both sides before the side-specific starts. The config is therefore loaded
            // before StartServerSide reads it for lastServerRules and before StartClientSide
            // checks PlacementGhost.
            base.Start(api);
            UniversalDisplayLibConfig.Load(api);

            StackSnap.RegisterChannel(api);

            // Start runs once per side, and both sides can share one process, so the IndexOf guard
            // keeps udScale from being appended to the game's ignored stack attributes twice.
            if (Array.IndexOf(GlobalConstants.IgnoredStackAttributes, "udScale") < 0)
                GlobalConstants.IgnoredStackAttributes =
                    GlobalConstants.IgnoredStackAttributes.Append("udScale").ToArray();

            // Supplies extra element names for the materials behaviour to ignore; a block without
            // the display-surfaces behaviour yields null through ?..
            Materials.BlockBehaviorMaterials.ExtraIgnoreElements =
                block => block.GetBehavior<BlockBehaviorDisplaySurfaces>()?.SurfaceElementNames;

            // Config libraries announce a save on the event bus; the file is re-read when one does.
            long pendingReload = 0;
            // pendingReload is captured by this lambda and shared by all three registrations
            // below; a non-zero value is the id of a reload callback that is already queued.
            EventBusListenerDelegate onConfigSaved = (string eventName, ref EnumHandling handling, IAttribute data) =>
            {
                // A client re-reads at once, with no batching and no saver name; only the server
                // batches signals and logs who saved.
                if (api.Side == EnumAppSide.Client)
                {
                    ApplyConfigReload(api, null);
                    return;
                }

                // The save broadcast carries who pressed Save, so the log can name them.
                var uid = (data as ITreeAttribute)?.GetString("player");
                // Falls back to the raw uid when no player with that uid is found. It stays null
                // when the signal carries no player, which leaves the saver suffix out of the log
                // line.
                string savedBy = uid == null ? null : api.World.PlayerByUid(uid)?.PlayerName ?? uid;

                // Several libraries may send the same save signal within one tick, so bursts
                // collapse into one re-read.
                if (pendingReload != 0) api.Event.UnregisterCallback(pendingReload);
                // Example: three listeners fire within one tick. The first queues a callback, and
                // the second and third each cancel the previous one and queue their own. One
                // reload then runs 50 ms after the last signal and names the saver from that last
                // signal.
                pendingReload = api.Event.RegisterCallback(_ =>
                {
                    // Cleared before the reload runs, so the next signal does not try to cancel
                    // this callback after it has already run.
                    pendingReload = 0;
                    ApplyConfigReload(api, savedBy);
                }, 50);
            };
            // Three event names, one per config source, share the same handler and the same
            // batching state.
            api.Event.RegisterEventBusListener(onConfigSaved, 0.5, "imm.universaldisplaylib");
            api.Event.RegisterEventBusListener(onConfigSaved, 0.5, "configkit:universaldisplaylib:config-saved");
            api.Event.RegisterEventBusListener(onConfigSaved, 0.5, "configlib:universaldisplaylib:config-saved");

            api.Logger.Notification("[UniversalDisplayLib] Mod loaded successfully");

            api.Logger.Debug("[UniversalDisplayLib] Config values:");
            api.Logger.Debug("  Animation Speed: {0}", UniversalDisplayLibConfig.Current.AnimationSpeed);

            // Blocks, entities and behaviours are registered by code name. The window-display
            // names map to the same classes as the universal ones, so assets naming either code
            // get the same implementation.
            api.RegisterBlockClass("BlockUniversalDisplay", typeof(BlockUniversalDisplay));
            api.RegisterBlockEntityClass("BEWindowDisplay", typeof(BEUniversalDisplay));
            api.RegisterBlockEntityClass("BEUniversalDisplay", typeof(BEUniversalDisplay));
            api.RegisterBlockBehaviorClass("DisplaySurfaces", typeof(BlockBehaviorDisplaySurfaces));
            api.RegisterBlockClass("UDAutoBoxesFiller", typeof(BlockAutoBoxesFiller));
            api.RegisterBlockEntityClass("UDAutoBoxesFiller", typeof(BEAutoBoxesFiller));
            api.RegisterBlockBehaviorClass("UDAutoBoxes", typeof(BlockBehaviorUDAutoBoxes));
            api.RegisterBlockClass("BlockWindowDisplay", typeof(BlockUniversalDisplay));
            api.RegisterBlockBehaviorClass("WindowSurfaces", typeof(BlockBehaviorDisplaySurfaces));
        }

        /// <summary>
        /// Re-reads the config file. On the server, changed rules are applied, pushed to every
        /// online player and the display blocks rebuilt.
        /// </summary>
        private static void ApplyConfigReload(ICoreAPI api, string savedBy)
        {
            // The rules are captured before the re-read so a change can be detected. A failed
            // Reload returns before anything is logged or sent.
            var before = RulesOf(UniversalDisplayLibConfig.Current);
            if (!UniversalDisplayLibConfig.Reload(api)) return;

            if (api.Side == EnumAppSide.Server)
            {
                var rules = RulesOf(UniversalDisplayLibConfig.Current);
                // Compares element by element against the last pushed rules, or against the
                // pre-reload values when nothing has been pushed yet. Example: raising
                // SizeMaxPercent from 200 to 300 makes the tuples differ, so the new rules are
                // applied, sent and remembered. Re-saving an unchanged file only writes a verbose
                // log line.
                if (rules == lastServerRules.GetValueOrDefault(before))
                {
                    api.Logger.VerboseDebug("[UniversalDisplayLib] Server: config re-read, no server rule changed.");
                    return;
                }

                // Remembered before sending, so the next reload compares against what players now
                // hold.
                lastServerRules = rules;
                var packet = ServerRulesPacket();
                // The server applies the packet to its own limits too, so both sides clamp against
                // the same values.
                ApplyRules(packet);
                foreach (var player in api.World.AllOnlinePlayers)
                {
                    // Sent to each online player in turn; players who join later get the rules
                    // from the PlayerNowPlaying handler.
                    ServerChannel?.SendPacket(packet, player as IServerPlayer);
                }

                // A negative count means nothing was rebuilt, and then no rebuild notice is
                // logged.
                var rebuilt = BlockBehaviorDisplaySurfaces.RebuildAll(api);
                if (rebuilt >= 0)
                {
                    api.Logger.Notification("[UniversalDisplayLib] Placement grid changed; rebuilt {0} block type(s).", rebuilt);
                }
            }

            // On a client this step only logs. The limits set by ApplyRules stay as the last
            // server packet left them.
            var c = UniversalDisplayLibConfig.Current;
            api.Logger.Notification(
                "[UniversalDisplayLib] {0}: settings reloaded{1}. Server rules now: HeightLimitVoxels={2} PrecisePlacement={3} AllowItemOverlap={4} RoomSafeOpening={5} Size={6}-{7}% CoveredWindowsWeather={8}",
                api.Side, savedBy == null ? "" : " (saved by " + savedBy + ")", c.HeightLimitVoxels, c.PrecisePlacement,
                c.AllowItemOverlap, c.RoomSafeOpening, c.SizeMinPercent, c.SizeMaxPercent, c.CoveredWindowsWeather);
        }

        /// <summary>The server rules as one comparable value (see <see cref="ApplyConfigReload"/>).</summary>
        private static (float, bool, bool, bool, int, int, bool) RulesOf(UniversalDisplayLibConfig c)
            => (c.HeightLimitVoxels, c.PrecisePlacement, c.AllowItemOverlap, c.RoomSafeOpening, c.SizeMinPercent, c.SizeMaxPercent, c.CoveredWindowsWeather);

        /// <summary>Writes a server's rules into this side's limits.</summary>
        private static void ApplyRules(PlacementLimitsPacket packet)
        {
            // Incoming values are clamped again on receipt: a height limit of 20 becomes 16, and 0
            // becomes 1.
            PlacementHeight.ServerLimit = Math.Clamp(packet.HeightLimitVoxels, 1f, 16f);
            ServerRules.AllowOverlap = packet.AllowItemOverlap;
            ServerRules.RoomSafe = packet.RoomSafeOpening;
            ServerRules.Precise = packet.PrecisePlacement;
            ServerRules.CoveredWeather = packet.CoveredWindowsWeather;
            // 0 means the server sets no limit.
            PlacementScale.ServerMinPercent = packet.SizeMinPercent <= 0 ? null : Math.Clamp(packet.SizeMinPercent, 10, 100);
            // The minimum is clamped into 10–100 and the maximum into 100–400, so the allowed
            // range always contains 100 percent. A maximum of 50 becomes 100, and one of 500
            // becomes 400.
            PlacementScale.ServerMaxPercent = packet.SizeMaxPercent <= 0 ? null : Math.Clamp(packet.SizeMaxPercent, 100, 400);
            // A local size of 0 means none is pending and is left alone. A pending size is clamped
            // again, so a size chosen under looser rules cannot stay outside the new bounds.
            if (PlacementScale.Local > 0f) PlacementScale.Local = PlacementScale.Clamp(PlacementScale.Local);
        }

        /// <summary>
        /// Built from the server's current config. Without a config it falls back to 8 voxels,
        /// precise placement on, the other flags off and a 25–200 percent size range, all clamped
        /// to the same ranges ApplyRules enforces.
        /// </summary>
        private static PlacementLimitsPacket ServerRulesPacket() => new()
        {
            HeightLimitVoxels = Math.Clamp(UniversalDisplayLibConfig.Current?.HeightLimitVoxels ?? 8f, 1f, 16f),
            AllowItemOverlap = UniversalDisplayLibConfig.Current?.AllowItemOverlap ?? false,
            RoomSafeOpening = UniversalDisplayLibConfig.Current?.RoomSafeOpening ?? false,
            PrecisePlacement = UniversalDisplayLibConfig.Current?.PrecisePlacement ?? true,
            CoveredWindowsWeather = UniversalDisplayLibConfig.Current?.CoveredWindowsWeather ?? false,
            SizeMinPercent = Math.Clamp(UniversalDisplayLibConfig.Current?.SizeMinPercent ?? 25, 10, 100),
            SizeMaxPercent = Math.Clamp(UniversalDisplayLibConfig.Current?.SizeMaxPercent ?? 200, 100, 400),
        };

        /// <summary>
        /// The server's rules travel to each player when they join, rather than trusting each
        /// side's own config file.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            // Static per-player state and caches would otherwise carry over from an earlier world
            // run in the same process, so they are cleared before this server handles any packets.
            PlacementRotation.ForgetAll();
            StackSnap.StartServer(api);
            PlacementHeight.ForgetAll();
            PlacementScale.ForgetAll();
            PlacementTilt.ForgetAll();
            MeasuredItemSizes.ForgetAll();
            WornShapeMesh.ForgetAll();
            BlockBehaviorDisplaySurfaces.ForgetDisplayData();
            BEUniversalDisplay.ForgetServerInstances();
            // Remembered here and pushed only when it changes — see the note on the field.
            lastServerRules = UniversalDisplayLibConfig.Current is { } current ? RulesOf(current) : null;

            // Each joining player gets the current rules once they are playing. ServerChannel is
            // assigned just below, and ?. skips the send while it is null.
            api.Event.PlayerNowPlaying += byPlayer =>
                ServerChannel?.SendPacket(ServerRulesPacket(), byPlayer);

            // This message-type list must stay identical to the client's list in StartClientSide,
            // in the same order.
            ServerChannel =
                api.Network.RegisterChannel(ChannelName)
                    .RegisterMessageType<PlacementRotationPacket>()
                    .RegisterMessageType<RotateStoredItemPacket>()
                    .RegisterMessageType<PlacementHeightPacket>()
                    .RegisterMessageType<AdjustStoredItemHeightPacket>()
                    .RegisterMessageType<PlacementLimitsPacket>()
                    .RegisterMessageType<MeasuredItemSizePacket>()
                    .RegisterMessageType<PlacementScalePacket>()
                    .RegisterMessageType<AdjustStoredItemScalePacket>()
                    .RegisterMessageType<FloatMenuOpenPacket>()
                    .RegisterMessageType<FloatTunePacket>()
                    .RegisterMessageType<WindSoundPacket>()
                    .RegisterMessageType<PlacementTiltPacket>()
                    .RegisterMessageType<AdjustStoredItemTiltPacket>()
                    .SetMessageHandler<PlacementTiltPacket>((player, packet) =>
                        PlacementTilt.Remember(player?.PlayerUID, packet?.Forward ?? 0f, packet?.Sideways ?? 0f))
                    .SetMessageHandler<AdjustStoredItemTiltPacket>((player, packet) =>
                    {
                        // Every stored-item edit handler follows the same order: drop packets
                        // without an id, check MayEditStoredItem against the packet's position,
                        // then apply the edit only if a display entity is there.
                        if (packet?.SlotId == null) return;

                        // The coordinates come from the client, and MayEditStoredItem checks reach
                        // and claims for this position before the entity is touched.
                        var pos = new BlockPos(packet.X, packet.Y, packet.Z);
                        if (!MayEditStoredItem(api, player, pos, packet.SlotId)) return;

                        // When At finds no display entity, the pattern fails and nothing is
                        // edited, with no reply to the client.
                        if (BEUniversalDisplay.At(api.World.BlockAccessor, pos) is { } be)
                            be.AdjustStoredItemTilt(packet.SlotId, packet.Sideways, packet.Down, packet.StepDeg, player);
                    })
                    .SetMessageHandler<MeasuredItemSizePacket>(MeasuredItemSizes.Receive)
                    .SetMessageHandler<FloatTunePacket>((player, packet) =>
                    {
                        // Float tuning is keyed by a spot id rather than a slot id, but it passes
                        // the same edit guard.
                        if (packet?.SpotId == null) return;

                        var pos = new BlockPos(packet.X, packet.Y, packet.Z);
                        if (!MayEditStoredItem(api, player, pos, packet.SpotId)) return;

                        // Reset clears the spot's tuning by passing null; otherwise all nine
                        // packet values are copied into a new FloatTuning.
                        if (BEUniversalDisplay.At(api.World.BlockAccessor, pos) is { } be)
                            be.SetFloatTuning(packet.SpotId, packet.Reset ? null
                                : new FloatTuning(packet.Rise, packet.Tilt, packet.Rot, packet.Spin,
                                    packet.Bob, packet.BobSeconds, packet.TiltForward, packet.OffsetX, packet.OffsetZ));
                    })
                    .SetMessageHandler<PlacementScalePacket>((player, packet) =>
                        PlacementScale.Remember(player?.PlayerUID, packet?.Scale ?? 1f))
                    .SetMessageHandler<AdjustStoredItemScalePacket>((player, packet) =>
                    {
                        if (packet?.SlotId == null) return;

                        var pos = new BlockPos(packet.X, packet.Y, packet.Z);
                        if (!MayEditStoredItem(api, player, pos, packet.SlotId)) return;

                        // The size request carries only a direction; the size of the step is left
                        // to the display entity.
                        if (BEUniversalDisplay.At(api.World.BlockAccessor, pos) is { } be)
                            be.AdjustStoredItemScale(packet.SlotId, packet.Down, player);
                    })
                    .SetMessageHandler<PlacementRotationPacket>((player, packet) =>
                        PlacementRotation.Remember(player?.PlayerUID, packet?.Deg ?? 0, packet?.Pending == true || (packet?.Deg ?? 0) != 0))
                    .SetMessageHandler<PlacementHeightPacket>((player, packet) =>
                        PlacementHeight.Remember(player?.PlayerUID, packet?.Voxels ?? 0f))
                    .SetMessageHandler<AdjustStoredItemHeightPacket>((player, packet) =>
                    {
                        if (packet?.SlotId == null) return;

                        var pos = new BlockPos(packet.X, packet.Y, packet.Z);
                        if (!MayEditStoredItem(api, player, pos, packet.SlotId)) return;

                        if (BEUniversalDisplay.At(api.World.BlockAccessor, pos) is { } be)
                        {
                            // Height requests pass the client's step in voxels along with the
                            // direction.
                            be.AdjustStoredItemHeight(packet.SlotId, packet.Down, packet.StepVoxels, player);
                        }
                    })
                    .SetMessageHandler<RotateStoredItemPacket>((player, packet) =>
                        {
                            if (packet?.SlotId == null) return;

                            var pos = new BlockPos(packet.X, packet.Y, packet.Z);

                            if (!MayEditStoredItem(api, player, pos, packet.SlotId)) return;

                            if (BEUniversalDisplay.At(api.World.BlockAccessor, pos) is { } be)
                            {
                                // Turning a stored item passes the direction as Reverse, plus the
                                // client's step in degrees.
                                be.RotateStoredItem(packet.SlotId, player, packet.Reverse, packet.StepDeg);
                            }
                        }
                    );

            api.Event.PlayerDisconnect += byPlayer =>
            {
                // Clears the leaving player's pending values, which are stored by uid. Rotation
                // and size are reset through Remember with zero, while height and tilt are
                // forgotten. The rotation handler above treats any non-zero angle as pending even
                // without the flag, so an angle of 0 with Pending false is what clears it.
                PlacementRotation.Remember(byPlayer?.PlayerUID, 0, false);
                PlacementHeight.Forget(byPlayer?.PlayerUID);
                PlacementScale.Remember(byPlayer?.PlayerUID, 0f);
                PlacementTilt.Forget(byPlayer?.PlayerUID);
            };
        }

        /// <summary>
        /// Asks a player's client to open the float tuner for one stored item.
        /// </summary>
        public static void OpenFloatMenu(IServerPlayer player, BlockPos pos, string spotId)
        {
            // Nothing is sent when the player, position or spot id is missing. The client opens
            // the tuner only if it finds a display entity at the position.
            if (player == null || pos == null || spotId == null) return;

            ServerChannel?.SendPacket(new FloatMenuOpenPacket { X = pos.X, Y = pos.Y, Z = pos.Z, SpotId = spotId }, player);
        }

        /// <summary>
        /// Whether this player may adjust what is on display at that block — the server-side
        /// guard on every edit a client sends: a sane slot id, the player close by, and use
        /// access under the land claims.
        /// </summary>
        private static bool MayEditStoredItem(ICoreServerAPI api, IServerPlayer player, BlockPos pos, string slotId)
        {
            // Rejects a missing slot id, and ids longer than 128 characters, before any lookup.
            if (slotId == null || slotId.Length > 128) return false;

            // The player must be within 12 blocks of the edited block; a player without an entity
            // is refused.
            if (player?.Entity == null || player.Entity.Pos.AsBlockPos.DistanceTo(pos) > 12f) return false;

            // The last check is land-claim use access at that position.
            return api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.Use);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            // Turn defaults to left Ctrl; its axis is whatever Mode currently holds.
            api.Input.RegisterHotKey(
                TurnHotKey,
                Lang.Get("universaldisplaylib:hotkey-turn"),
                GlKeys.ControlLeft,
                HotkeyType.HelpAndOverlays
            );
            api.Input.RegisterHotKey(
                AdjustModeHotKey,
                Lang.Get("universaldisplaylib:hotkey-adjustmode"),
                GlKeys.R,
                HotkeyType.HelpAndOverlays
            );
            api.Input.SetHotKeyHandler(AdjustModeHotKey, _ =>
            {
                // While the backward binding is held, the step is left to it.
                if (!HotKeyHeld(api, TurnHotKey) || HotKeyHeld(api, AdjustModeBackHotKey)) return false;

                // Steps forward with wrap-around: from Size (4) the next value is (4 + 1) % 5 = 0,
                // which is Turn. The HUD is refreshed at once instead of waiting for the next
                // poll.
                Mode = (AdjustMode)(((int)Mode + 1) % ModeLangKeys.Length);
                modeHud?.Update();
                // Returning true consumes R. Without the turn key held, the handler returns false
                // and leaves R to other bindings.
                return true;
            });
            api.Input.RegisterHotKey(
                AdjustModeBackHotKey,
                Lang.Get("universaldisplaylib:hotkey-adjustmodeback"),
                GlKeys.R,
                HotkeyType.HelpAndOverlays,
                shiftPressed: true
            );
            api.Input.SetHotKeyHandler(AdjustModeBackHotKey, _ =>
            {
                // No stand-aside check is needed here, because the plain-R forward handler already
                // yields while this binding is held.
                if (!HotKeyHeld(api, TurnHotKey)) return false;

                // Adding Length before subtracting keeps the value non-negative: from Turn (0), (0
                // + 5 − 1) % 5 = 4, which is Size.
                Mode = (AdjustMode)(((int)Mode + ModeLangKeys.Length - 1) % ModeLangKeys.Length);
                modeHud?.Update();
                return true;
            });
            // The standalone bindings have no handlers; HeldAdjust reads them directly through
            // HotKeyHeld when the wheel moves.
            api.Input.RegisterHotKey(
                RotateHotKey,
                Lang.Get("universaldisplaylib:hotkey-rotate"),
                GlKeys.L,
                HotkeyType.HelpAndOverlays
            );
            api.Input.RegisterHotKey(
                HeightHotKey,
                Lang.Get("universaldisplaylib:hotkey-height"),
                GlKeys.ShiftLeft,
                HotkeyType.HelpAndOverlays
            );
            api.Input.RegisterHotKey(
                SizeHotKey,
                Lang.Get("universaldisplaylib:hotkey-size"),
                GlKeys.AltLeft,
                HotkeyType.HelpAndOverlays
            );
            api.Input.RegisterHotKey(
                TiltForwardHotKey,
                Lang.Get("universaldisplaylib:hotkey-tiltforward"),
                GlKeys.Y,
                HotkeyType.HelpAndOverlays
            );
            api.Input.RegisterHotKey(
                TiltSidewaysHotKey,
                Lang.Get("universaldisplaylib:hotkey-tiltsideways"),
                GlKeys.Z,
                HotkeyType.HelpAndOverlays
            );
            StackSnap.StartClient(api);

            // The HUD shows only while an adjust key is held and the aim rests on something the
            // wheel would act on.
            modeHud = new AdjustModeHud(api, () =>
                HeldAdjust(api).HasValue && AdjustTargetUnderAim(api));
            // Polled, so the HUD also follows key releases and aim changes.
            modeHudTick = api.Event.RegisterGameTickListener(_ => modeHud?.Update(), 50);

            // The bounds patch is applied here on the client and removed again in Dispose.
            VanillaDisplayBoundsPatch.Apply(api);
            ShapeCacheExitGuard.Apply(api);
            VisibleExtent.Start(api);
            // B toggles a shared flag on the display-surfaces behaviour and shows the new state as
            // an in-game message.
            api.Input.RegisterHotKey("windowdisplaybox",
                Lang.Get("universaldisplaylib:hotkey-outline"), GlKeys.B, HotkeyType.HelpAndOverlays);
            api.Input.SetHotKeyHandler("windowdisplaybox", _ =>
            {
                BlockBehaviorDisplaySurfaces.ForceFootprintBox = !BlockBehaviorDisplaySurfaces.ForceFootprintBox;
                api.TriggerIngameError(this, "windowdisplaybox", Lang.Get(
                    BlockBehaviorDisplaySurfaces.ForceFootprintBox
                        ? "universaldisplaylib:placement-box-on"
                        : "universaldisplaylib:placement-box-off"));
                return true;
            });

            // The ground-toggle key is registered only when some optional display feature is
            // present.
            if (OptionalDisplays.DisplayFeatures.Any(api)) OptionalDisplays.GroundToggle.RegisterHotKey(api);

            // capi is set before the wheel and slot events are subscribed, because both handlers
            // read it. Dispose uses it to tell whether the client hooks need removing.
            capi = api;
            api.Event.MouseWheelMove += OnMouseWheel;
            api.Event.AfterActiveSlotChanged += OnActiveSlotChanged;

            // Session state starts clean on every load and connect.
            PlacementRotation.Local = 0;
            // Static values would otherwise carry a previous session's pending placement, server
            // limits and mode into this one. The server limits start as null until the server's
            // rules packet arrives.
            PlacementRotation.LocalPending = false;
            PlacementHeight.Local = 0f;
            PlacementHeight.ServerLimit = null;
            PlacementScale.ServerMinPercent = null;
            PlacementScale.ServerMaxPercent = null;
            PlacementScale.Local = 0f;
            PlacementTilt.LocalForward = PlacementTilt.LocalSideways = 0f;
            Mode = AdjustMode.Turn;
            ServerRules.Forget();
            BlockBehaviorDisplaySurfaces.ForceFootprintBox = false;
            // The caches of display instances and block lookups start empty for the new session.
            BEUniversalDisplay.LiveClientInstances.Clear();
            BEUniversalDisplay.ForgetBlockLookups();
            DisplaySoundHandler.ResetShared();
            TuningFiles.SizesDirty = false;
            BlockBehaviorDisplaySurfaces.SizeOverrides.Clear();
            BlockBehaviorDisplaySurfaces.ForgetDisplayData();
            MeasuredItemSizes.ForgetAll();
            WornShapeMesh.ForgetAll();
            TuningFiles.ResetSession();
            // The tuning file is ensured before the tuner dialog is created.
            TuningFiles.EnsureFile(api);
            tuner = new GuiDialogItemTuner(api);

            // /udedit opens the item tuner, and the command always reports success.
            api.ChatCommands
                .Create("udedit")
                .WithDescription("Open the Window Display item tuner (box size and transform)")
                .HandleWith(_ =>
                {
                    tuner.TryOpen();
                    return TextCommandResult.Success();
                });

            // Adds a Universal Display entry to the vanilla transform editor.
            RegisterTransformEditor(api);

            // The setting is read once, at client start, so turning the ghost on or off takes
            // effect on the next start.
            if (UniversalDisplayLibConfig.Current?.PlacementGhost == true)
            {
                ghostRenderer = new PlacementGhostRenderer(api);
                api.Event.RegisterRenderer(ghostRenderer, EnumRenderStage.Opaque, "windowdisplayghost");
            }

            // The same message types in the same order as the server's list.
            ClientChannel =
                api.Network.RegisterChannel(ChannelName)
                    .RegisterMessageType<PlacementRotationPacket>()
                    .RegisterMessageType<RotateStoredItemPacket>()
                    .RegisterMessageType<PlacementHeightPacket>()
                    .RegisterMessageType<AdjustStoredItemHeightPacket>()
                    .RegisterMessageType<PlacementLimitsPacket>()
                    .RegisterMessageType<MeasuredItemSizePacket>()
                    .RegisterMessageType<PlacementScalePacket>()
                    .RegisterMessageType<AdjustStoredItemScalePacket>()
                    .RegisterMessageType<FloatMenuOpenPacket>()
                    .RegisterMessageType<FloatTunePacket>()
                    .RegisterMessageType<WindSoundPacket>()
                    .RegisterMessageType<PlacementTiltPacket>()
                    .RegisterMessageType<AdjustStoredItemTiltPacket>()
                    .SetMessageHandler<PlacementTiltPacket>(packet =>
                    {
                        // Tilt sent by the server replaces both local angles after normalising.
                        PlacementTilt.LocalForward = PlacementTilt.Normalise(packet?.Forward ?? 0f);
                        PlacementTilt.LocalSideways = PlacementTilt.Normalise(packet?.Sideways ?? 0f);
                    })
                    .SetMessageHandler<WindSoundPacket>(packet => WindSounds.Play(api, packet))
                    .SetMessageHandler<FloatMenuOpenPacket>(packet =>
                    {
                        if (packet?.SpotId == null) return;

                        // Opening is skipped when no display entity is found at the position by
                        // the time the packet arrives.
                        var be = BEUniversalDisplay.At(api.World.BlockAccessor, new BlockPos(packet.X, packet.Y, packet.Z));
                        if (be == null) return;

                        // Closing the old dialog first keeps a single float tuner open.
                        floatTuner?.TryClose();
                        floatTuner = new GuiDialogFloatTuner(api, be, packet.SpotId);
                        floatTuner.TryOpen();
                    })
                    .SetMessageHandler<PlacementLimitsPacket>(packet =>
                    {
                        if (packet == null) return;

                        // The rules arrive after the blocks were built from this client's own
                        // config, so they are rebuilt under the server's rules.
                        ApplyRules(packet);
                        // The log line names the grid: precise placement means half-voxel steps,
                        // otherwise whole voxels.
                        var rebuilt = BlockBehaviorDisplaySurfaces.RebuildAll(api);
                        if (rebuilt >= 0)
                        {
                            // Says which grid this client now resolves placements and hitboxes on.
                            api.Logger.Notification("[UniversalDisplayLib] Server uses {0} placement; rebuilt {1} block type(s).",
                                packet.PrecisePlacement ? "half-voxel" : "whole-voxel", rebuilt);
                        }
                    })
                    .SetMessageHandler<PlacementRotationPacket>(packet =>
                    {
                        // A packet that names a placed slot tells the ghost renderer that a
                        // placement landed at that block and dimension.
                        if (packet?.PlacedSlot != null)
                            PlacementGhostRenderer.PlacementCommitted(new BlockPos(packet.X, packet.Y, packet.Z, packet.Dimension), packet.PlacedSlot);
                        // The server's echo overrides the client's pending angle and pending flag.
                        PlacementRotation.Local = PlacementRotation.Normalise(packet?.Deg ?? 0);
                        PlacementRotation.LocalPending = packet?.Pending == true;
                    })
                    .SetMessageHandler<PlacementHeightPacket>(packet =>
                        PlacementHeight.Local = PlacementHeight.Clamp(packet?.Voxels ?? 0f))
                    .SetMessageHandler<PlacementScalePacket>(packet =>
                        PlacementScale.Local = (packet?.Scale ?? 0f) > 0f ? PlacementScale.Clamp(packet.Scale) : 0f);
        }

        /// <summary>
        /// Registers the Universal Display transform with the vanilla transform editor and
        /// answers its get and set requests for that transform.
        /// </summary>
        private static void RegisterTransformEditor(ICoreClientAPI api)
        {
            // extraTransforms is a static list on the vanilla dialog, so the entry is added only
            // when absent; a second client start would otherwise list it twice.
            if (!GuiDialogTransformEditor.extraTransforms.Any(x => x.AttributeName == TransformTarget))
            {
                GuiDialogTransformEditor.extraTransforms.Add(new TransformConfig
                {
                    Title = "Universal Display", AttributeName = TransformTarget,
                });
            }

            api.Event.RegisterEventBusListener((string eventName, ref EnumHandling handling, IAttribute data) =>
            {
                // Requests for other targets pass through untouched; only our target is answered,
                // and the handler may change handling.
                if (data is not TreeAttribute tree) return;
                if (tree.GetString("target") != TransformTarget) return;

                BlockBehaviorDisplaySurfaces.HandleGetTransform(api, tree, ref handling);
            }, 0.5, "ongettransform");

            api.Event.RegisterEventBusListener((string eventName, ref EnumHandling handling, IAttribute data) =>
            {
                if (data is not TreeAttribute tree) return;
                if (tree.GetString("target") != TransformTarget) return;

                BlockBehaviorDisplaySurfaces.HandleSetTransform(api, tree);
                // Loops over a copy of the live list, so displays that register or unregister
                // while edits are applied do not break the loop.
                foreach (var display in BEUniversalDisplay.LiveClientInstances.ToArray())
                {
                    display.ApplyTransformEdit();
                }

                // The edit is recorded after every live display has been updated.
                TuningFiles.RecordTransformEdit(api);
            }, 0.5, "onsettransform");
        }

        /// <summary>
        /// Whether the aim is on something the wheel adjusts: a display block, or a
        /// placement preview over a bare block.
        /// </summary>
        internal static bool AdjustTargetUnderAim(ICoreClientAPI api)
        {
            var player = api?.World?.Player;
            if (player == null) return false;

            // Holding chiselling tools turns wheel adjusting off entirely, as the TryWheel methods
            // also do.
            if (BEUniversalDisplay.ChisellingToolsHeld(player.InventoryManager?.ActiveHotbarSlot, player)) return false;

            // WindowSelection maps the raw block selection onto a display selection; null means
            // the aim is on nothing adjustable.
            var sel = BEUniversalDisplay.WindowSelection(api.World.BlockAccessor, player.CurrentBlockSelection);
            if (sel == null) return false;

            var block = api.World.BlockAccessor.GetBlock(sel.Position);
            // A display is recognised either by the block's behaviour or by an entity carrying a
            // surface behaviour. A bare-block ghost is looked for only when neither matches.
            if (block?.GetBehavior<BlockBehaviorDisplaySurfaces>() != null) return true;
            if (BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position)?.SurfaceBehavior != null) return true;
            return AimsAtBareGhost(api, sel, out _);
        }

        /// <summary>
        /// Whether the held item previews a placement through one of the bare-block ghost
        /// sources; hands back that preview's angle.
        /// </summary>
        private static bool AimsAtBareGhost(ICoreClientAPI api, BlockSelection sel, out float angle)
        {
            // The angle stays 0 whenever no preview is found.
            angle = 0f;
            var held = api.World.Player?.Entity?.RightHandItemSlot;
            // Reads the right-hand slot here, while the stored-item branches of the TryWheel
            // methods read the active hotbar slot.
            if (held == null || held.Empty) return false;

            // Sources are tried in order. The first one that yields a showcase and whose ghost
            // lands on it wins and supplies the angle.
            foreach (var source in PlacementGhostRenderer.BareGhostSources)
            {
                if (source(api, held, sel, out var showcase, out var showcaseSel)
                    && WheelTargetsHeldPreview(showcase, showcaseSel, held, out angle)) return true;
            }

            return false;
        }

        /// <summary>
        /// True when the held item's placement ghost lands on the targeted display. Hands back
        /// the ghost's angle relative to the surface it lands on.
        /// </summary>
        internal static bool WheelTargetsHeldPreview(BEUniversalDisplay target, BlockSelection selection, ItemSlot held, out float angle)
        {
            angle = 0f;
            // held?.Empty != false is true both for a null slot and for an empty one.
            if (held?.Empty != false || target?.SurfaceBehavior is not { } behavior
                || !behavior.TryGetGhostOn(target, selection, held, out var ghostId, out _, out var ghostForward, out _))
                return false;

            // The angle is relative to the surface: a ghost facing 135° on a surface facing 90°
            // gives 45°.
            angle = ghostForward - target.SurfaceFacingDeg(behavior.GetSurface(ghostId.SurfaceIndex));
            return true;
        }

        /// <summary>
        /// Held item, wheel: turns the pending placement while a preview is aimed at, and the
        /// stored item otherwise.
        /// </summary>
        private static bool TryWheelRotate(ICoreClientAPI api, bool forward)
        {
            var player = api.World.Player;

            // Each TryWheel method returns false to leave the wheel to the game, and true to
            // consume it, including when it only shows the locked message.
            if (BEUniversalDisplay.ChisellingToolsHeld(player?.InventoryManager?.ActiveHotbarSlot, player))
                return false;

            var sel = BEUniversalDisplay.WindowSelection(api.World.BlockAccessor, player?.CurrentBlockSelection);
            if (sel == null) return false;

            // Outside our blocks, only a bare-block ghost can be turned, and its current angle
            // seeds a new turn chain.
            var targetBlock = api.World.BlockAccessor.GetBlock(sel.Position);
            if (targetBlock?.GetBehavior<BlockBehaviorDisplaySurfaces>() == null
                && BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position)?.SurfaceBehavior == null)
            {
                // Nothing of ours hosts there: only a placement preview over a bare block turns.
                if (!AimsAtBareGhost(api, sel, out var previewAngle)) return false;

                RotatePlacement(api, forward ? 1 : -1, previewAngle);
                return true;
            }

            // Decode reads the selection box id; null means the id names no slot, and the method
            // again falls back to the bare-ghost test.
            var slotId = DisplaySlotId.Decode(sel.SelectionBoxId);

            if (slotId == null)
            {
                if (!AimsAtBareGhost(api, sel, out var ghostAngle)) return false;

                RotatePlacement(api, forward ? 1 : -1, ghostAngle);
                return true;
            }

            // A placed item under the aim is turned only if no ghost of the held item lands there.
            // A landing ghost takes the wheel for the pending placement instead.
            if (slotId.IsPlacedItem)
            {
                var be = BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position);
                var held = player?.InventoryManager?.ActiveHotbarSlot;
                if (WheelTargetsHeldPreview(be, sel, held, out var heldAngle))
                {
                    RotatePlacement(api, forward ? 1 : -1, heldAngle);
                    return true;
                }

                // A locked slot consumes the wheel and shows the locked message without contacting
                // the server.
                if (be?.IsSlotLocked(slotId.Encoded) == true)
                {
                    api.TriggerIngameError(api, "displaylocked", Lang.Get("universaldisplaylib:item-locked"));
                    return true;
                }

                // The server turns the stored item by the client's step, after checking reach and
                // claims.
                ClientChannel?.SendPacket(new RotateStoredItemPacket
                {
                    X = sel.Position.X, Y = sel.Position.Y, Z = sel.Position.Z, SlotId = slotId.Encoded,
                    Reverse = !forward, StepDeg = PlacementRotation.Step,
                });

                return true;
            }

            // Any other slot id turns the pending placement only when the right-hand item's ghost
            // lands on this display.
            var rightHand = player?.Entity?.RightHandItemSlot;
            if (rightHand == null || rightHand.Empty) return false;

            var display = BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position);
            if (!WheelTargetsHeldPreview(display, sel, rightHand, out var surfaceAngle)) return false;

            RotatePlacement(api, forward ? 1 : -1, surfaceAngle);
            return true;
        }

        /// <summary>Shows an adjustment readout; a translation that fails to format shows nothing.</summary>
        private static void SayAdjust(ICoreClientAPI api, string code, string langKey, params object[] args)
        {
            if (api == null) return;

            string text;
            // Lang.Get with arguments formats the translation. A translation whose placeholders do
            // not fit the arguments can throw, and then the readout is skipped instead of breaking
            // the wheel handler.
            try { text = Lang.Get(langKey, args); } catch (Exception) { return; }
            api.TriggerIngameError(api, code, text);
        }

        /// <summary>
        /// Advances the pending placement angle one notch; a fresh chain starts from the
        /// given seed angle.
        /// </summary>
        private static void RotatePlacement(ICoreClientAPI api, int direction, float seed = 0f)
        {
            // A fresh chain, with nothing pending, starts from the rounded seed: a seed of 44.6
            // becomes 45, and one forward notch gives Normalise(45 + Step). While pending, each
            // further notch builds on the current Local and ignores the seed.
            PlacementRotation.Local = PlacementRotation.Normalise(
                (PlacementRotation.LocalPending
                    ? PlacementRotation.Local
                    : (int)Math.Round(seed)) + direction * PlacementRotation.Step);
            // Stays pending until the server echoes otherwise or the active slot changes.
            PlacementRotation.LocalPending = true;

            // The server remembers the angle per player for the next placement.
            ClientChannel?.SendPacket(new PlacementRotationPacket
            {
                Deg = PlacementRotation.Local, Pending = true,
            });

            SayAdjust(api, "windowdisplayrotate", "universaldisplaylib:placement-rotation", PlacementRotation.Local);
        }

        /// <summary>
        /// Steps the pending placement height by one voxel step, clamped, and tells the server.
        /// </summary>
        private static void AdjustPlacementHeight(ICoreClientAPI api, int direction)
        {
            // Clamp keeps the pending height inside the allowed range; from 0, one notch down
            // gives Clamp(−Step).
            PlacementHeight.Local = PlacementHeight.Clamp(PlacementHeight.Local + direction * PlacementHeight.Step);

            ClientChannel?.SendPacket(new PlacementHeightPacket { Voxels = PlacementHeight.Local });

            SayAdjust(api, "windowdisplayheight", "universaldisplaylib:placement-height", PlacementHeight.Local);
        }

        /// <summary>Held item, wheel: placement vertical (Adjust Height), over a ghost or a stored item.</summary>
        private static bool TryWheelHeight(ICoreClientAPI api, bool up)
        {
            var player = api.World.Player;
            if (BEUniversalDisplay.ChisellingToolsHeld(player?.InventoryManager?.ActiveHotbarSlot, player))
                return false;

            var sel = BEUniversalDisplay.WindowSelection(api.World.BlockAccessor, player?.CurrentBlockSelection);
            if (sel == null) return false;

            // Resolves the target the same way TryWheelRotate does, but a bare ghost's angle is
            // not needed here.
            var targetBlock = api.World.BlockAccessor.GetBlock(sel.Position);
            if (targetBlock?.GetBehavior<BlockBehaviorDisplaySurfaces>() == null
                && BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position)?.SurfaceBehavior == null)
            {
                if (!AimsAtBareGhost(api, sel, out _)) return false;

                AdjustPlacementHeight(api, up ? 1 : -1);
                return true;
            }

            var slotId = DisplaySlotId.Decode(sel.SelectionBoxId);
            if (slotId == null)
            {
                if (!AimsAtBareGhost(api, sel, out _)) return false;

                AdjustPlacementHeight(api, up ? 1 : -1);
                return true;
            }

            // A ghost over the aimed item drives the pending placement height; otherwise the
            // stored item itself is edited.
            if (slotId.IsPlacedItem)
            {
                var be = BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position);
                var held = api.World.Player?.InventoryManager?.ActiveHotbarSlot;
                // A ghost landing on the aimed item sends the wheel to the pending height instead
                // of the stored item.
                if (WheelTargetsHeldPreview(be, sel, held, out _))
                {
                    AdjustPlacementHeight(api, up ? 1 : -1);
                    return true;
                }

                if (be?.IsSlotLocked(slotId.Encoded) == true)
                {
                    api.TriggerIngameError(api, "displaylocked", Lang.Get("universaldisplaylib:item-locked"));
                    return true;
                }

                ClientChannel?.SendPacket(new AdjustStoredItemHeightPacket
                {
                    X = sel.Position.X, Y = sel.Position.Y, Z = sel.Position.Z, SlotId = slotId.Encoded,
                    Down = !up, StepVoxels = PlacementHeight.Step,
                });

                return true;
            }

            // Unlike the turn wheel, any non-empty right hand steps the pending height here; no
            // check that the ghost lands is made.
            var rightHand = player?.Entity?.RightHandItemSlot;
            if (rightHand == null || rightHand.Empty) return false;

            AdjustPlacementHeight(api, up ? 1 : -1);
            return true;
        }

        /// <summary>Steps the pending forward or sideways tilt and tells the server.</summary>
        private static void AdjustPlacementTilt(ICoreClientAPI api, int direction, bool sideways)
        {
            // Only the chosen axis moves. The packet still carries both angles, so the server
            // holds the full pending tilt.
            var step = direction * PlacementTilt.Step;
            if (sideways) PlacementTilt.LocalSideways = PlacementTilt.Normalise(PlacementTilt.LocalSideways + step);
            else PlacementTilt.LocalForward = PlacementTilt.Normalise(PlacementTilt.LocalForward + step);

            ClientChannel?.SendPacket(new PlacementTiltPacket
            {
                Forward = PlacementTilt.LocalForward, Sideways = PlacementTilt.LocalSideways,
            });

            // Shows both tilt angles.
            if (api == null) return;
            // Both angles are rounded to whole degrees for the readout.
            api.TriggerIngameError(api, "windowdisplaytilt",
                Lang.Get("universaldisplaylib:placement-tilt", (int)Math.Round(PlacementTilt.LocalForward), (int)Math.Round(PlacementTilt.LocalSideways)));
        }

        /// <summary>
        /// Held item, wheel: placement tilt (Adjust Tilt forward/sideways), over a ghost or a stored item.
        /// </summary>
        private static bool TryWheelTilt(ICoreClientAPI api, bool up, bool sideways)
        {
            var player = api.World.Player;
            if (BEUniversalDisplay.ChisellingToolsHeld(player?.InventoryManager?.ActiveHotbarSlot, player))
                return false;

            var sel = BEUniversalDisplay.WindowSelection(api.World.BlockAccessor, player?.CurrentBlockSelection);
            if (sel == null) return false;

            var targetBlock = api.World.BlockAccessor.GetBlock(sel.Position);
            // The not-ours case and the no-slot-id case share one fallback to the bare-ghost test.
            var decoded = DisplaySlotId.Decode(sel.SelectionBoxId);
            var ours = targetBlock?.GetBehavior<BlockBehaviorDisplaySurfaces>() != null
                || BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position)?.SurfaceBehavior != null;
            if (!ours || decoded == null)
            {
                if (!AimsAtBareGhost(api, sel, out _)) return false;

                AdjustPlacementTilt(api, up ? 1 : -1, sideways);
                return true;
            }

            var slotId = decoded;
            // Same hovered-target switch as the height wheel (see above).
            if (slotId.IsPlacedItem)
            {
                var be = BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position);
                var held = api.World.Player?.InventoryManager?.ActiveHotbarSlot;
                if (WheelTargetsHeldPreview(be, sel, held, out _))
                {
                    AdjustPlacementTilt(api, up ? 1 : -1, sideways);
                    return true;
                }

                if (be?.IsSlotLocked(slotId.Encoded) == true)
                {
                    api.TriggerIngameError(api, "displaylocked", Lang.Get("universaldisplaylib:item-locked"));
                    return true;
                }

                // The request carries the axis, the direction and the client's step in degrees.
                ClientChannel?.SendPacket(new AdjustStoredItemTiltPacket
                {
                    X = sel.Position.X, Y = sel.Position.Y, Z = sel.Position.Z, SlotId = slotId.Encoded,
                    Sideways = sideways, Down = !up, StepDeg = PlacementTilt.Step,
                });

                return true;
            }

            // As with height, a non-empty right hand is enough for other slot ids.
            var rightHand = player?.Entity?.RightHandItemSlot;
            if (rightHand == null || rightHand.Empty) return false;

            AdjustPlacementTilt(api, up ? 1 : -1, sideways);
            return true;
        }

        /// <summary>
        /// Steps the pending placement size, starting from the held item's base size when no
        /// size is set yet, clamped.
        /// </summary>
        private static void AdjustPlacementScale(ICoreClientAPI api, int direction)
        {
            // A Local of 0 means no size is set yet, so stepping starts from the item's base size.
            // A base of 1.0 and one notch up gives Clamp(1.0 + Step).
            var baseSize = PlacementScale.Local > 0f ? PlacementScale.Local
                : ItemScale.BaseSize(api.World.Player, api.World.Player?.Entity?.RightHandItemSlot?.Itemstack);
            PlacementScale.Local = PlacementScale.Clamp(baseSize + direction * PlacementScale.Step);

            ClientChannel?.SendPacket(new PlacementScalePacket { Scale = PlacementScale.Local });

            if (api == null) return;
            // The readout shows a percentage: a Local of 1.25 is shown as 125.
            api.TriggerIngameError(api, "windowdisplayscale", Lang.Get(
                "universaldisplaylib:placement-scale", (int)Math.Round(PlacementScale.Local * 100f)));
        }

        /// <summary>Held item, wheel: placement size (Adjust Size), over a ghost or a stored item.</summary>
        private static bool TryWheelScale(ICoreClientAPI api, bool up)
        {
            var player = api.World.Player;
            if (BEUniversalDisplay.ChisellingToolsHeld(player?.InventoryManager?.ActiveHotbarSlot, player))
                return false;

            var sel = BEUniversalDisplay.WindowSelection(api.World.BlockAccessor, player?.CurrentBlockSelection);
            if (sel == null) return false;

            var targetBlock = api.World.BlockAccessor.GetBlock(sel.Position);
            var decoded = DisplaySlotId.Decode(sel.SelectionBoxId);
            var ours = targetBlock?.GetBehavior<BlockBehaviorDisplaySurfaces>() != null
                || BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position)?.SurfaceBehavior != null;
            if (!ours || decoded == null)
            {
                if (!AimsAtBareGhost(api, sel, out _)) return false;

                AdjustPlacementScale(api, up ? 1 : -1);
                return true;
            }

            var slotId = decoded;
            // Same hovered-target switch as the height and tilt wheels (see above).
            if (slotId.IsPlacedItem)
            {
                var be = BEUniversalDisplay.At(api.World.BlockAccessor, sel.Position);
                var held = api.World.Player?.InventoryManager?.ActiveHotbarSlot;
                if (WheelTargetsHeldPreview(be, sel, held, out _))
                {
                    AdjustPlacementScale(api, up ? 1 : -1);
                    return true;
                }

                if (be?.IsSlotLocked(slotId.Encoded) == true)
                {
                    api.TriggerIngameError(api, "displaylocked", Lang.Get("universaldisplaylib:item-locked"));
                    return true;
                }

                // Unlike the height and tilt requests, the size request carries no step.
                ClientChannel?.SendPacket(new AdjustStoredItemScalePacket
                {
                    X = sel.Position.X, Y = sel.Position.Y, Z = sel.Position.Z, SlotId = slotId.Encoded, Down = !up,
                });

                return true;
            }

            var rightHand = player?.Entity?.RightHandItemSlot;
            if (rightHand == null || rightHand.Empty) return false;

            AdjustPlacementScale(api, up ? 1 : -1);
            return true;
        }

        public override void Dispose()
        {
            // capi is non-null only when the client half ran, so the client hooks are removed only
            // in that case.
            if (capi != null)
            {
                // Unsaved size edits are written to the tuning file before teardown.
                if (TuningFiles.SizesDirty) TuningFiles.Save(capi, false);
                capi.Event.MouseWheelMove -= OnMouseWheel;
                // Zero means no tick listener is registered. The id is reset so a second Dispose
                // does not unregister it again.
                if (modeHudTick != 0) capi.Event.UnregisterGameTickListener(modeHudTick);
                modeHudTick = 0;
                capi.Event.AfterActiveSlotChanged -= OnActiveSlotChanged;
                VisibleExtent.Stop();

                if (ghostRenderer != null)
                {
                    capi.Event.UnregisterRenderer(ghostRenderer, EnumRenderStage.Opaque);
                }

                if (tuner?.IsOpened() == true) tuner.TryClose();
                tuner = null;

                capi = null;
            }

            // The renderer and the HUD are disposed through ?., so on a side that never created
            // them this does nothing.
            ghostRenderer?.Dispose();
            modeHud?.TryClose();
            modeHud?.Dispose();
            modeHud = null;
            ghostRenderer = null;
            VanillaDisplayBoundsPatch.Remove();
            base.Dispose();
        }

        /// <summary>
        /// Shows the held axis; it is null outside a client session.
        /// </summary>
        private AdjustModeHud modeHud;
        /// <summary>
        /// The game-tick listener id for the HUD poll; 0 when none is registered.
        /// </summary>
        private long modeHudTick;
        /// <summary>
        /// The client api, set in StartClientSide and cleared in Dispose; the wheel handler returns
        /// early while it is null.
        /// </summary>
        private ICoreClientAPI capi;

        /// <summary>
        /// Changing the selected slot drops any pending placement rotation, height, size and
        /// tilt, and tells the server.
        /// </summary>
        private void OnActiveSlotChanged(ActiveSlotChangeEventArgs args)
        {
            // Each pending value is reset and sent only when it is set, so switching slots with
            // nothing pending sends no packets. Rotation goes out as 0 with Pending false, which
            // the server stores as not pending.
            if (PlacementRotation.Local != 0 || PlacementRotation.LocalPending)
            {
                PlacementRotation.Local = 0;
                PlacementRotation.LocalPending = false;
                ClientChannel?.SendPacket(new PlacementRotationPacket { Deg = 0 });
            }

            if (PlacementHeight.Local != 0f)
            {
                PlacementHeight.Local = 0f;
                ClientChannel?.SendPacket(new PlacementHeightPacket { Voxels = 0f });
            }

            if (PlacementScale.Local != 0f)
            {
                PlacementScale.Local = 0f;
                ClientChannel?.SendPacket(new PlacementScalePacket { Scale = 0f });
            }

            if (PlacementTilt.LocalForward != 0f || PlacementTilt.LocalSideways != 0f)
            {
                PlacementTilt.LocalForward = PlacementTilt.LocalSideways = 0f;
                ClientChannel?.SendPacket(new PlacementTiltPacket());
            }
        }

        private void OnMouseWheel(MouseWheelEventArgs args)
        {
            // A zero delta or a missing client api does nothing.
            if (args.delta == 0 || capi == null) return;

            var controls = capi.World.Player?.Entity?.Controls;
            // Without a player entity there is no player to adjust for, so the wheel is left
            // alone.
            if (controls == null) return;

            // When no adjust key is held, the wheel is left to the game.
            var held = HeldAdjust(capi);
            if (held == null) return;

            var up = args.delta > 0;
            // Turn, and any axis not listed, goes to the turn wheel; the standalone rotate key
            // also selects Turn.
            var handled = held.Value switch
            {
                AdjustMode.TiltForward => TryWheelTilt(capi, up, false),
                AdjustMode.TiltSideways => TryWheelTilt(capi, up, true),
                AdjustMode.Height => TryWheelHeight(capi, up),
                AdjustMode.Size => TryWheelScale(capi, up),
                _ => TryWheelRotate(capi, up),
            };
            // An unhandled wheel, for example when aiming at a plain block with no ghost, is
            // passed on unchanged.
            if (!handled) return;

            // Consumed, so the wheel does not also reach the game's own wheel handling.
            args.SetHandled(true);
        }
    }
}
