// A stand-in of the game's API (Vintagestory.API.Common); what both sides share lives in GameHost.
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common;

[Flags] public enum EnumAppSide { Server = 1, Client = 2 }
public enum EnumGameMode { Survival, Creative }
public enum EnumBlockAccessFlags { BuildOrBreak = 1 }
public enum EnumHandHandling { NotHandled, PreventDefaultAction = 3 }

public static class EnumAppSideExtensions { public static bool IsServer(this EnumAppSide side) => side == EnumAppSide.Server; }

public abstract class ModSystem
{
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartClientSide(ICoreClientAPI api) { }
    public virtual void StartServerSide(ICoreServerAPI api) { }
    public virtual void Dispose() { }
}

public class ILogger
{
    public void Notification(string message) => Console.WriteLine(message);
    public void Warning(string message) => Console.WriteLine(message);
}

public record AssetLocation(string Domain, string Path)
{
    /// <summary>
    /// A code without a colon throws here. The game gives such a code the default game domain.
    /// </summary>
    public AssetLocation(string domainAndPath) : this(domainAndPath.Split(':')[0], domainAndPath.Split(':')[1]) { }
    public override string ToString() => Domain + ":" + Path;
}

public class IAsset(string text) { public string ToText() => text; }
public class IAssetManager
{
    internal string folder;
    public IAsset Get(AssetLocation Location) => new(File.ReadAllText(System.IO.Path.Combine(folder, Location.Domain, Location.Path)));
}

public class IClassRegistryAPI
{
    internal readonly Dictionary<string, Type> Types = new();
    internal T Create<T>(string className, params object[] args) => (T)Activator.CreateInstance(Types[className], args);
    public Entity CreateEntity(EntityProperties entityType) { Entity entity = Create<Entity>(entityType.Class); entity.Properties = entityType; return entity; }
}

public class ICoreAPI
{
    internal ICoreAPI(EnumAppSide side, string folder) { Side = side; Assets.folder = folder; }
    public EnumAppSide Side { get; }
    public ILogger Logger { get; } = new();
    public IAssetManager Assets { get; } = new();
    public IClassRegistryAPI ClassRegistry { get; } = new();
    public IWorldAccessor World { get; internal set; }
    public void RegisterItemClass(string className, Type itemType) => ClassRegistry.Types[className] = itemType;
    public void RegisterBlockClass(string className, Type blockType) => ClassRegistry.Types[className] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockentityType) => ClassRegistry.Types[className] = blockentityType;
    public void RegisterEntity(string className, Type entity) => ClassRegistry.Types[className] = entity;
}

public abstract class CollectibleObject
{
    public AssetLocation Code;
    public int Durability;
    protected internal ICoreAPI api;
    public string LastCodePart(int posFromRight = 0) => Code.Path.Split('-')[^(1 + posFromRight)];
    public virtual int GetMaxDurability(ItemStack itemstack) => Durability;
    public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));
    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
}

public class Item : CollectibleObject { }

public class Block : CollectibleObject
{
    public int BlockId, Replaceable;
    public bool Climbable;
    public string EntityClass;
    internal bool DropsItself = true;
    public virtual bool IsClimbable(BlockPos pos) => Climbable;
    public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null) { if (EntityClass != null) world.BlockAccessor.SpawnBlockEntity(EntityClass, blockPos); }
    public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos) => world.BlockAccessor.RemoveBlockEntity(pos);
    public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // This drops one of the block itself whatever the game mode or drop multiplier. The game
        // drops the block's drop list and nothing for creative players.
        if (DropsItself) world.SpawnItemEntity(new ItemStack(this), pos.ToVec3d().Add(0.5, 0.5, 0.5));
        world.BlockAccessor.SetBlock(0, pos);
    }
    public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
}

public class ItemStack
{
    public ItemStack(Block block, int stacksize = 1) { Collectible = block; StackSize = stacksize; }
    public ItemStack(Item item, int stacksize = 1) { Collectible = item; StackSize = stacksize; }
    public CollectibleObject Collectible { get; }
    public Block Block => Collectible as Block;
    public int StackSize { get; set; }
    public ITreeAttribute Attributes { get; private set; } = new TreeAttribute();
    /// <summary>
    /// MemberwiseClone shares one Attributes tree between the copies. The game's Clone copies the
    /// attributes.
    /// </summary>
    public ItemStack Clone() => (ItemStack)MemberwiseClone();
    public override string ToString() => $"{StackSize}x {Collectible.Code}";
}

public class ItemSlot
{
    private ItemStack itemstack;
    public ItemSlot(InventoryBase inventory) { Inventory = inventory; }
    public InventoryBase Inventory { get; }
    /// <summary>
    /// Setting Itemstack marks the slot dirty here. The game's setter only stores the stack.
    /// </summary>
    public ItemStack Itemstack { get => itemstack; set { itemstack = value; MarkDirty(); } }
    public virtual bool Empty => itemstack == null;
    public virtual ItemStack TakeOut(int quantity)
    {
        // An empty slot throws here, whereas the game's TakeOut returns null.
        ItemStack taken = itemstack.Clone();
        taken.StackSize = Math.Min(quantity, itemstack.StackSize);
        itemstack.StackSize -= taken.StackSize;
        if (itemstack.StackSize <= 0) itemstack = null;
        return taken;
    }
    public virtual void MarkDirty() => Inventory.DidModifyItemSlot(this);
}

public class IInventory : List<ItemSlot>
{
    public string ClassName { get; protected set; }
    public event Action<int> SlotModified;
    internal void DidModifyItemSlot(ItemSlot slot) => SlotModified?.Invoke(IndexOf(slot));
}

public class InventoryBase : IInventory
{
    public InventoryBase(string className, int quantitySlots) { ClassName = className; for (int i = 0; i < quantitySlots; i++) Add(new ItemSlot(this)); }
    public virtual int GetSlotId(ItemSlot slot) => IndexOf(slot);
}

public abstract class BlockEntity
{
    public ICoreAPI Api;
    public BlockPos Pos;
    public Block Block { get; set; }
    public virtual void ToTreeAttributes(ITreeAttribute tree) { }
    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
    /// <summary>
    /// This is empty here. In the game it marks the block entity for saving and sends it to
    /// clients.
    /// </summary>
    public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) { }
}

public class BlockSelection { public BlockPos Position; }
public class EntitySelection { }
public class ActiveSlotChangeEventArgs { }

public class EntityAgent : Entity { }
public class EntityPlayer : EntityAgent { public IPlayer Player { get; internal set; } public Vec3d CameraPos = new(); }

public interface IPlayer { string PlayerUID { get; } EntityPlayer Entity { get; } IPlayerInventoryManager InventoryManager { get; } IWorldPlayerData WorldData { get; } }

public class IWorldPlayerData { public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival; public float PickingRange { get; set; } = GlobalConstants.DefaultPickingRange; }

public class IPlayerInventoryManager
{
    public Dictionary<string, IInventory> Inventories { get; } = new();
    public int ActiveHotbarSlotNumber { get; set; }
    public ItemSlot ActiveHotbarSlot => Inventories["hotbar"][ActiveHotbarSlotNumber];
    public ItemSlot OffhandHotbarSlot => Inventories["hotbar"][10];
    public IInventory GetOwnInventory(string inventoryClassName) => Inventories.GetValueOrDefault(inventoryClassName);
    public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
    {
        List<ItemSlot> all = Inventories.Values.SelectMany(inventory => inventory).ToList();
        // This merges into the first slot holding the same collectible with no stack size limit.
        // The game caps each stack at its maximum size.
        ItemSlot slot = all.Find(s => s.Itemstack?.Collectible == itemstack.Collectible) ?? all.Find(s => s.Empty);
        if (slot?.Itemstack != null) itemstack.StackSize += slot.Itemstack.StackSize;
        if (slot != null) slot.Itemstack = itemstack;
        return slot != null;
    }
}

public class ILandClaimAPI
{
    public List<(BlockPos Start, BlockPos End, string OwnerUid)> Areas { get; } = new();
    public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => !Areas.Exists(a => a.OwnerUid != player.PlayerUID
        && Math.Clamp(pos.X, a.Start.X, a.End.X) == pos.X && Math.Clamp(pos.Y, a.Start.Y, a.End.Y) == pos.Y && Math.Clamp(pos.Z, a.Start.Z, a.End.Z) == pos.Z);
}

public class IWorldAccessor
{
    internal readonly GameHost Host;
    internal readonly List<Block> Blocks = new();
    internal readonly List<Item> Items = new();
    public IWorldAccessor(ICoreAPI api, GameHost host) { Api = api; Host = host; BlockAccessor = new IBlockAccessor(this); }
    public ICoreAPI Api { get; }
    public EnumAppSide Side => Api.Side;
    public IBlockAccessor BlockAccessor { get; }
    public ILandClaimAPI Claims => Host.Claims;
    public IClassRegistryAPI ClassRegistry => Api.ClassRegistry;
    internal CollectibleObject Get(AssetLocation code) => (CollectibleObject)GetItem(code) ?? GetBlock(code);
    public Block GetBlock(AssetLocation blockCode) => Blocks.Find(b => b.Code == blockCode);
    public Item GetItem(AssetLocation itemCode) => Items.Find(i => i.Code == itemCode);
    public EntityProperties GetEntityType(AssetLocation entityCode) => Host.EntityTypes.Find(t => t.Code == entityCode);
    public Entity GetEntityById(long entityId) => Host.Entities.GetValueOrDefault(entityId);
    /// <summary>
    /// The stack is only recorded in the host's Dropped list and null is returned. The game spawns
    /// an item entity and returns it.
    /// </summary>
    public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null) { Host.Dropped.Add((itemstack, position)); return null; }
    public void SpawnEntity(Entity entity) { entity.World ??= this; entity.Api = entity.World.Api; Host.Entities[entity.EntityId = ++Host.LastEntityId] = entity; }
}

public class IBlockAccessor
{
    private readonly IWorldAccessor world;
    internal IBlockAccessor(IWorldAccessor world) { this.world = world; }
    public Block GetBlock(BlockPos pos) => world.Blocks[world.Host.BlockIds.GetValueOrDefault(pos)];
    public BlockEntity GetBlockEntity(BlockPos position) => world.Host.BlockEntities.GetValueOrDefault(position);
    public void SetBlock(int blockId, BlockPos pos)
    {
        GetBlock(pos).OnBlockRemoved(world, pos);
        if (blockId == 0) world.Host.BlockIds.Remove(pos); else world.Host.BlockIds[pos.Copy()] = blockId;
        world.Blocks[blockId].OnBlockPlaced(world, pos);
    }
    public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        GetBlock(pos).OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        foreach (BlockFacing facing in BlockFacing.ALLFACES) GetBlock(pos.AddCopy(facing)).OnNeighbourBlockChange(world, pos.AddCopy(facing), pos);
    }
    public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
    {
        BlockEntity entity = world.ClassRegistry.Create<BlockEntity>(classname);
        (entity.Api, entity.Pos, entity.Block) = (world.Api, position.Copy(), GetBlock(position));
        world.Host.BlockEntities[entity.Pos] = entity;
    }
    public void RemoveBlockEntity(BlockPos position) => world.Host.BlockEntities.Remove(position);
}
