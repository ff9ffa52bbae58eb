// Stand-in for the game's Vintagestory.API.Client.ITesselatorAPI: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial interface ITesselatorAPI
    {
        void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource);
        void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource = null);
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
    }

    public partial class TesselationMetaData
    {
        public ITexPositionSource TexSource;
        public string[] IgnoreElements;
        public string[] SelectiveElements;
    }
}
