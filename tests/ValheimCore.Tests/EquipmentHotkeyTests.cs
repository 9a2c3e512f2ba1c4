/*
 * Checks the Equipment chapter's slot key bindings, what they do in play and the HUD rows drawn
 * for the slots, using the host's GUI and simulated keys. Outfit builds each world, adds items
 * into the slot rows and drives the config menu. Listen opens a slot's key button, Press holds
 * modifiers around one key for a frame, and Bind chains the two and closes the menu. Bindings are
 * checked by their effect on the player and by the text shown in the menu and the config file.
 */
using System.IO;
using System.Linq;
using AllaRio.ValheimCore;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimCore.Tests;

/// <summary>Job 23: slot keys, HUD rows, slot counts. Grid 8 wide, 4 base rows: slot n at (n % 8, 4 + n / 8).</summary>
public class EquipmentHotkeyTests
{
    private static Player P => Player.m_localPlayer;

    [Fact]
    public void BoundKeysSelectAmmoAndUseConsumablesUnseenByTheGame()
    {
        Outfit.Start();
        // Arrow slot 1 is slot 2, arrow slot 2 is slot 6, and consumable slot 2 is slot 7.
        Outfit.Add("Arrow", Type.Ammo, 2, 4, 20);
        var fire = Outfit.Add("Fire arrow", Type.Ammo, 6, 4, 20);
        var mead = Outfit.Add("Mead", Type.Consumable, 7, 4, 5);
        // The game's Use button is put on Alpha2 and is first seen pressed, so the test can later
        // show that the bound key is hidden from it.
        ZInput.m_buttons["Use"] = KeyCode.Alpha2;
        Outfit.Press(KeyCode.Alpha2);
        Assert.True(ZInput.GetButtonDown("Use"));
        Outfit.Bind("Arrow Slot 2", KeyCode.Alpha1, KeyCode.LeftControl);
        Outfit.Bind("Consumable Slot 2", KeyCode.Alpha2);
        // The binding is saved at once as the key plus its modifiers.
        Assert.Contains("ArrowSlot2 = Alpha1 + LeftControl", File.ReadAllText(World.ConfigFile));
        Outfit.Press(KeyCode.Alpha1, KeyCode.LeftControl);
        Outfit.Press(KeyCode.Alpha2);
        // Read before Use is removed, so the check sees whether the game got the bound press.
        bool seen = ZInput.GetButtonDown("Use");
        ZInput.m_buttons.Remove("Use");
        // Ctrl+1 selected the fire arrows, and 2 drank one mead (5 to 4) while Use saw nothing.
        Assert.Equal((fire, 4, false), (P.m_ammoItem, mead.m_stack, seen));
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void CaptureWaitsForANonModifierKeyAndEndsWhenInventoryAndMenuAreClosed()
    {
        Outfit.Start();
        // Holding a modifier alone keeps the capture waiting.
        Outfit.Listen("Arrow Slot 1");
        Host.Hold(KeyCode.LeftShift); Host.Frame();
        Assert.Contains("Button: Arrow Slot 1   Appuyez sur la combinaison…", Host.GuiText());
        // The first non-modifier key ends the capture, with the held modifier added.
        Host.Press(KeyCode.Alpha3); Host.Frame(); Host.Release(KeyCode.LeftShift);
        Assert.Contains("Button: Arrow Slot 1   Alpha3 + LeftShift", Host.GuiText());

        Outfit.Listen("Arrow Slot 2");
        // With the inventory open, closing the menu leaves the capture running, so Alpha4 still
        // binds slot 2.
        InventoryGui.instance.Show(null);
        Host.Click("×"); Host.Frame(2);
        Outfit.Press(KeyCode.Alpha4);
        InventoryGui.instance.Hide();
        // With the inventory closed, closing the menu ends the capture and Alpha5 binds nothing.
        Outfit.Listen("Arrow Slot 3");
        Host.Click("×"); Host.Frame(2);
        Outfit.Press(KeyCode.Alpha5);
        Outfit.Menu();
        Assert.Contains("Button: Arrow Slot 2   Alpha4", Host.GuiText());
        Assert.Contains("Button: Arrow Slot 3   Non assigné", Host.GuiText());
    }

    [Fact]
    public void ArrowKeysWinAndNothingIsUsedWhileTypingInTheMenuOrForAWrongItem()
    {
        Outfit.Start();
        var arrows = Outfit.Add("Arrow", Type.Ammo, 2, 4, 20);
        var mead = Outfit.Add("Mead", Type.Consumable, 3, 4, 5);
        // Consumable slot 4 holds a helmet, which its key must neither use nor equip.
        var helmet = Outfit.Add("Helmet", Type.Helmet, 7, 5);   // consumable slot 15
        Outfit.Bind("Arrow Slot 1", KeyCode.Alpha1);
        // Both bindings are on Alpha1, so the arrow binding wins and the mead is not drunk.
        Outfit.Bind("Consumable Slot 1", KeyCode.Alpha1);
        Outfit.Bind("Consumable Slot 4", KeyCode.Alpha4);
        Outfit.Press(KeyCode.Alpha1);
        Outfit.Press(KeyCode.Alpha4);
        Assert.Equal((arrows, 5, false), (P.m_ammoItem, mead.m_stack, helmet.m_equipped));

        Outfit.Bind("Consumable Slot 1", KeyCode.Alpha2);
        Outfit.Menu();
        // The key does nothing while the menu is open.
        Outfit.Press(KeyCode.Alpha2);
        Host.Click("×"); Host.Frame();
        var field = new GameObject("field", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        new GameObject("EventSystem").AddComponent<EventSystem>().SetSelectedGameObject(field.gameObject);
        field.ActivateInputField();
        // A focused text input field also blocks it.
        Outfit.Press(KeyCode.Alpha2);
        Assert.Equal(5, mead.m_stack);
        field.DeactivateInputField();
        // Once the field is deactivated, the key drinks one mead, 5 to 4.
        Outfit.Press(KeyCode.Alpha2);
        Assert.Equal(4, mead.m_stack);
    }

    [Fact]
    public void HudDrawsArrowAndConsumableRowsUnderTheHotbarInPlay()
    {
        Outfit.Start();
        P.gameObject.AddComponent<ZNetView>();
        new GameObject("Game").AddComponent<Game>(); new GameObject("ZNetScene").AddComponent<ZNetScene>();
        new GameObject("Hud").AddComponent<Hud>();   // the game's hotbar: 64 px slots, 70 px apart, from (18, 18) at the top left
        var arrows = Outfit.Add("Arrow", Type.Ammo, 2, 4, 20);
        Outfit.Add("Fire arrow", Type.Ammo, 2, 5, 7);   // slot 10
        Outfit.Add("Mead", Type.Consumable, 7, 4, 3);   // slot 7
        // The equipped arrows draw the selected frame in their cell.
        P.EquipItem(arrows);
        Host.Frame();

        // Cells are 70 px apart as on the hotbar, and rows are 66 px apart starting at y 84. Arrow
        // slot 3 (slot 10) lands at x 18 + 2 × 70 = 158 with its icon 5 px in, and consumable slot
        // 2 at x 88 on the second row. Empty slots draw nothing.
        Assert.Equal(new[]
        {
            "Texture selected 18,84", "Texture Arrow 23,89", "Label 20 21,124",
            "Texture Fire arrow 163,89", "Label 7 161,124", "Texture Mead 93,155", "Label 3 91,190",
        }, Host.Gui.Select(c => $"{c.Kind} {c.Text} {c.Rect.x:0},{c.Rect.y:0}"));
        // Nothing is drawn while the inventory screen is open, nor once the start menu exists.
        InventoryGui.instance.Show(null); Host.Frame();
        Assert.Empty(Host.Gui);
        InventoryGui.instance.Hide(); new GameObject("FejdStartup").AddComponent<FejdStartup>(); Host.Frame();
        Assert.Empty(Host.Gui);
    }
}

/// <summary>The plug-in on a listen host, the inventory screen (closed), the Equipment chapter.</summary>
internal static class Outfit
{
    /// <summary>
    /// Like Gear.Start, but it adds a ZoneSystem and leaves the inventory screen's grid unbound.
    /// </summary>
    public static void Start()
    {
        World.Start();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Host.Frame();
    }

    /// <summary>
    /// The texture carries the item's name, which the HUD test reads back.
    /// </summary>
    public static Sprite Icon(string name) => Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), Vector2.zero);

    /// <summary>
    /// Stacks above 1, ammo and consumables get a max stack of 50, and everything else 1.
    /// </summary>
    public static ItemDrop.ItemData Make(string name, Type type, int stack = 1) => new ItemDrop.ItemData
    {
        m_stack = stack,
        m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_icons = new[] { Icon(name) }, m_maxStackSize = stack > 1 || type == Type.Ammo || type == Type.Consumable ? 50 : 1 }
    };

    /// <summary>A new item in cell (x, y) of the local player's inventory.</summary>
    public static ItemDrop.ItemData Add(string name, Type type, int x, int y, int stack = 1)
    {
        var item = Make(name, type, stack);
        Assert.True(Player.m_localPlayer.GetInventory().AddItem(item, new Vector2i(x, y)));
        return item;
    }

    public static void Menu()
    {
        // F4 is pressed only while the menu is hidden.
        if (!CorePlugin.visible) { Host.Press(KeyCode.F4); Host.Frame(); }
        Host.Click("Equipment"); Host.Frame();
    }

    /// <summary>Clicks the slot's key button: the next key binds it.</summary>
    public static void Listen(string slot) { Menu(); Host.Click(Host.Gui.First(c => c.Kind == "Button" && c.Text.StartsWith(slot + "   ")).Text); Host.Frame(); }

    /// <summary>
    /// Ends by closing the menu with ×, so later presses reach the game.
    /// </summary>
    public static void Bind(string slot, KeyCode key, params KeyCode[] modifiers) { Listen(slot); Press(key, modifiers); Host.Click("×"); Host.Frame(); }

    /// <summary>
    /// The modifiers are held across the frame in which the key is pressed and released after it.
    /// </summary>
    public static void Press(KeyCode key, params KeyCode[] modifiers) { Host.Hold(modifiers); Host.Press(key); Host.Frame(); Host.Release(modifiers); }

    /// <summary>The host's admin moves the Equipment chapter's three slot-count sliders.</summary>
    public static void Slots(int utility, int arrows, int consumables)
    {
        Menu();
        // Each slider sets one of the host's Equipment counts, and the next frame applies them
        // before the menu closes.
        Host.Slide("Utility Slots", utility); Host.Slide("Arrow Slots Active", arrows); Host.Slide("Consumable Slots Active", consumables);
        Host.Frame(); Host.Click("×"); Host.Frame();
    }
}
