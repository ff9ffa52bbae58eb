// Stand-in for the game: one side's mod loader (the ModSystems of the enabled mods, by ExecuteOrder), the class registry,
// the logger, the calendar and land claims of the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public partial class HostModLoader : IModLoader
    {
        readonly HostApiBase api;
        public readonly List<ModSystem> Systems = new();
        readonly Dictionary<string, Mod> mods = new();

        public HostModLoader(HostApiBase api)
        {
            this.api = api;
        }

        // Every non-abstract ModSystem of each mod's assembly (in its namespace when set) that wants this side, in ExecuteOrder.
        internal void CreateSystems()
        {
            var found = new List<ModSystem>();
            foreach (var mod in api.Game.Mods.Where(m => m.Assembly != null))
            {
                foreach (var type in mod.Assembly.GetTypes().Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    if (mod.Namespace != null && !(type.Namespace ?? "").StartsWith(mod.Namespace, StringComparison.Ordinal)) continue;
                    var system = (ModSystem)Activator.CreateInstance(type);
                    if (system.ShouldLoad(api.Side)) found.Add(system);
                }
            }
            Systems.AddRange(found.OrderBy(s => s.ExecuteOrder()));
            api.Logger.Notification("Mod systems: {0}", string.Join(", ", Systems.Select(s => s.GetType().Name)));
        }

        internal void DisposeAll()
        {
            foreach (var s in Systems) s.Dispose();
        }

        public bool IsModEnabled(string modID) => api.Game.Mods.Any(m => m.Id == modID);

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => (T)Systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));

        public Mod GetMod(string modID)
        {
            var mod = api.Game.Mods.FirstOrDefault(m => m.Id == modID);
            if (mod == null) return null;
            // The Mod built here carries only Info.Name, while the game's Mod also fills its id,
            // version, source file and the rest of its mod info.
            if (!mods.TryGetValue(modID, out var m)) mods[modID] = m = new Mod { Info = new ModInfo { Name = mod.Name } };
            return m;
        }
    }

    // Class names to types, as the mods register them (and the game's own, by type name and without its prefix).
    public partial class HostClassRegistry
    {
        public readonly Dictionary<string, Type> Blocks = new(StringComparer.OrdinalIgnoreCase), Items = new(StringComparer.OrdinalIgnoreCase),
            BlockEntities = new(StringComparer.OrdinalIgnoreCase), BlockBehaviors = new(StringComparer.OrdinalIgnoreCase),
            BlockEntityBehaviors = new(StringComparer.OrdinalIgnoreCase), CollectibleBehaviors = new(StringComparer.OrdinalIgnoreCase);

        public Type Find(Dictionary<string, Type> classes, string name) => name != null && classes.TryGetValue(name, out var t) ? t : null;

        internal void AddGameClasses(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && t.Namespace?.StartsWith("Vintagestory.Host") != true))
            {
                if (typeof(Block).IsAssignableFrom(t)) Blocks[t.Name] = t;
                else if (typeof(Item).IsAssignableFrom(t)) Items[t.Name] = t;
                else if (typeof(BlockBehavior).IsAssignableFrom(t)) Add(BlockBehaviors, t, "BlockBehavior");
                else if (typeof(CollectibleBehavior).IsAssignableFrom(t)) Add(CollectibleBehaviors, t, "CollectibleBehavior");
                else if (typeof(BlockEntityBehavior).IsAssignableFrom(t)) Add(BlockEntityBehaviors, t, "BEBehavior");
                else if (typeof(BlockEntity).IsAssignableFrom(t)) Add(BlockEntities, t, "BlockEntity");
            }
        }

        static void Add(Dictionary<string, Type> classes, Type t, string prefix)
        {
            classes[t.Name] = t;
            if (t.Name.StartsWith(prefix) && t.Name.Length > prefix.Length) classes[t.Name.Substring(prefix.Length)] = t;
        }
    }

    public partial class HostLogger : ILogger
    {
        readonly GameHost game;
        readonly EnumAppSide side;

        public HostLogger(GameHost game, EnumAppSide side)
        {
            this.game = game;
            this.side = side;
        }

        void Log(string level, string format, object[] args)
            => game.Record("[" + side + " " + level + "] " + (args == null || args.Length == 0 ? format : string.Format(format, args)));

        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
        public void Debug(string format, params object[] args) => Log("Debug", format, args);
        public void VerboseDebug(string format, params object[] args) => Log("VerboseDebug", format, args);
        public void Audit(string format, params object[] args) => Log("Audit", format, args);
    }

    // Game time runs SpeedOfTime × CalendarSpeedMul times faster than the host's clock, from StartDays.
    public partial class HostCalendar : IGameCalendar
    {
        readonly GameHost game;
        public double StartDays = 0.5;
        public float SpeedOfTime { get; set; } = 60f;
        public float CalendarSpeedMul { get; set; } = 0.5f;

        public HostCalendar(GameHost game)
        {
            this.game = game;
        }

        public double TotalDays => StartDays + game.ElapsedMilliseconds / 1000.0 * SpeedOfTime * CalendarSpeedMul / 86400.0;
        public double TotalHours => TotalDays * 24;
    }

    // A claimed area (corners inclusive) and its owner.
    public partial record HostClaim(BlockPos Min, BlockPos Max, string OwnerUid, LandClaim Claim)
    {
        public bool Contains(BlockPos p) => p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
    }

    public partial class HostLandClaims : ILandClaimAPI
    {
        public readonly List<HostClaim> All = new();

        public HostClaim Add(BlockPos min, BlockPos max, string ownerUid)
        {
            var claim = new HostClaim(min.Copy(), max.Copy(), ownerUid, new LandClaim());
            All.Add(claim);
            return claim;
        }

        public LandClaim[] Get(BlockPos pos) => All.Where(c => c.Contains(pos)).Select(c => c.Claim).ToArray();

        // Use needs the "useblock" privilege, building "build"; inside someone else's claim only an admin ("*") passes.
        public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
        {
            if (player == null) return EnumWorldAccessResponse.Granted;
            if (!player.HasPrivilege(accessFlag == EnumBlockAccessFlags.Use ? "useblock" : "build")) return EnumWorldAccessResponse.NoPrivilege;
            // Only the claim's owner and an admin pass here; the claim's own permission lists are
            // not consulted, unlike the game, which also grants access to the players and groups a
            // claim permits.
            return All.Any(c => c.Contains(pos) && c.OwnerUid != player.PlayerUID) && !player.HasPrivilege("*") ? EnumWorldAccessResponse.LandClaimed : EnumWorldAccessResponse.Granted;
        }

        // As TestAccess; a refusal is shown to the player as an in-game error.
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
        {
            var response = TestAccess(player, pos, accessFlag);
            if (response == EnumWorldAccessResponse.Granted) return true;
            (player as HostPlayer)?.SendIngameError(response == EnumWorldAccessResponse.LandClaimed ? "noprivilege-buildarea" : "noprivilege", "No access: " + response);
            return false;
        }
    }
}
