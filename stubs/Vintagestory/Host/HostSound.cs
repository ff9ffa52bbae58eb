// Stand-in for the game: a client sound (ILoadedSound). Nothing is heard: starting it records it in the host's Sounds
// list; its state (volume, position, disposed) is kept for a run to read.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public partial record SoundRecord(EnumAppSide Side, AssetLocation Location, Vec3d Position, float Volume, float Pitch, float Range);

    public partial class HostLoadedSound : ILoadedSound
    {
        readonly GameHost game;
        public readonly SoundParams Params;
        public bool IsDisposed { get; private set; }
        public float PlaybackPosition { get; set; }
        public float Volume;

        public HostLoadedSound(GameHost game, SoundParams param)
        {
            this.game = game;
            Params = param;
            Volume = param.Volume;
        }

        public void Start()
        {
            var p = Params.Position;
            game.RecordSound(EnumAppSide.Client, Params.Location, p == null ? null : new Vec3d(p.X, p.Y, p.Z), Volume, Params.Pitch, Params.Range);
        }

        public void Stop() { }
        public void SetVolume(float newVolume) => Volume = newVolume;

        public void FadeOutAndStop(float seconds) => Volume = 0;

        public void Dispose() => IsDisposed = true;
    }
}
