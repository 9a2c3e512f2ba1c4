using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimCore.Tests;

public class BuildFromContainersTests
{
    /// <summary>The hammer's own tab: every piece of the table, counting its refreshes.</summary>
    private sealed class HammerTab : IPieceList
    {
        public int Refreshes;
        public string DisplayName => "Misc";
        public bool ShowTags => false; public bool CanCustomizeTags => false; public int TagCount => 0; public int TagSeparatorIndex => -1;
        public string GetTagDisplayName(int index) => ""; public int GetTagIdByIndex(int index) => index; public void UpdateAvailableTags(PieceTable table) { }
        public void GetAvailablePiecesWithTag(int tag, PieceTable table, IList<Piece> resultOut) { Refreshes++; foreach (var p in table.m_availablePieces) resultOut.Add(p); }
    }

    private static Piece Piece(string name, params (ItemDrop, int)[] needs)
    {
        var piece = new GameObject("piece_" + name.ToLowerInvariant()).AddComponent<Piece>();
        piece.m_name = "$" + piece.name; piece.m_resources = Kit.Needs(needs);
        Localization.instance.m_translations[piece.name] = name;
        return piece;
    }
    private static int Placed(Piece piece) => Object.FindObjectsOfType<Piece>().Count(p => p.m_name == piece.m_name) - 1;

    private static BuildUi OpenHammerMenu(HammerTab vanilla, params Piece[] pieces)
    {
        var go = new GameObject("BuildHud"); go.SetActive(false);
        var ui = go.AddComponent<BuildUi>();
        ui.m_pieceLists.Add(vanilla);
        ui.m_pieceTable = go.AddComponent<PieceTable>();
        ui.m_pieceTable.m_availablePieces.AddRange(pieces);
        go.SetActive(true);
        Host.Frame();
        return ui;
    }
    private static string[] Tab(BuildUi ui, string button)
    {
        ui.m_tabContainer.Find(button).GetComponent<Button>().onClick.Invoke();
        return ui.m_shownPieces.Select(p => p.m_name).ToArray();
    }

    [Fact]
    public void HammerMenuCountsChestsAndPlacementTakesTheMissingMaterialsFromThem()
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var stone = Kit.Item("Stone");
        var wall = Piece("Wall", (wood, 10)); var bench = Piece("Bench", (wood, 4)); var floor = Piece("Floor", (stone, 4));
        var chest = Kit.Chest(3, Kit.Stack(wood, 9));
        Kit.Me.GetInventory().AddItem(Kit.Stack(wood, 2));
        var ui = OpenHammerMenu(new HammerTab(), wall, floor, bench);

        Assert.Equal(new[] { "Misc", "Can Build", "Most Used" }, ui.m_tabButtons.Select(b => b.GetComponentInChildren<TMP_Text>().text));
        Assert.Equal(new[] { "$piece_bench", "$piece_wall" }, Tab(ui, "CoreCanBuild"));
        Assert.True(Kit.Me.TryPlacePiece(wall));

        Assert.Equal((1, 0, 1), (Placed(wall), Kit.Count(wood), Kit.Count(chest, wood)));
        Assert.Equal("piece_wall=1", Kit.Me.m_customData["ValheimCore.BuildUsage.v1"]);
        Assert.Equal(new[] { "$piece_wall" }, Tab(ui, "CoreMostUsed"));
    }

    [Fact]
    public void CanBuildNeedsRoomForTheChestMaterialsAndFollowsInventoryAndMoves()
    {
        Kit.Start();
        var wood = Kit.Item("Wood");
        var wall = Piece("Wall", (wood, 10));
        var chest = Kit.Chest(19.8f, Kit.Stack(wood, 10));
        Kit.FillInventory();
        bool CanBuild() => Kit.Me.HaveRequirements(wall, Player.RequirementMode.CanBuild);

        Assert.False(CanBuild());
        Assert.False(Kit.Me.TryPlacePiece(wall));
        Assert.Contains(Kit.Me.m_messages, m => m.Contains("libérez de la place"));
        Kit.Me.GetInventory().RemoveItem(Kit.Me.GetInventory().GetItemAt(0, 0));
        Assert.True(CanBuild());
        Kit.Me.transform.position = new Vector3(-1, 0, 0);
        Assert.False(CanBuild());
        Assert.False(Kit.Me.TryPlacePiece(wall));
        Assert.Equal((0, 10), (Placed(wall), Kit.Count(chest, wood)));
        Kit.Me.SetNoPlacementCost(true);
        Assert.True(Kit.Me.TryPlacePiece(wall));
        Assert.Equal((1, 10), (Placed(wall), Kit.Count(chest, wood)));
    }

    [Fact]
    public void TabsSkipToolsSortAndRefreshOnTheNextUpdateOnlyWhileSelected()
    {
        Kit.Start();
        var wood = Kit.Item("Wood");
        var hammerTab = new HammerTab();
        var pieces = new[] { Piece("Wall", (wood, 1)), Piece("Bench", (wood, 1)), Piece("Chair", (wood, 5)), Piece("Repair"), Piece("Remove") };
        pieces[3].m_repairPiece = true; pieces[4].m_removePiece = true;
        var chest = Kit.Chest(3);
        Kit.Me.m_customData["ValheimCore.BuildUsage.v1"] = "piece_chair=2;piece_wall=5;piece_bench=2;piece_repair=9;bad=x";
        var ui = OpenHammerMenu(hammerTab, pieces);

        Assert.Equal(new[] { "$piece_wall", "$piece_bench", "$piece_chair" }, Tab(ui, "CoreMostUsed"));
        Assert.Empty(Tab(ui, "CoreCanBuild"));
        chest.GetInventory().AddItem(Kit.Stack(wood, 1));
        Host.Frame();
        Assert.Equal(new[] { "$piece_bench", "$piece_wall" }, ui.m_shownPieces.Select(p => p.m_name));
        Kit.Me.SetNoPlacementCost(true);
        Assert.Equal(3, Tab(ui, "CoreCanBuild").Length);
        Tab(ui, "Tab0");
        int refreshes = hammerTab.Refreshes;
        Kit.Me.GetInventory().AddItem(Kit.Stack(wood, 1));
        Host.Frame();
        Assert.Equal(refreshes, hammerTab.Refreshes);
    }

    [Fact]
    public void PlacementCountsAreKeptPerPlayerInTheirCustomData()
    {
        Kit.Start();
        var wall = Piece("Wall"); var bench = Piece("Bench");
        var first = Kit.Me;
        Kit.Me.TryPlacePiece(wall); Kit.Me.TryPlacePiece(wall);
        var other = Player.m_localPlayer = new GameObject("Other").AddComponent<Player>();
        other.m_customData["ValheimCore.BuildUsage.v1"] = "piece_bench=1";
        other.TryPlacePiece(bench);
        first.TryPlacePiece(bench);

        Assert.Equal("piece_bench=2", other.m_customData["ValheimCore.BuildUsage.v1"]);
        Player.m_localPlayer = first;
        Kit.Me.TryPlacePiece(bench);
        Assert.Equal("piece_wall=2;piece_bench=1", first.m_customData["ValheimCore.BuildUsage.v1"]);
    }
}
