using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Briveno;

/// <summary>
/// Climbable rope block placed by the grapple hook.
/// Uses a block entity to distinguish grapple‑owned ropes from other sources.
/// When broken, all braided rope cells directly below it break too,
/// and the rope removed below is returned as one stack.
/// </summary>
public class BlockBraidedClimbingRope : Block
{
    private const string RopePathPrefix = "braidedclimbingrope";

    // Canonical placed rope (south) used for break returns.
    private static readonly AssetLocation CanonicalRopeReturn =
        new("briveno", "braidedclimbingrope-south");

    /// <summary>
    /// Ropes with a block entity are climbable only when they belong to a grapple column.
    /// Falls back to the block attribute for ropes without a block entity.
    /// </summary>
    public override bool IsClimbable(BlockPos pos)
    {
        // The block attribute is checked first, so a non-climbable variant never becomes climbable
        // through its block entity.
        if (!Climbable) return false;
        if (api?.World?.BlockAccessor == null) return false;

        // Ropes without a BEBraidedRope fall back to the block's own Climbable flag.
        return api.World.BlockAccessor.GetBlockEntity(pos) is BEBraidedRope rope
            ? rope.FromGrappleColumn
            : Climbable;
    }

    public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(world, blockPos, byItemStack);
        if (!world.Side.IsServer()) return;
        if (world.BlockAccessor.GetBlockEntity(blockPos) is not BEBraidedRope rope) return;

        // The flag is read at placement time, so it must already be set when the grapple lays rope
        // and cleared afterwards, or ropes placed by other means become climbable.
        rope.FromGrappleColumn = GrappleRopePlacement.Active;
        rope.MarkDirty(true);
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        if (world.Side == EnumAppSide.Server)
        {
            // Runs before the base call so the ropes below are cleared while this cell is still
            // being broken.
            BreakRopesBelow(world, pos);
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    private static void BreakRopesBelow(IWorldAccessor world, BlockPos brokenPos)
    {
        int count = 0;
        BlockPos currentPos = brokenPos.DownCopy(1);

        // Capped at 256 cells so a very long column cannot stall the server tick.
        while (count < 256)
        {
            Block block = world.BlockAccessor.GetBlock(currentPos);
            if (!IsBraidedRopeBlock(block))
            {
                break;
            }

            // Block id 0 replaces the rope without triggering drops, so only the single stack
            // below is returned.
            world.BlockAccessor.SetBlock(0, currentPos);
            count++;
            currentPos = currentPos.DownCopy(1);
        }

        // Return the rope removed below as one stack
        if (count > 0)
        {
            // All cells return as the south variant so the stack does not split by orientation.
            Block ropeBlock = world.GetBlock(CanonicalRopeReturn);
            if (ropeBlock != null)
            {
                ItemStack ropeStack = new ItemStack(ropeBlock, count);
                world.SpawnItemEntity(ropeStack, brokenPos.ToVec3d().Add(0.5, 0.2, 0.5));
            }
        }
    }

    internal static bool IsBraidedRopeBlock(Block block)
    {
        if (block?.Code == null) return false;
        return block.Code.Domain == "briveno" &&
               block.Code.Path.StartsWith(RopePathPrefix, StringComparison.Ordinal);
    }
}
