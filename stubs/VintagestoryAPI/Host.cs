// A stand-in of the game's engine: a server and a client in one process sharing blocks and entities, one player.
using System.Reflection;
using System.Text.Json.Nodes;

namespace Vintagestory.Common;

public class GamePlayer : IServerPlayer, IClientPlayer
{
    public string PlayerUID { get; init; }
    public EntityPlayer Entity { get; } = new() { LocalEyePos = new Vec3d(0, 1.7, 0) };
    public IPlayerInventoryManager InventoryManager { get; } = new();
    public IWorldPlayerData WorldData { get; } = new();
    public int Broadcasts;
    public Vec3d Eyes => Entity.Pos.XYZ.Add(Entity.LocalEyePos);
    /// <summary>
    /// Only counts calls, which tests read from Broadcasts; the game's server player sends the
    /// player's data to clients instead.
    /// </summary>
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

    public GameHost(Assembly mod)
    {
        string assets = Path.Combine(Path.GetDirectoryName(mod.Location), "assets");
        Sapi = new ICoreServerAPI(assets, this);
        Capi = new ICoreClientAPI(assets, this);
        var systems = mod.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem))).Select(t => (Server: (ModSystem)Activator.CreateInstance(t), Client: (ModSystem)Activator.CreateInstance(t))).ToList();
        systems.ForEach(s => { s.Server.Start(Sapi); s.Client.Start(Capi); });
        Load(Sapi, assets);
        Load(Capi, assets);
        systems.ForEach(s => { s.Server.StartServerSide(Sapi); s.Client.StartClientSide(Capi); });
    }

    private void Load(ICoreAPI api, string assets)
    {
        List<Block> blocks = api.World.Blocks;
        blocks.Add(new Block { Code = new("game", "air"), Replaceable = 9999, api = api });
        blocks.Add(new Block { Code = new("game", "rock-granite"), BlockId = 1, api = api });
        foreach (string file in Directory.GetFiles(assets, "*.json", SearchOption.AllDirectories))
        {
            string[] path = file.Split(Path.DirectorySeparatorChar);
            JsonNode json = JsonNode.Parse(File.ReadAllText(file));
            if (path[^2] == "entities" && api == Sapi)
            {
                EntityTypes.Add(new() { Code = new(path[^3], (string)json["code"]), Class = (string)json["class"], Client = new() { RendererName = (string)json["client"]?["renderer"] } });
            }
            if (path[^2] != "blocktypes" && path[^2] != "itemtypes") continue;
            // Only the states of the first variant group become codes, one per state, whereas the
            // game builds a variant for every combination of all groups.
            foreach (string code in json["variantgroups"]?[0]["states"].AsArray().Select(state => $"{json["code"]}-{state}") ?? [(string)json["code"]])
            {
                CollectibleObject collectible = json["class"] is JsonNode type ? api.ClassRegistry.Create<CollectibleObject>((string)type) : path[^2] == "blocktypes" ? new Block() : new Item();
                collectible.Code = new(path[^3], code);
                collectible.api = api;
                collectible.Durability = (int?)(json["durabilityByType"]?[code] ?? json["durability"]) ?? 0;
                if (collectible is not Block block) { api.World.Items.Add((Item)collectible); continue; }
                block.BlockId = blocks.Count;
                block.EntityClass = (string)json["entityClass"];
                block.Climbable = (bool?)json["climbable"] ?? false;
                block.Replaceable = (int?)json["replaceable"] ?? 0;
                block.DropsItself = json["drops"] is not JsonArray { Count: 0 };
                blocks.Add(block);
            }
        }
    }

    public ItemStack Stack(string code, int size = 1) => Sapi.World.Get(new(code)) switch { Item item => new(item, size), var block => new((Block)block, size) };

    public void Fill(BlockPos from, BlockPos to, int blockId) { for (int x = from.X; x <= to.X; x++) for (int y = from.Y; y <= to.Y; y++) for (int z = from.Z; z <= to.Z; z++) BlockIds[new(x, y, z)] = blockId; }

    public GamePlayer Join(Vec3d pos)
    {
        Player = new GamePlayer { PlayerUID = "player" };
        Player.Entity.Player = Player;
        Player.Entity.Pos.SetPos(pos);
        foreach (InventoryBase inventory in new[] { new InventoryBase("hotbar", 11), new InventoryBase("backpack", 6) }) Player.InventoryManager.Inventories[inventory.ClassName] = inventory;
        Sapi.World.SpawnEntity(Player.Entity);
        Capi.World.Player = Player;
        Sapi.Event.PlayerNowPlaying?.Invoke(Player);
        return Player;
    }

    public void Leave() => Sapi.Event.PlayerDisconnect?.Invoke(Player);

    public void SelectSlot(int slot) { Player.InventoryManager.ActiveHotbarSlotNumber = slot; Sapi.Event.AfterActiveSlotChanged?.Invoke(Player, new()); }

    public void LookAt(Vec3d target)
    {
        EntityPos pos = Player.Entity.Pos;
        Vec3d look = target - Player.Eyes;
        (pos.Yaw, pos.Pitch) = ((float)Math.Atan2(-look.X, -look.Z), (float)Math.Atan2(look.Y, Math.Sqrt(look.X * look.X + look.Z * look.Z)));
    }

    public BlockSelection Pick()
    {
        EntityPos pos = Player.Entity.Pos;
        // Steps along the look ray by 0.01 and returns the first cell whose id is not 0, the air
        // added first in Load, with no face set; the game tests each block's selection boxes
        // instead.
        for (double distance = 0; distance <= Player.WorldData.PickingRange; distance += 0.01)
        {
            Vec3d at = Player.Eyes.AheadCopy(distance, pos.Pitch, pos.Yaw);
            BlockPos cell = new((int)Math.Floor(at.X), (int)Math.Floor(at.Y), (int)Math.Floor(at.Z));
            if (BlockIds.GetValueOrDefault(cell) != 0) return new BlockSelection { Position = cell };
        }
        return null;
    }

    public void Interact()
    {
        BlockSelection selection = Pick();
        ItemSlot slot = Player.InventoryManager.ActiveHotbarSlot;
        EnumHandHandling handling = EnumHandHandling.NotHandled;
        if (!slot.Empty) Capi.World.Get(slot.Itemstack.Collectible.Code).OnHeldInteractStart(slot, Player.Entity, selection, null, true, ref handling);
        if (handling == EnumHandHandling.NotHandled && selection != null && Capi.World.BlockAccessor.GetBlock(selection.Position).OnBlockInteractStart(Capi.World, Player, selection))
        {
            Sapi.World.BlockAccessor.GetBlock(selection.Position).OnBlockInteractStart(Sapi.World, Player, selection);
        }
    }

    public void Break(BlockPos pos) => Sapi.World.BlockAccessor.BreakBlock(pos, Player);

    public void Tick(int milliseconds = 50)
    {
        foreach (Entity entity in Entities.Values.ToList()) if (entity.Alive) entity.OnGameTick(milliseconds / 1000f); else Entities.Remove(entity.EntityId);
        Sapi.Event.Advance(milliseconds);
        Capi.Event.Advance(milliseconds);
    }

    public void Frame(float dt = 1 / 60f)
    {
        Player.Entity.CameraPos = Player.Eyes;
        foreach (Entity entity in Entities.Values.Where(e => e.Alive && e.Properties?.Client?.RendererName != null && !renderers.ContainsKey(e)))
        {
            renderers[entity] = Capi.ClassRegistry.Create<EntityRenderer>(entity.Properties.Client.RendererName, entity, Capi);
        }
        foreach (EntityRenderer renderer in renderers.Values.ToList())
        {
            if (!renderer.entity.Alive) { renderer.Dispose(); renderers.Remove(renderer.entity); continue; }
            renderer.DoRender3DOpaque(dt, true);
            renderer.DoRender3DOpaque(dt, false);
        }
    }
}
