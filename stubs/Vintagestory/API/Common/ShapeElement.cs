// Stand-in for the game's Vintagestory.API.Common.ShapeElement: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Vintagestory.API.Common
{
    public partial class ShapeElement
    {
        public static readonly string[] FaceNames = { "north", "east", "south", "west", "up", "down" };

        public string Name;
        public double[] From;
        public double[] To;
        public double[] RotationOrigin;
        public double RotationX;
        public double RotationY;
        public double RotationZ;
        public double ScaleX = 1;
        public double ScaleY = 1;
        public double ScaleZ = 1;
        public string StepParentName;
        public Dictionary<string, ShapeElementFace> Faces;
        public ShapeElement[] Children;
        [JsonIgnore] public ShapeElementFace[] FacesResolved;
        [JsonIgnore] public int JointId;

        [OnDeserialized]
        void OnDeserialized(StreamingContext context) => ResolveFaces();

        // Faces by BlockFacing index (north, east, south, west, up, down).
        public void ResolveFaces()
        {
            FacesResolved = new ShapeElementFace[6];
            if (Faces != null)
                foreach (var (key, face) in Faces)
                {
                    int i = Array.FindIndex(FaceNames, n => n.StartsWith(key, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) FacesResolved[i] = face;
                }
        }

        public ShapeElement Clone()
        {
            var copy = (ShapeElement)MemberwiseClone();
            copy.From = (double[])From?.Clone();
            copy.To = (double[])To?.Clone();
            copy.RotationOrigin = (double[])RotationOrigin?.Clone();
            copy.Faces = Faces?.ToDictionary(f => f.Key, f => f.Value?.Clone());
            copy.FacesResolved = FacesResolved?.Select(f => f?.Clone()).ToArray();
            copy.Children = Children?.Select(c => c?.Clone()).ToArray();
            return copy;
        }

        // Local transform in blocks, column-major like Mat4f: parent * T(origin) * Rx * Ry * Rz * S * T(from - origin), extra rotation (degrees), offset (pixels) and stretch from an animation pose.
        public double[] LocalMatrix(double[] pose = null)
        {
            var o = RotationOrigin ?? new double[3];
            var f = From ?? new double[3];
            var p = pose ?? new double[] { 0, 0, 0, 0, 0, 0, 1, 1, 1 };
            var m = Mat.Translate(Mat.Identity(), o[0] / 16, o[1] / 16, o[2] / 16);
            m = Mat.Rotate(m, 0, RotationX + p[0]);
            m = Mat.Rotate(m, 1, RotationY + p[1]);
            m = Mat.Rotate(m, 2, RotationZ + p[2]);
            m = Mat.Scale(m, ScaleX * p[6], ScaleY * p[7], ScaleZ * p[8]);
            return Mat.Translate(m, (f[0] + p[3] - o[0]) / 16, (f[1] + p[4] - o[1]) / 16, (f[2] + p[5] - o[2]) / 16);
        }

        // Small column-major 4x4 helpers (index = col * 4 + row).
        internal static class Mat
        {
            public static double[] Identity() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

            public static double[] Mul(double[] a, double[] b)
            {
                var r = new double[16];
                for (int c = 0; c < 4; c++)
                    for (int row = 0; row < 4; row++)
                        r[c * 4 + row] = a[row] * b[c * 4] + a[4 + row] * b[c * 4 + 1] + a[8 + row] * b[c * 4 + 2] + a[12 + row] * b[c * 4 + 3];
                return r;
            }

            public static double[] Translate(double[] m, double x, double y, double z)
            {
                var t = Identity(); t[12] = x; t[13] = y; t[14] = z;
                return Mul(m, t);
            }

            public static double[] Scale(double[] m, double x, double y, double z)
            {
                var s = Identity(); s[0] = x; s[5] = y; s[10] = z;
                return Mul(m, s);
            }

            public static double[] Rotate(double[] m, int axis, double deg)
            {
                if (deg == 0) return m;
                double rad = deg * Math.PI / 180, c = Math.Cos(rad), s = Math.Sin(rad);
                var r = Identity();
                int i = (axis + 1) % 3, j = (axis + 2) % 3;
                r[i * 4 + i] = c; r[j * 4 + j] = c; r[i * 4 + j] = s; r[j * 4 + i] = -s;
                return Mul(m, r);
            }

            // Inverse of an affine matrix.
            public static double[] InvertAffine(double[] m)
            {
                double a = m[0], b = m[4], c = m[8], d = m[1], e = m[5], f = m[9], g = m[2], h = m[6], k = m[10];
                double det = a * (e * k - f * h) - b * (d * k - f * g) + c * (d * h - e * g);
                if (Math.Abs(det) < 1e-12) return Identity();
                double id = 1 / det;
                var r = Identity();
                r[0] = (e * k - f * h) * id; r[4] = (c * h - b * k) * id; r[8] = (b * f - c * e) * id;
                r[1] = (f * g - d * k) * id; r[5] = (a * k - c * g) * id; r[9] = (c * d - a * f) * id;
                r[2] = (d * h - e * g) * id; r[6] = (b * g - a * h) * id; r[10] = (a * e - b * d) * id;
                r[12] = -(r[0] * m[12] + r[4] * m[13] + r[8] * m[14]);
                r[13] = -(r[1] * m[12] + r[5] * m[13] + r[9] * m[14]);
                r[14] = -(r[2] * m[12] + r[6] * m[13] + r[10] * m[14]);
                return r;
            }
        }
    }

    public partial class ShapeElementFace
    {
        public string Texture;
        public float[] Uv;
        public float Rotation;
        public bool Enabled = true;

        public ShapeElementFace Clone()
        {
            var copy = (ShapeElementFace)MemberwiseClone();
            copy.Uv = (float[])Uv?.Clone();
            return copy;
        }
    }
}
