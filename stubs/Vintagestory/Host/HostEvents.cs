// Stand-in for the game: one side's events: tick listeners and delayed callbacks on the host's clock, main-thread tasks, the event bus and the server's player events.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public partial class HostEvents : IServerEventAPI, IClientEventAPI
    {
        sealed class Timer
        {
            public Action<float> Handler;
            public int Interval;
            public long Next, Last;
            public bool Once;
        }

        readonly HostApiBase api;
        readonly SortedDictionary<long, Timer> timers = new();
        readonly Queue<(Action Task, string Code)> mainThread = new();
        readonly List<(EventBusListenerDelegate Handler, double Priority, string Filter)> bus = new();
        static long nextId;

        public HostEvents(HostApiBase api)
        {
            this.api = api;
        }

        long Now => api.Game.ElapsedMilliseconds;

        public event PlayerDelegate PlayerNowPlaying;
        public event PlayerDelegate PlayerDisconnect;
        public event Action SaveGameLoaded;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = ++nextId;
            timers[id] = new Timer { Handler = onGameTick, Interval = millisecondInterval, Last = Now, Next = Now + millisecondInterval + initialDelayOffsetMs };
            return id;
        }

        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
        {
            long id = ++nextId;
            timers[id] = new Timer { Handler = onDelayedCallback, Last = Now, Next = Now + millisecondDelay, Once = true };
            return id;
        }

        public void UnregisterGameTickListener(long listenerId) => timers.Remove(listenerId);
        public void UnregisterCallback(long listenerId) => timers.Remove(listenerId);

        public void EnqueueMainThreadTask(Action action, string code) => mainThread.Enqueue((action, code));

        public void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null)
            => bus.Add((OnEvent, priority, filterByEventName));

        // Listeners by priority (highest first) whose filter is this name or none, until one says PreventSubsequent.
        public EnumHandling PushEvent(string eventName, IAttribute data = null)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var (handler, _, filter) in bus.OrderByDescending(l => l.Priority).ToList())
            {
                if (filter != null && filter != eventName) continue;
                handler(eventName, ref handling, data);
                if (handling == EnumHandling.PreventSubsequent) break;
            }
            return handling;
        }

        // Every listener and callback due by now fires once, with the seconds since it last fired.
        internal void Tick()
        {
            foreach (var (id, t) in timers.ToList())
            {
                if (t.Next > Now || !timers.ContainsKey(id)) continue;
                float dt = (Now - t.Last) / 1000f;
                t.Last = Now;
                if (t.Once) timers.Remove(id);
                else t.Next = Math.Max(t.Next + t.Interval, Now);
                t.Handler(dt);
            }
        }

        // Runs the tasks queued so far; true when there were any.
        internal bool RunMainThreadTasks()
        {
            if (mainThread.Count == 0) return false;
            int count = mainThread.Count;
            for (int i = 0; i < count; i++) mainThread.Dequeue().Task();
            return true;
        }

        internal void FireSaveGameLoaded() => SaveGameLoaded?.Invoke();
        internal void FirePlayerNowPlaying(IServerPlayer player) => PlayerNowPlaying?.Invoke(player);
        internal void FirePlayerDisconnect(IServerPlayer player) => PlayerDisconnect?.Invoke(player);
    }
}
