/*
 * Tests that the resource toggles keep an owned, empty fuel tank at one unit, queue one wood in an
 * idle wood-fed charcoal kiln, and set the ore and fuel capacity of every smelter. Each test
 * starts the server config from a text and builds stations as GameObjects that carry a ZNetView.
 * It then runs a host frame or calls the game method under test, and reads the results back from
 * each station's ZDO.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace ValheimCore.Tests;

// Job 9: infinite fuel on the owning peer and the processor capacity.
public class FuelTests
{
    /// <summary>
    /// Turns on every toggle these tests use; a test that needs a single toggle builds its own text
    /// instead.
    /// </summary>
    private const string AllOn = "[Resources]\nLights = true\nCharcoalKiln = true\nFurnace = true\nHighFurnace = true\nEitrRefinery = true\nCookingOvens = true\nShieldGenerator = true\n";

    /// <summary>
    /// The ZNetView is added before T, so the station is created on an object that already has the
    /// network view its ZDO is read through.
    /// </summary>
    private static T Station<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    private static float FuelOf(Component c) => Zdo(c).GetFloat(ZDOVars.s_fuel);
    private static ItemDrop Item(string name) => new GameObject(name).AddComponent<ItemDrop>();

    /// <summary>
    /// Uses the kiln prefab name with the "(Clone)" suffix that instantiated objects carry, and
    /// gives it one conversion whose input item is named by the argument; the tests vary that input
    /// to tell wood-fed kilns from others.
    /// </summary>
    private static Smelter Kiln(string input)
    {
        var kiln = Station<Smelter>("charcoal_kiln(Clone)");
        kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(input) });
        return kiln;
    }

    [Fact]
    public void EmptyLightOvenShieldAndFurnaceGetOneFuel()
    {
        ServerConfigHost.Start(AllOn);
        var fire = Station<Fireplace>("fire_pit");
        fire.m_fuelItem = Item("Wood");
        var oven = Station<CookingStation>("piece_oven");
        oven.m_useFuel = true; oven.m_fuelItem = Item("Wood");
        var shield = Station<ShieldGenerator>("charred_shieldgenerator");
        var furnace = Station<Smelter>("smelter(Clone)");

        // All four tanks start empty, and this one update frame has to bring each of them to 1.
        Host.Frame();

        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, new[] { FuelOf(fire), FuelOf(oven), FuelOf(shield), FuelOf(furnace) });
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void OnlyAnEmptyTankOfAFuelUsingStationThisPeerOwnsIsRefilled()
    {
        ServerConfigHost.Start(AllOn);
        // Each of the four stations below has one reason not to be refilled: 0.5 already in the
        // tank, m_infiniteFuel set, m_useFuel left unset on the cooking station, or an owner id of
        // 2.
        var partFilled = Station<Fireplace>("fire_pit");
        partFilled.m_fuelItem = Item("Wood");
        Zdo(partFilled).Set(ZDOVars.s_fuel, 0.5f);
        var endless = Station<Fireplace>("piece_brazier");
        endless.m_fuelItem = Item("Coal"); endless.m_infiniteFuel = true;
        var grill = Station<CookingStation>("piece_cookingstation");
        grill.m_fuelItem = Item("Wood");
        var theirs = Station<ShieldGenerator>("charred_shieldgenerator");
        Zdo(theirs).SetOwner(2L);

        Host.Frame();

        Assert.Equal(new[] { 0.5f, 0f, 0f, 0f }, new[] { FuelOf(partFilled), FuelOf(endless), FuelOf(grill), FuelOf(theirs) });
    }

    // The update tops the fuel up, and the game emptying it (SetFuel(0)) is raised to 1 as well.
    [Theory]
    [InlineData("smelter", "Furnace", 1f)]
    [InlineData("blastfurnace", "HighFurnace", 1f)]
    [InlineData("eitrrefinery", "EitrRefinery", 1f)]
    [InlineData("smelter", "HighFurnace", 0f)]    // another processor's toggle
    [InlineData("windmill", "Furnace", 0f)]       // unknown processors keep vanilla
    [InlineData("charcoal_kiln", "CharcoalKiln", 0f)] // the kiln is fed wood, not fuel
    public void ProcessorsKeepOneFuelOnlyWithTheirOwnToggle(string prefab, string toggle, float fuel)
    {
        // Only the toggle named by the case is on, so a plain smelter under the HighFurnace toggle
        // finds no toggle that applies to it.
        ServerConfigHost.Start("[Resources]\n" + toggle + " = true\n");
        var smelter = Station<Smelter>(prefab + "(Clone)");

        Host.Frame();
        Assert.Equal(fuel, FuelOf(smelter));
        // SetFuel(0) is the game emptying the tank; the value read right after it must still equal
        // the expected fuel.
        smelter.SetFuel(0f);
        Assert.Equal(fuel, FuelOf(smelter));
    }

    [Fact]
    public void AnEmptyWoodKilnGetsOneWoodQueuedAlsoAfterRemovingOre()
    {
        ServerConfigHost.Start(AllOn);
        var kiln = Kiln("Wood");
        var busy = Kiln("Wood");
        // Three items already queued mark this kiln as busy, and it must keep its 3.
        Zdo(busy).Set(ZDOVars.s_queued, 3);
        var other = Kiln("FineWood");

        Host.Frame();
        Assert.Equal(("Wood", 1), (Zdo(kiln).GetString("item0"), Zdo(kiln).GetInt(ZDOVars.s_queued)));
        // Marks the queued wood as the one the update added, before the game takes an item out
        // with RemoveOneOre.
        Zdo(kiln).Set(ZDOVars.s_cheatedQueued, true);
        kiln.RemoveOneOre();

        // After the removal the kiln again holds one queued item, and the mark is cleared.
        Assert.Equal((1, false), (Zdo(kiln).GetInt(ZDOVars.s_queued), Zdo(kiln).GetBool(ZDOVars.s_cheatedQueued)));
        Assert.Equal(3, Zdo(busy).GetInt(ZDOVars.s_queued));
        Assert.Equal(0, Zdo(other).GetInt(ZDOVars.s_queued));
    }

    [Fact]
    public void CapacitySetsOreAndFuelSlotsOfEverySmelterAndFollowsAChange()
    {
        ServerConfigHost.Start("[Resources]\nProcessorCapacity = 250\n");
        var go = new GameObject("piece_spinningwheel(Clone)");
        // The object stays inactive while m_maxOre and m_maxFuel get their prefab values of 40 and
        // 0, as a prefab's fields would be set before activation.
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        var wheel = go.AddComponent<Smelter>();
        wheel.m_maxOre = 40; wheel.m_maxFuel = 0;
        go.SetActive(true);
        // Owner 2 shows that the capacity is applied whichever peer owns the smelter.
        Zdo(wheel).SetOwner(2L);
        // 250 replaces the 40, while a fuel slot count of 0 stays 0.
        Assert.Equal((250, 0), (wheel.m_maxOre, wheel.m_maxFuel));

        // Opens the menu with F4, goes to the Resources chapter and moves the capacity slider to
        // 600; two frames pass before the check.
        Host.Press(KeyCode.F4); Host.Frame();
        Host.Click("Resources"); Host.Frame();
        Host.Slide("Capacité des processeurs", 600f); Host.Frame(2);

        Assert.Equal((600, 0), (wheel.m_maxOre, wheel.m_maxFuel));
    }
}
