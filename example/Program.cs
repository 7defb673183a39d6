// The start: plays the game's part with the stand-in engine (stubs/) and takes one survival player
// through the grappling hook. Arguments, all optional: cliff height, hook metal, rope count.
using System;
using System.Collections.Generic;
using System.Linq;
using Briveno;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

int cliffHeight = args.Length > 0 ? int.Parse(args[0]) : 6;
GameHost host = Scenario.Build(cliffHeight, args.Length > 1 ? args[1] : "copper", args.Length > 2 ? int.Parse(args[2]) : 10);
GamePlayer player = host.Player;
IBlockAccessor blocks = host.Sapi.World.BlockAccessor;
BlockPos ledge = Scenario.Ledge(cliffHeight), anchorPos = ledge.UpCopy(1);

Console.WriteLine($"Shaders built: {string.Join(", ", host.Capi.Shader.Programs.Keys)}; RopeLine {BrivenoModSystem.RopeLine != null}, RopeLineShadow {BrivenoModSystem.RopeLineShadow != null}");
host.Tick(250);
Console.WriteLine($"Picking range with an empty hand: {player.WorldData.PickingRange}");
host.SelectSlot(0);
host.Tick(250);
Console.WriteLine($"Picking range holding the hook: {player.WorldData.PickingRange}");
Throw();
for (int i = 0; i < 5; i++) host.Tick();
host.Frame();
foreach (var drawn in host.Capi.Render.Drawn)
{
    Console.WriteLine($"Frame drew a line from ({string.Join(", ", drawn.Xyz[..3])}) to ({string.Join(", ", drawn.Xyz[3..].Select(f => f.ToString("0.##")))}) from the camera with {host.Capi.Shader.Programs.First(p => p.Value == drawn.Program).Key}");
}
Deploy();
player.Entity.Pos.SetPos(new Vec3d(0.5, cliffHeight + 1, -8.5));
Scenario.ClickAt(host, anchorPos);
Console.WriteLine($"Climbed up and right clicked the anchor: {blocks.GetBlock(anchorPos).Code} there, rope cells {Cells()}; inventory: {Inventory()}");
player.Entity.Pos.SetPos(Scenario.Start);
Throw();
Deploy();
List<BlockPos> rope = Scenario.RopeCells(host);
int dropped = host.Dropped.Count;
if (rope.Count > 0) host.Break(rope[rope.Count / 2]);
Console.WriteLine($"Cut the rope in the middle: dropped {Drops()}; rope cells {Cells()}");
host.Break(anchorPos);
Console.WriteLine($"Broke the anchor: dropped {Drops()}; {blocks.GetBlock(anchorPos).Code} there, rope cells {Cells()}");

void Throw()
{
    Console.WriteLine($"Clicked at the cliff's top edge: picked ({Scenario.ClickAt(host, ledge)?.Position}); projectiles: {string.Join(", ", host.Entities.Values.OfType<EntityGrappleHookProjectile>().Select(h => $"at ({h.Pos.XYZ}) toward ({h.TargetPos})"))}");
}

void Deploy()
{
    Console.WriteLine($"Hook gone after {Scenario.Fly(host)} ticks; above the ledge: {blocks.GetBlock(anchorPos).Code}");
    if (blocks.GetBlockEntity(anchorPos) is BEGrappleAnchor a)
    {
        Console.WriteLine($"Anchor: facing {a.Facing}, front column {a.RopeFrontColumn}, below front cell {a.RopeStartsBelowFrontCell}, lip column {a.RopeUsesLipColumn}, skip {a.DownSkipBeforeRope}, {a.Metal}, {a.RopeCount} rope, durability {a.HookDurability}/{a.MaxDurability}");
    }
    Console.WriteLine($"Rope cells: {Cells()}; inventory: {Inventory()}");
}

string Cells() => string.Join(" ", Scenario.RopeCells(host).Select(p => $"y{p.Y}:{(blocks.GetBlock(p).IsClimbable(p) ? "climbable" : "not climbable")}")) is { Length: > 0 } s ? s : "none";

string Inventory() => string.Join(", ", player.InventoryManager.Inventories.Values.SelectMany(i => i).Where(s => !s.Empty)
    .Select(s => $"{s.Inventory.ClassName}[{s.Inventory.GetSlotId(s)}] {s.Itemstack}" + (s.Itemstack.Collectible is Item ? $" (durability {s.Itemstack.Collectible.GetRemainingDurability(s.Itemstack)})" : "")));

string Drops() => string.Join(", ", host.Dropped.Skip(dropped).Select(d => $"{d.Stack} at ({d.Pos})")) + $"{(dropped = host.Dropped.Count) * 0:#}";

/// <summary>The start's world, which the tests build too.</summary>
public static class Scenario
{
    public static Vec3d Start => new(0.5, 1, 0.5);

    public static BlockPos Ledge(int cliffHeight) => new(0, cliffHeight, -6);

    /// <summary>
    /// A floor, a cliff whose face is six blocks north of the start, and one survival player there
    /// with the hook in hotbar slot 0 (slot 1 active) and the rope in the backpack.
    /// </summary>
    public static GameHost Build(int cliffHeight, string metal, int ropeCount)
    {
        GameHost host = new(typeof(BrivenoModSystem).Assembly);
        host.Fill(new BlockPos(-8, 0, -16), new BlockPos(8, 0, 8), 1);
        host.Fill(new BlockPos(-8, 1, -16), new BlockPos(8, cliffHeight, -6), 1);
        GamePlayer player = host.Join("player", EnumGameMode.Survival, Start);
        host.SelectSlot(1);
        player.InventoryManager.Inventories["hotbar"][0].Itemstack = host.Stack($"briveno:grapplehook-{metal}");
        player.InventoryManager.Inventories["backpack"][0].Itemstack = host.Stack("briveno:braidedclimbingrope-south", ropeCount);
        return host;
    }

    /// <summary>Looks at the block's centre and right clicks; returns what was picked.</summary>
    public static BlockSelection ClickAt(GameHost host, BlockPos pos)
    {
        host.LookAt(pos.ToVec3d().Add(0.5, 0.5, 0.5));
        BlockSelection picked = host.Pick();
        host.Interact();
        return picked;
    }

    /// <summary>Ticks until no hook flies; returns the ticks.</summary>
    public static int Fly(GameHost host)
    {
        int ticks = 0;
        while (host.Entities.Values.Any(e => e is EntityGrappleHookProjectile) && ticks++ < 100) host.Tick();
        return ticks;
    }

    public static List<BlockPos> RopeCells(GameHost host) => host.BlockIds.Keys
        .Where(p => host.Sapi.World.BlockAccessor.GetBlock(p) is BlockBraidedClimbingRope).OrderByDescending(p => p.Y).ToList();
}
