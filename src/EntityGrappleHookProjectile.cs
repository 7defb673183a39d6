/*
 * Flies a thrown grapple hook and, on the server, lays the anchor and its rope. Each tick the base
 * projectile moves it. Within one block of its target's centre, Deploy puts an anchor on the cell
 * above the target and hangs rope down from the cell in front of the anchor, on the thrower's
 * side. It then takes that rope and the hook out of the thrower's inventory, and the hook dies. A
 * hook that gets farther than the grapple picking range plus one from where it first ticked dies
 * without deploying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Briveno;

/// <summary>The thrown hook: on the server it deploys at its target, or dies past the throw range.</summary>
public class EntityGrappleHookProjectile : EntityProjectile
{
    /// <summary>
    /// The rope-top search checks the front cell and up to four cells below it, for steps 0 to 4.
    /// If none is free, steps ends at 5, no rope is laid and every column flag stays false.
    /// </summary>
    private const int MaxRopeTopSteps = 4;

    public long FiredById { get; set; }
    public string InvClassName { get; set; }
    public int SlotIndex { get; set; }
    public BlockPos TargetPos { get; set; }

    private Vec3d _startPos;

    public override void OnGameTick(float dt)
    {
        // Recorded on the first tick, before the base class moves the hook, so the range check
        // measures from the throw point.
        _startPos ??= Pos.XYZ;
        base.OnGameTick(dt);
        if (World?.Side != EnumAppSide.Server || TargetPos == null || !Alive) return;

        // Measures to the target block's centre. The hook deploys once within one block of it, and
        // it dies in the next line even when Deploy returned early.
        if (Pos.XYZ.DistanceTo(TargetPos.ToVec3d().Add(0.5, 0.5, 0.5)) <= 1)
        {
            Deploy();
            Die();
        }
        else if (Pos.XYZ.DistanceTo(_startPos) > BrivenoModSystem.GrapplePickingRange + 1)
        {
            Die();
        }
    }

    private void Deploy()
    {
        if (World.GetEntityById(FiredById) is not EntityPlayer thrower) return;
        IPlayerInventoryManager inventories = thrower.Player.InventoryManager;
        // The hook is re-read from the slot named in the packet. If that slot no longer holds a
        // grapple hook, nothing is placed.
        ItemSlot hookSlot = inventories.GetOwnInventory(InvClassName)?[SlotIndex];
        if (hookSlot?.Itemstack?.Collectible is not ItemGrappleHook hook) return;
        IBlockAccessor blockAccessor = World.BlockAccessor;
        // Checked again because the target or the cell above it may have changed while the hook
        // flew.
        if (!ItemGrappleHook.CanHoldAnchor(blockAccessor, TargetPos)) return;

        BlockPos anchorPos = TargetPos.UpCopy(1);
        // The anchor faces the thrower along whichever axis has the larger offset, and ties go to
        // east or west. Example: a thrower at x 0.5, z 0.5 and an anchor at x 0, z -6 give dx 0
        // and dz 6, so SOUTH and the front cell z -5.
        double dx = thrower.Pos.X - (anchorPos.X + 0.5), dz = thrower.Pos.Z - (anchorPos.Z + 0.5);
        BlockFacing facing = Math.Abs(dx) >= Math.Abs(dz)
            ? (dx > 0 ? BlockFacing.EAST : BlockFacing.WEST)
            : (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH);

        // The rope's top is the first free cell from the front cell down; RemoveRopeColumn finds it from the flags set below.
        BlockPos ropeTop = anchorPos.AddCopy(facing);
        int steps = 0;
        // Example: a free front cell gives steps 0. A front cell and the cell below it both
        // blocked, with the next one free, give steps 2.
        for (; steps <= MaxRopeTopSteps && !ItemGrappleHook.IsFree(blockAccessor, ropeTop); steps++)
        {
            ropeTop = ropeTop.DownCopy(1);
        }

        List<ItemSlot> ropeSlots = inventories.Inventories.Values.SelectMany(inventory => inventory)
            .Where(slot => BlockBraidedClimbingRope.IsBraidedRopeBlock(slot.Itemstack?.Block)).ToList();
        int ropeCarried = ropeSlots.Sum(slot => slot.Itemstack.StackSize);
        // Only the north facing gets the north rope. East, west and south all use the south
        // variant.
        Block ropeBlock = World.GetBlock(new AssetLocation("briveno",
            facing == BlockFacing.NORTH ? "braidedclimbingrope-north" : "braidedclimbingrope-south"));

        int ropeCount = 0;
        GrappleRopePlacement.Active = true;
        // The steps check keeps rope off a failed search. Laying stops at the first cell that is
        // not free or when the carried rope runs out. With height 6, the front cell at y 7 and a
        // floor at y 0, this gives 7 cells when 10 ropes are carried.
        for (BlockPos cell = ropeTop; steps <= MaxRopeTopSteps && ropeCount < ropeCarried && ItemGrappleHook.IsFree(blockAccessor, cell); cell = cell.DownCopy(1))
        {
            blockAccessor.SetBlock(ropeBlock.BlockId, cell);
            ropeCount++;
        }
        GrappleRopePlacement.Active = false;

        int ropeToTake = ropeCount;
        // Rope is taken from the slots in inventory order until exactly the number placed has been
        // removed.
        foreach (ItemSlot slot in ropeSlots.TakeWhile(_ => ropeToTake > 0))
        {
            ropeToTake -= slot.TakeOut(ropeToTake).StackSize;
            slot.MarkDirty();
        }

        // Durability is read before the hook leaves the slot, because TakeOut can empty it.
        int hookDurability = hook.GetRemainingDurability(hookSlot.Itemstack), maxDurability = hook.GetMaxDurability(hookSlot.Itemstack);
        hookSlot.TakeOut(1);
        hookSlot.MarkDirty();

        blockAccessor.SetBlock(World.GetBlock(new AssetLocation("briveno", "grappleanchor")).BlockId, anchorPos);
        if (blockAccessor.GetBlockEntity(anchorPos) is not BEGrappleAnchor anchor) return;
        anchor.Facing = facing.Code;
        // steps 0 keeps the rope in the front column from its top cell. steps 1 is the front
        // column starting one cell lower. steps 2 to 4 use the lip column, skipping steps minus 2
        // cells, so steps 3 skips 1.
        anchor.RopeFrontColumn = steps <= 1;
        anchor.RopeStartsBelowFrontCell = steps == 1;
        anchor.RopeUsesLipColumn = steps >= 2 && steps <= MaxRopeTopSteps;
        anchor.DownSkipBeforeRope = anchor.RopeUsesLipColumn ? steps - 2 : 0;
        // This is the last dash-separated part of the hook's code, so grapplehook-copper stores
        // copper.
        anchor.Metal = hook.LastCodePart();
        anchor.RopeCount = ropeCount;
        anchor.HookDurability = hookDurability;
        anchor.MaxDurability = maxDurability;
        anchor.MarkDirty();
    }
}
