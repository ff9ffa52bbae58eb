// Stand-in for the game's Vintagestory.API.Common.IEventAPI: only what the mod calls.
using System;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public delegate void EventBusListenerDelegate(string eventName, ref EnumHandling handling, IAttribute data);

    public partial interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        void UnregisterGameTickListener(long listenerId);
        void UnregisterCallback(long listenerId);
        void EnqueueMainThreadTask(Action action, string code);
        void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null);
    }
}
