/*
 * Exercises three storage features: quick stack with R into nearby chests, the craft panel's
 * cached chest query, and slot locks toggled with X. Stash builds the scene from chests holding
 * one Wood at (0,0) and a ZDO owner, wards, the inventory screen, key presses that each run one
 * frame, and a focused text field that stands for typing. Owner 1 is the local peer, as the
 * ownership test shows by setting it and then checking IsOwner. Results are read through Cells,
 * the player's message list and World.Errors.
 */
using System.Linq;
using AllaRio.CoreStorage;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ValheimCore.Tests;

/// <summary>The host's world for the storage jobs: chests, wards, the inventory screen, keys.</summary>
internal static class Stash
{
    /// <summary>
    /// The ownership test shows a count of busy or unavailable chests appended to this text.
    /// </summary>
    public const string Nothing = "Core : rien à ranger dans les coffres accessibles.";
    public static Player Me => Player.m_localPlayer;
    public static Inventory Bag => Me.GetInventory();

    public static InventoryGui Open()
    {
        // ZoneSystem is created only when absent, and the existing screen is reused, so calling
        // Open again in the same world adds no second one. Show(null) opens the player's grid
        // without a container, and two frames pass before returning.
        if (!ZoneSystem.instance) new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        var gui = InventoryGui.instance ? InventoryGui.instance : new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.Show(null);
        Host.Frame(2);
        return gui;
    }

    /// <summary>
    /// The chest sits at (x, 0, 0) on the line through the player's start. Leaving out view, piece
    /// or extra drops the ZNetView, drops the Piece, or adds another component before the
    /// Container.
    /// </summary>
    public static Container Chest(float x, int wood = 1, long owner = 1, bool piece = true, bool view = true, System.Type extra = null)
    {
        var go = new GameObject("Chest");
        go.transform.position = new Vector3(x, 0f, 0f);
        if (view) go.AddComponent<ZNetView>();
        if (piece) go.AddComponent<Piece>();
        if (extra != null) go.AddComponent(extra);
        var chest = go.AddComponent<Container>();
        // Every chest starts with Wood at (0,0), 1 by default. The tests compare chest counts
        // against this starting stack.
        chest.GetInventory().AddItem(Item("Wood", wood), new Vector2i(0, 0));
        // An owner can be set only when a ZNetView was added, since the ZDO comes from it.
        if (view) chest.m_nview.GetZDO().SetOwner(owner);
        return chest;
    }

    public static PrivateArea Ward(float x, bool enabled)
    {
        var go = new GameObject("Ward");
        go.transform.position = new Vector3(x, 0f, 0f);
        go.AddComponent<ZNetView>();
        var ward = go.AddComponent<PrivateArea>();
        // A 0.5 m radius covers only a chest at the ward's own x, because the chests are placed
        // whole metres apart.
        ward.m_radius = 0.5f;
        ward.SetEnabled(enabled);
        return ward;
    }

    /// <summary>
    /// All test items share a maximum stack of 50, which sets how stacks top up and overflow.
    /// </summary>
    public static ItemDrop.ItemData Item(string name, int stack) =>
        new ItemDrop.ItemData { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50 } };

    public static ItemDrop.ItemData Carry(string name, int stack, int x, int y)
    {
        var item = Item(name, stack);
        Bag.AddItem(item, new Vector2i(x, y));
        return item;
    }

    public static void Press(KeyCode key) { Host.Press(key); Host.Frame(); }

    public static void Typing(bool on)
    {
        // The field's isFocused takes the given value, and the field becomes the EventSystem's
        // selection. An EventSystem is made if none exists.
        var field = new GameObject("Field", typeof(RectTransform)).AddComponent<TMP_InputField>();
        field.isFocused = on;
        (EventSystem.current ? EventSystem.current : new GameObject("EventSystem").AddComponent<EventSystem>()).SetSelectedGameObject(field.gameObject);
    }

    /// <summary>
    /// Each item prints as name, stack, '@', column and row, in row order. For example, 50 Wood at
    /// (0,0) is Wood50@00.
    /// </summary>
    public static string Cells(Inventory inventory) => string.Join(" ", inventory.GetAllItems()
        .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_shared.m_name + i.m_stack + "@" + i.m_gridPos.x + i.m_gridPos.y));
}

public class ContainerRegistryTests
{
    /// <summary>
    /// This component only implements the exclusion interface. Adding it is enough to keep a chest
    /// out of the registry.
    /// </summary>
    private sealed class OtherPluginMarker : MonoBehaviour, IStorageRegistryExclusion { }

    /// <summary>
    /// Each skipped chest fails exactly one condition: range, exclusion, no Piece, in use
    /// elsewhere, a ward, a wagon in use, inactive, or farther than the target. The target at 8 m
    /// is the nearest chest that passes them all, and it absorbs the whole 10 Wood before the 9 m
    /// chest is reached.
    /// </summary>
    [Fact]
    public void QuickStackReachesOnlyRegisteredAccessibleChestsNearestFirst()
    {
        World.Start();
        var skipped = new[]
        {
            Stash.Chest(25f),                                   // out of range (20 m)
            Stash.Chest(1f, extra: typeof(OtherPluginMarker)),  // kept out by another plug-in
            Stash.Chest(2f, piece: false),
            Stash.Chest(3f), Stash.Chest(4f), Stash.Chest(5f), Stash.Chest(6f),
            Stash.Chest(9f),                                    // farther than the target
        };
        skipped[3].m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);    // open on another client
        Stash.Ward(4f, enabled: true);                          // permits nobody
        skipped[5].m_wagon = skipped[5].gameObject.AddComponent<Wagon>(); skipped[5].m_wagon.m_inUse = true;
        skipped[6].gameObject.SetActive(false);
        var target = Stash.Chest(8f);
        Stash.Chest(0f, view: false);
        // Ten chests are built, but only eight are counted, so two never enter the registry.
        Assert.Equal(8, StorageRegistry.RegisteredCount);

        // The Wood goes in row 1 because quick stack leaves the top row alone, as a later test
        // shows.
        Stash.Carry("Wood", 10, 0, 1);
        var gui = Stash.Open();
        gui.Show(target);                                       // in use, but the one open here
        Stash.Press(KeyCode.R);

        Assert.All(skipped, c => Assert.Equal(1, c.GetInventory().CountItems("Wood")));
        Assert.Equal(11, target.GetInventory().CountItems("Wood"));
        Object.Destroy(target.gameObject);
        // Destroying a registered chest removes it from the count.
        Assert.Equal(7, StorageRegistry.RegisteredCount);
        Assert.Empty(World.Errors);
    }

    /// <summary>
    /// Each case makes one change that must invalidate the cached storage query. After the three
    /// frames that follow, exactly one new scan is counted.
    /// </summary>
    [Theory]
    [InlineData("moved 0.6 m")]
    [InlineData("ward enabled")]
    [InlineData("ward permits")]
    [InlineData("ward revokes")]
    [InlineData("ward destroyed")]
    [InlineData("ward data")]
    [InlineData("chest loaded")]
    [InlineData("chest used")]
    [InlineData("chest inventory")]
    [InlineData("chest owner")]
    public void TheCraftPanelsStorageQueryIsKeptUntilAChangeOrAMoveOverHalfAMetre(string change)
    {
        World.Start();
        var wood = new GameObject("Wood").AddComponent<ItemDrop>();
        wood.m_itemData = Stash.Item("Wood", 1);
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = new GameObject("Club").AddComponent<ItemDrop>();
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
        new GameObject("ObjectDB").AddComponent<ObjectDB>().m_recipes.Add(recipe);
        var ward = Stash.Ward(3f, enabled: false);
        var chest = Stash.Chest(3f, wood: 5);
        var gui = Stash.Open();
        Host.Frame(3);
        long scans = StorageRegistry.RegistryQueries;
        Stash.Me.transform.position = new Vector3(0f, 0f, 0.4f);
        Host.Frame(3);
        // The move to 0.4 m must not trigger another registry scan.
        Assert.Equal(scans, StorageRegistry.RegistryQueries);
        // 5/2 shows the chest's 5 Wood counted against the recipe's 2, so the cached query
        // includes the chest.
        Assert.Equal("5/2", gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMP_Text>().text);

        switch (change)
        {
            case "moved 0.6 m": Stash.Me.transform.position = new Vector3(0f, 0f, 0.6f); break;
            case "ward enabled": ward.SetEnabled(true); break;
            case "ward permits": ward.AddPermitted(8, "friend"); break;
            case "ward revokes": ward.RemovePermitted(8); break;
            case "ward destroyed": Object.Destroy(ward.gameObject); break;
            case "ward data": ward.m_nview.GetZDO().Set("permitted", 2); break;
            case "chest loaded": chest.Load(); break;
            case "chest used": chest.SetInUse(true); break;
            case "chest inventory": chest.GetInventory().AddItem(Stash.Item("Stone", 1)); break;
            case "chest owner": chest.m_nview.GetZDO().SetOwner(2); break;
        }
        Host.Frame(3);
        // The result is one rescan, not one per frame.
        Assert.Equal(scans + 1, StorageRegistry.RegistryQueries);
        Assert.Empty(World.Errors);
    }
}

public class QuickStackTests
{
    /// <summary>
    /// The chest holds 40 Wood, so 10 of the 30 carried top it up to 50 and 20 go into a new cell
    /// at (1,0). The Stone stays because the chest holds none. The three extra frames check that no
    /// second message follows.
    /// </summary>
    [Fact]
    public void OnePressOfRMovesCarriedItemsIntoTheChestThatHoldsThemWithOneMessage()
    {
        World.Start();
        var chest = Stash.Chest(2f, wood: 40);
        Stash.Carry("Wood", 30, 1, 1);
        Stash.Carry("Stone", 5, 2, 1);
        Stash.Open();

        Stash.Press(KeyCode.R);
        Host.Frame(3);

        Assert.Equal("Wood50@00 Wood20@10", Stash.Cells(chest.GetInventory()));
        Assert.Equal("Stone5@21", Stash.Cells(Stash.Bag));
        Assert.Equal(new[] { "Core : 30 objets rangés." }, Stash.Me.m_messages);
        Assert.Empty(World.Errors);
    }

    /// <summary>
    /// The chest holds 1 Wood, with Arrow and Stones after it. Slot (2,1) is locked, the quiver is
    /// equipped, and (0,0) is in the top row, so only the 40 at (1,1) and the 30 at (3,2) may move.
    /// The 40 goes whole and the 30 gives 9, taking the chest's stack from 1 to 50. The remaining
    /// 21 do not fit and stay.
    /// </summary>
    [Fact]
    public void EquippedItemsTheTopRowLockedSlotsAndWhatDoesNotFitStay()
    {
        World.Start();
        var chest = Stash.Chest(2f);
        var arrows = Stash.Item("Arrow", 1);
        arrows.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
        chest.GetInventory().AddItem(arrows, new Vector2i(1, 0));
        for (int i = 2; i < 8; i++) chest.GetInventory().AddItem(Stash.Item("Stone", 1), new Vector2i(i % 4, i / 4));
        Stash.Me.m_customData["ValheimCore.LockedSlots.v1"] = "2,1";
        var quiver = Stash.Carry("Arrow", 10, 3, 1);
        quiver.m_shared = arrows.m_shared;
        Stash.Me.EquipItem(quiver);
        Stash.Carry("Wood", 5, 0, 0);
        Stash.Carry("Wood", 40, 1, 1);
        Stash.Carry("Wood", 20, 2, 1);
        Stash.Carry("Wood", 30, 3, 2);
        Stash.Open();

        Stash.Press(KeyCode.R);

        Assert.Equal("Wood50@00 Arrow1@10", Stash.Cells(chest.GetInventory()).Split(" Stone")[0]);
        Assert.Equal("Wood5@00 Wood20@21 Wood21@32", string.Join(" ", Stash.Cells(Stash.Bag).Split(' ').Where(c => c.StartsWith("Wood"))));
        Assert.Equal(10, quiver.m_stack);
        Assert.True(Stash.Bag.ContainsItem(quiver));
        Assert.Equal(new[] { "Core : 49 objets rangés." }, Stash.Me.m_messages);
    }

    /// <summary>
    /// lateResponsesSwallowed equals the requests sent that never got an answer. In the retry case,
    /// two were sent and one answered; in the unanswered case, two were sent and none answered. The
    /// plug-in swallows that many late responses, and only the next one reaches the game's handler.
    /// </summary>
    [Theory]
    [InlineData("granted after a retry", 1)]
    [InlineData("ownership arrives", 1)]
    [InlineData("granted, ownership never comes", 0)]
    [InlineData("refused", 0)]
    [InlineData("unanswered", 2)]
    public void AChestOwnedElsewhereIsAskedForWithStackAll(string answer, int lateResponsesSwallowed)
    {
        World.Start();
        var chest = Stash.Chest(2f, owner: 2);
        var top = Stash.Carry("Wood", 3, 0, 0);
        Stash.Carry("Wood", 10, 1, 1);
        Stash.Open();
        Stash.Press(KeyCode.R);
        Assert.Equal(1, chest.m_stackRequests);

        ZDO zdo = chest.m_nview.GetZDO();
        switch (answer)
        {
            case "granted after a retry":
                Host.Seconds(1.3f);
                Assert.Equal(2, chest.m_stackRequests);
                // The retry comes after about 1.3 s of waiting for an answer.
                zdo.SetOwner(1); chest.RPC_StackResponse(2L, true); break;
            case "ownership arrives": zdo.SetOwner(1); Host.Seconds(1.3f); break;
            case "granted, ownership never comes": chest.RPC_StackResponse(2L, true); Host.Seconds(1.3f); break;
            case "refused": chest.RPC_StackResponse(2L, false); break;
            case "unanswered": Host.Seconds(2.6f); Assert.Equal(2, chest.m_stackRequests); break;
        }
        Host.Frame();

        bool filled = zdo.IsOwner();
        // When filled, only the 10 from (1,1) move; the top-row 3 stays. Otherwise the chest keeps
        // its single starting Wood.
        Assert.Equal(filled ? 11 : 1, chest.GetInventory().CountItems("Wood"));
        Assert.Equal(new[] { filled ? "Core : 10 objets rangés." : Stash.Nothing + " 1 coffre(s) occupé(s) ou indisponible(s)." }, Stash.Me.m_messages);
        // The game's own stack handler would take every carried Wood, the top row too.
        for (int i = 0; i < lateResponsesSwallowed; i++) chest.RPC_StackResponse(2L, true);
        Assert.Equal(3, top.m_stack);
        chest.RPC_StackResponse(2L, true);
        Assert.False(Stash.Bag.ContainsItem(top));
    }

    /// <summary>
    /// The press is refused in five situations. In each, the Wood stays at 10 and no stack request
    /// goes out, apart from the one already sent by the earlier press in the running case. Only a
    /// client without the server's policy gets a message.
    /// </summary>
    [Theory]
    [InlineData("policy not received")]
    [InlineData("disabled")]
    [InlineData("core window")]
    [InlineData("typing")]
    [InlineData("running")]
    public void ThePressIsRefused(string why)
    {
        World.Start();
        if (why == "policy not received")
        {
            // This replaces the host's ZNet with a plain client that has a server peer, so no
            // Storage policy has come from a server.
            Object.Destroy(ZNet.instance.gameObject);
            var client = new GameObject("ZNet").AddComponent<ZNet>();
            client.m_isServer = false;
            client.m_serverPeer = new ZNetPeer(new ZRpc());
        }
        var chest = Stash.Chest(2f, owner: why == "running" ? 2 : 1);
        var wood = Stash.Carry("Wood", 10, 1, 1);
        Stash.Open();
        if (why == "disabled") StoragePolicy.ClientQuickStackEnabled.Value = false;
        if (why == "core window") Stash.Press(KeyCode.F4);
        if (why == "typing") Stash.Typing(true);
        // The chest's owner is 2, so this first press leaves a request pending, and the tested
        // press finds a quick stack already running.
        if (why == "running") Stash.Press(KeyCode.R);

        Stash.Press(KeyCode.R);

        Assert.Equal(10, wood.m_stack);
        Assert.Equal(why == "running" ? 1 : 0, chest.m_stackRequests);
        Assert.Equal(why == "policy not received" ? new[] { "Core : en attente de la configuration Storage du serveur." } : new string[0], Stash.Me.m_messages);
    }

    /// <summary>
    /// The press leaves a request pending to owner 2. Closing the screen or replacing the local
    /// player must drop it. A later grant with ownership then moves nothing from the original
    /// player's bag and posts no message.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ClosingTheInventoryOrChangingPlayerCancelsAWaitingQuickStack(bool changePlayer)
    {
        World.Start();
        var me = Stash.Me;
        var chest = Stash.Chest(2f, owner: 2);
        Stash.Carry("Wood", 10, 1, 1);
        var gui = Stash.Open();
        Stash.Press(KeyCode.R);

        if (changePlayer) Player.m_localPlayer = new GameObject("Other").AddComponent<Player>();
        else gui.Hide();
        Host.Frame();
        chest.m_nview.GetZDO().SetOwner(1);
        chest.RPC_StackResponse(2L, true);
        Host.Seconds(2f);

        Assert.Equal("Wood10@11", Stash.Cells(me.GetInventory()));
        Assert.Empty(me.m_messages);
    }

    /// <summary>
    /// The 30 carried Wood would top up the chest's 40 to 50 and put 20 at (1,0). On the first
    /// change event, either the chest's owner switches to 2 or a Stone takes (1,0). Both
    /// inventories must end as they began.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AChestChangingOrBecomingUnreachableMidTransferPutsEveryInventoryBack(bool unreachable)
    {
        World.Start();
        var chest = Stash.Chest(2f, wood: 40);
        Stash.Carry("Wood", 30, 1, 1);
        Stash.Open();
        string before = Stash.Cells(chest.GetInventory()) + " | " + Stash.Cells(Stash.Bag);
        bool once = false;
        chest.GetInventory().m_onChanged += () =>
        {
            // The once flag keeps the interference to the first change, so the changes made while
            // putting things back are not disturbed.
            if (once) return;
            once = true;
            if (unreachable) chest.m_nview.GetZDO().SetOwner(2);
            else chest.GetInventory().AddItem(Stash.Item("Stone", 1), new Vector2i(1, 0));
        };

        Stash.Press(KeyCode.R);

        Assert.Equal(before, Stash.Cells(chest.GetInventory()) + " | " + Stash.Cells(Stash.Bag));
        Assert.Equal(new[] { Stash.Nothing }, Stash.Me.m_messages);
    }
}

public class SlotLockTests
{
    /// <summary>
    /// The saved value holds x,y pairs separated by semicolons.
    /// </summary>
    private const string Key = "ValheimCore.LockedSlots.v1";

    private static InventoryElement Slot(InventoryGui gui, int x, int y) => gui.m_playerGrid.m_elements.First(e => e.m_pos == new Vector2i(x, y));
    /// <summary>
    /// Hovering works by placing the mouse on the slot's rect position.
    /// </summary>
    private static void Hover(InventoryGui gui, int x, int y) => Input.mousePosition = Slot(gui, x, y).GetElementRectTransform().position;
    /// <summary>
    /// A slot counts as shown locked when its normal button colour equals HighlightOriginalColor.
    /// </summary>
    private static bool Shown(InventoryGui gui, int x, int y) => Slot(gui, x, y).m_button.colors.normalColor == Slot(gui, x, y).HighlightOriginalColor;

    [Fact]
    public void XOverAPlayerSlotTogglesItsLockSavedInCustomDataAndShownInTheGrid()
    {
        World.Start();
        var gui = Stash.Open();
        Hover(gui, 2, 1);

        Stash.Press(KeyCode.X);
        Host.Frame();
        Assert.Equal("2,1", Stash.Me.m_customData[Key]);
        Assert.True(Shown(gui, 2, 1));
        Assert.False(Shown(gui, 1, 1));

        Stash.Press(KeyCode.X);
        Host.Frame();
        // Unlocking the last slot leaves an empty string under the key, not a missing one.
        Assert.Equal("", Stash.Me.m_customData[Key]);
        Assert.False(Shown(gui, 2, 1));
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void LocksAreReadBackPerPlayerAndTheKeyIsIgnoredWhileTypingOrClosed()
    {
        World.Start();
        var gui = Stash.Open();
        Hover(gui, 1, 1);
        Stash.Typing(true);
        Stash.Press(KeyCode.X);
        Stash.Typing(false);
        gui.Hide();
        Stash.Press(KeyCode.X);
        // Neither press, while typing or with the screen hidden, writes the key at all.
        Assert.False(Stash.Me.m_customData.ContainsKey(Key));

        World.Start();                                          // another character, with saved locks
        // Only 3,2 is a valid pair. x,1 does not parse and -1,0 is off the grid, so both are
        // dropped when the locks are read and again when they are rewritten.
        Stash.Me.m_customData[Key] = "3,2;x,1;-1,0";
        gui = Stash.Open();
        Assert.True(Shown(gui, 3, 2));
        Assert.False(Shown(gui, 1, 1));
        Hover(gui, 1, 1);
        Stash.Press(KeyCode.X);
        Assert.Equal("3,2;1,1", Stash.Me.m_customData[Key]);
    }
}
