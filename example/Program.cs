// The start: a survival player and the hook in the stand-in game. Arguments: cliff height, hook metal, rope count.
using Briveno;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

// The first argument sets the cliff height, 6 by default. seen counts the dropped stacks that
// Report has already printed, so each report lists only new drops.
int height = args.Length > 0 ? int.Parse(args[0]) : 6, seen = 0;
// The hook metal defaults to copper and the rope count to 10. Build puts that many ropes in the
// backpack and a hook of that metal in hotbar slot 0.
GameHost host = Scenario.Build(height, args.Length > 1 ? args[1] : "copper", args.Length > 2 ? int.Parse(args[2]) : 10);
IBlockAccessor blocks = host.Sapi.World.BlockAccessor;
// ledge is the top block of the cliff column nearest the start, at z -6. Deploy places the anchor
// one cell above the block it targets, so the anchor is expected at anchorPos.
BlockPos ledge = Scenario.Ledge(height), anchorPos = ledge.UpCopy(1);

// Lists only the programs whose Compile call returns true.
Console.WriteLine($"Shaders built: {string.Join(", ", host.Capi.Shader.Programs.Where(p => p.Value.Compile()).Select(p => p.Key))}");
// Slot 1 is empty and slot 0 holds the hook. This prints the picking range first with nothing in
// hand and then with the hook, each after 250 ms of ticks.
foreach (int slot in new[] { 1, 0 })
{
    host.SelectSlot(slot);
    host.Tick(250);
    Console.WriteLine($"Picking range holding {host.Player.InventoryManager.ActiveHotbarSlot.Itemstack?.ToString() ?? "nothing"}: {host.Player.WorldData.PickingRange}");
}
Throw();
// Five ticks leave the hook in flight, so the frame that follows has a rope line to draw. Those
// five ticks are added back to Fly's count below.
for (int i = 0; i < 5; i++) host.Tick();
host.Frame();
foreach (var drawn in host.Capi.Render.Drawn)
{
    Console.WriteLine($"Frame: line ({string.Join(", ", drawn.Xyz.Select(f => f.ToString("0.##")))}) from the camera with {(drawn.Program == BrivenoModSystem.RopeLine ? "RopeLine" : "RopeLineShadow")}");
}
// The reported landing tick is the ticks Fly still needed plus the five already run.
Report($"Hook landed after {Scenario.Fly(host) + 5} ticks");
Scenario.ClimbAndClickAnchor(host, height);
Report("Climbed up and right clicked the anchor");
host.Player.Entity.Pos.SetPos(Scenario.Start);
Throw();
Report($"Hook landed after {Scenario.Fly(host)} ticks");
// The rope cells come highest first, so index Count / 2 is the middle. With 7 cells, index 3 is
// the fourth from the top.
List<BlockPos> rope = Scenario.RopeCells(host);
if (rope.Count > 0) host.Break(rope[rope.Count / 2]);
Report("Cut the rope in the middle");
host.Break(anchorPos);
Report("Broke the anchor");

// Prints the block that the pick found and every hook entity in flight, with its target.
void Throw() => Console.WriteLine($"Clicked at the cliff's top edge: picked ({Scenario.ClickAt(host, ledge)?.Position}); projectiles: "
    + string.Join(", ", Scenario.Hooks(host).Select(h => $"at ({h.Pos.XYZ}) toward ({h.TargetPos})")));

void Report(string step)
{
    BEGrappleAnchor a = Scenario.Anchor(host, height);
    Console.WriteLine($"{step}: {blocks.GetBlock(anchorPos).Code} above the ledge" + (a == null ? "" : $", facing {a.Facing}, front column {a.RopeFrontColumn}, below it {a.RopeStartsBelowFrontCell}, "
        + $"lip column {a.RopeUsesLipColumn}, skip {a.DownSkipBeforeRope}, {a.Metal}, {a.RopeCount} rope, durability {a.HookDurability}/{a.MaxDurability}"));
    Console.WriteLine($"  rope cells: {string.Join(" ", Scenario.RopeCells(host).Select(p => $"y{p.Y}:{(blocks.GetBlock(p).IsClimbable(p) ? "climbable" : "not climbable")}"))}");
    Console.WriteLine($"  inventory: {string.Join(", ", host.Player.InventoryManager.Inventories.Values.SelectMany(i => i).Where(s => !s.Empty).Select(s => $"{s.Itemstack} ({s.Itemstack.Collectible.GetRemainingDurability(s.Itemstack)} durability)"))}");
    Console.WriteLine($"  dropped: {string.Join(", ", host.Dropped.Skip(seen).Select(d => $"{d.Stack} at ({d.Pos})"))}");
    seen = host.Dropped.Count;
}

public static class Scenario
{
    public static Vec3d Start => new(0.5, 1, 0.5);

    public static BlockPos Ledge(int height) => new(0, height, -6);

    // The hook in hotbar slot 0 (slot 1 active), the rope in the backpack, the cliff face six blocks north.
    public static GameHost Build(int height = 6, string metal = "copper", int ropeCount = 10)
    {
        GameHost host = new(typeof(BrivenoModSystem).Assembly);
        host.Fill(new BlockPos(-8, 0, -16), new BlockPos(8, 0, 8), 1);
        // The cliff's top is y height, so the cell above Ledge(height) is air. That makes
        // Ledge(height) a block that can hold an anchor.
        host.Fill(new BlockPos(-8, 1, -16), new BlockPos(8, height, -6), 1);
        GamePlayer player = host.Join(Start);
        host.SelectSlot(1);
        player.InventoryManager.Inventories["hotbar"][0].Itemstack = host.Stack($"briveno:grapplehook-{metal}");
        player.InventoryManager.Inventories["backpack"][0].Itemstack = host.Stack("briveno:braidedclimbingrope-south", ropeCount);
        return host;
    }

    public static void ClimbAndClickAnchor(GameHost host, int height)
    {
        // Stands the player on the cliff top at z -8.5, three blocks north of the anchor's centre
        // at z -5.5.
        host.Player.Entity.Pos.SetPos(new Vec3d(0.5, height + 1, -8.5));
        ClickAt(host, Ledge(height).UpCopy(1));
    }

    public static BlockSelection ClickAt(GameHost host, BlockPos pos)
    {
        // Aims just inside the block's top south edge, the side that faces the start position.
        host.LookAt(pos.ToVec3d().Add(0.5, 0.99, 0.99));
        BlockSelection picked = host.Pick();
        host.Interact();
        return picked;
    }

    public static int Fly(GameHost host)
    {
        int ticks = 0;
        // Ticks until no hook entity is left, but at most 100 times. The result is the number of
        // ticks run.
        for (; Hooks(host).Length > 0 && ticks < 100; ticks++) host.Tick();
        return ticks;
    }

    public static EntityGrappleHookProjectile[] Hooks(GameHost host) => host.Entities.Values.OfType<EntityGrappleHookProjectile>().ToArray();

    /// <summary>
    /// Gives null when the anchor cell has no block entity or holds some other type.
    /// </summary>
    public static BEGrappleAnchor Anchor(GameHost host, int height) => host.BlockEntities.GetValueOrDefault(Ledge(height).UpCopy(1)) as BEGrappleAnchor;

    /// <summary>
    /// Scans every set cell for rope blocks and orders them from highest to lowest.
    /// </summary>
    public static List<BlockPos> RopeCells(GameHost host) =>
        host.BlockIds.Keys.Where(p => host.Sapi.World.BlockAccessor.GetBlock(p) is BlockBraidedClimbingRope).OrderByDescending(p => p.Y).ToList();
}
