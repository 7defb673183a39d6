/*
 * Draws the rope of a flying grapple hook on the client as one line from the thrower's eyes to the
 * hook. It uses the mod's rope line shader, or its shadow variant during shadow passes. Each frame
 * builds a two-vertex line mesh relative to the camera, uploads it and deletes the previous
 * upload, and Dispose frees the last one.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Briveno;

/// <summary>While the hook flies, draws its rope as a line from the thrower's eyes to the hook.</summary>
public class GrappleRopeRenderer : EntityRenderer
{
    private MeshRef _meshRef;

    public GrappleRopeRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }

    public override void DoRender3DOpaque(float dt, bool isShadowPass)
    {
        IShaderProgram program = isShadowPass ? BrivenoModSystem.RopeLineShadow : BrivenoModSystem.RopeLine;
        // Nothing is drawn while the needed shader program is missing or the thrower is not
        // loaded.
        if (program == null || entity is not EntityGrappleHookProjectile hook) return;
        if (capi.World.GetEntityById(hook.FiredById) is not Entity thrower) return;

        Vec3d camera = capi.World.Player.Entity.CameraPos;
        // Positions are made relative to the camera because the model-view matrix used below is
        // the camera matrix at the origin.
        Vec3d from = thrower.Pos.XYZ.Add(thrower.LocalEyePos) - camera;
        Vec3d to = hook.Pos.XYZ - camera;

        MeshData mesh = new(2, 2, false, false, true, false) { mode = EnumDrawMode.Lines };
        mesh.AddVertexSkipTex((float)from.X, (float)from.Y, (float)from.Z);
        mesh.AddVertexSkipTex((float)to.X, (float)to.Y, (float)to.Z);
        mesh.AddIndex(0);
        mesh.AddIndex(1);
        // Deleting the previous upload first keeps only one mesh alive per renderer.
        if (_meshRef != null) capi.Render.DeleteMesh(_meshRef);
        _meshRef = capi.Render.UploadMesh(mesh);

        program.Use();
        program.UniformMatrix("projectionMatrix", capi.Render.CurrentProjectionMatrix);
        program.UniformMatrix("modelViewMatrix", capi.Render.CameraMatrixOriginf);
        capi.Render.RenderMesh(_meshRef);
        program.Stop();
    }

    public override void Dispose()
    {
        if (_meshRef != null) capi.Render.DeleteMesh(_meshRef);
        _meshRef = null;
    }
}
