using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Briveno;

/// <summary>
/// Block entity data for a deployed grapple anchor.
/// Stores the geometry and state needed to return the rope column when broken or retrieved.
/// </summary>
public class BEGrappleAnchor : BlockEntity
{
    #region Block state

    /// <summary>Block facing as a BlockFacing code (north/south/east/west).</summary>
    public string Facing { get; set; } = "north";

    /// <summary>True when the rope column lives in the frontmost column (open geometry).</summary>
    public bool RopeFrontColumn { get; set; }

    /// <summary>True when the rope starts one cell below the anchored front cell.</summary>
    public bool RopeStartsBelowFrontCell { get; set; }

    /// <summary>True when the rope uses the lip column instead of the anchored block's column (default when not stored).</summary>
    public bool RopeUsesLipColumn { get; set; }

    /// <summary>Number of extra cells to skip before laying rope.</summary>
    public int DownSkipBeforeRope { get; set; }

    /// <summary>Head hook metal ("copper" or "iron").</summary>
    public string Metal { get; set; } = "copper";

    /// <summary>Number of rope cells dropped during deployment.</summary>
    public int RopeCount { get; set; }

    /// <summary>Durability remaining on the caught head hook, if still installed.</summary>
    public int HookDurability { get; set; }

    /// <summary>Max durability of the installed head hook metal.</summary>
    public int MaxDurability { get; set; }

    #endregion

    /// <summary>
    /// Keys written here must match the ones read in FromTreeAttributes; renaming one silently
    /// resets that field to its default on load.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("facing", Facing);
        tree.SetBool("ropeFrontColumn", RopeFrontColumn);
        tree.SetBool("ropeStartsBelowFrontCell", RopeStartsBelowFrontCell);
        tree.SetBool("ropeUsesLipColumn", RopeUsesLipColumn);
        tree.SetInt("downSkipBeforeRope", DownSkipBeforeRope);
        tree.SetString("metal", Metal);
        tree.SetInt("ropeCount", RopeCount);
        tree.SetInt("hookDurability", HookDurability);
        tree.SetInt("maxDurability", MaxDurability);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        Facing = tree.GetString("facing", "north");
        RopeFrontColumn = tree.GetBool("ropeFrontColumn", false);
        RopeStartsBelowFrontCell = tree.GetBool("ropeStartsBelowFrontCell", false);
        // A missing key means true, not false, so anchors saved without this field still find
        // their rope in the lip column.
        RopeUsesLipColumn = tree.HasAttribute("ropeUsesLipColumn")
            ? tree.GetBool("ropeUsesLipColumn", false)
            : true;
        // RemoveRopeColumn steps down this many extra cells, so a wrong value makes it clear the
        // wrong range.
        DownSkipBeforeRope = tree.GetInt("downSkipBeforeRope", 0);
        Metal = tree.GetString("metal", "copper");
        // RopeCount bounds how many cells are scanned on removal; zero means no rope is removed or
        // returned.
        RopeCount = tree.GetInt("ropeCount", 0);
        // Copied onto the returned hook stack as its "durability" attribute.
        HookDurability = tree.GetInt("hookDurability", 0);
        MaxDurability = tree.GetInt("maxDurability", 0);
    }
}
