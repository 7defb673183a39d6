using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Briveno;

/// <summary>The grappling hook: a right click at a block that can hold an anchor asks the server to throw it.</summary>
public class ItemGrappleHook : Item
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (blockSel == null || !CanHoldAnchor(api.World.BlockAccessor, blockSel.Position))
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }

        if (api is ICoreClientAPI capi)
        {
            BrivenoModSystem.SendThrowRequest(capi, slot, blockSel.Position);
        }
        handling = EnumHandHandling.PreventDefaultAction;
    }

    /// <summary>The block would hold the anchor up (see BlockGrappleAnchor) and the cell above it is free.</summary>
    public static bool CanHoldAnchor(IBlockAccessor blockAccessor, BlockPos pos)
    {
        return !IsFree(blockAccessor, pos) && IsFree(blockAccessor, pos.UpCopy(1));
    }

    /// <summary>A free cell holds air or a block with a Replaceable value of 6000 or more.</summary>
    public static bool IsFree(IBlockAccessor blockAccessor, BlockPos pos)
    {
        Block block = blockAccessor.GetBlock(pos);
        return block.BlockId == 0 || block.Replaceable >= 6000;
    }
}
