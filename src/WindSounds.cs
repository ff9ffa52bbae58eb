/*
 * Plays client-side wind sounds at displays: a packet gives a block position, kind, wind strength
 * and seed, and Play turns it into a wood creak or a chain of rattle strikes. The seed drives
 * every random choice, so the same packet gives the same sounds. MayPlay gates each sound by the
 * player's distance and a per-second cap shared by all wind sounds, and PlayAtWindow adds gain
 * near the player. Volume scales with the kind's config setting and with wind strength.
 */
using ProtoBuf;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace UniversalDisplayLib
{
    // One strong-wind sound.
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class WindSoundPacket
    {
        public int X, Y, Z;        // block position
        public int Kind;           // WindSounds.Creak / Rattle
        public float Strength;     // 0..1, how windy it is
        public int Seed;           // seeds the sound's random choices
    }

    public static class WindSounds
    {
        /// <summary>
        /// Values for WindSoundPacket.Kind; any kind other than Rattle plays as a creak.
        /// </summary>
        public const int Creak = 0, Rattle = 1;
        /// <summary>
        /// Hearing ranges in blocks, used both for the distance gate and as the sound's own range.
        /// </summary>
        public const float CreakRange = 16f, RattleRange = 12f;
        const float CreakVolume = 0.5f, RattleVolume = 0.3f;
        const float RattleLouderInStorm = 0.5f, RattleRingShare = 0.15f;
        /// <summary>
        /// Sounds allowed per wall-clock second across all displays.
        /// </summary>
        const int MaxPerSecond = 6, MaxPerSecondInGust = 8;
        // set per client in the wind ticker; every wind sound reads it
        public static float GustNow;
        /// <summary>
        /// Extra gain fraction at full strength; a creak at strength 1 plays 1.4 times as loud.
        /// </summary>
        public const float StormLouder = 0.4f;
        const float NearBlocks = 4f, NearLouder = 0.35f, HeadFull = 2f;
        // the wall-clock second being counted and the sounds played in it
        static long second;
        /// <summary>
        /// Reset whenever the second changes; shared by every display.
        /// </summary>
        static int playedThisSecond;

        // in range of the player and under the per-second cap, which is higher
        // in a gust
        public static bool MayPlay(ICoreClientAPI capi, double x, double y, double z, float range)
        {
            EntityPos pos = capi?.World?.Player?.Entity?.Pos;
            // Compares squared distances; a creak 17 blocks away fails because 289 > 256.
            if (pos == null || pos.SquareDistanceTo(x, y, z) > range * range) return false;
            long s = Environment.TickCount64 / 1000;
            if (s != second) { second = s; playedThisSecond = 0; }
            // The cap is 8 while GustNow is above 0.5 and 6 otherwise; only sounds that pass are
            // counted.
            if (playedThisSecond >= (GustNow > 0.5f ? MaxPerSecondInGust : MaxPerSecond)) return false;
            playedThisSecond++;
            return true;
        }

        // 1 within HeadFull blocks of the player, fading with distance to 0 at
        // the given range
        public static float HeadFade(ICoreClientAPI capi, double x, double y, double z, float range)
        {
            EntityPos pos = capi?.World?.Player?.Entity?.Pos;
            if (pos == null) return 0f;
            double d = Math.Sqrt(pos.SquareDistanceTo(x, y, z));
            if (d <= HeadFull) return 1f;
            // Math.Max keeps the divisor positive when range is at most HeadFull; for range 12 at
            // 7 blocks, f = 1 − 5/10 = 0.5, returned as 0.5^1.5 ≈ 0.35.
            double f = 1 - (d - HeadFull) / Math.Max(0.1, range - HeadFull);
            return f <= 0 ? 0f : (float)Math.Pow(f, 1.5);
        }

        // plays at the position, a little louder when the player is near it
        public static void PlayAtWindow(ICoreClientAPI capi, AssetLocation sound, double x, double y, double z,
            float pitch, float range, float volume)
            => capi.World.PlaySoundAt(sound, x, y, z, null, pitch, range, volume * NearBoost(capi, x, y, z));

        // up to NearLouder extra gain close to the source, fading out over the
        // three blocks before NearBlocks
        public static float NearBoost(ICoreClientAPI capi, double x, double y, double z)
        {
            EntityPos pos = capi?.World?.Player?.Entity?.Pos;
            if (pos == null) return 1f;
            double d = Math.Sqrt(pos.SquareDistanceTo(x, y, z));
            // At 2.5 blocks this gives 1 + 0.35 × 0.5 = 1.175; within 1 block it is 1.35, and from
            // 4 blocks on it is 1.
            return 1f + NearLouder * (float)Math.Clamp((NearBlocks - d) / 3.0, 0, 1);
        }

        public static void Play(ICoreClientAPI capi, WindSoundPacket packet)
        {
            if (capi == null || packet == null) return;
            UniversalDisplayLibConfig cfg = UniversalDisplayLibConfig.Current;
            // A missing config counts as full volume; zero or less silences this kind before a cap
            // slot is used.
            float setting = packet.Kind == Rattle ? cfg?.WindRattleSoundVolumeValue ?? 1 : cfg?.WindCreakSoundVolumeValue ?? 1;
            if (setting <= 0) return;
            // Seeded, so every random choice below repeats for the same packet.
            Random rnd = new Random(packet.Seed);
            // Plays from the block's centre.
            double x = packet.X + 0.5, y = packet.Y + 0.5, z = packet.Z + 0.5;
            if (!MayPlay(capi, x, y, z, packet.Kind == Rattle ? RattleRange : CreakRange)) return;
            // Strength is clamped to 0..1 for both kinds; a creak picks one of four clips, a pitch
            // of 0.9..1.1 and a volume of (0.5..0.6) × setting × (1 + 0.4 × strength), which is
            // 0.7..0.84 at full strength and setting.
            if (packet.Kind == Rattle) PlayRattle(capi, rnd, x, y, z, Math.Clamp(packet.Strength, 0f, 1f), setting);
            else PlayAtWindow(
                capi,
                new AssetLocation("game:sounds/block/creak/" + Creaks[rnd.Next(Creaks.Length)]),
                x, y, z,
                0.9f + (float)rnd.NextDouble() * 0.2f,
                CreakRange,
                (CreakVolume + (float)rnd.NextDouble() * 0.1f) * setting * (1f + StormLouder * Math.Clamp(packet.Strength, 0f, 1f)));
        }

        static readonly string[] Creaks = { "woodcreak_1", "woodcreak_2", "woodcreak_3", "woodcreak_4" };

        // Two or three strikes, each a struck part and a quieter ring at its
        // own volume and pitch, spaced 300 to 650 ms apart.
        static void PlayRattle(ICoreClientAPI capi, Random rnd, double x, double y, double z, float strength, float setting)
        {
            // At strength 1 and setting 1 this base is 0.3 × 1.5 = 0.45.
            float baseVolume = RattleVolume * (1f + RattleLouderInStorm * strength) * setting;
            int pieces = 2 + rnd.Next(2);
            int offset = 0;
            for (int i = 0; i < pieces; i++)
            {
                // The first strike plays at the full base volume, and later ones at 0.4..0.7 of
                // it.
                float vol = baseVolume * (i == 0 ? 1f : 0.4f + (float)rnd.NextDouble() * 0.3f);
                ChainStrikes(capi, rnd, x, y, z, offset, vol);
                // Offsets add up, so three strikes land at 0, 300..649 and 600..1298 ms.
                offset += 300 + rnd.Next(350);
            }
        }

        static void ChainStrikes(ICoreClientAPI capi, Random rnd, double x, double y, double z, int at, float volume)
        {
            // each strike draws its own pitches
            float thumpPitch = 1.65f + (float)rnd.NextDouble() * 0.2f;
            float ringPitch = 0.75f + (float)rnd.NextDouble() * 0.2f;
            void strike()
            {
                PlayAtWindow(capi, new AssetLocation("game:sounds/block/barrel"), x, y, z, thumpPitch, RattleRange, volume);
                // The ring plays at 0.15 of the strike's volume.
                PlayAtWindow(capi, new AssetLocation("game:sounds/block/chandelier-hit"), x, y, z, ringPitch, RattleRange, volume * RattleRingShare);
            }
            // A zero offset plays at once instead of registering a callback.
            if (at <= 0) { strike(); return; }
            // Later strikes run through the game's delayed callback; their pitches and volume were
            // drawn already, so the Random isn't read when the strike runs.
            capi.Event.RegisterCallback(_ => strike(), at);
        }
    }
}
