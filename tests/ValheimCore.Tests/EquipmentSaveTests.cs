/*
 * Saves the local player's profile and checks the equipment backup kept in the player's custom
 * data. It then builds a menu character preview from a saved profile to check which worn items the
 * preview shows. Both tests start from Gear, so the slots are laid out as on the 8-wide grid.
 */
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimCore.Tests;

/// <summary>Job 27: the grid's backup in the saved player, and another player's character preview.</summary>
public class EquipmentSaveTests
{
    private static Player P => Player.m_localPlayer;

    [Fact]
    public void SavingThePlayerStoresA4By4BackupOfTheSlotsAndTheBaseRows()
    {
        Gear.Start();
        P.EquipItem(Gear.Add("Helmet", Type.Helmet, 0, 0));
        Gear.Add("Arrow", Type.Ammo, 6, 5);   // slot 14

        new PlayerProfile().SavePlayerData(P);

        var backup = new Inventory("backup", null, 4, 4);
        // The backup is a 4 by 4 inventory with slot n at (n % 4, n / 4).
        backup.Load(new ZPackage(P.m_customData["ValheimCore.Equipment.Backup.v2"]));
        Assert.Equal(2, backup.NrOfItems());
        Assert.Equal("Helmet", backup.GetItemAt(0, 0)?.m_shared.m_name);
        // Slot 14 maps to (14 % 4, 14 / 4) = (2, 3).
        Assert.Equal("Arrow", backup.GetItemAt(2, 3)?.m_shared.m_name);
        Assert.Equal("4", P.m_customData["ValheimCore.Equipment.BaseRows.v2"]);
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void AnotherPlayersPreviewWearsTheArmourInItsWearableSlots()
    {
        Gear.Start();
        // With three base rows, the slots begin at row 3.
        P.SetInventorySize(3);
        var worn = new[] { ("Helmet", Type.Helmet), ("Cape", Type.Shoulder), ("Chest", Type.Chest), ("Legs", Type.Legs), ("Trinket", Type.Trinket), ("Belt", Type.Utility) };
        for (int i = 0; i < worn.Length; i++) P.EquipItem(Gear.Add(worn[i].Item1, worn[i].Item2, i, 0));
        // An unworn helmet, which the preview must not show in place of the worn one.
        Gear.Add("Spare helmet", Type.Helmet, 7, 0);
        var profile = new PlayerProfile();
        profile.SavePlayerData(P);
        var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        menu.m_playerPrefab = new GameObject("PlayerPrefab", typeof(Player), typeof(VisEquipment));

        menu.SetupCharacterPreview(profile);

        var vis = menu.GetPreviewPlayer().GetComponent<VisEquipment>();
        Assert.Equal("Helmet".GetStableHashCode(), vis.m_helmetItemHash);
        Assert.Equal("Cape".GetStableHashCode(), vis.m_shoulderItemHash);
        Assert.Equal("Chest".GetStableHashCode(), vis.m_chestItemHash);
        Assert.Equal("Legs".GetStableHashCode(), vis.m_legItemHash);
        // The trinket is matched by name, and the other pieces by the stable hash of their names.
        Assert.Equal("Trinket", vis.m_trinketItemName);
        Assert.Equal("Belt".GetStableHashCode(), vis.m_utilityItemHash);
    }
}
