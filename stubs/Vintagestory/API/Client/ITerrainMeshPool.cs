// Stand-in for the game's Vintagestory.API.Client.ITerrainMeshPool: only what the mod calls.
namespace Vintagestory.API.Client
{
    public partial interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
        void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1);
        void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1);
    }

    // Which climate and season colour maps tint a mesh, and at what temperature and rainfall.
    public partial struct ColorMapData
    {
        public byte ClimateMapIndex, SeasonMapIndex, Temperature, Rainfall;

        public ColorMapData(byte climateMapIndex, byte seasonMapIndex, byte temperature, byte rainfall)
        {
            ClimateMapIndex = climateMapIndex; SeasonMapIndex = seasonMapIndex; Temperature = temperature; Rainfall = rainfall;
        }
    }
}
