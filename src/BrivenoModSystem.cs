/*
 * Registers the mod's item, block, block entity and entity classes on both sides, and connects the
 * client's grapple throw to the server. On the client, a 250 ms tick switches the picking range
 * between GrapplePickingRange and the default, depending on the active hotbar item.
 * SendThrowRequest sends the hook slot and the target block over the throw channel. The server
 * checks each packet against the player's own inventory and eye position before it spawns the
 * projectile entity. It also keeps the picking range in sync through join, slot-change and
 * active-slot events, and broadcasts player data when the range changes. Both sides change the
 * range only in survival mode.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Briveno;

public class BrivenoModSystem : ModSystem
{
    /// <summary>
    /// Custom picking range while holding the grapple hook.
    /// </summary>
    public const float GrapplePickingRange = 16f;

    /// <summary>
    /// Shared statically with the rope renderer code, and replaced each time LoadShaders runs.
    /// </summary>
    public static IShaderProgram RopeLine { get; private set; }
    public static IShaderProgram RopeLineShadow { get; private set; }

    /// <summary>
    /// Holds, per player UID, the exact delegate subscribed to that player's inventories at join,
    /// so the same instance can be unsubscribed on disconnect.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Action<int>> _inventorySlotHandlers = new();
    private ICoreClientAPI _capi;
    private ICoreServerAPI _sapi;
    /// <summary>
    /// Only the client sets this; it stays 0 on the server, so Dispose unregisters a tick listener
    /// only where one exists.
    /// </summary>
    private long _clientTickId;

    /// <summary>
    /// Client and server both register this channel name with the same message type, and packets
    /// only pass when the two match.
    /// </summary>
    internal const string ThrowChannelName = "briveno:throw";

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        // Runs on both sides, so these class names resolve for client and server alike.
        api.RegisterItemClass("ItemGrappleHook", typeof(ItemGrappleHook));
        api.RegisterBlockClass("BlockGrappleAnchor", typeof(BlockGrappleAnchor));
        api.RegisterBlockClass("BlockBraidedClimbingRope", typeof(BlockBraidedClimbingRope));
        api.RegisterBlockEntityClass("BEGrappleAnchor", typeof(BEGrappleAnchor));
        api.RegisterBlockEntityClass("BEBraidedRope", typeof(BEBraidedRope));
        api.RegisterEntity("EntityGrappleHookProjectile", typeof(EntityGrappleHookProjectile));
        api.Logger.Notification("Zenmelor's Grappling Hook loaded.");
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        _capi = capi;
        capi.RegisterEntityRendererClass("GrappleRopeRenderer", typeof(GrappleRopeRenderer));

        capi.Network
            .RegisterChannel(ThrowChannelName)
            .RegisterMessageType<GrappleThrowPacket>();

        // Shaders are built now, and again on each ReloadShader event.
        capi.Event.ReloadShader += LoadShaders;
        // Registering the handler before the first load means later shader reloads rebuild both
        // programs and replace the static references.
        LoadShaders();
        _clientTickId = capi.Event.RegisterGameTickListener(OnClientTick, 250);
    }

    private bool LoadShaders()
    {
        // Each name loads briveno shaders/<name>.vert and .frag, and the program is registered
        // under the same name.
        RopeLineShadow = RegisterShader(_capi, "ropelineshadow", "ropelineshadow");
        RopeLine = RegisterShader(_capi, "ropeline", "ropeline");
        return true;
    }

    private static IShaderProgram RegisterShader(ICoreClientAPI capi, string shaderPath, string shaderName)
    {
        IShaderProgram program = capi.Shader.NewShaderProgram();

        // Looks up the engine's non-public static HandleIncludes method. Each shader source is
        // passed through it together with the program, and the returned text becomes that shader's
        // code.
        System.Reflection.MethodInfo includeHandler = typeof(Vintagestory.Client.NoObf.ShaderRegistry).GetMethod(
            "HandleIncludes",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

        string vertexCode = capi.Assets.Get(new AssetLocation("briveno", $"shaders/{shaderPath}.vert")).ToText();
        string fragmentCode = capi.Assets.Get(new AssetLocation("briveno", $"shaders/{shaderPath}.frag")).ToText();

        program.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
        program.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
        program.VertexShader.Code = (string)includeHandler.Invoke(null, [program, vertexCode, null]);
        program.FragmentShader.Code = (string)includeHandler.Invoke(null, [program, fragmentCode, null]);

        // The program is registered in memory under its name and then compiled.
        capi.Shader.RegisterMemoryShaderProgram(shaderName, program);
        program.Compile();
        return program;
    }

    private void OnClientTick(float dt)
    {
        IClientPlayer player = _capi?.World?.Player;
        if (player == null) return;
        // In modes other than survival, the picking range is left as it is.
        if (player.WorldData.CurrentGameMode != EnumGameMode.Survival) return;

        float targetRange = IsHoldingGrappleHookClient(player)
            ? GrapplePickingRange
            : GlobalConstants.DefaultPickingRange;

        // The 0.001 tolerance means the range is written only when it actually differs from the
        // target.
        if (Math.Abs(player.WorldData.PickingRange - targetRange) > 0.001f)
        {
            player.WorldData.PickingRange = targetRange;
        }
    }

    private static bool IsHoldingGrappleHookClient(IClientPlayer player)
    {
        // Unlike the server check, only the active hotbar slot counts here, not the offhand.
        CollectibleObject collectible = player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible;
        return collectible is ItemGrappleHook;
    }

    /// <summary>Called from the client item when the player clicks a valid in-range anchor.</summary>
    public static void SendThrowRequest(ICoreClientAPI capi, ItemSlot slot, BlockPos targetPos)
    {
        // The slot is sent as an inventory class name and an index. The server looks both up in
        // the sending player's own inventories.
        InventoryBase inventory = slot.Inventory;
        GrappleThrowPacket packet = new()
        {
            InvClassName = inventory.ClassName,
            SlotIndex = inventory.GetSlotId(slot),
            TargetX = targetPos.X,
            TargetY = targetPos.Y,
            TargetZ = targetPos.Z,
            TargetDimension = targetPos.dimension
        };

        capi.Network.GetChannel(ThrowChannelName)?.SendPacket(packet);
    }

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        _sapi = sapi;

        // Only the server attaches a handler to the channel; the client only registers the message
        // type so it can send.
        sapi.Network
            .RegisterChannel(ThrowChannelName)
            .RegisterMessageType<GrappleThrowPacket>()
            .SetMessageHandler<GrappleThrowPacket>(OnGrappleThrowPacket);

        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
        sapi.Event.AfterActiveSlotChanged += OnAfterActiveSlotChanged;
    }

    /// <summary>
    /// Server-side re-validation of a throw request before spawning the projectile.
    /// The client sends only the anchor block and hook slot; origin and range are checked on the server.
    /// </summary>
    private void OnGrappleThrowPacket(IServerPlayer fromPlayer, GrappleThrowPacket msg)
    {
        // Requests are dropped silently when the player has no entity, the inventory is unknown,
        // the index is out of range or the slot holds no grapple hook.
        if (fromPlayer.Entity == null) return;

        IInventory inventory = fromPlayer.InventoryManager.GetOwnInventory(msg.InvClassName);
        if (inventory == null) return;
        if (msg.SlotIndex < 0 || msg.SlotIndex >= inventory.Count) return;

        ItemSlot slot = inventory[msg.SlotIndex];
        if (slot.Empty || slot.Itemstack?.Collectible is not ItemGrappleHook) return;

        BlockPos targetPos = new(msg.TargetX, msg.TargetY, msg.TargetZ, msg.TargetDimension);
        Vec3d start = fromPlayer.Entity.Pos.XYZ.Add(fromPlayer.Entity.LocalEyePos);
        Vec3d end = targetPos.ToVec3d().Add(0.5, 0.5, 0.5);
        // The target block's centre must lie within 16.75 of the eye. A centre 16.5 away passes;
        // one 17 away is ignored.
        if (start.DistanceTo(end) > GrapplePickingRange + 0.75) return;

        SpawnGrappleProjectile(fromPlayer, msg.InvClassName, msg.SlotIndex, targetPos);
    }

    private void SpawnGrappleProjectile(IServerPlayer player, string invClassName, int slotIndex, BlockPos targetPos)
    {
        if (_sapi == null) return;

        EntityProperties type = _sapi.World.GetEntityType(new AssetLocation("briveno", "grapplehookprojectile"));
        if (type == null)
        {
            _sapi.Logger.Warning("[GrappleHook] Entity type 'grapplehookprojectile' not found.");
            return;
        }

        if (_sapi.World.ClassRegistry.CreateEntity(type) is not EntityGrappleHookProjectile projectile)
        {
            return;
        }

        EntityPlayer entityPlayer = player.Entity;
        // The projectile starts 0.21 behind the player, at eye height minus 0.2.
        Vec3d startPos = entityPlayer.Pos.BehindCopy(0.21).XYZ.Add(
            entityPlayer.LocalEyePos.X,
            entityPlayer.LocalEyePos.Y - 0.2,
            entityPlayer.LocalEyePos.Z
        );

        Vec3d eyePos = entityPlayer.Pos.XYZ.Add(
            entityPlayer.LocalEyePos.X,
            entityPlayer.LocalEyePos.Y - 0.2,
            entityPlayer.LocalEyePos.Z
        );
        Vec3d aheadPos = eyePos.AheadCopy(1, entityPlayer.Pos.Pitch, entityPlayer.Pos.Yaw);
        // The unit step along the look direction is scaled by 0.35, so the starting motion always
        // has length 0.35.
        Vec3d velocity = (aheadPos - eyePos) * 0.35;

        projectile.Pos.SetPos(startPos);
        projectile.Pos.Motion.Set(velocity);
        // The projectile carries the thrower's id, the hook's slot and the target block from the
        // validated request.
        projectile.FiredById = entityPlayer.EntityId;
        projectile.InvClassName = invClassName;
        projectile.SlotIndex = slotIndex;
        projectile.TargetPos = targetPos;
        projectile.World = _sapi.World;
        projectile.SetRotation();

        _sapi.World.SpawnEntity(projectile);
    }

    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        // One local function captures this player and is subscribed to every inventory's
        // SlotModified. Its slot argument is ignored.
        void handler(int _) => ApplyGrapplePickingRange(player);
        _inventorySlotHandlers[player.PlayerUID] = handler;

        foreach (IInventory inventory in player.InventoryManager.Inventories.Values)
        {
            inventory.SlotModified += handler;
        }

        ApplyGrapplePickingRange(player);

        if (player.Entity.Api is ICoreServerAPI sapi)
        {
            // The range is applied once more 1500 ms after joining.
            sapi.Event.RegisterCallback(_ => ApplyGrapplePickingRange(player), 1500);
        }
    }

    private void OnPlayerDisconnect(IServerPlayer player)
    {
        // A player with no stored handler has nothing to unsubscribe.
        if (!_inventorySlotHandlers.TryGetValue(player.PlayerUID, out Action<int> handler))
        {
            return;
        }

        foreach (IInventory inventory in player.InventoryManager.Inventories.Values)
        {
            inventory.SlotModified -= handler;
        }

        _inventorySlotHandlers.Remove(player.PlayerUID);
    }

    private void OnAfterActiveSlotChanged(IServerPlayer player, ActiveSlotChangeEventArgs _)
    {
        ApplyGrapplePickingRange(player);
    }

    private static void ApplyGrapplePickingRange(IServerPlayer player)
    {
        if (player.WorldData.CurrentGameMode != EnumGameMode.Survival) return;

        float targetRange = IsHoldingGrappleHook(player) ? GrapplePickingRange : GlobalConstants.DefaultPickingRange;
        if (Math.Abs(player.WorldData.PickingRange - targetRange) > 0.001f)
        {
            player.WorldData.PickingRange = targetRange;
            // Player data is broadcast only when the range really changed, so repeated slot events
            // send nothing extra.
            player.BroadcastPlayerData();
        }
    }

    private static bool IsHoldingGrappleHook(IServerPlayer player)
    {
        CollectibleObject activeCollectible = player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible;
        CollectibleObject offhandCollectible = player.InventoryManager.OffhandHotbarSlot?.Itemstack?.Collectible;

        // On the server, a hook in either the active slot or the offhand slot counts.
        return activeCollectible is ItemGrappleHook || offhandCollectible is ItemGrappleHook;
    }

    public override void Dispose()
    {
        // The tick listener is removed only on the client, and only when it was registered.
        if (_capi != null && _clientTickId != 0)
        {
            _capi.Event.UnregisterGameTickListener(_clientTickId);
        }

        base.Dispose();
    }
}
