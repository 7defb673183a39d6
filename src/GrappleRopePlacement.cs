namespace Briveno;

/// <summary>
/// True only while the grapple lays its rope, so BlockBraidedClimbingRope marks those cells as
/// grapple rope and leaves rope placed by other means unmarked.
/// </summary>
public static class GrappleRopePlacement
{
    public static bool Active { get; set; }
}
