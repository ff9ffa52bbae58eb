/*
 * Answers spatial questions for a display block entity: whether a pane's door can swing open,
 * whether it collides with neighbouring displays, which adjacent cell to borrow light from, and
 * whether an item fits when placed or stacked. Door checks rebuild each pane's open animation,
 * measure the pane boxes, cut them into per-cell pieces and test every cell outside the display's
 * own. Lighting is split in two: UpdateBorrowedLight chooses LightCell, and ApplyBorrowedLight
 * points the renderer at that cell while shifting the mesh back. Embedded displays share their
 * host's position and API and must pass EmbeddedRoomCheck before anything is placed on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
	/// <summary>
	/// True when opening the door on <paramref name="pane" /> sweeps through no
	/// block anyone has claimed - not the displays only, but cupboards, chests,
	/// auto-boxes and anything else, whoever put it there.
	/// </summary>
	private bool HasRoomToOpen(int pane, string animOpen, IPlayer byPlayer)
	{
		// One entry per frame box group, each holding that pane's current open animation.
		FrameBoxGroup[] frameBoxGroups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
		string[] array = Enumerable.ToArray(Enumerable.Select(Enumerable.Range(0, frameBoxGroups.Length), (int i) => OpenAnimFor(i)));
		// A pane index with no frame box group has nothing to measure, so the door is allowed.
		if (pane < 0 || pane >= array.Length)
		{
			return true;
		}
		// Only the asked-for pane takes the new animation; the other panes keep their current
		// state for the measurement. A null animation becomes an empty string.
		array[pane] = animOpen ?? "";
		UniversalDisplayLib.Reach.PaneBoxes paneBoxes = UniversalDisplayLib.Reach.PaneBoxes.For(Api, MeasuredBlock()?.Shape, array, paneStates);
		// With no open box for this pane there is nothing to sweep, so the answer is yes.
		Cuboidf source = paneBoxes?.Open[pane];
		if (source == null)
		{
			return true;
		}
		// The recorded sweep is used when it has boxes; otherwise the fully open box stands in for
		// the whole swing.
		Cuboidf[] array2 = ((pane < paneBoxes.Sweep.Length && paneBoxes.Sweep[pane].Length != 0) ? paneBoxes.Sweep[pane] : new Cuboidf[1] { source });
		IBlockAccessor blockAccessor = Api.World.BlockAccessor;
		foreach (Cuboidf source2 in array2)
		{
			// AutoBoxes.Cut splits the turned box into pieces keyed by cell offset from Pos, so
			// each piece is checked against the block in its own cell.
			foreach (KeyValuePair<(int x, int y, int z), Cuboidf> item in AutoBoxes.Cut(Turned(source2)))
			{
				item.Deconstruct(out var key, out var value);
				// Offset (0,0,0) is the display's own cell and is never checked.
				if (key.Item1 != 0 || key.Item2 != 0 || key.Item3 != 0)
				{
					BlockPos blockPos = Pos.AddCopy(key.Item1, key.Item2, key.Item3);
					// Claims are tested only when a player is given; with a null player this check
					// is skipped.
					if (byPlayer != null && Api.World.Claims.TestAccess(byPlayer, blockPos, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted)
					{
						return false;
					}
					// Cells without a filler are judged by their blocks: any non-zero block on
					// layer 2 refuses at once.
					if (!(blockAccessor.GetBlockEntity(blockPos) is BEAutoBoxesFiller bEAutoBoxesFiller))
					{
						if (blockAccessor.GetBlock(blockPos, 2).Id != 0)
						{
							return false;
						}
						Block block = blockAccessor.GetBlock(blockPos, 1);
						// Air, blocks with Replaceable at 6000 or above, and blocks whose occupied
						// boxes miss this piece all let the door pass.
						if (block.Id == 0 || block.Replaceable >= 6000 || !OccupiedIn(blockAccessor, blockPos, block, Pos).Any((Cuboidf occupied) => Overlaps(value, occupied)))
						{
							continue;
						}
						return false;
					}
					// A filler that this display owns or shares already belongs to it and never
					// blocks.
					if (!(bEAutoBoxesFiller.Owner?.Equals(Pos) ?? false) && !bEAutoBoxesFiller.HasSharer(Pos))
					{
						// Every owner of a foreign filler must be a display, and none of their
						// collision boxes or open parts in this cell may overlap the piece. A
						// non-display owner refuses, and so does a filler with no owners at all
						// (flag stays false).
						bool flag = false;
						foreach (BlockPos item2 in bEAutoBoxesFiller.AllOwners())
						{
							if (!(blockAccessor.GetBlockEntity(item2) is BEUniversalDisplay bEUniversalDisplay))
							{
								return false;
							}
							flag = true;
							foreach (Cuboidf item3 in bEUniversalDisplay.AutoCollisionAt(blockPos).Concat(bEUniversalDisplay.OpenPartsIn(blockPos)))
							{
								if (Overlaps(value, item3))
								{
									return false;
								}
							}
						}
						if (!flag)
						{
							return false;
						}
					}
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Boxes count as overlapping only when the shared extent on all three axes is larger than
	/// RoomOverlap. For example, a spanning X 0–0.5 and b spanning X 0.4–1 share 0.1 on X, and that
	/// 0.1 must exceed RoomOverlap, with the same test on Y and Z.
	/// </summary>
	private static bool Overlaps(Cuboidf a, Cuboidf b)
	{
		if (Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1) > RoomOverlap && Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1) > RoomOverlap && Math.Min(a.Z2, b.Z2) - Math.Max(a.Z1, b.Z1) > RoomOverlap)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// What a block takes up where a door wants to go: for a display, its
	/// collision boxes as seen by <paramref name="asker" />; for any other
	/// block, its selection boxes.
	/// </summary>
	private static Cuboidf[] OccupiedIn(IBlockAccessor accessor, BlockPos at, Block block, BlockPos asker)
	{
		BEUniversalDisplay bEUniversalDisplay = accessor.GetBlockEntity(at) as BEUniversalDisplay;
		// A display answers with its collision boxes minus those it keeps for asker; any other
		// block answers with its selection boxes.
		Cuboidf[] array = ((bEUniversalDisplay != null) ? bEUniversalDisplay.CollisionExcept(asker) : block.GetSelectionBoxes(accessor, at));
		// A null box list is treated as empty, so the caller's Any() never sees null.
		if (array == null)
		{
			array = Array.Empty<Cuboidf>();
		}
		return array;
	}

	/// <summary>
	/// True when another display would be in the way of a pane's door - its
	/// collision boxes or open parts overlapping the shut door or its sweep.
	/// Every display around each cell the door covers is tested, each once.
	/// </summary>
	private bool OpenNeighbourInTheWay(int pane)
	{
		FrameBoxGroup[] frameBoxGroups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
		// Panes keep their current animations here; nothing is swapped in, unlike the open check.
		string[] array = Enumerable.ToArray(Enumerable.Select(Enumerable.Range(0, frameBoxGroups.Length), (int i) => OpenAnimFor(i)));
		// When the pane index is out of range, paneBoxes is null, the shut box is null and the
		// method returns false.
		UniversalDisplayLib.Reach.PaneBoxes paneBoxes = ((pane >= 0 && pane < array.Length) ? UniversalDisplayLib.Reach.PaneBoxes.For(Api, MeasuredBlock()?.Shape, array, paneStates) : null);
		Cuboidf cuboidf = paneBoxes?.Shut[pane];
		if (cuboidf == null)
		{
			return false;
		}
		// The shut box is always added to the sweep, so a pane with an empty sweep is still tested
		// where its door sits.
		Cuboidf[] array2 = ((pane < paneBoxes.Sweep.Length) ? Enumerable.ToArray(paneBoxes.Sweep[pane].Append(cuboidf)) : new Cuboidf[1] { cuboidf });
		IBlockAccessor blockAccessor = Api.World.BlockAccessor;
		foreach (Cuboidf source in array2)
		{
			foreach (KeyValuePair<(int x, int y, int z), Cuboidf> item in AutoBoxes.Cut(Turned(source)))
			{
				item.Deconstruct(out var key, out var value);
				BlockPos pos = Pos.AddCopy(key.Item1, key.Item2, key.Item3);
				// The set is created anew for each piece, so a display is tested at most once per
				// piece.
				HashSet<BlockPos> hashSet = new HashSet<BlockPos>();
				// The 3×3×3 block around the piece's cell is searched, which finds displays whose
				// own position lies next to that cell.
				for (int k = -1; k <= 1; k++)
				{
					for (int l = -1; l <= 1; l++)
					{
						for (int m = -1; m <= 1; m++)
						{
							BlockPos pos2 = pos.AddCopy(k, l, m);
							BlockEntity blockEntity = blockAccessor.GetBlockEntity(pos2);
							// A filler stands for all of its owners; any other entity, including
							// null, is taken as it is, and the cast below drops whatever is not a
							// display.
							IEnumerable<BlockEntity> enumerable = ((!(blockEntity is BEAutoBoxesFiller bEAutoBoxesFiller)) ? new BlockEntity[1] { blockEntity } : Enumerable.Select<BlockPos, BlockEntity>(bEAutoBoxesFiller.AllOwners(), blockAccessor.GetBlockEntity));
							foreach (BlockEntity owner in enumerable)
							{
								BEUniversalDisplay bEUniversalDisplay = owner as BEUniversalDisplay;
								// The display itself is skipped.
								if (bEUniversalDisplay != null && !bEUniversalDisplay.Pos.Equals(Pos) && hashSet.Add(bEUniversalDisplay.Pos))
								{
									foreach (Cuboidf item3 in bEUniversalDisplay.AutoCollisionAt(pos).Concat(bEUniversalDisplay.OpenPartsIn(pos)))
									{
										if (Overlaps(value, item3))
										{
											return true;
										}
									}
								}
							}
						}
					}
				}
			}
		}
		return false;
	}

	/// <summary>Echoes the light of whatever is closest outside, brightest face winning - a display behind a wall can still be lit by what is in front of it.</summary>
	private void UpdateBorrowedLight()
	{
		// Runs only on the client, once the block and position are known.
		if (!(capi == null) && !(base.Block == null) && !(Pos == null))
		{
			// A block that absorbs no light lights itself, so the cell is reset to its own
			// (0,0,0).
			if (!(base.Block.LightAbsorption > 0))
			{
				LightCell.Set(0, 0, 0);
				return;
			}
			IBlockAccessor blockAccessor = capi.World.BlockAccessor;
			// Starting below zero means the first face always wins; on a tie the face that comes
			// first in lightSides is kept.
			float num = -1f;
			Vec3i brightest = new Vec3i();
			BlockFacing[] array = lightSides;
			foreach (BlockFacing blockFacing2 in array)
			{
				Vec4f lightRGBs = blockAccessor.GetLightRGBs(Pos.X + blockFacing2.Normali.X, Pos.Y + blockFacing2.Normali.Y, Pos.Z + blockFacing2.Normali.Z);
				// A face's brightness is the largest of its R, G, B and A channels.
				float num2 = Math.Max(Math.Max(lightRGBs.R, lightRGBs.G), Math.Max(lightRGBs.B, lightRGBs.A));
				if (num2 > num)
				{
					num = num2;
					brightest = blockFacing2.Normali;
				}
			}
			LightCell.Set(brightest.X, brightest.Y, brightest.Z);
		}
	}

	/// <summary>
	/// Points the position the renderer reads its light from at
	/// <see cref="LightCell" />, and moves the mesh back by the same offset
	/// through a custom transform so it still draws in place. Re-applied only
	/// when the cell or the renderer's rotation changes.
	/// </summary>
	private void ApplyBorrowedLight()
	{
		AnimatableRenderer animatableRenderer = animUtil?.renderer;
		if (animatableRenderer == null || rendererPosField == null)
		{
			return;
		}
		float num;
		// For a new renderer, its position vector is swapped for this display's own copy
		// (_litPos), so later Set calls move the renderer directly. Clearing _litFor forces the
		// transform to be rebuilt.
		if (animatableRenderer != _litRenderer)
		{
			if (!(rendererPosField.GetValue(animatableRenderer) is Vec3d vec3d))
			{
				return;
			}
			_litRenderer = animatableRenderer;
			_litBase = vec3d.Clone();
			_litPos = vec3d.Clone();
			rendererPosField.SetValue(animatableRenderer, _litPos);
			_litFor = null;
		}
		num = animatableRenderer.rotationDeg?.Y ?? 0f;
		// The transform is rebuilt only when LightCell or the renderer's Y rotation has changed
		// since the last pass.
		if (!(_litFor != null) || !_litFor.Equals(LightCell) || num != _litRotY)
		{
			_litFor = LightCell.Clone();
			_litRotY = num;
			// For example, with base (10, 64, 20) and LightCell (1, 0, 0), light is read at (11,
			// 64, 20).
			_litPos.Set(_litBase.X + (double)LightCell.X, _litBase.Y + (double)LightCell.Y, _litBase.Z + (double)LightCell.Z);
			// With no offset the mesh needs no correction, so any custom transform is removed.
			if (LightCell.X == 0 && LightCell.Y == 0 && LightCell.Z == 0)
			{
				animatableRenderer.CustomTransform = null;
				return;
			}
			// The mesh is first shifted back by -LightCell so it draws at its real cell. It is
			// then scaled and turned about the block's centre (0.5, 0, 0.5) by the renderer's
			// scale and Y rotation, given in degrees and converted to radians.
			float[] array = Mat4f.Create();
			Mat4f.Translate(array, array, -LightCell.X, -LightCell.Y, -LightCell.Z);
			Mat4f.Translate(array, array, 0.5f, 0f, 0.5f);
			Mat4f.Scale(array, array, animatableRenderer.ScaleX, animatableRenderer.ScaleY, animatableRenderer.ScaleZ);
			Mat4f.RotateY(array, array, num * ((float)Math.PI / 180f));
			Mat4f.Translate(array, array, -0.5f, 0f, -0.5f);
			animatableRenderer.CustomTransform = array;
		}
	}

	public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis)
	{
		// The turn is removed from the stored mesh angle and wrapped into one full turn. For
		// example, an angle of 0 turned by 90° becomes −π/2, which wraps to 3π/2.
		float f = tree.GetFloat("meshAngleRad") - (float)degreeRotation * ((float)Math.PI / 180f);
		tree.SetFloat("meshAngleRad", GameMath.Mod(f, (float)Math.PI * 2f));
	}

	/// <summary>
	/// The block entity this display is embedded in, or null for a display
	/// that is a block of its own.
	/// </summary>
	public BlockEntity EmbeddedHost { get; private set; }

	/// <summary>
	/// How many voxels an embedded display raises surface zero by. <c>0f</c>
	/// means the default floor.
	/// </summary>
	public float EmbeddedFloorVoxels { get; set; }

	/// <summary>
	/// Set only through Embedded or EmbeddedPhantom.
	/// </summary>
	public bool IsEmbedded => EmbeddedHost != null;

	/// <summary>
	/// The room check an embedded display's placements must pass. Without one,
	/// placements on an embedded display are refused.
	/// </summary>
	public Func<Cuboidf, bool> EmbeddedRoomCheck { get; set; }

	/// <summary>
	/// Resolves whatever is at <paramref name="pos" /> to its display instance:
	/// the block entity itself when it is a display, otherwise the first
	/// registered resolver that returns one. Null for any block that is not
	/// a display.
	/// </summary>
	public static BEUniversalDisplay At(IBlockAccessor accessor, BlockPos pos)
	{
		// A null position resolves to no display.
		if (pos == null)
		{
			return null;
		}
		if (accessor.GetBlockEntity(pos) is BEUniversalDisplay result)
		{
			return result;
		}
		// Resolvers are tried in list order, and the first non-null result wins.
		foreach (Func<IBlockAccessor, BlockPos, BEUniversalDisplay> displayResolver in DisplayResolvers)
		{
			BEUniversalDisplay bEUniversalDisplay = displayResolver(accessor, pos);
			if (bEUniversalDisplay != null)
			{
				return bEUniversalDisplay;
			}
		}
		return null;
	}

	/// <summary>
	/// A display embedded in <paramref name="host" />, showing <paramref name="displayBlock" />
	/// at the host's position, loaded from <paramref name="saved" /> when given and
	/// initialized with the host's API.
	/// </summary>
	public static BEUniversalDisplay Embedded(BlockEntity host, Block displayBlock, ITreeAttribute saved = null)
	{
		BEUniversalDisplay bEUniversalDisplay = new BEUniversalDisplay();
		// The host, block and position are set before loading and Initialize, so both run against
		// the host's cell.
		bEUniversalDisplay.EmbeddedHost = host;
		bEUniversalDisplay.Block = displayBlock;
		bEUniversalDisplay.Pos = host.Pos.Copy();
		if (saved != null)
		{
			bEUniversalDisplay.LoadEmbedded(saved, host.Api.World);
		}
		bEUniversalDisplay.Initialize(host.Api);
		return bEUniversalDisplay;
	}

	/// <summary>
	/// Reads saved state into this display, keeping the host's position.
	/// </summary>
	public void LoadEmbedded(ITreeAttribute saved, IWorldAccessor world)
	{
		FromTreeAttributes(saved, world);
		if (EmbeddedHost?.Pos != null)
		{
			// The position is set again after reading, so the host's cell wins over whatever
			// FromTreeAttributes left in Pos.
			Pos = EmbeddedHost.Pos.Copy();
		}
	}

	/// <summary>
	/// A phantom display at the host's position, marked as embedded in
	/// <paramref name="host" />.
	/// </summary>
	public static BEUniversalDisplay EmbeddedPhantom(ICoreClientAPI api, BlockEntity host, Block displayBlock)
	{
		BEUniversalDisplay bEUniversalDisplay = Phantom(api, displayBlock, host.Pos);
		// Setting the host after Phantom makes IsEmbedded true for the phantom.
		bEUniversalDisplay.EmbeddedHost = host;
		return bEUniversalDisplay;
	}

	/// <summary>
	/// The surface index that a host-owned floor at <paramref name="floorVoxels" />
	/// occupies, or <c>-1</c> when it is not a whole voxel from 0 to 15. The top
	/// surface is kept when the floor is the current one and items already sit
	/// on it; otherwise floor n lands on surface n + 1.
	/// </summary>
	public int EmbeddedSurfaceForFloor(float floorVoxels)
	{
		if (!float.IsFinite(floorVoxels))
		{
			return -1;
		}
		// For example, 3.0 maps to surface 4, while 3.3 (not whole) and 16 (out of range) both
		// give -1.
		int num = (int)Math.Round(floorVoxels);
		if (num < 0 || num > 15 || Math.Abs((double)floorVoxels - (double)num) > 0.01)
		{
			return -1;
		}
		// The top surface 0 is kept only when the floor is unchanged (within 0.01) and at least
		// one non-empty slot decodes to surface 0.
		if (Math.Abs((double)EmbeddedFloorVoxels - (double)floorVoxels) < 0.01 && Enumerable.Any(SlotsSnapshot(), (KeyValuePair<string, ItemSlot> kv) => kv.Value != null && !kv.Value.Empty && UniversalDisplayLib.DisplaySlotId.Decode(kv.Key)?.SurfaceIndex == 0))
		{
			return 0;
		}
		return num + 1;
	}

	/// <summary>
	/// The surface index a host-owned face at <paramref name="depthVoxels" />
	/// from the host block's <paramref name="face" /> occupies, or <c>-1</c> when
	/// none does. The top face is handled by <see cref="EmbeddedSurfaceForFloor(float)" />;
	/// other faces resolve only to a posed surface.
	/// </summary>
	public int EmbeddedSurfaceFor(BlockFacing face, float depthVoxels)
	{
		if (face == BlockFacing.UP)
		{
			return EmbeddedSurfaceForFloor(depthVoxels);
		}
		if (!float.IsFinite(depthVoxels))
		{
			return -1;
		}
		// Side faces take any whole depth; there is no 0–15 range check here. The mapped surface
		// is accepted only if it exists and is posed.
		int num = (int)Math.Round(depthVoxels);
		if (Math.Abs((double)depthVoxels - (double)num) > 0.01)
		{
			return -1;
		}
		int num2 = OptionalDisplays.ChiselFaces.SurfaceFor(face, num);
		if (num2 >= 0)
		{
			DisplaySurface displaySurface = SurfaceBehavior?.GetSurface(num2);
			if (displaySurface != null && displaySurface.IsPosed)
			{
				return num2;
			}
		}
		return -1;
	}

	/// <summary>
	/// Whether an item with <paramref name="attr" /> fits at <paramref name="loc" />
	/// turned by <paramref name="rotation" />, taking the claims and placement
	/// height of <paramref name="player" /> (or the local player) into account.
	/// </summary>
	public bool EmbeddedPlacementFits(DisplaySlotId loc, DisplayableAttributes attr, float rotation, IPlayer player = null)
	{
		return EmbeddedPlacementFitsCore(loc, attr, rotation, player, null, null);
	}

	/// <summary>
	/// excludeSlot leaves one slot out of the overlap tests, and nudgeOverride replaces the
	/// player's placement height; the public wrapper passes neither.
	/// </summary>
	private bool EmbeddedPlacementFitsCore(DisplaySlotId loc, DisplayableAttributes attr, float rotation, IPlayer player, string excludeSlot, float? nudgeOverride)
	{
		// An ordinary display with no other items nearby always fits; when items are nearby, only
		// the neighbour-item test applies.
		if (!IsEmbedded && !UnboundedStacking)
		{
			if (!OtherItemsNearby())
			{
				return true;
			}
			DisplaySurface surface = SurfaceBehavior?.GetSurface(loc?.SurfaceIndex ?? (-1));
			if (surface != null && attr?.Size != null)
			{
				return !NeighbourItemsInTheWay(loc, surface, attr, rotation + SurfaceFacingDeg(surface), SlotsSnapshot(), nudgeOverride ?? PlacementHeight.For(Api, player ?? (Api as ICoreClientAPI)?.World.Player));
			}
			return true;
		}
		// Embedded or unbounded displays need a surface and a sized item, or the placement is
		// refused.
		DisplaySurface displaySurface = SurfaceBehavior?.GetSurface(loc?.SurfaceIndex ?? (-1));
		if (displaySurface == null || attr?.Size == null)
		{
			return false;
		}
		if (SurfaceUnheldSide(displaySurface))
		{
			return false;
		}
		KeyValuePair<string, ItemSlot>[] array = SlotsSnapshot();
		if (NeighbourItemsInTheWay(loc, displaySurface, attr, rotation + SurfaceFacingDeg(displaySurface), array, nudgeOverride ?? PlacementHeight.For(Api, player ?? (Api as ICoreClientAPI)?.World.Player)))
		{
			return false;
		}
		Cuboidf cuboidf = EmbeddedBounds(loc, displaySurface, attr, rotation + SurfaceFacingDeg(displaySurface), array, nudgeOverride ?? PlacementHeight.For(Api, player ?? (Api as ICoreClientAPI)?.World.Player));
		// The floor height in blocks is the surface's voxel Y plus the support beneath, plus the
		// embedded floor on surface 0. For example, Y 2 with support 3 gives 5/16, and an embedded
		// floor of 4 raises it to 9/16.
		float num = (float)(displaySurface.VoxelPosition.Y + SupportUnder(loc, displaySurface, attr, array)) / 16f + ((IsEmbedded && loc.SurfaceIndex == 0) ? EmbeddedFloorVoxels / 16f : 0f);
		Cuboidf cuboidf2 = ItemTilt.AboveFloor(cuboidf, attr, num);
		// cuboidf3 is the item's box in block frame and is used for claims and overlap tests.
		// cuboidf4 is its floor-adjusted counterpart and is handed to the room checks.
		Cuboidf cuboidf3 = BlockFrameBox(cuboidf, displaySurface);
		Cuboidf cuboidf4 = BlockFrameBox(cuboidf2, displaySurface);
		// Every registered room check must accept the floor-adjusted box; the first refusal ends
		// the test.
		foreach (Func<BEUniversalDisplay, Cuboidf, bool> placementRoomCheck in PlacementRoomChecks)
		{
			if (!placementRoomCheck(this, cuboidf4))
			{
				return false;
			}
		}
		if (player != null && !ClaimsAllow(player, cuboidf3, displaySurface))
		{
			return false;
		}
		// An unbounded display that is not embedded only checks other surfaces, and only when
		// SupportPerSurface is set.
		if (!IsEmbedded)
		{
			if (SupportPerSurface)
			{
				return !OtherSurfaceItemsHit(cuboidf3, loc.SurfaceIndex, array, excludeSlot);
			}
			return true;
		}
		// An embedded item must not sink more than FitSlack below the floor, must stay inside the
		// block apart from its outward side, and must pass EmbeddedRoomCheck, which must be set.
		if (!(cuboidf2.Y1 < num - FitSlack) && InBlockBesidesOutward(cuboidf3, displaySurface, FitSlack) && EmbeddedRoomCheck != null && EmbeddedRoomCheck(cuboidf4))
		{
			if (!ServerRules.ItemOverlapAllowed)
			{
				KeyValuePair<string, ItemSlot>[] array2 = array;
				for (int i = 0; i < array2.Length; i++)
				{
					KeyValuePair<string, ItemSlot> keyValuePair = array2[i];
					if (keyValuePair.Value == null || keyValuePair.Value.Empty || keyValuePair.Key == excludeSlot)
					{
						continue;
					}
					DisplaySlotId displaySlotId = DisplaySlotId.Decode(keyValuePair.Key);
					// Items are skipped when their slot cannot be decoded, when this free
					// placement descends from them, or when they sit lower in the same column,
					// which is the stack being placed on.
					if (displaySlotId == null || (FreeData(loc.Encoded) != null && FreeDescendsFrom(loc.Encoded, keyValuePair.Key)) || (FreeData(loc.Encoded) == null && displaySlotId.Y < loc.Y && SameEmbeddedColumn(loc, displaySlotId)))
					{
						continue;
					}
					DisplaySurface displaySurface2 = SurfaceBehavior.GetSurface(displaySlotId.SurfaceIndex);
					if (displaySurface2 == null)
					{
						continue;
					}
					DisplayableAttributes displayableAttributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(keyValuePair.Value, displaySurface2.DisplayCategory);
					if (displayableAttributes?.Size != null)
					{
						// The other item's bounds are computed with no nudge, from its own stored
						// rotation.
						Cuboidf cuboidf5 = BlockFrameBox(EmbeddedBounds(displaySlotId, displaySurface2, displayableAttributes, ItemRotationDeg(keyValuePair.Key, displayableAttributes, displaySurface2), array, null), displaySurface2);
						if (EmbeddedItemsOverlap(cuboidf3, cuboidf5))
						{
							return false;
						}
					}
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Opted into by the block's <c>unboundedStacking</c> attribute: items may be
	/// stacked on one surface without the usual footprint limit.
	/// </summary>
	public bool UnboundedStacking => ((CollectibleObject)base.Block)?.Attributes?["unboundedStacking"].AsBool() ?? false;

	public bool StackTargetFits(DisplaySlotId loc, DisplaySurface surface, DisplayableAttributes attr, float rotation, IPlayer player = null)
	{
		Size3f size3f = BlockBehaviorDisplaySurfaces.RotatedFootprint(attr.Size, rotation + SurfaceFacingDeg(surface));
		// The rotated footprint, centred on loc, must lie within the surface. For example, a width
		// of 4 needs X ≥ 2 and X + 2 ≤ the surface width, and the same holds for length on Z.
		if ((double)loc.X < (double)size3f.Width / 2.0 || (double)loc.Z < (double)size3f.Length / 2.0 || (double)loc.X + (double)size3f.Width / 2.0 > (double)surface.Size.Width || (double)loc.Z + (double)size3f.Length / 2.0 > (double)surface.Size.Length)
		{
			return false;
		}
		if (!ServerRules.ItemOverlapAllowed)
		{
			foreach (KeyValuePair<string, ItemSlot> item in SlotsSnapshot())
			{
				if (item.Value == null || item.Value.Empty)
				{
					continue;
				}
				DisplaySlotId displaySlotId = DisplaySlotId.Decode(item.Key);
				// Only items on the same surface and the same Y layer are compared.
				if (displaySlotId == null || displaySlotId.SurfaceIndex != loc.SurfaceIndex || displaySlotId.Y != loc.Y)
				{
					continue;
				}
				DisplayableAttributes displayableAttributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(item.Value, surface.DisplayCategory);
				if (displayableAttributes?.Size != null)
				{
					Size3f size3f2 = BlockBehaviorDisplaySurfaces.RotatedFootprint(displayableAttributes.Size, ItemRotationDeg(item.Key, displayableAttributes, surface));
					// The inequalities are strict, so footprints whose edges only touch are
					// allowed.
					if ((double)loc.X + (double)size3f.Width / 2.0 > (double)displaySlotId.X - (double)size3f2.Width / 2.0 && (double)loc.X - (double)size3f.Width / 2.0 < (double)displaySlotId.X + (double)size3f2.Width / 2.0 && (double)loc.Z + (double)size3f.Length / 2.0 > (double)displaySlotId.Z - (double)size3f2.Length / 2.0 && (double)loc.Z - (double)size3f.Length / 2.0 < (double)displaySlotId.Z + (double)size3f2.Length / 2.0)
					{
						return false;
					}
				}
			}
		}
		// Passing the footprint checks still leads to the full fit test, with claims and room
		// checks included.
		return EmbeddedPlacementFits(loc, attr, rotation, player);
	}

	/// <summary>
	/// True when one hand holds a chisel and the other a hammer.
	/// </summary>
	public static bool IsChisellingPair(ItemSlot main, ItemSlot off)
	{
		// The chisel and hammer may be held in either hand.
		EnumTool? enumTool = main?.Itemstack?.Collectible?.GetTool(main);
		EnumTool? enumTool2 = off?.Itemstack?.Collectible?.GetTool(off);
		if (enumTool != EnumTool.Chisel || enumTool2 != EnumTool.Hammer)
		{
			return enumTool == EnumTool.Hammer && enumTool2 == EnumTool.Chisel;
		}
		return true;
	}

	public static bool ChisellingToolsHeld(ItemSlot held, IPlayer player)
	{
		// With a null player there is no off-hand slot, so the answer is false.
		return IsChisellingPair(held, player?.Entity?.LeftHandItemSlot);
	}

	/// <summary>
	/// True when placing onto this display should give way to chiselling: the
	/// display is embedded or stacks without limit, and the local player holds
	/// a chisel and a hammer.
	/// </summary>
	public bool SuppressPlacement(ItemSlot held)
	{
		// Off the client, Api is not an ICoreClientAPI, so the player is null and placement is
		// never suppressed.
		return SuppressPlacement(held, (Api as ICoreClientAPI)?.World.Player);
	}

	/// <summary>
	/// As <see cref="SuppressPlacement(ItemSlot)" />, for the given player's
	/// off-hand.
	/// </summary>
	public bool SuppressPlacement(ItemSlot held, IPlayer player)
{
	return (IsEmbedded || UnboundedStacking) && ChisellingToolsHeld(held, player);
}
}
