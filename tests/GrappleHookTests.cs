/*
 * Runs the grapple hook mod on the in-process host from end to end. Each test builds a scenario
 * around the ledge from Scenario.Ledge(6), then throws or places a hook. It then checks the anchor
 * block entity, the rope cells laid down the cliff, the items carried and the stacks dropped.
 * Thrown gives slot 0 a durability of 100 and throws at the ledge. Unless land is false, it also
 * flies the hook until it lands, so a test can change the world between the throw and the landing.
 */
using System.Linq;
using Briveno;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Xunit;

public class GrappleHookTests
{
    /// <summary>
    /// Suffix of a dropped rope stack's text, so a count in front of it, as in "7" + Rope, gives
    /// the expected text for seven rope blocks.
    /// </summary>
    private const string Rope = "x briveno:braidedclimbingrope-south";
    /// <summary>
    /// AnchorPos is the cell above the ledge and Front is the cell south of it; the rope hangs down
    /// the column that starts at Front.
    /// </summary>
    private static readonly BlockPos Ledge = Scenario.Ledge(6), AnchorPos = Ledge.UpCopy(1), Front = AnchorPos.AddCopy(BlockFacing.SOUTH);

    private static GameHost Thrown(string metal = "copper", int rope = 10, bool land = true)
    {
        GameHost host = Scenario.Build(6, metal, rope);
        Hotbar(host, 0).Itemstack.Attributes.SetInt("durability", 100);
        host.SelectSlot(0);
        Scenario.ClickAt(host, Ledge);
        if (land) Scenario.Fly(host);
        return host;
    }

    private static ItemSlot Hotbar(GameHost host, int index) => host.Player.InventoryManager.Inventories["hotbar"][index];
    /// <summary>
    /// Reads rope as the stack size in backpack slot 0, or 0 when that slot is empty.
    /// </summary>
    private static int RopeCarried(GameHost host) => host.Player.InventoryManager.Inventories["backpack"][0].Itemstack?.StackSize ?? 0;
    /// <summary>
    /// Dropped stacks as text in drop order, so the assertions check both counts and order.
    /// </summary>
    private static string[] Drops(GameHost host) => host.Dropped.Select(d => d.Stack.ToString()).ToArray();

    [Fact]
    public void Load()
    {
        GameHost host = Scenario.Build();
        Assert.IsType<BlockGrappleAnchor>(host.Capi.World.GetBlock(new AssetLocation("briveno:grappleanchor")));
        // Removing the rope line program and reloading must both succeed; afterwards the programs
        // that compile are the shadow program, then the line program.
        Assert.True(host.Capi.Shader.Programs.Remove("ropeline") && host.Capi.Event.ReloadShader());
        Assert.Equal(new[] { BrivenoModSystem.RopeLineShadow, BrivenoModSystem.RopeLine }, host.Capi.Shader.Programs.Values.Where(p => p.Compile()));
    }

    [Fact]
    public void ClientPickingRange()
    {
        GameHost host = Scenario.Build();
        // Sets the slot directly, without SelectSlot's server event, then ticks 250 ms so that
        // timed listeners can update the range.
        float Range(int slot) { host.Player.InventoryManager.ActiveHotbarSlotNumber = slot; host.Tick(250); return host.Player.WorldData.PickingRange; }
        // Slot 0, which holds the hook, gives range 16 and slot 1 gives 4.5; in creative mode slot
        // 0 also gives 4.5.
        Assert.Equal((16f, 4.5f), (Range(0), Range(1)));
        host.Player.WorldData.CurrentGameMode = EnumGameMode.Creative;
        Assert.Equal(4.5f, Range(0));
    }

    [Fact]
    public void ServerPickingRange()
    {
        GameHost host = Scenario.Build();
        host.SelectSlot(0);
        // Selecting the hook slot sets range 16 on the server and broadcasts the player data once.
        Assert.Equal((16f, 1), (host.Player.WorldData.PickingRange, host.Player.Broadcasts));
        host.SelectSlot(1);
        // Putting the same hook stack into hotbar index 10 keeps the range at 16 while slot 1 is
        // active; by now 3 broadcasts have been counted.
        Hotbar(host, 10).Itemstack = Hotbar(host, 0).Itemstack;
        Assert.Equal((16f, 3), (host.Player.WorldData.PickingRange, host.Player.Broadcasts));
        host.Leave();
        // After Leave, emptying index 10 no longer changes the range.
        Hotbar(host, 10).Itemstack = null;
        Assert.Equal(16f, host.Player.WorldData.PickingRange);
    }

    [Fact]
    public void ThrowAndAFlightThatMisses()
    {
        GameHost host = Scenario.Build();
        host.SelectSlot(0);
        Scenario.ClickAt(host, Ledge.DownCopy(1));
        // Index 11 lies past the 11 hotbar slots. Neither these three packets (index 11, slot 1, a
        // target at z -20) nor the click below the ledge spawns a hook.
        foreach ((int slot, int z) in new[] { (11, -6), (1, -6), (0, -20) }) host.Capi.Network.GetChannel("briveno:throw").SendPacket(new GrappleThrowPacket { InvClassName = "hotbar", SlotIndex = slot, TargetY = 6, TargetZ = z });
        Assert.Empty(Scenario.Hooks(host));
        BrivenoModSystem.SendThrowRequest(host.Capi, Hotbar(host, 0), new BlockPos(4, 6, -6));
        Assert.Single(Scenario.Hooks(host));
        Scenario.Fly(host);
        // After this flight slot 0 is not empty, all 10 rope are still carried and no block entity
        // exists.
        Assert.Equal((false, 10, 0), (Hotbar(host, 0).Empty, RopeCarried(host), host.BlockEntities.Count));
        Scenario.ClickAt(host, Ledge);
        Assert.Equal(Ledge, Scenario.Hooks(host).Single().TargetPos);
    }

    [Theory]
    [InlineData(10, 7)]
    [InlineData(4, 4)]
    public void DeployAtAnOpenCliff(int rope, int laid)
    {
        GameHost host = Thrown("iron", rope);
        BEGrappleAnchor a = Scenario.Anchor(host, 6);
        // Iron gives MaxDurability 300 while the durability set by Thrown stays 100; 10 rope lays
        // only 7 cells, while 4 rope lays all 4.
        Assert.Equal(("south", true, false, false, "iron", laid, 100, 300),
            (a.Facing, a.RopeFrontColumn, a.RopeStartsBelowFrontCell, a.RopeUsesLipColumn, a.Metal, a.RopeCount, a.HookDurability, a.MaxDurability));
        Assert.Equal(Enumerable.Range(0, laid).Select(i => Front.DownCopy(i)), Scenario.RopeCells(host));
        Assert.Equal((true, rope - laid), (Hotbar(host, 0).Empty, RopeCarried(host)));
    }

    [Theory]
    [InlineData(1, true, true, false, 0)]
    [InlineData(3, false, false, true, 1)]
    public void DeployBelowABlockedFrontCellThenRetrieve(int blocked, bool front, bool below, bool lip, int skip)
    {
        GameHost host = Thrown(land: false);
        // Fills Front with granite (id 1) before the hook lands; for blocked 3 the two cells below
        // Front are filled as well.
        host.Fill(Front.DownCopy(blocked - 1), Front, 1);
        Scenario.Fly(host);
        BEGrappleAnchor a = Scenario.Anchor(host, 6);
        // With one blocked cell the rope stays in the front column and starts below the block, 6
        // long. With three it moves to the lip column after skipping 1, 4 long, so the length is 7
        // - blocked.
        Assert.Equal((front, below, lip, skip, 7 - blocked), (a.RopeFrontColumn, a.RopeStartsBelowFrontCell, a.RopeUsesLipColumn, a.DownSkipBeforeRope, a.RopeCount));
        Assert.Equal(Front.DownCopy(blocked), Scenario.RopeCells(host)[0]);
        Scenario.ClimbAndClickAnchor(host, 6);
        ItemStack hook = Hotbar(host, 0).Itemstack;
        // Retrieval removes every rope cell, leaves the granite at Front, brings all 10 rope back
        // and keeps the hook's durability at 100.
        Assert.Equal((0, 1, 10, 100), (Scenario.RopeCells(host).Count, host.BlockIds[Front], RopeCarried(host), hook.Collectible.GetRemainingDurability(hook)));
    }

    [Fact]
    public void RopeRendering()
    {
        GameHost host = Thrown(land: false);
        host.Tick();
        host.Frame();
        Vec3d hook = Scenario.Hooks(host)[0].Pos.XYZ - host.Player.Eyes;
        Assert.Equal(new[] { BrivenoModSystem.RopeLineShadow, BrivenoModSystem.RopeLine }, host.Capi.Render.Drawn.Select(d => d.Program));
        // Frame sets the camera to the eyes, so each draw runs from 0,0,0 to the hook's position
        // relative to the eyes.
        Assert.All(host.Capi.Render.Drawn, d => Assert.Equal(new[] { 0, 0, 0, (float)hook.X, (float)hook.Y, (float)hook.Z }, d.Xyz));
        Scenario.Fly(host);
        host.Frame();
        // After landing, one more frame leaves two draws recorded and no meshes held.
        Assert.Equal((2, 0), (host.Capi.Render.Drawn.Count, host.Capi.Render.Meshes.Count));
    }

    [Fact]
    public void Climb()
    {
        GameHost host = Thrown();
        Assert.All(Scenario.RopeCells(host), p => Assert.True(host.Sapi.World.BlockAccessor.GetBlock(p).IsClimbable(p)));
        Block rope = host.Sapi.World.GetBlock(new AssetLocation("briveno:braidedclimbingrope-north"));
        BlockPos placed = new(3, 1, -5);
        host.Sapi.World.BlockAccessor.SetBlock(rope.BlockId, placed);
        // A rope block set directly is not climbable until its block entity has loaded, here from
        // an empty tree.
        Assert.False(rope.IsClimbable(placed));
        host.BlockEntities[placed].FromTreeAttributes(new TreeAttribute(), host.Sapi.World);
        Assert.True(rope.IsClimbable(placed));
    }

    [Fact]
    public void RetrieveNeedsAccessAndDropsWhatDoesNotFit()
    {
        GameHost host = Thrown(rope: 7);
        // A claim by another owner covers the anchor, so retrieval must change nothing.
        host.Claims.Areas.Add((new BlockPos(-8, 0, -16), new BlockPos(8, 9, 0), "someone else"));
        Scenario.ClimbAndClickAnchor(host, 6);
        Assert.Equal((7, true), (Scenario.RopeCells(host).Count, Scenario.Anchor(host, 6) != null));
        host.Claims.Areas.Clear();
        // Granite in every empty slot leaves no room, so retrieval drops the hook and then the 7
        // rope.
        foreach (ItemSlot slot in host.Player.InventoryManager.Inventories.Values.SelectMany(i => i).Where(s => s.Empty)) slot.Itemstack = host.Stack("game:rock-granite");
        Scenario.ClimbAndClickAnchor(host, 6);
        Assert.Equal(new[] { "1x briveno:grapplehook-copper", "7" + Rope }, Drops(host));
        Assert.Equal((0, null), (Scenario.RopeCells(host).Count, Scenario.Anchor(host, 6)));
    }

    [Theory]
    [InlineData("copper", 10, false, 2)]
    [InlineData("iron", 10, true, 3)]
    [InlineData("copper", 5, false, 3)]
    public void CutTheRopeThenBreakTheAnchorOrWhatHoldsIt(string metal, int rope, bool underneath, int returned)
    {
        GameHost host = Thrown(metal, rope);
        // Cutting at y 4 keeps the cells at y 7, 6 and 5. The cells below the cut drop as one
        // stack and the cut cell as a second one: 10 rope lays 7 cells, which gives 3 and 1.
        host.Break(new BlockPos(0, 4, -5));
        Assert.Equal(new[] { 7, 6, 5 }, Scenario.RopeCells(host).Select(p => p.Y));
        Assert.Equal(new[] { System.Math.Min(rope, 7) - 4 + Rope, "1" + Rope }, Drops(host));
        host.Dropped.Clear();
        // Breaking the ledge or the anchor clears the rest of the rope; the last two drops are the
        // hook, then the rope that comes back.
        host.Break(underneath ? Ledge : AnchorPos);
        Assert.Equal((0, null), (Scenario.RopeCells(host).Count, Scenario.Anchor(host, 6)));
        Assert.Equal(new[] { $"1x briveno:grapplehook-{metal}", returned + Rope }, Drops(host).TakeLast(2));
    }

    [Fact]
    public void SaveAndLoad()
    {
        BEGrappleAnchor anchor = new() { Facing = "east", RopeFrontColumn = true, DownSkipBeforeRope = 2, Metal = "iron", RopeCount = 9, HookDurability = 80, MaxDurability = 300 }, loaded = new();
        BEBraidedRope rope = new();
        TreeAttribute tree = new();
        anchor.ToTreeAttributes(tree);
        // Anchor and rope write into one tree, and each must read back only its own values.
        rope.ToTreeAttributes(tree);
        loaded.FromTreeAttributes(tree, null);
        // Set to true before loading, so the check shows that loading restores the saved false.
        rope.FromGrappleColumn = true;
        rope.FromTreeAttributes(tree, null);
        Assert.Equivalent((anchor, false), (loaded, rope.FromGrappleColumn), strict: true);
        // A tree without the anchor's keys turns RopeUsesLipColumn on.
        loaded.FromTreeAttributes(new TreeAttribute(), null);
        Assert.True(loaded.RopeUsesLipColumn);
    }
}
