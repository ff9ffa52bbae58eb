/*
 * Learns display sizes from item meshes on the client and shares them with the server. Measure
 * builds a key with KeyOf, takes the mesh bounds, converts them to voxels and stores them through
 * Store. Once per key it also queues a MeasuredItemSizePacket and a generation bump on the client
 * main thread. Receive is the server side: it rejects malformed, out-of-range or unknown-item
 * reports, applies the table cap and a per-connection token bucket, then stores and counts the
 * report. Store and the budgets share storeLock, TryGet reads the table on either side, and
 * ForgetAll empties everything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

/// <summary>
/// Item sizes learned from the upright mesh the client already has rather than from any declared table. The client measures and reports them; the
/// server checks and stores what it is told, within per-connection and overall limits.
/// </summary>
public static class MeasuredItemSizes
{
    /// <summary>What has been measured, under the item's key.</summary>
    private static readonly ConcurrentDictionary<string, Size3f> sizes = new ();

    /// <summary>Everything reported, so the same key is not sent again.</summary>
    private static readonly ConcurrentDictionary<string, byte> sent = new ();

    /// <summary>Keys whose stored size is only a stand-in rather than a measurement, so a measurement may still replace it.</summary>
    private static readonly ConcurrentDictionary<string, byte> standIns = new ();

    /// <summary>How many sizes the server keeps at most.</summary>
    private const int MaxServerSizes = 20000;

    /// <summary>
    /// Upper bound on how many sizes any one connection may have added, ever, on top of the per-second rate below.
    /// </summary>
    private const int MaxSizesPerPlayer = 5000;

    /// <summary>
    /// Token bucket per connection: it holds up to 1000 reports and refills at 50 per second of
    /// elapsed time.
    /// </summary>
    private const float ReportBurst = 1000f;
    private const float ReportsPerSecond = 50f;

    /// <summary>
    /// Serialises Store's check-then-write across sizes and standIns, and guards budgets, which is
    /// a plain Dictionary.
    /// </summary>
    private static readonly object storeLock = new ();
    /// <summary>
    /// Keyed by player UID and created on a connection's first report. Only ForgetAll clears it, so
    /// a reconnecting player keeps the same Added count.
    /// </summary>
    private static readonly Dictionary<string, ReportBudget> budgets = new ();

    /// <summary>One connection's standing: how many sizes it has added and how many reports it may still make.</summary>
    private sealed class ReportBudget
    {
        /// <summary>
        /// Sizes this connection has stored; raised by CountReport and never lowered.
        /// </summary>
        public int Added;
        public float Tokens = ReportBurst;
        /// <summary>
        /// Tick count of the last refill; a new budget starts full as of its creation.
        /// </summary>
        public long LastMs = Environment.TickCount64;
    }

    /// <summary>
    /// Drops everything measured, when the world stops, so nothing carries over into the next world.
    /// </summary>
    public static void ForgetAll()
    {
        sizes.Clear();
        sent.Clear();
        standIns.Clear();
        lock (storeLock) { budgets.Clear(); }
    }

    /// <summary>
    /// Identity transform, so MeshBounds reads the mesh in its own coordinates.
    /// </summary>
    private static readonly float[] Identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    /// <summary>Whether this stack is measured at all, or keeps the size it declared.</summary>
    public static bool Applies(ItemSlot slot, string category)
    {
        var collectible = slot?.Itemstack?.Collectible;
        if (collectible == null) return false;
        // A microblock keeps its declared size rather than being measured.
        if (slot.Itemstack.Block is BlockMicroBlock) return false;
        // Slots that OutlineFromSize marks for this category keep their declared size and are
        // never measured or looked up.
        return !BlockBehaviorDisplaySurfaces.OutlineFromSize(slot, category);
    }

    public static bool TryGet(ItemSlot slot, string category, out Size3f size)
    {
        size = null;
        // An empty table returns before Applies runs and before the key string is built.
        if (sizes.IsEmpty || !Applies(slot, category)) return false;
        return KeyOf(slot, category) is { } key && sizes.TryGetValue(key, out size);
    }

    /// <summary>
    /// The one identity both sides use: the item's code, its typed key, its worn look if any, and the display category.
    /// </summary>
    private static string KeyOf(ItemSlot slot, string category)
    {
        var collectible = slot?.Itemstack?.Collectible;
        if (collectible?.Code == null) return null;
        var look = WornShapeMesh.LookKey(slot.Itemstack);
        // Shape is code|typed key|look|category, with the look segment omitted when null and the
        // category defaulting to shelf. NamesRealItem relies on the code sitting before the first
        // bar.
        return collectible.Code + "|" + BlockBehaviorDisplaySurfaces.TypedKeyOf(slot) + (look != null ? "|" + look : "") + "|" + (category ?? "shelf");
    }

    /// <summary>
    /// Measures one upright item mesh, stores it and reports it to the server once per key. A stand-in never replaces anything already stored, and is
    /// reported separately from a measurement of the same key.
    /// </summary>
    public static bool Measure(ICoreClientAPI capi, ItemSlot slot, string category, MeshData mesh, bool standIn = false)
    {
        if (capi == null || mesh?.xyz == null || mesh.VerticesCount == 0 || !Applies(slot, category)) return false;
        var key = KeyOf(slot, category);
        if (key == null) return false;
        // Skips a key already held, unless the held entry is a standIn and this call is a real
        // measurement; a second standIn for any held key is always skipped.
        if (sizes.ContainsKey(key) && (standIn || !standIns.ContainsKey(key))) return false;
        // Example: X bounds 0.25 to 0.75 and top Y 0.5 give width 8 and height 8 voxels. Clean
        // rounds to tenths and clamps into 0.5..48, and anything below y=0 does not add to the
        // height.
        var box = BEUniversalDisplay.MeshBounds(mesh, Identity);
        if (box == null) return false;
        // Width and length across the whole mesh, height up from the block's floor at y=0, all in voxels.
        var size = new Size3f(
            Clean((box.X2 - box.X1) * 16),
            Clean(box.Y2 * 16),
            Clean((box.Z2 - box.Z1) * 16));
        // A false from Store means the key was taken in the meantime, so nothing is reported.
        if (!Store(key, size, standIn)) return false;
        // The standin suffix keeps a later measurement of the same key reportable after its
        // standIn was sent. A key in sent is never sent again until ForgetAll.
        if (sent.TryAdd(standIn ? key + "|standin" : key, 0))
        {
            var packet = new MeasuredItemSizePacket { Key = key, Width = size.Width, Height = size.Height, Length = size.Length, StandIn = standIn };
            // The send and the generation bump run as a queued main-thread task, not inline in
            // this call.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                UniversalDisplayLibMod.ClientChannel?.SendPacket(packet);
                BlockBehaviorDisplaySurfaces.BumpGeneration();
            }, "universaldisplaylib-measuredsize");
        }
        // True means stored, whether or not a packet went out.
        return true;
    }

    /// <summary>A report from a client about one upright item mesh. The key must be of sane length and name an item or block that exists, the size must be
    /// in range, the server's table must have room, and the connection must be within its report budget; a stored measurement is never overwritten.</summary>
    public static void Receive(IServerPlayer player, MeasuredItemSizePacket packet)
    {
        // Cheap shape and range checks come first; the world lookup and MayReport, which spends a
        // token, come later.
        if (packet == null || packet.Key == null || packet.Key.Length > 400) return;
        if (!Sane(packet.Width) || !Sane(packet.Height) || !Sane(packet.Length)) return;
        // At the cap only keys already held pass, so a standIn can still be upgraded without
        // growing the table.
        if (sizes.Count >= MaxServerSizes && !sizes.ContainsKey(packet.Key)) return;
        if (!NamesRealItem(player?.Entity?.World, packet.Key)) return;
        // Same rule as Store, checked before MayReport so a refused overwrite costs no token.
        if (sizes.ContainsKey(packet.Key) && !standIns.ContainsKey(packet.Key)) return;
        if (!MayReport(player?.PlayerUID)) return;
        if (!Store(packet.Key, new Size3f(packet.Width, packet.Height, packet.Length), packet.StandIn)) return;
        // Added rises only after a successful Store.
        CountReport(player?.PlayerUID);
        BlockBehaviorDisplaySurfaces.BumpGeneration();
        BEUniversalDisplay.ItemSizesChanged();
    }

    /// <summary>
    /// Returns true only when sizes changed. Example: a standIn followed by a measurement for one
    /// key returns true both times, while a measurement followed by a standIn returns false the
    /// second time.
    /// </summary>
    private static bool Store(string key, Size3f size, bool standIn)
    {
        lock (storeLock)
        {
            if (standIn)
            {
                // A stand-in never overwrites anything.
                if (!sizes.TryAdd(key, size)) return false;
                standIns[key] = 0;
                return true;
            }
            // A measurement replaces a stand-in, but never another measurement.
            if (standIns.TryRemove(key, out _))
            {
                sizes[key] = size;
                return true;
            }
            return sizes.TryAdd(key, size);
        }
    }

    private static bool MayReport(string playerUid)
    {
        if (playerUid == null) return false;
        lock (storeLock)
        {
            // A first report creates a budget holding the full 1000 tokens.
            if (!budgets.TryGetValue(playerUid, out var budget)) budgets[playerUid] = budget = new ReportBudget();
            // Checked before the bucket is refilled, so a connection that has used its whole allowance is refused outright.
            if (budget.Added >= MaxSizesPerPlayer) return false;
            var now = Environment.TickCount64;
            // Elapsed milliseconds are divided by 1000 and multiplied by 50: 200 ms idle adds 10
            // tokens, and the total is capped at 1000.
            budget.Tokens = Math.Min(ReportBurst, budget.Tokens + (now - budget.LastMs) / 1000f * ReportsPerSecond);
            budget.LastMs = now;
            if (budget.Tokens < 1f) return false;
            budget.Tokens--;
            return true;
        }
    }

    /// <summary>Counted only once a report has actually been stored.</summary>
    private static void CountReport(string playerUid)
    {
        lock (storeLock) { if (playerUid != null && budgets.TryGetValue(playerUid, out var budget)) budget.Added++; }
    }

    /// <summary>Whether a key is well formed and its code names an item or block the world has loaded.</summary>
    private static bool NamesRealItem(IWorldAccessor world, string key)
    {
        if (world == null) return false;
        // Example: a|b fails for lacking a second bar, |b|c fails for an empty code, a|b| fails
        // for the trailing bar, and a|b|c passes with code a.
        var split = key.IndexOf('|');
        if (split <= 0 || key.IndexOf('|', split + 1) < 0 || key.EndsWith("|", StringComparison.Ordinal)) return false;
        var code = new AssetLocation(key[..split]);
        // The code must resolve to an item or block in the reporting player's world; a player with
        // no entity is refused.
        return world.GetItem(code) != null || world.GetBlock(code) != null;
    }

    /// <summary>
    /// Rounds to a tenth of a voxel, then clamps: 0.04 becomes 0.5 and 60 becomes 48.
    /// </summary>
    private static float Clean(float voxels) => Math.Clamp(MathF.Round(voxels * 10) / 10f, 0.5f, 48f);
    /// <summary>
    /// Uses the same 0.5..48 range as Clean, so every client-cleaned size passes. NaN fails the
    /// explicit check and infinities fail the range.
    /// </summary>
    private static bool Sane(float v) => !float.IsNaN(v) && v >= 0.5f && v <= 48f;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MeasuredItemSizePacket
{
    /// <summary>The item key the size was measured for, in the form the size lookups build, so both sides agree on which item is meant.</summary>
    public string Key;
    /// <summary>
    /// Voxels, as produced by Clean.
    /// </summary>
    public float Width;
    public float Height;
    public float Length;
    /// <summary>Whether this is a stand-in rather than a measurement, so a real measurement can replace it.</summary>
    public bool StandIn;
}

/// <summary>
/// Carries a block position, a slot id, an axis flag, a Down flag and a step in degrees; all public
/// fields are serialised implicitly.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class AdjustStoredItemTiltPacket
{
    public int X, Y, Z;
    public string SlotId;
    public bool Sideways;
    public bool Down;
    public int StepDeg;
}
