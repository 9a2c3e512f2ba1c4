/*
 * Checks two building features in the test world: the stonecutter standing in for a workbench, and
 * the hammer dismantling pieces with a refund. Each test restarts the world, builds stations and
 * pieces as plain GameObjects, and then checks one of three things: the station a piece carries,
 * the station found in range, or what removal leaves in the player's inventory and on the ground.
 * Dismantle sets up the shared session. It puts a wood prefab with stacks of 50 in ObjectDB and a
 * workbench at the origin, then builds walls 100 m away, flagged unremovable and set as the
 * hovered piece, so Player.RemovePiece acts on the last wall built.
 */
using System;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace ValheimCore.Tests;

/// <summary>Job 20: the stonecutter needs no workbench and counts as one.</summary>
public class StonecutterTests
{
    /// <summary>
    /// The bench sits 500 m out so it can never be the station found in range. Only the copy of the
    /// prefab named exactly piece_stonecutter loses its station when instantiated, while an
    /// ordinary wall's copy keeps it.
    /// </summary>
    [Fact]
    public void StonecutterNeedsNoWorkbenchAndCountsAsOneInItsRange()
    {
        World.Start();
        var bench = BuildingWorld.Station("$piece_workbench", new Vector3(500f, 0f, 0f));
        var prefab = new GameObject("piece_stonecutter").AddComponent<Piece>();
        prefab.m_craftingStation = bench;
        var wall = new GameObject("piece_wall").AddComponent<Piece>();
        wall.m_craftingStation = bench;
        Assert.Null(UnityEngine.Object.Instantiate(prefab).m_craftingStation);
        Assert.Equal(bench, UnityEngine.Object.Instantiate(wall).m_craftingStation);

        var cutter = BuildingWorld.Station("$piece_stonecutter", Vector3.zero);
        Host.Frame();
        // The cutter answers at 15 m across and 30 m up, yet the next test finds nothing at 25 m
        // across under the default range, so the height is not counted against the range.
        Assert.Equal(cutter, CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(15f, 30f, 0f)));
    }

    /// <summary>
    /// Under the default range, the cutter is not found at 25 m. A forge query at 5 m also returns
    /// nothing, because the cutter stands in only for a workbench. Raising Workshop Range to 30
    /// brings the 25 m point into range.
    /// </summary>
    [Fact]
    public void StonecutterStepsInOnlyForAMissingWorkbenchWithinItsRange()
    {
        World.Start();
        var cutter = BuildingWorld.Station("$piece_stonecutter", Vector3.zero);
        Host.Frame();
        Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(25f, 0f, 0f)));
        Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_forge", new Vector3(5f, 0f, 0f)));
        BuildingWorld.Set(("Workshop Range", 30f));
        Assert.Equal(cutter, CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(25f, 0f, 0f)));
        var bench = BuildingWorld.Station("$piece_workbench", new Vector3(0f, 0f, 3f));
        Host.Frame();
        // A real workbench 3 m away wins over the cutter at 0 m, so the cutter is used only when
        // no workbench is in range.
        Assert.Equal(bench, CraftingStation.HaveBuildStationInRange("$piece_workbench", Vector3.zero));
    }

    [Theory]
    [InlineData("piece_stonecutter", true)]
    [InlineData("piece_stonecutter_wall(Clone)", false)]
    public void OnlyTheStonecutterItselfWakesWithoutAStation(string name, bool cleared)
    {
        World.Start();
        var bench = BuildingWorld.Station("$piece_workbench", Vector3.zero);
        var go = new GameObject(name);
        // The object is inactive while the Piece is added, so Unity delays the component's Awake
        // until SetActive(true), after m_craftingStation has been set.
        go.SetActive(false);
        var piece = go.AddComponent<Piece>();
        piece.m_craftingStation = bench;
        go.SetActive(true);
        // A name that only starts with piece_stonecutter keeps its station.
        Assert.Equal(cleared, piece.m_craftingStation == null);
    }
}

/// <summary>Job 21: the hammer removes any piece and refunds its materials.</summary>
public class HammerDismantleTests
{
    /// <summary>
    /// The wall is 100 m from its bench and flagged unremovable, and the hammer removes it with or
    /// without WearNTear. The 120 Wood refund splits into stacks of 50, 50 and 20 at the prefab's
    /// maximum stack of 50, and nothing spawns on the ground.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HammerRemovesAnUnremovablePieceFarFromItsStationAndRefundsStacks(bool wearNTear)
    {
        var (player, wood) = Dismantle.World();
        var piece = Dismantle.Wall(wood, 120, wearNTear: wearNTear);
        Assert.True(player.RemovePiece());
        // Unity's bool conversion is false for a destroyed object.
        Assert.False(piece);
        Assert.Equal(new[] { 50, 50, 20 }, Dismantle.Stacks(player));
        Assert.Equal("Matériaux récupérés : 120", player.m_messages.Last());
        Assert.Empty(Dismantle.Drops());
    }

    [Fact]
    public void OverflowFallsAtThePlayersFeetAndCheatedMaterialsStayMarked()
    {
        var (player, wood) = Dismantle.World();
        // The player's own grid, one base cell free: the equipment rows under it are no room.
        for (int n = 0; n < 31; n++) Outfit.Add("Stone", ItemDrop.ItemData.ItemType.Material, n % 8, n / 8);
        player.transform.position = new Vector3(3f, 0f, 4f);
        var piece = Dismantle.Wall(wood, 80);
        // The cheated mark is set on the piece's ZDO. Both the refunded stack and the dropped one
        // must carry it.
        piece.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_cheated, 2);
        player.RemovePiece();
        Host.Frame();
        var refunded = Assert.Single(player.GetInventory().GetAllItems(), i => i.m_shared.m_name == "$item_wood");
        // (7,3) is the only cell the 31 stones leave: they fill x 0–7 of rows 0–2 and x 0–6 of row
        // 3. So 50 of the 80 Wood fit there and 30 overflow.
        Assert.Equal((50, true, new Vector2i(7, 3)), (refunded.m_stack, refunded.m_cheated, refunded.m_gridPos));
        var drop = Assert.Single(Dismantle.Drops());
        Assert.Equal((30, true), (drop.m_itemData.m_stack, drop.m_itemData.m_cheated));
        // The overflow lands 0.25 above the player's position.
        Assert.Equal(new Vector3(3f, 0.25f, 4f), drop.transform.position);
        Assert.Equal("Matériaux récupérés : 50 — au sol : 30", player.m_messages.Last());
    }

    /// <summary>
    /// A feast with 7 of 20 stacks left refunds 10 × 7/20 = 3.5, which comes back as 3. A piece
    /// with creator 0 refunds a third: 7/3 gives 2 and 2/3 is raised to 1.
    /// </summary>
    [Theory]
    [InlineData(10, 1L, 7, 3)] // feast 7/20 left
    [InlineData(7, 0L, 0, 2)]  // world piece: a third
    [InlineData(2, 0L, 0, 1)]  // ... at least 1
    public void RefundAmountFollowsFeastsAndWorldPieces(int amount, long creator, int feastLeft, int refunded)
    {
        var (player, wood) = Dismantle.World();
        var piece = Dismantle.Wall(wood, amount, creator);
        if (feastLeft > 0) { var feast = piece.gameObject.AddComponent<Feast>(); feast.m_maxStacks = 20; feast.m_stacks = feastLeft; }
        player.RemovePiece();
        Assert.Equal(new[] { refunded }, Dismantle.Stacks(player));
    }

    [Fact]
    public void NoRefundUnderTheFreeBuildKeyAndOrdinaryDestructionKeepsTheGameDrops()
    {
        var (player, wood) = Dismantle.World();
        // With NoBuildCost set, the hammer still removes the wall but gives nothing back.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
        var piece = Dismantle.Wall(wood, 5);
        Assert.True(player.RemovePiece());
        Assert.False(piece);
        Assert.Empty(Dismantle.Stacks(player));
        Assert.Empty(Dismantle.Drops());

        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
        // Once the key is cleared, WearNTear.Remove keeps the game's own drop: all 5 Wood go on
        // the ground and none go to the bag.
        Dismantle.Wall(wood, 5).GetComponent<WearNTear>().Remove();
        Assert.Empty(Dismantle.Stacks(player));
        Assert.Equal(5, Assert.Single(Dismantle.Drops()).m_itemData.m_stack);
    }

    [Fact]
    public void AFailingRemovalStillRestoresTheFlagAndTheStationCheck()
    {
        var (player, wood) = Dismantle.World();
        UnityEngine.Object.Destroy(ZoneSystem.instance.gameObject);
        var piece = Dismantle.Wall(wood, 5);
        // Destroying ZoneSystem makes the removal throw partway through.
        Assert.Throws<NullReferenceException>(() => player.RemovePiece());
        // After the throw, the wall is still flagged unremovable and still fails the removal
        // check, so the exception leaves nothing switched on.
        Assert.False(piece.m_canBeRemoved);
        Assert.False(player.CheckCanRemovePiece(piece));
    }
}

/// <summary>A session with a wood item, and walls 100 m from their workbench.</summary>
internal static class Dismantle
{
    public static (Player, ItemDrop) World()
    {
        ValheimCore.Tests.World.Start();
        new GameObject("Game").AddComponent<Game>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        var wood = new GameObject("Wood").AddComponent<ItemDrop>();
        wood.m_itemData.m_shared.m_name = "$item_wood";
        wood.m_itemData.m_shared.m_maxStackSize = 50;
        new GameObject("ObjectDB").AddComponent<ObjectDB>().m_items.Add(wood.gameObject);
        BuildingWorld.Station("$piece_workbench", Vector3.zero);
        return (Player.m_localPlayer, wood);
    }

    /// <summary>
    /// By default the creator is 1, a player build; 0 gives the world-piece refund rate. The
    /// station is Instances[0], the workbench that World() puts at the origin, 100 m from the wall.
    /// </summary>
    public static Piece Wall(ItemDrop wood, int amount, long creator = 1L, bool wearNTear = true)
    {
        var go = new GameObject("piece_wall");
        go.transform.position = new Vector3(100f, 0f, 0f);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        if (wearNTear) go.AddComponent<WearNTear>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = amount } };
        piece.m_creator = creator;
        piece.m_canBeRemoved = false;
        piece.m_craftingStation = CraftingStation.Instances[0];
        // Setting the hovered piece is what makes the next RemovePiece target this wall.
        Player.m_localPlayer.m_hoveringPiece = piece;
        return piece;
    }

    /// <summary>
    /// Stack sizes come out in the inventory's item order. An empty array means nothing was
    /// refunded.
    /// </summary>
    public static int[] Stacks(Player player) => player.GetInventory().GetAllItems().Select(i => i.m_stack).ToArray();
    /// <summary>
    /// Only spawned copies of the wood prefab are named Wood(Clone), so the prefab named Wood is
    /// never counted as a drop.
    /// </summary>
    public static ItemDrop[] Drops() => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.name == "Wood(Clone)").ToArray();
}
