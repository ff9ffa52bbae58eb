// Stand-in for the game's Vintagestory.API.Client.RenderBoxDelegate: only what the mod calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public delegate void RenderBoxDelegate(Cuboidf box, float lineWidth, Vec4f colour);
}
