using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Briveno;

/// <summary>
/// Block entity for recoverable braided rope placed by the grapple hook.
/// Stores whether this rope column is grapple‑owned (recoverable) or not,
/// which BlockBraidedClimbingRope uses for its climbable behavior.
/// </summary>
public class BEBraidedRope : BlockEntity
{
    /// <summary>True if this rope cell is part of a grapple‑deployed column.</summary>
    public bool FromGrappleColumn { get; set; }

    /// <summary>Serialize rope state into block data.</summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("fromGrapple", FromGrappleColumn);
    }

    /// <summary>Deserialize rope state from block data.</summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // A missing key is read as recoverable, so ropes saved without the marker stay climbable.
        if (!tree.HasAttribute("fromGrapple"))
        {
            // Older worlds had no marker because only grapple ropes used this placed block—default to recoverable.
            FromGrappleColumn = true;
        }
        else
        {
            // The false fallback never applies here because the key was just checked for.
            FromGrappleColumn = tree.GetBool("fromGrapple", false);
        }
    }
}
