// A stand-in of the game's API (Vintagestory.API.Common.Entities) and of the game's EntityProjectile.
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public enum EnumDespawnReason { Death }

    public class EntityClientProperties { public string RendererName; }

    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public EntityClientProperties Client;
    }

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
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death) => Alive = false;
    }

    public abstract class EntityRenderer
    {
        public Entity entity;
        public ICoreClientAPI capi;
        public EntityRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }
        public virtual void DoRender3DOpaque(float dt, bool isShadowPass) { }
        public abstract void Dispose();
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common.Entities;

    /// <summary>No physics: the projectile moves by its Motion each tick.</summary>
    public class EntityProjectile : Entity
    {
        public void SetRotation()
        {
            Vec3d m = Pos.Motion;
            Pos.Yaw = (float)Math.Atan2(-m.X, -m.Z);
            Pos.Pitch = (float)Math.Atan2(m.Y, Math.Sqrt(m.X * m.X + m.Z * m.Z));
        }

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            Pos.SetPos(Pos.XYZ.Add(Pos.Motion));
        }
    }
}
