/*
 * Tests that the build menu and piece placement count and draw materials from chests near the
 * player. Each test starts a fresh world with Kit and builds pieces whose requirements point at
 * Kit items. It opens a BuildUi through Menu, switches tabs by clicking their named buttons and
 * reads the result back through Shown. Placement goes through Player.TryPlacePiece, and per-piece
 * usage counts are read from the player's custom data under the Usage key.
 */
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimCore.Tests;

public class BuildFromContainersTests
{
    /// <summary>
    /// Key under which usage counts are stored in the player's m_customData, as semicolon-separated
    /// name=count pairs such as "Wall=5;Bench=2".
    /// </summary>
    private const string Usage = "ValheimCore.BuildUsage.v1";

    private static Piece Piece(string name, params (ItemDrop, int)[] needs)
    {
        var piece = new GameObject(name).AddComponent<Piece>();
        // The translation entry makes the localized name the bare name, so tab contents can be
        // compared with strings such as "Bench,Wall".
        piece.m_name = "$piece_" + name; piece.m_resources = Kit.Needs(needs);
        Localization.instance.m_translations["piece_" + name] = name;
        return piece;
    }
    /// <summary>
    /// The piece object made by Piece is itself in the scene, so one is subtracted to count only
    /// the placed copies.
    /// </summary>
    private static int Placed(Piece piece) => Object.FindObjectsOfType<Piece>().Count(p => p.m_name == piece.m_name) - 1;
    private static bool CanBuild(Piece piece) => Kit.Me.HaveRequirements(piece, Player.RequirementMode.CanBuild);

    /// <summary>The hammer's build menu, shown, with the game's own tab first.</summary>
    private static BuildUi Menu(params Piece[] pieces)
    {
        // Unity runs Awake only when the object is activated, so the piece table and its pieces
        // are in place before the menu sets itself up.
        var go = new GameObject("BuildHud"); go.SetActive(false);
        var ui = go.AddComponent<BuildUi>();
        ui.m_pieceTable = go.AddComponent<PieceTable>();
        ui.m_pieceTable.m_availablePieces.AddRange(pieces);
        go.SetActive(true);
        Host.Frame();
        return ui;
    }
    private static string Tab(BuildUi ui, string button)
    {
        ui.m_tabContainer.Find(button).GetComponent<Button>().onClick.Invoke();
        return Shown(ui);
    }
    private static string Shown(BuildUi ui) => string.Join(",", ui.m_shownPieces.Select(p => p.name));

    [Fact]
    public void HammerMenuCountsChestsAndPlacementTakesTheMissingMaterialsFromThem()
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var stone = Kit.Item("Stone");
        var wall = Piece("Wall", (wood, 10));
        var chest = Kit.Chest(3, Kit.Stack(wood, 9));
        Kit.Give(wood, 2);
        var ui = Menu(wall, Piece("Floor", (stone, 4)), Piece("Bench", (wood, 4)));

        // The game's own tab comes first, followed by the two added tabs.
        Assert.Equal("Misc,Can Build,Most Used", string.Join(",", ui.m_tabButtons.Select(b => b.GetComponentInChildren<TMP_Text>().text)));
        // Wall needs 10 wood: the 2 in the inventory plus the 9 in the chest at x=3 make 11, so
        // Wall and Bench (4 wood) qualify, while Floor lacks stone.
        Assert.Equal("Bench,Wall", Tab(ui, "CoreCanBuild"));
        Assert.True(Kit.Me.TryPlacePiece(wall));

        // The inventory's 2 wood go first and the chest gives the other 8, leaving 1 of its 9.
        Assert.Equal((1, 0, 1), (Placed(wall), Kit.Count(wood), Kit.Count(wood, chest)));
        Assert.Equal("Wall=1", Kit.Me.m_customData[Usage]);
        Assert.Equal("Wall", Tab(ui, "CoreMostUsed"));
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void CanBuildNeedsRoomForTheChestMaterialsAndFollowsInventoryAndPosition()
    {
        Kit.Start();
        var wood = Kit.Item("Wood");
        var wall = Piece("Wall", (wood, 10));
        // The chest sits at x=19.8, just inside the distance the test treats as in reach.
        var chest = Kit.Chest(19.8f, Kit.Stack(wood, 10));
        // With a stack size of 1, each stone takes its own slot. The test expects 32 of them to
        // leave no room for the chest's wood, so building is refused with a message.
        Kit.Give(Kit.Item("Stone", maxStack: 1), 32);

        Assert.False(CanBuild(wall));
        Assert.False(Kit.Me.TryPlacePiece(wall));
        Assert.Contains(Kit.Me.m_messages, m => m.Contains("libérez de la place"));
        Kit.Me.GetInventory().RemoveItem(Kit.Me.GetInventory().GetItemAt(0, 0));
        Assert.True(CanBuild(wall));
        // The chest is now 20.8 from the player, which the test expects to be out of reach, so
        // nothing is placed and the chest keeps its 10 wood.
        Kit.Me.transform.position = new Vector3(-1, 0, 0);
        Assert.False(CanBuild(wall));
        Assert.False(Kit.Me.TryPlacePiece(wall));
        Assert.Equal((0, 10), (Placed(wall), Kit.Count(wood, chest)));
    }

    [Fact]
    public void TabsSkipToolsSortRefreshOnTheNextUpdateOnlyWhileSelectedAndFollowThePlayer()
    {
        Kit.Start();
        var wood = Kit.Item("Wood");
        Piece repair = Piece("Repair"), remove = Piece("Remove");
        repair.m_repairPiece = remove.m_removePiece = true;
        var chest = Kit.Chest(3);
        // Wall=5 sorts first and Bench and Chair tie at 2. Repair is dropped because it is a
        // repair tool, and bad=x has no number, which gives Wall,Bench,Chair.
        Kit.Me.m_customData[Usage] = "Chair=2;Wall=5;Bench=2;Repair=9;bad=x";
        var ui = Menu(Piece("Wall", (wood, 1)), Piece("Bench", (wood, 1)), Piece("Chair", (wood, 5)), repair, remove);

        Assert.Equal("Wall,Bench,Chair", Tab(ui, "CoreMostUsed"));
        // The chest is empty and the player holds no wood, so nothing can be built.
        Assert.Equal("", Tab(ui, "CoreCanBuild"));
        chest.GetInventory().AddItem(Kit.Stack(wood, 1));
        // One frame after the chest gains a wood, the selected tab refreshes to the 1-wood pieces;
        // Chair needs 5.
        Host.Frame();
        Assert.Equal("Bench,Wall", Shown(ui));
        Kit.Me.SetNoPlacementCost(true);
        Assert.Equal("Bench,Chair,Wall", Tab(ui, "CoreCanBuild"));
        // While the game's own tab is selected, a new piece and more wood change nothing on the
        // next frame.
        string misc = Tab(ui, "Tab0");
        ui.m_pieceTable.m_availablePieces.Add(Piece("Door"));
        Kit.Give(wood, 1);
        Host.Frame();
        Assert.Equal(misc, Shown(ui));
        // Kit.Me follows Player.m_localPlayer, so the usage list is now read from the new player.
        Player.m_localPlayer = new GameObject("Other").AddComponent<Player>();
        Kit.Me.m_customData[Usage] = "Bench=1";
        Assert.Equal("Bench", Tab(ui, "CoreMostUsed"));
    }
}
