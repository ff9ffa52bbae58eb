/*
 * Finds the siding mod's static gap-shift method by reflection on the first call and answers
 * per-position horizontal offsets from it. The lookup keeps a typed delegate when the method
 * returns a pair of doubles, or else the bare method for reflective calls. A missing type or
 * method makes every call return null, and any exception during a call turns the lookup off
 * permanently.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Reads VSSiding's gap shift at a position through reflection, so nothing
    /// breaks when that mod is missing or its method differs.
    /// </summary>
    public static class SidingShift
    {
        /// <summary>
        /// Set on the first call so the assembly scan runs once, even when nothing is found.
        /// </summary>
        private static bool looked;
        private static System.Reflection.MethodInfo gapShiftAt;
        private static Func<BlockPos, Block, ValueTuple<double,double>> direct;
        private static bool failed;

        /// <summary>
        /// The horizontal shift of the siding at this position, or null when
        /// there is none or it cannot be read.
        /// </summary>
        public static Vec3f At(BlockPos pos, Block block)
        {
            if (failed || pos == null || block == null) return null;
            if (!looked) {
                looked = true;
                Type t = null;
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                    t = a.GetType("VSSiding.SidingModSystem", false);
                    if (t != null) break;
                }
                gapShiftAt = t?.GetMethod("GapShiftAt",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                    null, new Type[] { typeof(BlockPos), typeof(Block) }, null);
                // A delegate is built only when the return type is exactly a pair of doubles;
                // otherwise, or when binding throws, calls use Invoke, and any result that is not
                // that pair gives null.
                if (gapShiftAt?.ReturnType == typeof(ValueTuple<double,double>)) {
                    try { direct = (Func<BlockPos, Block, ValueTuple<double,double>>)
                        gapShiftAt.CreateDelegate(typeof(Func<BlockPos, Block, ValueTuple<double,double>>)); }
                    catch (Exception) { direct = null; }
                }
            }
            if (gapShiftAt == null) return null;
            try {
                ValueTuple<double,double> t;
                if (direct != null) t = direct(pos, block);
                else {
                    object o = gapShiftAt.Invoke(null, new object[] { pos, block });
                    if (!(o is ValueTuple<double,double> v)) return null;
                    t = v;
                }
                // A zero shift counts as no shift; otherwise the pair maps to X and Z with Y zero,
                // so (0.25, -0.5) becomes (0.25f, 0, -0.5f).
                return (t.Item1 == 0 && t.Item2 == 0) ? null : new Vec3f((float)t.Item1, 0, (float)t.Item2);
            } catch (Exception) {
                // This includes exceptions raised inside the siding method itself.
                failed = true;
                return null;
            }
        }
    }
}
