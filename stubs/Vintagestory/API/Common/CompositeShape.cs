// Stand-in for the game's Vintagestory.API.Common.CompositeShape: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX;
        public float rotateY;
        public float rotateZ;
        public bool VoxelizeTexture;
        public string[] IgnoreElements;

        public CompositeShape Clone()
        {
            var clone = (CompositeShape)MemberwiseClone();
            clone.Base = Base?.Clone();
            clone.IgnoreElements = (string[])IgnoreElements?.Clone();
            return clone;
        }
    }
}
