/*
 * Defines the protobuf messages for turning, raising and tuning display items, and the static
 * per-player state the placement code reads. ServerRules and PlacementHeight.Limit prefer a
 * server-sent value, then the local config, then a fixed default. PlacementHeight and
 * PlacementRotation keep one value per player UID on the server and a single Local value on the
 * client. Remember writes that state, For reads it, and ResetAfterPlacing clears it and, on the
 * server, sends the player a zeroed packet. FacingPlayer and ForSurface work out a quarter-turn
 * angle so that an item's front points toward the player.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace UniversalDisplayLib;


/// <summary>
/// On reset the server sends this with Deg 0 and Pending left at its default of false, so the
/// client treats it as a clear.
/// </summary>
[ProtoContract]
public class PlacementRotationPacket
{
    /// <summary>
    /// The server keeps turns normalised to 0..359 through Remember, and ResetAfterPlacing always
    /// sends 0 here.
    /// </summary>
    [ProtoMember(1)] public int Deg;



    /// <summary>
    /// X, Y and Z hold the block where the item was placed, or 0 when ResetAfterPlacing had no
    /// position.
    /// </summary>
    [ProtoMember(2)] public int X;


    [ProtoMember(3)] public int Y;


    [ProtoMember(4)] public int Z;


    /// <summary>
    /// Filled from placedAt.dimension, and 0 when no position is given.
    /// </summary>
    [ProtoMember(5)] public int Dimension;


    /// <summary>
    /// Slot that accepted the item; it is null when the two-argument ResetAfterPlacing overload is
    /// used.
    /// </summary>
    [ProtoMember(6)] public string PlacedSlot;







    /// <summary>
    /// Whether the server should still store the rotation for the player.
    /// False is a pure clear.
    /// </summary>
    [ProtoMember(7)] public bool Pending;
}

/// <summary>
/// Rotate a posed item in place without taking it off the post.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RotateStoredItemPacket
{
    /// <summary>
    /// Block coordinates of the display that holds the posed item.
    /// </summary>
    public int X, Y, Z;
    public string SlotId;
    public bool Reverse;
    /// <summary>
    /// Amount of rotation applied in degrees.
    /// </summary>
    public float StepDeg;
}

/// <summary>
/// Open a player's floating-parts controls on the server.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class FloatMenuOpenPacket
{
    public int X, Y, Z;
    public string SpotId;
}

/// <summary>
/// Store or clear floating-parts settings. <see cref="Reset"/> clears the
/// persisted override before the other fields are applied.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class FloatTunePacket
{
    public int X, Y, Z;
    public string SpotId;
    public float Rise, Tilt, Rot, Spin, Bob, BobSeconds, TiltForward, OffsetX, OffsetZ;
    public bool Reset;
}

/// <summary>
/// Height in voxels; ResetAfterPlacing sends 0 to return the player to resting height.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PlacementHeightPacket
{
    public float Voxels;
}

/// <summary>Adjust one posed item's saved height by the client's height step.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class AdjustStoredItemHeightPacket
{
    /// <summary>
    /// Block coordinates of the display, plus the slot whose saved height changes.
    /// </summary>
    public int X, Y, Z;
    public string SlotId;
    public bool Down;
    public float StepVoxels;
}


/// <summary>
/// Field names match the rule properties in ServerRules and the height limit in PlacementHeight.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PlacementLimitsPacket
{
    public float HeightLimitVoxels;
    public bool AllowItemOverlap;
    public bool RoomSafeOpening;
    public bool CoveredWindowsWeather;
    public bool PrecisePlacement;




    public int SizeMinPercent;




    public int SizeMaxPercent;
}

/// <summary>
/// Each rule reads the server override first, then the local config, then a default; without a
/// config every rule is false except PrecisePlacementOn, which is true.
/// </summary>
public static class ServerRules
{







    /// <summary>
    /// Null means no server value is held, so the config decides; Forget returns all four fields to
    /// null.
    /// </summary>
    public static bool? AllowOverlap;

    /// <summary>Picture rule currently in effect; see <see cref="AllowOverlap"/>.</summary>
    public static bool? RoomSafe;

    /// <summary>Floating-item precision rule; see <see cref="AllowOverlap"/>.</summary>
    public static bool? Precise;

    /// <summary>Show sealed-glass weather shader to cameras outside.</summary>
    public static bool? CoveredWeather;

    /// <summary>
    /// Example: with AllowOverlap null and no config loaded, the result is false.
    /// </summary>
    public static bool ItemOverlapAllowed =>
        AllowOverlap ?? UniversalDisplayLibConfig.Current?.AllowItemOverlap ?? false;

    public static bool RoomSafeOpening =>
        RoomSafe ?? UniversalDisplayLibConfig.Current?.RoomSafeOpening ?? false;

    public static bool CoveredWindowsWeather =>
        CoveredWeather ?? UniversalDisplayLibConfig.Current?.CoveredWindowsWeather ?? false;

    /// <summary>
    /// Precise placement is the only rule that defaults to on.
    /// </summary>
    public static bool PrecisePlacementOn =>
        Precise ?? UniversalDisplayLibConfig.Current?.PrecisePlacement ?? true;

    /// <summary>
    /// Clears every override so the properties fall back to the local config.
    /// </summary>
    public static void Forget()
    {
        AllowOverlap = null;
        RoomSafe = null;
        Precise = null;
        CoveredWeather = null;
    }
}






/// <summary>
/// How high above its pedestal a posed item floats while you're holding it.
/// </summary>
public static class PlacementHeight
{







    /// <summary>
    /// When set, this replaces the config limit in Limit and skips the 1..16 clamp applied to the
    /// config value.
    /// </summary>
    public static float? ServerLimit;

    /// <summary>Last-used height in single-player; there's no wire to carry it.</summary>
    public static float Local;

    /// <summary>
    /// The config step defaults to 0.25 and is kept between 0.05 and 4 voxels.
    /// </summary>
    public static float Step =>
        Math.Clamp(UniversalDisplayLibConfig.Current?.HeightStepVoxels ?? 0.25f, 0.05f, 4f);

    /// <summary>
    /// The config value defaults to 8 and is clamped to 1..16.
    /// </summary>
    public static float Limit => ServerLimit ??
        Math.Clamp(UniversalDisplayLibConfig.Current?.HeightLimitVoxels ?? 8f, 1f, 16f);

    /// <summary>
    /// NaN and infinities become 0, then the value is bounded to ±Limit and rounded to three
    /// decimals. With Limit 8, 9.5 becomes 8 and 1.23456 becomes 1.235.
    /// </summary>
    public static float Clamp(float voxels)
    {
        float v = float.IsFinite(voxels) ? voxels : 0f;
        return (float)Math.Round(Math.Clamp(v, -Limit, Limit), 3);
    }

    /// <summary>
    /// A null UID is ignored, and stored values are always already clamped.
    /// </summary>
    public static void Remember(string playerUid, float voxels)
    {
        if (playerUid != null) ByPlayer[playerUid] = Clamp(voxels);
    }

    /// <summary>Back to resting height once the display is left.</summary>
    public static void ResetAfterPlacing(ICoreAPI api, IPlayer player)
    {
        // The client only resets its own Local value and sends nothing.
        if (api?.Side == EnumAppSide.Client) { Local = 0; return; }
        if (player == null) return;
        // The server drops the stored height and then tells that player's client to go to 0; if
        // ServerChannel is null, nothing is sent.
        ByPlayer.Remove(player.PlayerUID);
        if (player is IServerPlayer serverPlayer)
            UniversalDisplayLibMod.ServerChannel
                ?.SendPacket(new PlacementHeightPacket { Voxels = 0f }, serverPlayer);
    }

    /// <summary>
    /// The client returns its clamped Local value; on the server an unknown or null player reads as
    /// 0.
    /// </summary>
    public static float For(ICoreAPI api, IPlayer player)
    {
        if (api?.Side == EnumAppSide.Client) return Clamp(Local);
        return player != null && ByPlayer.TryGetValue(player.PlayerUID, out float v) ? v : 0f;
    }

    public static void ForgetAll() => ByPlayer.Clear();
    public static void Forget(string playerUid) { if (playerUid != null) ByPlayer.Remove(playerUid); }

    /// <summary>
    /// Keyed by PlayerUID.
    /// </summary>
    private static readonly Dictionary<string, float> ByPlayer = new Dictionary<string, float>();
}

/// <summary>
/// How a piece of floating furniture is turned for its user before it is
/// placed. Turned over its own support point it stays put, so the turn has to
/// be remembered beforehand rather than measured later.
/// </summary>
public static class PlacementRotation
{
    /// <summary>Last-used turn; single-player Has nothing else to read from.</summary>
    public static int Local;

    /// <summary>
    /// Single-player alternative to the server packet: the client keeps the
    /// pending value so its first item render uses the chosen angle.
    /// </summary>
    public static bool LocalPending;

    /// <summary>
    /// The config step defaults to 15 and is clamped to 5..90 degrees.
    /// </summary>
    public static int Step =>
        Math.Clamp(UniversalDisplayLibConfig.Current?.RotationStepDegrees ?? 15, 5, 90);

    /// <summary>
    /// C# % keeps the sign of the input, so 360 is added before a second modulo. For example, -90
    /// becomes 270 and 450 becomes 90.
    /// </summary>
    public static int Normalise(int deg) => ((deg % 360) + 360) % 360;

    public static void Remember(string playerUid, int deg, bool pending = true)
    {
        if (playerUid == null) return;
        // Passing pending false removes the player's entry, so HasPending turns false.
        if (pending) ByPlayer[playerUid] = Normalise(deg); else ByPlayer.Remove(playerUid);
    }

    /// <summary>
    /// Back to resting position once the display is left, so a rotated item
    /// doesn't carry its turn over to the next one.
    /// </summary>
    public static void ResetAfterPlacing(ICoreAPI api, IPlayer player)
        => ResetAfterPlacing(api, player, null, null);

    public static void ResetAfterPlacing(ICoreAPI api, IPlayer player, BlockPos placedAt, string placedSlot)
    {
        if (api?.Side == EnumAppSide.Client)
        {
            // A ghost may only be cleared once a display has actually accepted
            // the item. Doing it when the item *starts* to be turned loses it
            // if that first turn is later abandoned.
            PlacementGhostRenderer.PlacementCommitted(placedAt, placedSlot);
            Local = 0;
            LocalPending = false;
            return;
        }
        // Server path: the stored turn is removed and the client gets Deg 0 together with where
        // and in which slot the item landed.
        if (player == null) return;
        ByPlayer.Remove(player.PlayerUID);
        if (player is IServerPlayer serverPlayer)
            UniversalDisplayLibMod.ServerChannel?.SendPacket(new PlacementRotationPacket
            {
                Deg = 0,
                X = placedAt?.X ?? 0,
                Y = placedAt?.Y ?? 0,
                Z = placedAt?.Z ?? 0,
                Dimension = placedAt?.dimension ?? 0,
                PlacedSlot = placedSlot
            }, serverPlayer);
    }

    /// <summary>Whether this player has an un-placed turn to remember.</summary>
    public static bool HasPending(ICoreAPI api, IPlayer player)
        => api?.Side == EnumAppSide.Client ? LocalPending || Local != 0
            : player != null && ByPlayer.ContainsKey(player.PlayerUID);

    /// <summary>
    /// The client normalises Local, while the server returns the stored turn or 0.
    /// </summary>
    public static int For(ICoreAPI api, IPlayer player)
    {
        if (api?.Side == EnumAppSide.Client) return Normalise(Local);
        return player != null && ByPlayer.TryGetValue(player.PlayerUID, out int v) ? v : 0;
    }

    public static void ForgetAll() => ByPlayer.Clear();

    /// <summary>
    /// Turn a player last saw from (<paramref name="dx"/>,
    /// <paramref name="dz"/>) in block space, before that angle is stored. The
    /// final rotation is the player angle, minus the host block's angle,
    /// minus the current support's angle.
    /// End result: item front references the player direction regardless of furnishing placement rotation.
    /// Snapped to quarter turns.
    /// </summary>
    public static int FacingPlayer(double dx, double dz, float hostDegrees, float surfaceDegrees)
    {
        // Render vertices put item/model +Z at item.Y + 180 where north is -Z,
        // so compare look and +Z on the same clockwise-from-north scale.
        double look = Math.Round(Math.Atan2(dx, dz) * 180 / Math.PI / 90) * 90;
        // Example: dx -1, dz -1 gives an Atan2 of -135°, and -1.5 rounds to even -2, so look is
        // -180; with host and surface both 0, the result is Normalise(-180), which is 180.
        return Normalise((int)Math.Round(look - hostDegrees - surfaceDegrees));
    }

    /// <summary>Turn for the surface the player is looking at.</summary>
    public static int ForSurface(ICoreAPI api, IPlayer player, BEUniversalDisplay display, DisplaySurface surface)
    {
        // Falls back to the client's own player when none is passed.
        player ??= (api as ICoreClientAPI)?.World.Player;
        // A turn the player has already chosen beats the computed facing.
        if (HasPending(api, player)) return For(api, player);
        // Missing position, display or surface gives 0.
        if (player?.Entity?.Pos == null || display?.Pos == null || surface == null) return 0;
        // The display's mesh angle in degrees plus the shape's own rotateY.
        float hostDeg = display.MeshAngleRad * GameMath.RAD2DEG
            + (display.Block?.Shape?.rotateY ?? 0f);
        if (surface.IsPosed)
        {
            // Only the front outward row keeps the player-facing turn; other
            // rows take the reverse of the support's facing.
            float supportDegrees = display.SurfaceFacingDeg(surface);
            var (supportRow, supportSlot) = display.OutwardOf(surface);
            // For any row other than 1 the result is the negated support facing; a support at 90
            // gives 270.
            if (supportRow != 1) return Normalise((int)Math.Round(-supportDegrees));
            if (supportSlot < 0)
            {
                double lookAtSurface = Math.Round(Math.Atan2(
                    player.Entity.Pos.X - display.Pos.X - .5,
                    player.Entity.Pos.Z - display.Pos.Z - .5) * 180 / Math.PI / 90) * 90;
                // Front row with no support slot: the look angle relative to the host is reversed.
                // With look 0, host 0 and support 0 the result is 180.
                return Normalise((int)Math.Round(180 - (lookAtSurface - hostDeg) - supportDegrees));
            }
        }
        // The offsets are measured from the block centre, hence the .5.
        return FacingPlayer(
            player.Entity.Pos.X - display.Pos.X - .5,
            player.Entity.Pos.Z - display.Pos.Z - .5,
            hostDeg, display.SurfaceFacingDeg(surface));
    }

    private static readonly Dictionary<string, int> ByPlayer = new Dictionary<string, int>();
}
