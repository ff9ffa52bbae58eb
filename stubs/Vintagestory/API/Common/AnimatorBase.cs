// Stand-in for the game's Vintagestory.API.Common.AnimatorBase (with RunningAnimation and ElementPose): only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vintagestory.API.Common
{
    public partial class RunningAnimation
    {
        public Animation Animation;
        public AnimationMetaData meta;
        public float CurrentFrame;
        public bool Active;
        public bool Running;
        public float EasingFactor;
        public int Iterations;
    }

    public partial class ElementPose
    {
        public ShapeElement ForElement;
        // 9 values: rotation X, Y, Z (degrees), offset X, Y, Z (pixels), stretch X, Y, Z.
        public double[] Values = { 0, 0, 0, 0, 0, 0, 1, 1, 1 };
        public List<ElementPose> ChildElementPoses = new List<ElementPose>();
    }

    // Plays a shape's animations: advances the running ones at 30 frames a second, lerps the key frames into element
    // poses and writes one 4x4 column-major matrix per joint (16 floats) that moves rest vertices to their posed place.
    public partial class AnimatorBase
    {
        public const float FramesPerSecond = 30f;
        public RunningAnimation[] Animations;
        public float[] Matrices;
        public List<ElementPose> RootPoses = new List<ElementPose>();
        readonly Dictionary<string, ElementPose> posesByName = new Dictionary<string, ElementPose>(StringComparer.Ordinal);

        public AnimatorBase(Shape shape)
        {
            Animations = (shape.Animations ?? Array.Empty<Animation>()).Where(a => a != null).Select(a => new RunningAnimation { Animation = a }).ToArray();
            int joints = shape.JointsById.Count == 0 ? 0 : shape.JointsById.Keys.Max();
            Matrices = new float[(joints + 1) * 16];
            foreach (var e in shape.Elements ?? Array.Empty<ShapeElement>()) if (e != null) RootPoses.Add(MakePose(e));
            CalculateMatrices();
        }

        ElementPose MakePose(ShapeElement e)
        {
            var pose = new ElementPose { ForElement = e };
            if (e.Name != null) posesByName.TryAdd(e.Name, pose);
            foreach (var c in e.Children ?? Array.Empty<ShapeElement>()) if (c != null) pose.ChildElementPoses.Add(MakePose(c));
            return pose;
        }

        public ElementPose GetPosebyName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase)
        {
            if (name == null) return null;
            if (posesByName.TryGetValue(name, out var hit)) return hit;
            foreach (var (key, pose) in posesByName) if (string.Equals(key, name, stringComparison)) return pose;
            return null;
        }

        public virtual void OnFrame(Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode, float dt)
        {
            foreach (var run in Animations)
            {
                var code = run.Animation.Code;
                bool wanted = code != null && activeAnimationsByAnimCode.TryGetValue(code, out var meta) && (run.meta = meta) != null;
                if (wanted && !run.Active)
                {
                    run.Active = run.Running = true;
                    run.CurrentFrame = 0;
                    run.Iterations = 0;
                    run.EasingFactor = 0;
                }
                if (!wanted)
                {
                    run.EasingFactor = run.Active && run.meta != null ? Math.Max(0, run.EasingFactor - dt * run.meta.EaseOutSpeed) : 0;
                    if (run.EasingFactor <= 0) { run.Active = run.Running = false; run.meta = null; }
                    continue;
                }
                run.EasingFactor = Math.Min(1, run.EasingFactor + dt * run.meta.EaseInSpeed);
                if (!run.Running) continue;
                int last = Math.Max(0, run.Animation.QuantityFrames - 1);
                run.CurrentFrame += dt * FramesPerSecond * run.meta.AnimationSpeed;
                if (run.CurrentFrame < last) continue;
                switch (run.Animation.OnAnimationEnd)
                {
                    case EnumEntityAnimationEndHandling.Repeat:
                        run.Iterations++;
                        run.CurrentFrame = last > 0 ? run.CurrentFrame % (last + 1) : 0;
                        break;
                    case EnumEntityAnimationEndHandling.Hold:
                        run.CurrentFrame = last;
                        break;
                    default:
                        run.CurrentFrame = last;
                        run.Running = false;
                        activeAnimationsByAnimCode.Remove(code);
                        break;
                }
            }
            CalculateMatrices();
        }

        public void CalculateMatrices()
        {
            foreach (var pose in posesByName.Values) pose.Values = new double[] { 0, 0, 0, 0, 0, 0, 1, 1, 1 };
            var active = Animations.Where(r => r.Active && r.meta != null).ToArray();
            float weights = active.Sum(r => r.meta.Weight * r.EasingFactor);
            foreach (var run in active)
            {
                float w = run.meta.Weight * run.EasingFactor;
                if (run.meta.BlendMode != EnumAnimationBlendMode.Add && weights > 0) w /= weights;
                foreach (var (element, values) in PoseAt(run.Animation, run.CurrentFrame))
                {
                    var pose = GetPosebyName(element);
                    if (pose == null) continue;
                    for (int i = 0; i < 9; i++) pose.Values[i] += (values[i] - (i >= 6 ? 1 : 0)) * w;
                }
            }
            Array.Clear(Matrices);
            for (int j = 0; j * 16 < Matrices.Length; j++) Matrices[j * 16] = Matrices[j * 16 + 5] = Matrices[j * 16 + 10] = Matrices[j * 16 + 15] = 1;
            foreach (var root in RootPoses) Walk(root, ShapeElement.Mat.Identity(), ShapeElement.Mat.Identity());
        }

        void Walk(ElementPose pose, double[] parentRest, double[] parentAnim)
        {
            var e = pose.ForElement;
            var rest = ShapeElement.Mat.Mul(parentRest, e.LocalMatrix());
            var anim = ShapeElement.Mat.Mul(parentAnim, e.LocalMatrix(pose.Values));
            if (e.JointId > 0 && (e.JointId + 1) * 16 <= Matrices.Length)
            {
                var joint = ShapeElement.Mat.Mul(anim, ShapeElement.Mat.InvertAffine(rest));
                for (int i = 0; i < 16; i++) Matrices[e.JointId * 16 + i] = (float)joint[i];
            }
            foreach (var c in pose.ChildElementPoses) Walk(c, rest, anim);
        }

        // Each keyed element's 9 pose values at a frame: every value is lerped between the key frames that give it,
        // held before the first and after the last (a repeating animation wraps from its last key to its first).
        public static Dictionary<string, double[]> PoseAt(Animation anim, float frame)
        {
            var result = new Dictionary<string, double[]>();
            var keys = (anim.KeyFrames ?? Array.Empty<AnimationKeyFrame>()).Where(k => k?.Elements != null).OrderBy(k => k.Frame).ToArray();
            bool wrap = anim.OnAnimationEnd == EnumEntityAnimationEndHandling.Repeat;
            int length = Math.Max(1, anim.QuantityFrames);
            foreach (var name in keys.SelectMany(k => k.Elements.Keys).Distinct())
            {
                var values = new double[] { 0, 0, 0, 0, 0, 0, 1, 1, 1 };
                for (int i = 0; i < 9; i++)
                {
                    var track = keys.Where(k => k.Elements.TryGetValue(name, out var v) && v?[i] != null).Select(k => (f: (double)k.Frame, v: k.Elements[name][i].Value)).ToList();
                    if (track.Count == 0) continue;
                    var prev = track.LastOrDefault(t => t.f <= frame);
                    var next = track.FirstOrDefault(t => t.f > frame);
                    bool hasPrev = track.Any(t => t.f <= frame), hasNext = track.Any(t => t.f > frame);
                    if (!hasPrev) prev = wrap ? (track[^1].f - length, track[^1].v) : next;
                    if (!hasNext) next = wrap ? (track[0].f + length, track[0].v) : prev;
                    double ratio = next.f > prev.f ? Math.Clamp((frame - prev.f) / (next.f - prev.f), 0, 1) : 0;
                    values[i] = prev.v + (next.v - prev.v) * ratio;
                }
                result[name] = values;
            }
            return result;
        }
    }
}
