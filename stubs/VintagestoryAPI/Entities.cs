// A stand-in of the game's API (Vintagestory.API.Common.Entities).
namespace Vintagestory.API.Common.Entities;

public enum EnumDespawnReason { Death }

public class EntityClientProperties { public string RendererName; }

public class EntityProperties { public AssetLocation Code; public string Class; public EntityClientProperties Client; }

public class EntityPos
{
    public double X, Y, Z;
    public float Yaw, Pitch;
    public Vec3d Motion = new();
    public Vec3d XYZ => new(X, Y, Z);
    public void SetPos(Vec3d pos) { X = pos.X; Y = pos.Y; Z = pos.Z; }
    public EntityPos BehindCopy(double offset) => new() { X = X + Math.Sin(Yaw) * offset, Y = Y, Z = Z + Math.Cos(Yaw) * offset, Yaw = Yaw, Pitch = Pitch };
}

public abstract class Entity
{
    public long EntityId;
    public EntityPos Pos = new();
    public IWorldAccessor World;
    public ICoreAPI Api;
    public virtual bool Alive { get; protected set; } = true;
    public EntityProperties Properties { get; protected internal set; }
    public virtual Vec3d LocalEyePos { get; set; } = new();
    public virtual void OnGameTick(float dt) { }
    /// <summary>
    /// This only clears Alive. In the game, a death also despawns the entity from the world.
    /// </summary>
    public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death) => Alive = false;
}

public abstract class EntityRenderer(Entity entity, ICoreClientAPI api)
{
    public Entity entity = entity;
    public ICoreClientAPI capi = api;
    public virtual void DoRender3DOpaque(float dt, bool isShadowPass) { }
    public abstract void Dispose();
}
