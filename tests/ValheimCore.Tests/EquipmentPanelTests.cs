/*
 * Opens the inventory screen through Outfit and checks the equipment panel built beside the player
 * grid: its layout, locked cells, minimised and compact views, dragging and rebuilding. Open adds
 * a Canvas with the given scale and shows the screen for two frames. Panel finds the panel as the
 * parent of its minimise button. Cell and Locked read the slot cells that follow the 32 base cells
 * in the grid's element list.
 */
using System.IO;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ValheimCore.Tests;

/// <summary>Job 24: the equipment panel that the player grid's update builds.</summary>
public class EquipmentPanelTests
{
    [Fact]
    public void GridUpdateShowsTheSlotsInA4x4PanelRebuiltForANewScreen()
    {
        RectTransform panel = Open();
        // The grid root keeps only the 32 base cells, 4 rows of 70 px.
        Assert.Equal((32, 280f), (PlayerGrid.m_gridRoot.childCount, PlayerGrid.m_gridRoot.sizeDelta.y));
        // The stored top left (615, 28) plus half the 350 px size gives the centre (790, -147).
        Assert.Equal((new Vector2(350f, 350f), new Vector2(615f + 175f, 28f - 175f)), (panel.sizeDelta, panel.anchoredPosition));
        Assert.Equal(new[] { "Equipment", "▦", "_" }, panel.Cast<Transform>().Where(t => !t.name.StartsWith("ValheimCore")).Select(t => t.GetComponentInChildren<TMP_Text>().text));
        // Slot n in column n % 4, row n / 4 of 70 px cells.
        Assert.Equal(Enumerable.Range(0, 16).Select(n => $"{n % 8},{4 + n / 8} {70 + 70 * (n % 4)},{-85 - 70 * (n / 4)}"), Cells(panel));
        Assert.Equal("Utility 2", Cell(9).transform.Find("binding").GetComponent<TMP_Text>().text);
        // By default only the extra utility slots 9 and 13 are locked.
        Assert.Equal(new[] { 9, 13 }, Locked());
        Outfit.Slots(3, 2, 1);   // the Equipment chapter's server counts
        // Utility 3 opens 9 and 13, arrows 2 lock arrow slots 2 and 6, and consumables 1 lock 3, 7
        // and 11.
        Assert.Equal(new[] { 2, 3, 6, 7, 11 }, Locked());
        Assert.Contains("ConsumableSlotsActive = 1", File.ReadAllText(World.ConfigFile));

        Object.Destroy(InventoryGui.instance.gameObject);
        new GameObject("InventoryGui").AddComponent<InventoryGui>().Show(null);
        Host.Frame(2);
        // Unity's == reports the destroyed old panel as null, and the new screen gets its own
        // 16-cell panel.
        Assert.True(panel == null);
        Assert.Equal(16, Cells(Panel()).Length);
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void MinimiseLeavesTheTitleBarAndCompactTheAmmoAndConsumableColumns()
    {
        RectTransform panel = Open();
        Click(panel, "_");
        // Minimised, the panel keeps only a 296 by 38 title bar, and the minimise button's caption
        // changes.
        Assert.Equal((0, new Vector2(296f, 38f), "□"), (Cells(panel).Length, panel.sizeDelta, panel.Find("Equipment _").GetComponentInChildren<TMP_Text>().text));
        Click(panel, "▦");
        // The compact view shows only the arrow and consumable slots, in two columns 70 px apart
        // and four rows.
        Assert.Equal(new[] { "2,4 43,-65", "3,4 113,-65", "6,4 43,-135", "7,4 113,-135", "2,5 43,-205", "3,5 113,-205", "6,5 43,-275", "7,5 113,-275" }, Cells(panel));
        Assert.Contains("EquipmentCompact = true", File.ReadAllText(World.ConfigFile));
        Click(panel, "_");
        Click(panel, "_");
        // After the two clicks all 16 cells show again.
        Assert.Equal(16, Cells(panel).Length);
    }

    [Fact]
    public void DragMovesThePanelInCanvasUnitsAndSavesItOnDrop()
    {
        RectTransform panel = Open(canvasScale: 2f);
        panel.GetComponent<IBeginDragHandler>().OnBeginDrag(new PointerEventData(null));
        panel.GetComponent<IDragHandler>().OnDrag(new PointerEventData(null) { delta = new Vector2(20f, -40f) });
        // At canvas scale 2, the screen delta (20, -40) moves the panel (10, -20) canvas units:
        // 790 + 10 and -147 - 20.
        Assert.Equal(new Vector2(800f, -167f), panel.anchoredPosition);
        panel.GetComponent<IEndDragHandler>().OnEndDrag(null);
        Host.Frame();
        // The position is saved as the top left, the centre minus half the size: 800 - 175 = 625
        // and -167 + 175 = 8.
        Assert.Contains("EquipmentPanelPosition = {\"x\":625,\"y\":8}", File.ReadAllText(World.ConfigFile));
        Assert.Equal(new Vector2(800f, -167f), panel.anchoredPosition);
    }

    private static InventoryGrid PlayerGrid => InventoryGui.instance.m_playerGrid;

    private static RectTransform Open(float canvasScale = 1f)
    {
        Outfit.Start();
        InventoryGui.instance.gameObject.AddComponent<Canvas>().scaleFactor = canvasScale;
        InventoryGui.instance.Show(null);
        Host.Frame(2);
        return Panel();
    }

    private static RectTransform Panel() =>
        (RectTransform)InventoryGui.instance.m_player.GetComponentsInChildren<Button>().First(b => b.gameObject.name == "Equipment _").transform.parent;

    private static int[] Locked() => Enumerable.Range(0, 16).Where(n => !Cell(n).GetComponent<Button>().interactable).ToArray();

    /// <summary>
    /// Slot n's cell follows the 32 base cells in the element list.
    /// </summary>
    private static GameObject Cell(int n) => PlayerGrid.m_elements[32 + n].gameObject;

    /// <summary>The cells shown on the panel as "x,y anchoredX,anchoredY".</summary>
    private static string[] Cells(RectTransform panel) => panel.GetComponentsInChildren<RectTransform>()
        .Where(r => r.gameObject.name.StartsWith("Element ")).Select(r => $"{r.gameObject.name.Substring(8)} {r.anchoredPosition.x:0},{r.anchoredPosition.y:0}").ToArray();

    private static void Click(RectTransform panel, string caption)
    {
        panel.Find("Equipment " + caption).GetComponent<Button>().onClick.Invoke();
        Host.Frame();
    }
}
