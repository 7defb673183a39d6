using ProtoBuf;

namespace Briveno;

/// <summary>Sent by the client to throw the hook: the slot that holds it and the block to anchor on.</summary>
[ProtoContract]
public class GrappleThrowPacket
{
    [ProtoMember(1)] public string InvClassName { get; set; }
    [ProtoMember(2)] public int SlotIndex { get; set; }
    [ProtoMember(3)] public int TargetX { get; set; }
    [ProtoMember(4)] public int TargetY { get; set; }
    [ProtoMember(5)] public int TargetZ { get; set; }
    [ProtoMember(6)] public int TargetDimension { get; set; }
}
