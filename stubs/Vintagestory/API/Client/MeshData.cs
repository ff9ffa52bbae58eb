// Stand-in for the game's Vintagestory.API.Client.MeshData: only what the mod calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    // Vertex arrays (xyz 3, Uv 2, Rgba 4, Flags 1 per vertex), indices, and per-face render passes and texture
    // indices. Every per-vertex array present is kept in step with VerticesCount.
    public partial class MeshData
    {
        public delegate bool MeshDataFilterDelegate(int faceIndex);

        public float[] xyz;
        public float[] Uv;
        public byte[] Rgba;
        public int[] Flags;
        public int[] Indices;
        public int FlagsCount, IndicesCount, VerticesCount;
        public int VerticesPerFace = 4, IndicesPerFace = 6;
        public short[] RenderPassesAndExtraBits;
        public int RenderPassCount;
        public int[] TextureIds;
        public byte[] TextureIndices;
        public int TextureIndicesCount;
        public CustomMeshDataPartFloat CustomFloats;
        public CustomMeshDataPartInt CustomInts;
        public CustomMeshDataPartShort CustomShorts;
        public CustomMeshDataPartByte CustomBytes;

        /// <summary>
        /// The withNormals argument is ignored and no normals array is made, whereas the game's
        /// MeshData allocates one normal per vertex when it is true.
        /// </summary>
        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            capacityVertices = Math.Max(capacityVertices, 4);
            xyz = new float[capacityVertices * 3];
            if (withUv) Uv = new float[capacityVertices * 2];
            if (withRgba) Rgba = new byte[capacityVertices * 4];
            if (withFlags) Flags = new int[capacityVertices];
            Indices = new int[Math.Max(capacityIndices, 6)];
            RenderPassesAndExtraBits = new short[capacityVertices / 4 + 1];
        }

        void GrowVertices(int needed)
        {
            if (needed * 3 <= xyz.Length) return;
            int n = Math.Max(needed, xyz.Length / 3 * 2);
            Array.Resize(ref xyz, n * 3);
            if (Uv != null) Array.Resize(ref Uv, n * 2);
            if (Rgba != null) Array.Resize(ref Rgba, n * 4);
            if (Flags != null) Array.Resize(ref Flags, n);
        }

        public void AddVertexWithFlags(float x, float y, float z, float u, float v, int color, int flags)
        {
            int i = VerticesCount;
            AddVertexSkipTex(x, y, z, color);
            if (Uv != null) { Uv[i * 2] = u; Uv[i * 2 + 1] = v; }
            if (Flags != null) Flags[i] = flags;
        }

        public void AddVertexSkipTex(float x, float y, float z, int color = -1)
        {
            int i = VerticesCount;
            GrowVertices(i + 1);
            xyz[i * 3] = x; xyz[i * 3 + 1] = y; xyz[i * 3 + 2] = z;
            if (Rgba != null) BitConverter.GetBytes(color).CopyTo(Rgba, i * 4);
            SetVerticesCount(i + 1);
        }

        void SetVerticesCount(int n)
        {
            VerticesCount = n;
            if (Flags != null) FlagsCount = n;
        }

        public void AddIndices(params int[] indices)
        {
            if (IndicesCount + indices.Length > Indices.Length) Array.Resize(ref Indices, Math.Max(IndicesCount + indices.Length, Indices.Length * 2));
            indices.CopyTo(Indices, IndicesCount);
            IndicesCount += indices.Length;
        }

        // Per-face data for the next face, as a tesselator adds it.
        public void AddRenderPass(short renderPass) => SetRenderPass(RenderPassCount, renderPass);
        public void AddTextureId(int textureId) => SetTextureId(TextureIndicesCount, textureId);

        void SetRenderPass(int face, short pass)
        {
            if (RenderPassesAndExtraBits == null || face >= RenderPassesAndExtraBits.Length) Array.Resize(ref RenderPassesAndExtraBits, Math.Max(face + 1, (RenderPassesAndExtraBits?.Length ?? 0) * 2));
            RenderPassesAndExtraBits[face] = pass;
            RenderPassCount = Math.Max(RenderPassCount, face + 1);
        }

        void SetTextureId(int face, int textureId)
        {
            int slot = TextureIds == null ? -1 : Array.IndexOf(TextureIds, textureId);
            if (slot < 0)
            {
                TextureIds = TextureIds == null ? new[] { textureId } : [.. TextureIds, textureId];
                slot = TextureIds.Length - 1;
            }
            if (TextureIndices == null || face >= TextureIndices.Length) Array.Resize(ref TextureIndices, Math.Max(face + 1, (TextureIndices?.Length ?? 0) * 2));
            TextureIndices[face] = (byte)slot;
            TextureIndicesCount = Math.Max(TextureIndicesCount, face + 1);
        }

        public void AddMeshData(MeshData data) => AddMeshData(data, null);

        // Appends the faces of data (those the filter keeps), with their vertices, indices, render passes and
        // texture ids (merged into this mesh's id list).
        public void AddMeshData(MeshData data, MeshDataFilterDelegate filter)
        {
            // Custom data parts are left untouched here; the game's AddMeshData also appends the
            // source mesh's custom floats, ints, shorts and bytes.
            int vpf = Math.Max(1, data.VerticesPerFace), ipf = data.IndicesPerFace;
            int faces = data.VerticesCount / vpf, ownFaces = VerticesCount / Math.Max(1, VerticesPerFace);
            if (filter == null)
            {
                int baseVertex = VerticesCount;
                CopyVertices(data, 0, data.VerticesCount);
                var shifted = new int[data.IndicesCount];
                for (int i = 0; i < shifted.Length; i++) shifted[i] = data.Indices[i] + baseVertex;
                AddIndices(shifted);
                for (int f = 0; f < faces; f++) CopyFace(data, f, ownFaces + f);
                return;
            }
            for (int f = 0; f < faces; f++)
            {
                if (!filter(f)) continue;
                int shift = VerticesCount - f * vpf;
                CopyVertices(data, f * vpf, vpf);
                var shifted = new int[Math.Max(0, Math.Min(ipf, data.IndicesCount - f * ipf))];
                for (int i = 0; i < shifted.Length; i++) shifted[i] = data.Indices[f * ipf + i] + shift;
                AddIndices(shifted);
                CopyFace(data, f, ownFaces++);
            }
        }

        void CopyVertices(MeshData data, int from, int count)
        {
            int at = VerticesCount;
            GrowVertices(at + count);
            Array.Copy(data.xyz, from * 3, xyz, at * 3, count * 3);
            if (Uv != null && data.Uv != null) Array.Copy(data.Uv, from * 2, Uv, at * 2, Math.Min(count * 2, data.Uv.Length - from * 2));
            if (Rgba != null && data.Rgba != null) Array.Copy(data.Rgba, from * 4, Rgba, at * 4, Math.Min(count * 4, data.Rgba.Length - from * 4));
            if (Flags != null && data.Flags != null) Array.Copy(data.Flags, from, Flags, at, Math.Min(count, data.Flags.Length - from));
            SetVerticesCount(at + count);
        }

        void CopyFace(MeshData data, int face, int into)
        {
            short pass = data.RenderPassesAndExtraBits != null && face < data.RenderPassesAndExtraBits.Length ? data.RenderPassesAndExtraBits[face] : (short)0;
            int[] ids = data.TextureIds;
            int slot = data.TextureIndices != null && face < data.TextureIndices.Length ? data.TextureIndices[face] : 0;
            SetRenderPass(into, pass);
            if (ids != null && slot < ids.Length) SetTextureId(into, ids[slot]);
        }

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i < VerticesCount; i++) { xyz[i * 3] += x; xyz[i * 3 + 1] += y; xyz[i * 3 + 2] += z; }
            return this;
        }

        // Rotation (radians, applied Z then Y then X) about the block centre.
        public MeshData Rotate(float radX, float radY, float radZ)
        {
            float[] m = Multiply(Multiply(Multiply(Multiply(Translation(0.5f, 0.5f, 0.5f), RotationX(radX)), RotationY(radY)), RotationZ(radZ)), Translation(-0.5f, -0.5f, -0.5f));
            return MatrixTransform(m);
        }

        // Scale about the block centre.
        public MeshData Scale(float scaleX, float scaleY, float scaleZ)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                xyz[i * 3] = (xyz[i * 3] - 0.5f) * scaleX + 0.5f;
                xyz[i * 3 + 1] = (xyz[i * 3 + 1] - 0.5f) * scaleY + 0.5f;
                xyz[i * 3 + 2] = (xyz[i * 3 + 2] - 0.5f) * scaleZ + 0.5f;
            }
            return this;
        }

        // Column-major 4x4 matrix, as the game's Mat4f/Matrixf lay it out.
        public MeshData MatrixTransform(float[] matrix)
        {
            var m = matrix;
            for (int i = 0; i < VerticesCount; i++)
            {
                float x = xyz[i * 3], y = xyz[i * 3 + 1], z = xyz[i * 3 + 2];
                xyz[i * 3] = m[0] * x + m[4] * y + m[8] * z + m[12];
                xyz[i * 3 + 1] = m[1] * x + m[5] * y + m[9] * z + m[13];
                xyz[i * 3 + 2] = m[2] * x + m[6] * y + m[10] * z + m[14];
            }
            return this;
        }

        // Translate by translation + origin, rotate X, Y, Z (degrees), scale, then move back by the origin.
        public MeshData ModelTransform(ModelTransform transform)
        {
            var o = transform.Origin; var t = transform.Translation; var r = transform.Rotation; var s = transform.ScaleXYZ;
            const float d = (float)(Math.PI / 180);
            float[] m = Translation(t.X + o.X, t.Y + o.Y, t.Z + o.Z);
            m = Multiply(Multiply(Multiply(m, RotationX(r.X * d)), RotationY(r.Y * d)), RotationZ(r.Z * d));
            m = Multiply(Multiply(m, new float[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 }), Translation(-o.X, -o.Y, -o.Z));
            return MatrixTransform(m);
        }

        static float[] Translation(float x, float y, float z) => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 };
        static float[] RotationX(float a) { float c = MathF.Cos(a), s = MathF.Sin(a); return new float[] { 1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1 }; }
        static float[] RotationY(float a) { float c = MathF.Cos(a), s = MathF.Sin(a); return new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 }; }
        static float[] RotationZ(float a) { float c = MathF.Cos(a), s = MathF.Sin(a); return new float[] { c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; }

        static float[] Multiply(float[] a, float[] b)
        {
            var r = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 4; k++) r[col * 4 + row] += a[k * 4 + row] * b[col * 4 + k];
            return r;
        }

        // Same arrays' shape and settings, no vertices or faces.
        public MeshData EmptyClone()
        {
            var m = new MeshData(Math.Max(4, VerticesCount), Math.Max(6, IndicesCount), false, Uv != null, Rgba != null, Flags != null)
            {
                VerticesPerFace = VerticesPerFace, IndicesPerFace = IndicesPerFace,
                TextureIds = (int[])TextureIds?.Clone(),
            };
            if (TextureIndices != null) m.TextureIndices = new byte[TextureIndices.Length];
            m.CustomFloats = CustomFloats?.EmptyClone(); m.CustomInts = CustomInts?.EmptyClone();
            m.CustomShorts = CustomShorts?.EmptyClone(); m.CustomBytes = CustomBytes?.EmptyClone();
            return m;
        }

        public MeshData Clone()
        {
            var m = (MeshData)MemberwiseClone();
            m.xyz = (float[])xyz?.Clone(); m.Uv = (float[])Uv?.Clone(); m.Rgba = (byte[])Rgba?.Clone();
            m.Flags = (int[])Flags?.Clone(); m.Indices = (int[])Indices?.Clone();
            m.RenderPassesAndExtraBits = (short[])RenderPassesAndExtraBits?.Clone();
            m.TextureIds = (int[])TextureIds?.Clone(); m.TextureIndices = (byte[])TextureIndices?.Clone();
            m.CustomFloats = CustomFloats?.Clone(); m.CustomInts = CustomInts?.Clone();
            m.CustomShorts = CustomShorts?.Clone(); m.CustomBytes = CustomBytes?.Clone();
            return m;
        }
    }
}
