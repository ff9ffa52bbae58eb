// Stand-in for the game's Vintagestory.API.MathTools.CuboidfWithId: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public partial class CuboidfWithId : Cuboidf
    {
        public string Id;

        public CuboidfWithId() { }
        public CuboidfWithId(float x1, float y1, float z1, float x2, float y2, float z2) : base(x1, y1, z1, x2, y2, z2) { }
        public CuboidfWithId(Cuboidf box) : base(box.X1, box.Y1, box.Z1, box.X2, box.Y2, box.Z2) { }

        public override CuboidfWithId Clone() => new CuboidfWithId(this) { Id = Id };
    }
}
