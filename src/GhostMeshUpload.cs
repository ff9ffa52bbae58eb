/*
 * Returns a mesh whose custom vertex arrays all carry interleave sizes, cloning only when one has
 * to go; UploadSplit calls it before any upload.
 */
using Vintagestory.API.Client;

namespace UniversalDisplayLib;

// Custom vertex data parts without interleave sizes are dropped from a copy
// before upload; the mesh given is left untouched.
internal static class GhostMeshUpload
{
    public static MeshData Prepare(MeshData mesh)
    {
        bool strip = mesh.CustomFloats is { InterleaveSizes: null }
                  || mesh.CustomInts is { InterleaveSizes: null }
                  || mesh.CustomShorts is { InterleaveSizes: null }
                  || mesh.CustomBytes is { InterleaveSizes: null };
        if (!strip) return mesh;
        // Arrays that have interleave sizes stay in the copy, and only the ones without them are
        // cleared.
        var copy = mesh.Clone();
        if (copy.CustomFloats is { InterleaveSizes: null }) copy.CustomFloats = null;
        if (copy.CustomInts is { InterleaveSizes: null }) copy.CustomInts = null;
        if (copy.CustomShorts is { InterleaveSizes: null }) copy.CustomShorts = null;
        if (copy.CustomBytes is { InterleaveSizes: null }) copy.CustomBytes = null;
        return copy;
    }
}
