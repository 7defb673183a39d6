namespace Briveno;

/// <summary>True only while the grapple lays its rope, so that only those cells are marked as grapple rope.</summary>
public static class GrappleRopePlacement
{
    public static bool Active { get; set; }
}
