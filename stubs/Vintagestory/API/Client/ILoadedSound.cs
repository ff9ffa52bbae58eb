// Stand-in for the game's Vintagestory.API.Client.ILoadedSound: only what the mod calls.
using System;

namespace Vintagestory.API.Client
{
    public partial interface ILoadedSound : IDisposable
    {
        bool IsDisposed { get; }
        float PlaybackPosition { get; set; }
        void Start();
        void Stop();
        void SetVolume(float newVolume);
        void FadeOutAndStop(float seconds);
    }
}
