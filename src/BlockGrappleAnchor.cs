/*
 * Turns a deployed grapple anchor back into items. The anchor's block entity stores the facing,
 * column flags, skip count and rope count, and RemoveRopeColumn uses them to find and clear the
 * rope column and to build one hook stack and one rope stack. Interacting with the anchor gives
 * back all removed rope, to the inventory first and then as drops, while breaking it drops the
 * hook and a rope amount that can be reduced. The anchor also breaks itself on the server when
 * ItemGrappleHook.IsFree reports the cell below it as free.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Briveno;

/// <summary>
/// Represents a deployed grappling hook on a solid block.
/// Metal, facing, and deployment geometry live on the block entity; the block row stays a single
/// state for tool mining. Breaking the anchor restores that metal's hook and its rope column.
/// </summary>
public class BlockGrappleAnchor : Block
{
    // Canonical placed rope (south). Used for break returns so collected rope is not
    // split between north/south variants from texture rotation.
    private static readonly AssetLocation CanonicalRopeReturn =
        new("briveno", "braidedclimbingrope-south");
    private const string BraidedRopePathPrefix = "braidedclimbingrope";

    /// <summary>
    /// Any block in the briveno domain whose path starts with the rope prefix counts, so every rope
    /// variant matches; a null block or code gives false.
    /// </summary>
    private static bool IsBraidedRopeBlock(Block block)
    {
        if (block?.Code == null) return false;
        return block.Code.Domain == "briveno" &&
               block.Code.Path.StartsWith(BraidedRopePathPrefix, StringComparison.Ordinal);
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);
        if (world.Side != EnumAppSide.Server) return;

        // The anchor is broken with no player whenever the cell directly below it counts as free.
        if (ItemGrappleHook.IsFree(world.BlockAccessor, pos.DownCopy(1)))
        {
            world.BlockAccessor.BreakBlock(pos, null);
        }
    }

    public override bool OnBlockInteractStart(
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel
    )
    {
        // The client only reports the interaction as handled; the server does the removal.
        if (world.Side != EnumAppSide.Server) return true;

        BlockPos position = blockSel.Position;
        if (world.BlockAccessor.GetBlockEntity(position) is not BEGrappleAnchor anchor)
        {
            return false;
        }

        // Without build-or-break access in the claim, nothing is removed and the interaction
        // fails.
        if (!world.Claims.TryAccess(byPlayer, position, EnumBlockAccessFlags.BuildOrBreak))
        {
            return false;
        }

        (ItemStack hookStack, ItemStack ropeStack) =
            RemoveRopeColumn(world, position, anchor, fullReturn: true);

        // The rope is cleared first because it reads the anchor's block entity, and only then is
        // the anchor cell set to block id 0.
        world.BlockAccessor.SetBlock(0, position);

        if (hookStack != null)
        {
            // Stacks that don't fit in the inventory drop at the centre of the anchor block.
            if (!byPlayer.InventoryManager.TryGiveItemstack(hookStack))
            {
                world.SpawnItemEntity(hookStack, position.ToVec3d().Add(0.5, 0.5, 0.5));
            }
        }

        if (ropeStack != null && ropeStack.StackSize > 0)
        {
            if (!byPlayer.InventoryManager.TryGiveItemstack(ropeStack))
            {
                world.SpawnItemEntity(ropeStack, position.ToVec3d().Add(0.5, 0.5, 0.5));
            }
        }

        return true;
    }

    public override void OnBlockBroken(
        IWorldAccessor world,
        BlockPos pos,
        IPlayer byPlayer,
        float dropQuantityMultiplier = 1f
    )
    {
        // Removal needs both the block entity, which holds the geometry, and the server side;
        // otherwise only the base break runs.
        if (world.BlockAccessor.GetBlockEntity(pos) is BEGrappleAnchor anchor
            && world.Side == EnumAppSide.Server)
        {
            (ItemStack hookStack, ItemStack ropeStack) =
                RemoveRopeColumn(world, pos, anchor, fullReturn: false);

            if (hookStack != null)
            {
                world.SpawnItemEntity(hookStack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }

            if (ropeStack != null && ropeStack.StackSize > 0)
            {
                world.SpawnItemEntity(ropeStack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
        }

        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    /// <summary>
    /// Clears placed rope cells from the recorded BE range.
    /// <paramref name="fullReturn"/> restores the rope as deployed; otherwise, for sets of more
    /// than 5 cells, only 50% (copper) or 75% (other metals) of the removed rope is returned.
    /// </summary>
    private static (ItemStack hookStack, ItemStack ropeStack) RemoveRopeColumn(
        IWorldAccessor world,
        BlockPos anchorPos,
        BEGrappleAnchor be,
        bool fullReturn
    )
    {
        // An unknown facing code falls back to north. Example for the lip column: an anchor at
        // (10,64,10) facing north gives frontCell (10,63,10), lipBase (10,63,9) and a top cell of
        // (10,62,9).
        BlockFacing facing = BlockFacing.FromCode(be.Facing) ?? BlockFacing.NORTH;
        BlockPos topPos;
        if (be.RopeFrontColumn)
        {
            topPos = be.RopeStartsBelowFrontCell
                ? anchorPos.AddCopy(facing).DownCopy(1)
                : anchorPos.AddCopy(facing);
        }
        else if (be.RopeUsesLipColumn)
        {
            BlockPos frontCell = anchorPos.DownCopy(1);
            BlockPos lipBase = frontCell.AddCopy(facing);
            topPos = lipBase.DownCopy(1);
        }
        else
        {
            topPos = anchorPos.DownCopy(1);
        }

        // Each skipped cell lowers the top by one, so a skip of 2 moves y 62 to y 60.
        for (int i = 0; i < be.DownSkipBeforeRope; i++)
        {
            topPos = topPos.DownCopy(1);
        }

        int brokenCount = 0;
        // Walks exactly RopeCount cells down. Cells that no longer hold braided rope are left
        // alone but still advance the position, so brokenCount can be lower than RopeCount.
        for (int i = 0; i < be.RopeCount; i++)
        {
            Block ropeBlock = world.BlockAccessor.GetBlock(topPos);
            if (IsBraidedRopeBlock(ropeBlock))
            {
                world.BlockAccessor.SetBlock(0, topPos);
                brokenCount++;
            }
            topPos = topPos.DownCopy(1);
        }

        // The hook item code comes from the stored metal, and the stored durability is copied onto
        // it. If no item has that code, no hook stack is returned.
        Item hookItem = world.GetItem(
            new AssetLocation("briveno", $"grapplehook-{be.Metal}")
        );
        ItemStack hookStack = null;
        if (hookItem != null)
        {
            hookStack = new ItemStack(hookItem, 1);
            hookStack.Attributes.SetInt("durability", be.HookDurability);
        }

        // A full return gives back every removed cell. A break uses the reduced amount.
        int ropeReturned = fullReturn
            ? brokenCount
            : CalculateRopeReturn(be.RopeCount, brokenCount, be.Metal);

        ItemStack ropeStack = null;
        if (ropeReturned > 0)
        {
            Block canonicalRope = world.GetBlock(CanonicalRopeReturn);
            if (canonicalRope != null)
            {
                ropeStack = new ItemStack(canonicalRope, ropeReturned);
            }
        }

        return (hookStack, ropeStack);
    }

    /// <summary>
    /// The threshold uses the deployed count, and the percentage uses the count actually removed.
    /// Example: deployed 10 and removed 7 gives ceil(3.5) = 4 for copper and ceil(5.25) = 6 for
    /// other metals. A deployed count of 5 or less returns all 7.
    /// </summary>
    private static int CalculateRopeReturn(int originalCount, int remainingCount, string metal)
    {
        if (originalCount <= 5)
        {
            return remainingCount;
        }

        double keepPercentage = metal == "copper" ? 0.50 : 0.75;
        return (int)Math.Ceiling(remainingCount * keepPercentage);
    }
}
