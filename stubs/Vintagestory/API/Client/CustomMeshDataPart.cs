// Stand-in for the game's Vintagestory.API.Client.CustomMeshDataPart* (extra per-vertex arrays of a MeshData): only what the mod calls.
using System;
using System.Runtime.CompilerServices;

namespace Vintagestory.API.Client
{
    public partial class CustomMeshDataPart<T>
    {
        public T[] Values;
        public int Count;
        public int[] InterleaveSizes, InterleaveOffsets;
        public int InterleaveStride;
        public bool Instanced;

        public CustomMeshDataPart() : this(16) { }
        public CustomMeshDataPart(int capacity) { Values = new T[Math.Max(1, capacity)]; }

        public void Add(params T[] values)
        {
            if (Count + values.Length > Values.Length) Array.Resize(ref Values, Math.Max(Count + values.Length, Values.Length * 2));
            values.CopyTo(Values, Count);
            Count += values.Length;
        }

        // Sizes are in elements per vertex; stride and offsets in bytes, as the GPU layout wants them.
        public void SetInterleave(params int[] sizes)
        {
            InterleaveSizes = sizes;
            InterleaveOffsets = new int[sizes.Length];
            InterleaveStride = 0;
            for (int i = 0; i < sizes.Length; i++) { InterleaveOffsets[i] = InterleaveStride; InterleaveStride += sizes[i] * Unsafe.SizeOf<T>(); }
        }

        protected P CopyInto<P>(P part, bool values) where P : CustomMeshDataPart<T>
        {
            part.Values = values ? (T[])Values.Clone() : new T[Values.Length];
            part.Count = values ? Count : 0;
            part.InterleaveSizes = (int[])InterleaveSizes?.Clone();
            part.InterleaveOffsets = (int[])InterleaveOffsets?.Clone();
            part.InterleaveStride = InterleaveStride;
            part.Instanced = Instanced;
            return part;
        }
    }

    public partial class CustomMeshDataPartFloat : CustomMeshDataPart<float>
    {
        public CustomMeshDataPartFloat() { }
        public CustomMeshDataPartFloat Clone() => CopyInto(new CustomMeshDataPartFloat(), true);
        public CustomMeshDataPartFloat EmptyClone() => CopyInto(new CustomMeshDataPartFloat(), false);
    }

    public partial class CustomMeshDataPartInt : CustomMeshDataPart<int>
    {
        public CustomMeshDataPartInt() { }
        public CustomMeshDataPartInt(int capacity) : base(capacity) { }
        public CustomMeshDataPartInt Clone() => CopyInto(new CustomMeshDataPartInt(), true);
        public CustomMeshDataPartInt EmptyClone() => CopyInto(new CustomMeshDataPartInt(), false);
    }

    public partial class CustomMeshDataPartShort : CustomMeshDataPart<short>
    {
        public CustomMeshDataPartShort() { }
        public CustomMeshDataPartShort Clone() => CopyInto(new CustomMeshDataPartShort(), true);
        public CustomMeshDataPartShort EmptyClone() => CopyInto(new CustomMeshDataPartShort(), false);
    }

    public partial class CustomMeshDataPartByte : CustomMeshDataPart<byte>
    {
        public CustomMeshDataPartByte() { }
        public CustomMeshDataPartByte Clone() => CopyInto(new CustomMeshDataPartByte(), true);
        public CustomMeshDataPartByte EmptyClone() => CopyInto(new CustomMeshDataPartByte(), false);
    }
}
