// Stand-in for the game's Vintagestory.GameContent.EntityBehaviorContainer: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public abstract partial class EntityBehaviorContainer
    {
        // Loads the worn item's shape and hangs each of its elements under the wearer's element it names as step parent
        // (or at the root); the item's textures go into intoDict.
        public static Shape addGearToShape(ICoreAPI api, Entity entity, ITextureAtlasAPI targetAtlas, Shape entityShape, ItemStack stack, IAttachableToEntity iatta,
            string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, CompositeTexture> intoDict = null, Dictionary<string, string> overrideStepParent = null)
        {
            // This stub ignores iatta, slotCode, shapePathForLogging and willDeleteElements and
            // always reads the shape straight from the stack's collectible, whereas the game asks
            // the attachable for its worn shape and uses those arguments for texture codes,
            // deleted elements and logging.
            var composite = stack.Class == EnumItemClass.Block ? stack.Block.Shape : stack.Item.Shape;
            if (composite?.Base == null) return entityShape;
            var gear = Shape.TryGet(api, composite.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            if (gear?.Elements == null) return entityShape;
            var roots = entityShape.Elements?.ToList() ?? new List<ShapeElement>();
            foreach (var element in gear.Elements)
            {
                if (element == null) continue;
                string parentName = overrideStepParent != null && element.Name != null && overrideStepParent.TryGetValue(element.Name, out var over) ? over : element.StepParentName;
                var parent = parentName == null ? null : entityShape.GetElementByName(parentName);
                if (parent == null) { roots.Add(element); continue; }
                parent.Children = (parent.Children ?? Array.Empty<ShapeElement>()).Append(element).ToArray();
            }
            entityShape.Elements = roots.ToArray();
            if (intoDict != null)
            {
                foreach (var (code, location) in gear.Textures ?? new Dictionary<string, AssetLocation>())
                    intoDict[code] = new CompositeTexture { Base = location };
                var own = stack.Class == EnumItemClass.Block ? stack.Block.Textures : stack.Item.Textures;
                if (own != null) foreach (var (code, texture) in own) intoDict[code] = texture;
            }
            return entityShape;
        }
    }
}
