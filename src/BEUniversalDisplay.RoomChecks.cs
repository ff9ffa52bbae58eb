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
		string[] anims = Enumerable.Range(0, frameBoxGroups.Length).Select(OpenAnimFor).ToArray();
		// A pane index with no frame box group has nothing to measure, so the door is allowed.
		if (pane < 0 || pane >= anims.Length)
		{
			return true;
		}
		// Only the asked-for pane takes the new animation; the other panes keep their current
		// state for the measurement. A null animation becomes an empty string.
		anims[pane] = animOpen ?? "";
		UniversalDisplayLib.Reach.PaneBoxes paneBoxes = UniversalDisplayLib.Reach.PaneBoxes.For(Api, MeasuredBlock()?.Shape, anims, paneStates);
		// With no open box for this pane there is nothing to sweep, so the answer is yes.
		Cuboidf openBox = paneBoxes?.Open[pane];
		if (openBox == null)
		{
			return true;
		}
		// The recorded sweep is used when it has boxes; otherwise the fully open box stands in for
		// the whole swing.
		Cuboidf[] sweep = ((pane < paneBoxes.Sweep.Length && paneBoxes.Sweep[pane].Length != 0) ? paneBoxes.Sweep[pane] : new[] { openBox });
		IBlockAccessor blockAccessor = Api.World.BlockAccessor;
		foreach (Cuboidf box in sweep)
		{
			// AutoBoxes.Cut splits the turned box into pieces keyed by cell offset from Pos, so
			// each piece is checked against the block in its own cell.
			foreach ((var offset, var piece) in AutoBoxes.Cut(Turned(box)))
			{
				// Offset (0,0,0) is the display's own cell and is never checked.
				if (offset.x != 0 || offset.y != 0 || offset.z != 0)
				{
					BlockPos cell = Pos.AddCopy(offset.x, offset.y, offset.z);
					// Claims are tested only when a player is given; with a null player this check
					// is skipped.
					if (byPlayer != null && Api.World.Claims.TestAccess(byPlayer, cell, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted)
					{
						return false;
					}
					// Cells without a filler are judged by their blocks: any non-zero block on
					// layer 2 refuses at once.
					if (!(blockAccessor.GetBlockEntity(cell) is BEAutoBoxesFiller filler))
					{
						if (blockAccessor.GetBlock(cell, 2).Id != 0)
						{
							return false;
						}
						Block block = blockAccessor.GetBlock(cell, 1);
						// Air, blocks with Replaceable at 6000 or above, and blocks whose occupied
						// boxes miss this piece all let the door pass.
						if (block.Id == 0 || block.Replaceable >= 6000 || !OccupiedIn(blockAccessor, cell, block, Pos).Any(occupied => Overlaps(piece, occupied)))
						{
							continue;
						}
						return false;
					}
					// A filler that this display owns or shares already belongs to it and never
					// blocks.
					if (!(filler.Owner?.Equals(Pos) ?? false) && !filler.HasSharer(Pos))
					{
						// Every owner of a foreign filler must be a display, and none of their
						// collision boxes or open parts in this cell may overlap the piece. A
						// non-display owner refuses, and so does a filler with no owners at all
						// (anyOwner stays false).
						bool anyOwner = false;
						foreach (BlockPos ownerPos in filler.AllOwners())
						{
							if (!(blockAccessor.GetBlockEntity(ownerPos) is BEUniversalDisplay owner))
							{
								return false;
							}
							anyOwner = true;
							foreach (Cuboidf part in owner.AutoCollisionAt(cell).Concat(owner.OpenPartsIn(cell)))
							{
								if (Overlaps(piece, part))
								{
									return false;
								}
							}
						}
						if (!anyOwner)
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
		BEUniversalDisplay display = accessor.GetBlockEntity(at) as BEUniversalDisplay;
		// A display answers with its collision boxes minus those it keeps for asker; any other
		// block answers with its selection boxes.
		Cuboidf[] boxes = ((display != null) ? display.CollisionExcept(asker) : block.GetSelectionBoxes(accessor, at));
		// A null box list is treated as empty, so the caller's Any() never sees null.
		if (boxes == null)
		{
			boxes = Array.Empty<Cuboidf>();
		}
		return boxes;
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
		string[] anims = Enumerable.Range(0, frameBoxGroups.Length).Select(OpenAnimFor).ToArray();
		// When the pane index is out of range, paneBoxes is null, the shut box is null and the
		// method returns false.
		UniversalDisplayLib.Reach.PaneBoxes paneBoxes = ((pane >= 0 && pane < anims.Length) ? UniversalDisplayLib.Reach.PaneBoxes.For(Api, MeasuredBlock()?.Shape, anims, paneStates) : null);
		Cuboidf shutBox = paneBoxes?.Shut[pane];
		if (shutBox == null)
		{
			return false;
		}
		// The shut box is always added to the sweep, so a pane with an empty sweep is still tested
		// where its door sits.
		Cuboidf[] sweep = ((pane < paneBoxes.Sweep.Length) ? paneBoxes.Sweep[pane].Append(shutBox).ToArray() : new[] { shutBox });
		IBlockAccessor blockAccessor = Api.World.BlockAccessor;
		foreach (Cuboidf box in sweep)
		{
			foreach ((var offset, var piece) in AutoBoxes.Cut(Turned(box)))
			{
				BlockPos cell = Pos.AddCopy(offset.x, offset.y, offset.z);
				// The set is created anew for each piece, so a display is tested at most once per
				// piece.
				HashSet<BlockPos> tested = new HashSet<BlockPos>();
				// The 3×3×3 block around the piece's cell is searched, which finds displays whose
				// own position lies next to that cell.
				for (int dx = -1; dx <= 1; dx++)
				{
					for (int dy = -1; dy <= 1; dy++)
					{
						for (int dz = -1; dz <= 1; dz++)
						{
							BlockPos near = cell.AddCopy(dx, dy, dz);
							BlockEntity blockEntity = blockAccessor.GetBlockEntity(near);
							// A filler stands for all of its owners; any other entity, including
							// null, is taken as it is, and the cast below drops whatever is not a
							// display.
							IEnumerable<BlockEntity> candidates = ((!(blockEntity is BEAutoBoxesFiller filler)) ? new[] { blockEntity } : filler.AllOwners().Select<BlockPos, BlockEntity>(blockAccessor.GetBlockEntity));
							foreach (BlockEntity owner in candidates)
							{
								BEUniversalDisplay display = owner as BEUniversalDisplay;
								// The display itself is skipped.
								if (display != null && !display.Pos.Equals(Pos) && tested.Add(display.Pos))
								{
									foreach (Cuboidf part in display.AutoCollisionAt(cell).Concat(display.OpenPartsIn(cell)))
									{
										if (Overlaps(piece, part))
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
		if (!(capi == null) && !(Block == null) && !(Pos == null))
		{
			// A block that absorbs no light lights itself, so the cell is reset to its own
			// (0,0,0).
			if (!(Block.LightAbsorption > 0))
			{
				LightCell.Set(0, 0, 0);
				return;
			}
			IBlockAccessor blockAccessor = capi.World.BlockAccessor;
			// Starting below zero means the first face always wins; on a tie the face that comes
			// first in lightSides is kept.
			float brightestLight = -1f;
			Vec3i brightest = new Vec3i();
			foreach (BlockFacing face in lightSides)
			{
				Vec4f lightRGBs = blockAccessor.GetLightRGBs(Pos.X + face.Normali.X, Pos.Y + face.Normali.Y, Pos.Z + face.Normali.Z);
				// A face's brightness is the largest of its R, G, B and A channels.
				float light = Math.Max(Math.Max(lightRGBs.R, lightRGBs.G), Math.Max(lightRGBs.B, lightRGBs.A));
				if (light > brightestLight)
				{
					brightestLight = light;
					brightest = face.Normali;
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
		// For a new renderer, its position vector is swapped for this display's own copy
		// (_litPos), so later Set calls move the renderer directly. Clearing _litFor forces the
		// transform to be rebuilt.
		if (animatableRenderer != _litRenderer)
		{
			if (!(rendererPosField.GetValue(animatableRenderer) is Vec3d rendererPos))
			{
				return;
			}
			_litRenderer = animatableRenderer;
			_litBase = rendererPos.Clone();
			_litPos = rendererPos.Clone();
			rendererPosField.SetValue(animatableRenderer, _litPos);
			_litFor = null;
		}
		float rotY = animatableRenderer.rotationDeg?.Y ?? 0f;
		// The transform is rebuilt only when LightCell or the renderer's Y rotation has changed
		// since the last pass.
		if (!(_litFor != null) || !_litFor.Equals(LightCell) || rotY != _litRotY)
		{
			_litFor = LightCell.Clone();
			_litRotY = rotY;
			// For example, with base (10, 64, 20) and LightCell (1, 0, 0), light is read at (11,
			// 64, 20).
			_litPos.Set(_litBase.X + LightCell.X, _litBase.Y + LightCell.Y, _litBase.Z + LightCell.Z);
			// With no offset the mesh needs no correction, so any custom transform is removed.
			if (LightCell.X == 0 && LightCell.Y == 0 && LightCell.Z == 0)
			{
				animatableRenderer.CustomTransform = null;
				return;
			}
			// The mesh is first shifted back by -LightCell so it draws at its real cell. It is
			// then scaled and turned about the block's centre (0.5, 0, 0.5) by the renderer's
			// scale and Y rotation, given in degrees and converted to radians.
			float[] transform = Mat4f.Create();
			Mat4f.Translate(transform, transform, -LightCell.X, -LightCell.Y, -LightCell.Z);
			Mat4f.Translate(transform, transform, 0.5f, 0f, 0.5f);
			Mat4f.Scale(transform, transform, animatableRenderer.ScaleX, animatableRenderer.ScaleY, animatableRenderer.ScaleZ);
			Mat4f.RotateY(transform, transform, rotY * GameMath.DEG2RAD);
			Mat4f.Translate(transform, transform, -0.5f, 0f, -0.5f);
			animatableRenderer.CustomTransform = transform;
		}
	}

	public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis)
	{
		// The turn is removed from the stored mesh angle and wrapped into one full turn. For
		// example, an angle of 0 turned by 90° becomes −π/2, which wraps to 3π/2.
		float angle = tree.GetFloat("meshAngleRad") - degreeRotation * GameMath.DEG2RAD;
		tree.SetFloat("meshAngleRad", GameMath.Mod(angle, (float)Math.PI * 2f));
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
			BEUniversalDisplay resolved = displayResolver(accessor, pos);
			if (resolved != null)
			{
				return resolved;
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
		BEUniversalDisplay display = new BEUniversalDisplay();
		// The host, block and position are set before loading and Initialize, so both run against
		// the host's cell.
		display.EmbeddedHost = host;
		display.Block = displayBlock;
		display.Pos = host.Pos.Copy();
		if (saved != null)
		{
			display.LoadEmbedded(saved, host.Api.World);
		}
		display.Initialize(host.Api);
		return display;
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
		BEUniversalDisplay phantom = Phantom(api, displayBlock, host.Pos);
		// Setting the host after Phantom makes IsEmbedded true for the phantom.
		phantom.EmbeddedHost = host;
		return phantom;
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
		int floor = (int)Math.Round(floorVoxels);
		if (floor < 0 || floor > 15 || Math.Abs((double)floorVoxels - (double)floor) > 0.01)
		{
			return -1;
		}
		// The top surface 0 is kept only when the floor is unchanged (within 0.01) and at least
		// one non-empty slot decodes to surface 0.
		if (Math.Abs((double)EmbeddedFloorVoxels - (double)floorVoxels) < 0.01 && SlotsSnapshot().Any(kv => kv.Value != null && !kv.Value.Empty && DisplaySlotId.Decode(kv.Key)?.SurfaceIndex == 0))
		{
			return 0;
		}
		return floor + 1;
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
		int depth = (int)Math.Round(depthVoxels);
		if (Math.Abs((double)depthVoxels - (double)depth) > 0.01)
		{
			return -1;
		}
		int surfaceIndex = OptionalDisplays.ChiselFaces.SurfaceFor(face, depth);
		if (surfaceIndex >= 0)
		{
			DisplaySurface displaySurface = SurfaceBehavior?.GetSurface(surfaceIndex);
			if (displaySurface != null && displaySurface.IsPosed)
			{
				return surfaceIndex;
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
		KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
		if (NeighbourItemsInTheWay(loc, displaySurface, attr, rotation + SurfaceFacingDeg(displaySurface), slots, nudgeOverride ?? PlacementHeight.For(Api, player ?? (Api as ICoreClientAPI)?.World.Player)))
		{
			return false;
		}
		Cuboidf bounds = EmbeddedBounds(loc, displaySurface, attr, rotation + SurfaceFacingDeg(displaySurface), slots, nudgeOverride ?? PlacementHeight.For(Api, player ?? (Api as ICoreClientAPI)?.World.Player));
		// The floor height in blocks is the surface's voxel Y plus the support beneath, plus the
		// embedded floor on surface 0. For example, Y 2 with support 3 gives 5/16, and an embedded
		// floor of 4 raises it to 9/16.
		float floor = (float)(displaySurface.VoxelPosition.Y + SupportUnder(loc, displaySurface, attr, slots)) / 16f + ((IsEmbedded && loc.SurfaceIndex == 0) ? EmbeddedFloorVoxels / 16f : 0f);
		Cuboidf lifted = ItemTilt.AboveFloor(bounds, attr, floor);
		// frame is the item's box in block frame and is used for claims and overlap tests.
		// liftedFrame is its floor-adjusted counterpart and is handed to the room checks.
		Cuboidf frame = BlockFrameBox(bounds, displaySurface);
		Cuboidf liftedFrame = BlockFrameBox(lifted, displaySurface);
		// Every registered room check must accept the floor-adjusted box; the first refusal ends
		// the test.
		foreach (Func<BEUniversalDisplay, Cuboidf, bool> placementRoomCheck in PlacementRoomChecks)
		{
			if (!placementRoomCheck(this, liftedFrame))
			{
				return false;
			}
		}
		if (player != null && !ClaimsAllow(player, frame, displaySurface))
		{
			return false;
		}
		// An unbounded display that is not embedded only checks other surfaces, and only when
		// SupportPerSurface is set.
		if (!IsEmbedded)
		{
			if (SupportPerSurface)
			{
				return !OtherSurfaceItemsHit(frame, loc.SurfaceIndex, slots, excludeSlot);
			}
			return true;
		}
		// An embedded item must not sink more than FitSlack below the floor, must stay inside the
		// block apart from its outward side, and must pass EmbeddedRoomCheck, which must be set.
		if (!(lifted.Y1 < floor - FitSlack) && InBlockBesidesOutward(frame, displaySurface, FitSlack) && EmbeddedRoomCheck != null && EmbeddedRoomCheck(liftedFrame))
		{
			if (!ServerRules.ItemOverlapAllowed)
			{
				foreach (KeyValuePair<string, ItemSlot> other in slots)
				{
					if (other.Value == null || other.Value.Empty || other.Key == excludeSlot)
					{
						continue;
					}
					DisplaySlotId otherLoc = DisplaySlotId.Decode(other.Key);
					// Items are skipped when their slot cannot be decoded, when this free
					// placement descends from them, or when they sit lower in the same column,
					// which is the stack being placed on.
					if (otherLoc == null || (FreeData(loc.Encoded) != null && FreeDescendsFrom(loc.Encoded, other.Key)) || (FreeData(loc.Encoded) == null && otherLoc.Y < loc.Y && SameEmbeddedColumn(loc, otherLoc)))
					{
						continue;
					}
					DisplaySurface otherSurface = SurfaceBehavior.GetSurface(otherLoc.SurfaceIndex);
					if (otherSurface == null)
					{
						continue;
					}
					DisplayableAttributes otherAttr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(other.Value, otherSurface.DisplayCategory);
					if (otherAttr?.Size != null)
					{
						// The other item's bounds are computed with no nudge, from its own stored
						// rotation.
						Cuboidf otherBox = BlockFrameBox(EmbeddedBounds(otherLoc, otherSurface, otherAttr, ItemRotationDeg(other.Key, otherAttr, otherSurface), slots, null), otherSurface);
						if (EmbeddedItemsOverlap(frame, otherBox))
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
	public bool UnboundedStacking => Block?.Attributes?["unboundedStacking"].AsBool() ?? false;

	public bool StackTargetFits(DisplaySlotId loc, DisplaySurface surface, DisplayableAttributes attr, float rotation, IPlayer player = null)
	{
		Size3f footprint = BlockBehaviorDisplaySurfaces.RotatedFootprint(attr.Size, rotation + SurfaceFacingDeg(surface));
		// The rotated footprint, centred on loc, must lie within the surface. For example, a width
		// of 4 needs X ≥ 2 and X + 2 ≤ the surface width, and the same holds for length on Z.
		if ((double)loc.X < (double)footprint.Width / 2.0 || (double)loc.Z < (double)footprint.Length / 2.0 || (double)loc.X + (double)footprint.Width / 2.0 > (double)surface.Size.Width || (double)loc.Z + (double)footprint.Length / 2.0 > (double)surface.Size.Length)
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
				DisplaySlotId otherLoc = DisplaySlotId.Decode(item.Key);
				// Only items on the same surface and the same Y layer are compared.
				if (otherLoc == null || otherLoc.SurfaceIndex != loc.SurfaceIndex || otherLoc.Y != loc.Y)
				{
					continue;
				}
				DisplayableAttributes otherAttr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(item.Value, surface.DisplayCategory);
				if (otherAttr?.Size != null)
				{
					Size3f otherFootprint = BlockBehaviorDisplaySurfaces.RotatedFootprint(otherAttr.Size, ItemRotationDeg(item.Key, otherAttr, surface));
					// The inequalities are strict, so footprints whose edges only touch are
					// allowed.
					if ((double)loc.X + (double)footprint.Width / 2.0 > (double)otherLoc.X - (double)otherFootprint.Width / 2.0 && (double)loc.X - (double)footprint.Width / 2.0 < (double)otherLoc.X + (double)otherFootprint.Width / 2.0 && (double)loc.Z + (double)footprint.Length / 2.0 > (double)otherLoc.Z - (double)otherFootprint.Length / 2.0 && (double)loc.Z - (double)footprint.Length / 2.0 < (double)otherLoc.Z + (double)otherFootprint.Length / 2.0)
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
		EnumTool? mainTool = main?.Itemstack?.Collectible?.GetTool(main);
		EnumTool? offTool = off?.Itemstack?.Collectible?.GetTool(off);
		if (mainTool != EnumTool.Chisel || offTool != EnumTool.Hammer)
		{
			return mainTool == EnumTool.Hammer && offTool == EnumTool.Chisel;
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
