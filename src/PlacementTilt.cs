/*
 * Holds the tilt a player has queued for their next placement. On the client it lives in the
 * LocalForward and LocalSideways fields, and on the server in a dictionary keyed by player UID.
 * Remember stores reported values, For reads the right one for the side it runs on, and
 * ResetAfterPlacing clears it after a placement. On the server, ResetAfterPlacing also sends a
 * PlacementTiltPacket to that player. Forget and ForgetAll drop entries on disconnect and world
 * stop, and Normalise is the angle rule that ItemTilt.Set also applies.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace UniversalDisplayLib;

/// <summary>
/// The <see cref="ItemTilt"/> currently being held for the next placement. The client keeps its own nudge; the server keeps the last value each
/// player reported, for the placement to bake into the stack it puts down.
/// </summary>
public static class PlacementTilt
{
    /// <summary>How many degrees one nudge moves it.</summary>
    public static int Step => Math.Clamp(UniversalDisplayLibConfig.Current?.TiltStepDegrees ?? 15, 5, 90);

    /// <summary>
    /// Re-centres an angle into (-180°, 180°] and rounds it to two places, so float noise does not read as a lean. A value that is not finite becomes zero.
    /// </summary>
    public static float Normalise(float deg)
    {
        if (!float.IsFinite(deg)) return 0f;
        // Example: -190 becomes 170 and 540 becomes 180, while -179.999 rounds to -180 and is
        // returned as 180, so only the positive end is ever produced.
        var a = (deg % 360f + 360f) % 360f;
        if (a > 180f) a -= 360f;
        a = (float) Math.Round(a, 2);
        return a == -180f ? 180f : a;
    }

    /// <summary>
    /// Keyed by player UID. An absent entry means level, which is why Remember removes zero tilts
    /// instead of storing them.
    /// </summary>
    private static readonly Dictionary<string, (float Forward, float Sideways)> ByPlayer = new ();

    /// <summary>Records the tilt a player reported. Zero on both axes drops the entry.</summary>
    /// <param name="playerUid">The player whose hand this is, since the server holds one value per player</param>
    /// <param name="forward">Degrees forward/back</param>
    /// <param name="sideways">Degrees sideways</param>
    public static void Remember(string playerUid, float forward, float sideways)
    {
        if (playerUid == null) return;
        forward = Normalise(forward);
        sideways = Normalise(sideways);
        if (forward == 0f && sideways == 0f) ByPlayer.Remove(playerUid);
        else ByPlayer[playerUid] = (forward, sideways);
    }

    /// <summary>The tilt the placement about to happen should use. On the client that is the local nudge, and zero for any player other than the local
    /// one; on the server it is what that player last reported, or zero.</summary>
    public static (float Forward, float Sideways) For(ICoreAPI api, IPlayer player)
    {
        if (api is { Side: EnumAppSide.Client })
        {
            // Another player's placement seen on this client gets no tilt; a null player, or a
            // client without a local player yet, gets the local nudge.
            if (player != null && api is ICoreClientAPI { World: { Player: { } localPlayer } } && player.PlayerUID != localPlayer.PlayerUID)
                return (0f, 0f);
            return (LocalForward, LocalSideways);
        }
        // Players who never reported, or whose entry was removed, read as level.
        return player != null && ByPlayer.TryGetValue(player.PlayerUID, out var tilt) ? tilt : (0f, 0f);
    }

    /// <summary>The client-held nudge.</summary>
    public static float LocalForward;
    public static float LocalSideways;

    /// <summary>
    /// Clears the held tilt after a placement. On the client that is the local nudge; on the server it drops the player's stored value and tells
    /// their client to clear its own.
    /// </summary>
    public static void ResetAfterPlacing(ICoreAPI api, IPlayer player)
    {
        if (api is { Side: EnumAppSide.Client })
        {
            LocalForward = 0f;
            LocalSideways = 0f;
        }
        else
        {
            if (player == null) return;
            ByPlayer.Remove(player.PlayerUID);
            // The packet goes out with both fields at their default zero; a null ServerChannel
            // sends nothing.
            if (player is IServerPlayer serverPlayer)
                UniversalDisplayLibMod.ServerChannel?.SendPacket(new PlacementTiltPacket(), serverPlayer);
        }
    }

    /// <summary>Drops a player's stored tilt when they disconnect.</summary>
    public static void Forget(string playerUid) { if (playerUid != null) ByPlayer.Remove(playerUid); }

    /// <summary>Drops every stored tilt, when the world stops.</summary>
    public static void ForgetAll() { ByPlayer.Clear(); }
}

/// <summary>
/// protobuf-net serialises every public field implicitly, since no field carries its own tag here.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PlacementTiltPacket
{
    public float Forward;
    public float Sideways;
}
