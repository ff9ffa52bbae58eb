// Stand-in for the game's Vintagestory.API.Client.ITerrainMeshPool: only what the mod calls.
namespace Vintagestory.API.Client
{
    public partial interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
        void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1);
        void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1);
    }

    // Which climate and season colour maps tint a mesh (nothing is tinted here).
    public partial struct ColorMapData
    {
    }
}
