/*
 * Tracks the size a player has asked for before placing. On the client it is one static value,
 * Local. On the server it is a dictionary keyed by player UID. The size limits come from the
 * server's values where they are set, otherwise from the local config, clamped to fixed ranges. A
 * placement reads the request through Pending and then clears it with ResetAfterPlacing. On the
 * server, clearing also sends a packet with Scale 0 to the player. The two packet classes
 * serialise every public field with protobuf-net.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace UniversalDisplayLib;

/// <summary>
/// The size a player asks for before placing: the client's own on the client, each player's as
/// the server tracks it on the server, with the limits and step the size keys use.
/// </summary>
public static class PlacementScale
{
    /// <summary>The server's limits, overriding the local config where set.</summary>
    public static int? ServerMinPercent;

    public static int? ServerMaxPercent;

    /// <summary>
    /// The config percent is clamped to 1 to 50. The default of 5 gives 0.05.
    /// </summary>
    public static float Step =>
        System.Math.Clamp(UniversalDisplayLibConfig.Current?.SizeStepPercent ?? 5, 1, 50) / 100f;

    /// <summary>
    /// A server value is used as sent. The config value is clamped to 10 to 100, and the default 25
    /// gives 0.25.
    /// </summary>
    public static float Min =>
        (ServerMinPercent ?? System.Math.Clamp(UniversalDisplayLibConfig.Current?.SizeMinPercent ?? 25, 10, 100)) /
        100f;

    /// <summary>
    /// The config value is clamped to 100 to 400, and the default 200 gives 2.
    /// </summary>
    public static float Max =>
        (ServerMaxPercent ?? System.Math.Clamp(UniversalDisplayLibConfig.Current?.SizeMaxPercent ?? 200, 100, 400)) /
        100f;

    public static float Clamp(float scale)
    {
        // NaN and infinities become 1. The result is rounded to three places, so 1.23456 gives
        // 1.235, and 0.1 gives 0.25 with the default limits.
        var v = float.IsFinite(scale) ? scale : 1;
        return (float)System.Math.Round(System.Math.Clamp(v, Min, Max), 3);
    }

    /// <summary>
    /// The client's own request, where 0 or less means none.
    /// </summary>
    public static float Local;
    /// <summary>
    /// Server-side requests by player UID, kept until the player places, sends 0 or less, or
    /// ForgetAll runs.
    /// </summary>
    private static readonly Dictionary<string, float> ByPlayer = new();

    /// <summary>Records the size a player has asked for, 0 or less removing it.</summary>
    public static void Remember(string? playerUid, float scale)
    {
        if (playerUid == null) return;
        // NaN fails the > 0 test, so it removes the entry rather than storing it.
        if (scale is > 0) ByPlayer[playerUid] = Clamp(scale);
        else ByPlayer.Remove(playerUid);
    }

    /// <summary>
    /// The size the next placement takes: the local request on the client, the player's
    /// recorded one on the server. Null where nobody asked.
    /// </summary>
    public static float? Pending(ICoreAPI api, IPlayer? player)
    {
        if (api?.Side == EnumAppSide.Client)
        {
            var self = (api as ICoreClientAPI)?.World?.Player;
            // On the client only the local player's request is known, so another player's query
            // gets null.
            return (player == null || self == null || player.PlayerUID == self.PlayerUID) && Local > 0
                ? Clamp(Local)
                : null;
        }

        return player != null && ByPlayer.TryGetValue(player.PlayerUID, out var s) ? s : (float?)null;
    }

    /// <inheritdoc cref="Pending" />
    public static float For(ICoreAPI api, IPlayer? player) => Pending(api, player) ?? 1;

    /// <summary>
    /// Clears a request once a placement has used it, on the server also telling the player's
    /// client to clear its own.
    /// </summary>
    public static void ResetAfterPlacing(ICoreAPI api, IPlayer? player)
    {
        if (api?.Side == EnumAppSide.Client)
        {
            // The client clears its request directly. The server also clears it through the packet
            // sent below.
            Local = 0;
            return;
        }

        if (player == null) return;
        ByPlayer.Remove(player.PlayerUID);
        if (player is IServerPlayer sp)
            UniversalDisplayLibMod.ServerChannel?.SendPacket(new PlacementScalePacket { Scale = 0 }, sp);
    }

    /// <summary>Drops every remembered size.</summary>
    public static void ForgetAll() => ByPlayer.Clear();
}

/// <summary>The size a client asks for, or 0 from the server to clear it.</summary>
[ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
public class PlacementScalePacket
{
    /// <summary>
    /// A size of 0 or less clears the request when handed to Remember.
    /// </summary>
    public float Scale;
}

/// <summary>Asks to resize a stored item, by block position and slot.</summary>
[ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
public class AdjustStoredItemScalePacket
{
    public int X;
    public int Y;
    public int Z;
    /// <summary>
    /// Names the slot inside the display at the block position X, Y, Z.
    /// </summary>
    public string? SlotId;

    /// <summary>Smaller rather than larger.</summary>
    public bool Down;
}
