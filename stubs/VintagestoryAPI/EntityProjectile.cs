// A stand-in of the game's EntityProjectile: no physics, it moves by its Motion.
namespace Vintagestory.GameContent;

public class EntityProjectile : Entity
{
    public void SetRotation() { Vec3d m = Pos.Motion; (Pos.Yaw, Pos.Pitch) = ((float)Math.Atan2(-m.X, -m.Z), (float)Math.Atan2(m.Y, Math.Sqrt(m.X * m.X + m.Z * m.Z))); }
    public override void OnGameTick(float dt) { base.OnGameTick(dt); Pos.SetPos(Pos.XYZ.Add(Pos.Motion)); }
}
