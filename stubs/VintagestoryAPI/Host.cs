// A stand-in of the game's engine: a server and a client in one process, sharing the block map,
// the block entities and the entities as if synced; one player; ticks, picking and frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Common;

public class GamePlayer : IServerPlayer, IClientPlayer
{
    public string PlayerUID { get; init; }
    public EntityPlayer Entity { get; } = new() { LocalEyePos = new Vec3d(0, 1.7, 0) };
    public IPlayerInventoryManager InventoryManager { get; } = new();
    public IWorldPlayerData WorldData { get; } = new();
    public int Broadcasts { get; private set; }
    public void BroadcastPlayerData(bool sendInventory = false) => Broadcasts++;
}

public class GameHost
{
    public readonly Dictionary<BlockPos, int> BlockIds = new();
    public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
    public readonly Dictionary<long, Entity> Entities = new();
    public readonly List<(ItemStack Stack, Vec3d Pos)> Dropped = new();
    public readonly List<EntityProperties> EntityTypes = new();
    public readonly ILandClaimAPI Claims = new();
    public long LastEntityId;
    public ICoreServerAPI Sapi { get; }
    public ICoreClientAPI Capi { get; }
    public GamePlayer Player { get; private set; }
    private readonly Dictionary<Entity, EntityRenderer> renderers = new();

    /// <summary>Loads the mod on both sides from its assembly's folder, where modinfo.json and assets/ lie.</summary>
    public GameHost(Assembly mod)
    {
        string folder = Path.GetDirectoryName(mod.Location);
        Sapi = new ICoreServerAPI(folder, this);
        Capi = new ICoreClientAPI(folder, this);
        Type[] systems = mod.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem))).ToArray();
        ModSystem[] server = systems.Select(t => (ModSystem)Activator.CreateInstance(t)).ToArray();
        ModSystem[] client = systems.Select(t => (ModSystem)Activator.CreateInstance(t)).ToArray();
        foreach (ModSystem system in server) system.Start(Sapi);
        foreach (ModSystem system in client) system.Start(Capi);
        Load(Sapi, Path.Combine(folder, "assets"));
        Load(Capi, Path.Combine(folder, "assets"));
        foreach (ModSystem system in server) system.StartServerSide(Sapi);
        foreach (ModSystem system in client) system.StartClientSide(Capi);
        Capi.Event.ReloadShader?.Invoke();
    }

    /// <summary>Makes the side's blocks and items, and the entity types, from the mod's JSON.</summary>
    private void Load(ICoreAPI api, string assets)
    {
        IWorldAccessor world = api.World;
        world.Blocks.Add(new Block { Code = new AssetLocation("game", "air"), Replaceable = 9999, api = api });
        world.Blocks.Add(new Block { Code = new AssetLocation("game", "rock-granite"), BlockId = 1, api = api });
        foreach (string file in Directory.GetFiles(assets, "*.json", SearchOption.AllDirectories))
        {
            string kind = Path.GetFileName(Path.GetDirectoryName(file)), domain = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file)));
            JsonNode json = JsonNode.Parse(File.ReadAllText(file));
            if (kind == "entities" && api == Sapi)
            {
                EntityTypes.Add(new() { Code = new(domain, (string)json["code"]), Class = (string)json["class"], Client = new() { RendererName = (string)json["client"]?["renderer"] } });
            }
            if (kind != "blocktypes" && kind != "itemtypes") continue;
            foreach (string code in json["variantgroups"]?[0]["states"].AsArray().Select(state => $"{json["code"]}-{state}") ?? [(string)json["code"]])
            {
                CollectibleObject collectible = json["class"] != null ? api.ClassRegistry.Create<CollectibleObject>((string)json["class"])
                    : kind == "blocktypes" ? new Block() : new Item();
                collectible.Code = new AssetLocation(domain, code);
                collectible.api = api;
                collectible.Durability = (int?)(json["durabilityByType"]?[code] ?? json["durability"]) ?? 0;
                if (collectible is Block block)
                {
                    block.BlockId = world.Blocks.Count;
                    block.EntityClass = (string)json["entityClass"];
                    block.Climbable = (bool?)json["climbable"] ?? false;
                    block.Replaceable = (int?)json["replaceable"] ?? 0;
                    block.DropsItself = json["drops"] is not JsonArray { Count: 0 };
                    world.Blocks.Add(block);
                }
                else world.Items.Add((Item)collectible);
            }
        }
    }

    /// <summary>A stack of the server's block or item with this code.</summary>
    public ItemStack Stack(string code, int size = 1) =>
        Sapi.World.Get(new AssetLocation(code)) is Item item ? new ItemStack(item, size) : new ItemStack(Sapi.World.GetBlock(new AssetLocation(code)), size);

    /// <summary>Sets every cell of the box to the block without block callbacks, as world generation does.</summary>
    public void Fill(BlockPos from, BlockPos to, int blockId)
    {
        for (int x = from.X; x <= to.X; x++) for (int y = from.Y; y <= to.Y; y++) for (int z = from.Z; z <= to.Z; z++) BlockIds[new BlockPos(x, y, z)] = blockId;
    }

    public GamePlayer Join(string uid, EnumGameMode mode, Vec3d pos)
    {
        Player = new GamePlayer { PlayerUID = uid };
        Player.WorldData.CurrentGameMode = mode;
        Player.Entity.Player = Player;
        Player.Entity.Pos.SetPos(pos);
        foreach (InventoryBase inventory in new[] { new InventoryBase("hotbar", 11), new InventoryBase("backpack", 6) })
        {
            Player.InventoryManager.Inventories[inventory.ClassName] = inventory;
        }
        Sapi.World.SpawnEntity(Player.Entity);
        Capi.World.Player = Player;
        Sapi.Event.PlayerNowPlaying?.Invoke(Player);
        return Player;
    }

    public void Leave() => Sapi.Event.PlayerDisconnect?.Invoke(Player);

    public void SelectSlot(int slot)
    {
        ActiveSlotChangeEventArgs args = new(Player.InventoryManager.ActiveHotbarSlotNumber, slot);
        Player.InventoryManager.ActiveHotbarSlotNumber = slot;
        Sapi.Event.AfterActiveSlotChanged?.Invoke(Player, args);
    }

    public void LookAt(Vec3d target)
    {
        Vec3d look = target - Player.Entity.Pos.XYZ.Add(Player.Entity.LocalEyePos);
        Player.Entity.Pos.Yaw = (float)Math.Atan2(-look.X, -look.Z);
        Player.Entity.Pos.Pitch = (float)Math.Atan2(look.Y, Math.Sqrt(look.X * look.X + look.Z * look.Z));
    }

    /// <summary>The first non-air block along the look from the eyes, within the picking range.</summary>
    public BlockSelection Pick()
    {
        EntityPos pos = Player.Entity.Pos;
        Vec3d eye = pos.XYZ.Add(Player.Entity.LocalEyePos);
        for (double distance = 0; distance <= Player.WorldData.PickingRange; distance += 0.01)
        {
            Vec3d at = eye.AheadCopy(distance, pos.Pitch, pos.Yaw);
            BlockPos cell = new((int)Math.Floor(at.X), (int)Math.Floor(at.Y), (int)Math.Floor(at.Z));
            if (BlockIds.GetValueOrDefault(cell) != 0) return new BlockSelection { Position = cell };
        }
        return null;
    }

    /// <summary>A right click: the held item's client instance; if it leaves the default, the block on the client, then on the server.</summary>
    public void Interact()
    {
        BlockSelection selection = Pick();
        ItemSlot slot = Player.InventoryManager.ActiveHotbarSlot;
        EnumHandHandling handling = EnumHandHandling.NotHandled;
        if (!slot.Empty) Capi.World.Get(slot.Itemstack.Collectible.Code).OnHeldInteractStart(slot, Player.Entity, selection, null, true, ref handling);
        if (handling == EnumHandHandling.NotHandled && selection != null
            && Capi.World.BlockAccessor.GetBlock(selection.Position).OnBlockInteractStart(Capi.World, Player, selection))
        {
            Sapi.World.BlockAccessor.GetBlock(selection.Position).OnBlockInteractStart(Sapi.World, Player, selection);
        }
    }

    public void Break(BlockPos pos) => Sapi.World.BlockAccessor.BreakBlock(pos, Player);

    /// <summary>The server ticks every live entity and forgets the dead; both sides run their due listeners and callbacks.</summary>
    public void Tick(int milliseconds = 50)
    {
        foreach (Entity entity in Entities.Values.Where(e => e.Alive).ToList()) entity.OnGameTick(milliseconds / 1000f);
        foreach (Entity entity in Entities.Values.Where(e => !e.Alive).ToList()) Entities.Remove(entity.EntityId);
        Sapi.Event.Advance(milliseconds);
        Capi.Event.Advance(milliseconds);
    }

    /// <summary>Gives each live entity its client renderer once and disposes a dead one's, then renders a shadow and a normal pass.</summary>
    public void Frame(float dt = 1 / 60f)
    {
        Player.Entity.CameraPos = Player.Entity.Pos.XYZ.Add(Player.Entity.LocalEyePos);
        foreach (Entity entity in Entities.Values.Where(e => e.Alive && e.Properties?.Client?.RendererName != null && !renderers.ContainsKey(e)))
        {
            renderers[entity] = Capi.ClassRegistry.Create<EntityRenderer>(entity.Properties.Client.RendererName, entity, Capi);
        }
        foreach (EntityRenderer renderer in renderers.Values.Where(r => !r.entity.Alive).ToList())
        {
            renderer.Dispose();
            renderers.Remove(renderer.entity);
        }
        foreach (EntityRenderer renderer in renderers.Values)
        {
            renderer.DoRender3DOpaque(dt, true);
            renderer.DoRender3DOpaque(dt, false);
        }
    }
}
