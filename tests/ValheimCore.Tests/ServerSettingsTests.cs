/*
 * Tests the Core settings exchange between server and client. A client queries and the server
 * replies with a state snapshot; an admin's change goes back to the server, which saves it to the
 * config file and sends the new snapshot to ready peers. CoreSession helpers start the plug-in
 * from config text, open server or client sessions, connect peers, deliver or capture RPC
 * payloads, and build snapshots from field numbers and values. The tests check what is accepted,
 * what is refused or ignored, and what the config file then holds.
 */
using System.IO;
using AllaRio.CoreStorage;
using AllaRio.ValheimCore;
using BepInEx.Configuration;
using StandIn;
using UnityEngine;
using Xunit;
using static ValheimCore.Tests.CoreSession;

namespace ValheimCore.Tests;

public class ServerSettingsTests
{
    private static string ConfigText => File.ReadAllText(World.ConfigFile);

    // Job 3: one plug-in hosts, then joins as a client; the bytes go from one side to the other.
    [Fact]
    public void TheSnapshotTheServerSendsIsTheOneTheClientApplies()
    {
        // BuildedSurfaces sets Built and the Server section sets CraftRange; the snapshot must
        // carry both.
        Start("[Movement]\nBuildedSurfaces = 40\n\n[Server]\nCraftRange = 35\n");
        // A client session's first message is its query, kept here to replay to the server.
        byte[] query = NewSession(server: false).m_sent[0];
        NewSession(server: true);
        ZNetPeer client = Connect("client-host", admin: true);
        // The query reaches the server as if it came from an admin client.
        client.m_rpc.Receive(query);
        byte[] snapshot = Sent(client.m_rpc, "VC_State_v1");

        // A new client session stays unready until a snapshot is applied.
        ZRpc server = NewSession(server: false);
        Assert.False(CorePlugin.Ready);
        server.Receive(snapshot);
        Assert.Equal((true, true, 40f, 35f), (CorePlugin.Ready, CorePlugin.Authorized, CorePlugin.Settings.Built, StoragePolicy.CraftRange));
    }

    [Fact]
    public void ADedicatedServerMigratesOldTameValuesOnceAndIsNotAuthorized()
    {
        Start("[Tame]\nTamingSpeed = 100\nBirthSpeed = 0\nGrowthSpeed = 150\n", batch: true);
        Assert.Equal((true, false), (CorePlugin.Ready, CorePlugin.Authorized));
        // 150 is outside the entry's range (-100..100): it is read as 100, so it migrates to 0.
        Assert.Equal((0f, -100f, 0f), (CorePlugin.Settings.TamingSpeed, CorePlugin.Settings.BirthSpeed, CorePlugin.Settings.GrowthSpeed));
        // ScaleVersion = 2 records the migration (100 - 100 = 0, 0 - 100 = -100); the second start
        // on the same file must keep the migrated values rather than migrate them again.
        Assert.Contains("ScaleVersion = 2", ConfigText);

        Start(batch: true, keepConfig: true);
        Assert.Equal((0f, -100f, 0f), (CorePlugin.Settings.TamingSpeed, CorePlugin.Settings.BirthSpeed, CorePlugin.Settings.GrowthSpeed));
    }

    [Fact]
    public void TheServerAnswersProtocol13WithThePeersAdminFlagAndSendsRereadEntriesToReadyPeers()
    {
        Start();
        ZNetPeer admin = Connect("admin-host", admin: true), guest = Connect("guest-host", admin: false);
        Deliver(admin.m_rpc, "VC_Query_v1", 12);
        // Protocol 12 gets no answer at all.
        Assert.Empty(admin.m_rpc.m_sent);
        Deliver(admin.m_rpc, "VC_Query_v1", 13); Deliver(guest.m_rpc, "VC_Query_v1", 13);
        // The snapshot's first bool is the receiving peer's admin flag.
        Assert.Equal((true, false), (Snapshot(admin.m_rpc).ReadBool(), Snapshot(guest.m_rpc).ReadBool()));

        // The guest is marked not ready and its sent list is cleared, so any new send to it would
        // show.
        guest.m_ready = false; guest.m_rpc.m_sent.Clear();
        CorePlugin.Instance.Config[new ConfigDefinition("Movement", "DirtPath")].BoxedValue = -30f; // set by another tool
        Assert.Empty(guest.m_rpc.m_sent);
        // The snapshot is read in field order: the admin bool (field 1), Built (field 2), then
        // Dirt.
        ZPackage state = Snapshot(admin.m_rpc); state.ReadBool(); state.ReadSingle();
        Assert.Equal((-30f, -30f), (CorePlugin.Settings.Dirt, state.ReadSingle()));
    }

    [Fact]
    public void AClientQueriesEvery2sAndIsUnsynced8sAfterTheLastSnapshot()
    {
        Start();
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        ZRpc server = NewSession(server: false);
        // Field 31 carries the time of day, 0.25 here.
        server.Receive(State((31, 0.25f)));
        Host.Seconds(5f);
        // Over 5 s the session has sent 3 queries, one every 2 s; it is ready, and the environment
        // is held at the snapshot's time of day through its debug fields.
        Assert.Equal((3, true, true, 0.25f), (server.m_sent.Count, CorePlugin.Ready, env.m_debugTimeOfDay, env.m_debugTime));

        // 5 + 3.1 = 8.1 s since the snapshot, past 8 s, so the client becomes unready and the menu
        // shows the server message.
        Host.Seconds(3.1f); Host.Press(KeyCode.F4); Host.Frame();
        Assert.False(CorePlugin.Ready);
        Assert.Contains("Serveur Core absent, incompatible ou déconnecté.", Host.GuiText());
    }

    [Theory]
    [InlineData(-1, null)]  // from a peer that is not the server
    [InlineData(0, 12)]     // protocol
    [InlineData(13, 150f)]  // TamingSpeed
    [InlineData(30, 200.5f)] // BuildRange
    [InlineData(31, 2f)]    // time of day
    [InlineData(32, 129)]   // trailing string of 129 characters
    public void AClientIgnoresASnapshotItCannotTrust(int field, object value)
    {
        Start();
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        ZRpc server = NewSession(server: false);
        ZNetPeer other = Connect("other", admin: false);
        // A first valid snapshot sets the values the bad one must not change: not authorized,
        // Built 10, BuildRange 60, time 0.25.
        server.Receive(State((1, false), (2, 10f), (30, 60f), (31, 0.25f)));

        // Fields 1, 2, 30 and 31 are valid but hold new values; the single bad field must make the
        // client drop the whole snapshot. For field -1 the snapshot carries protocol 13 but comes
        // from a peer that is not the server.
        byte[] bad = State((1, true), (2, 20f), (30, 70f), (31, 0.75f), (field < 0 ? 0 : field, field == 32 ? new string('x', 129) : value ?? 13));
        (field < 0 ? other.m_rpc : server).Receive(bad); Host.Frame();
        Assert.Equal((10f, false, 60f, 0.25f), (CorePlugin.Settings.Built, CorePlugin.Authorized, StoragePolicy.BuildRange, env.m_debugTime));
    }

    // Job 4
    [Fact]
    public void AHostAdminAppliesTheMovementSliders()
    {
        Start();
        ZNetPeer peer = Connect("c", admin: false);
        Host.Press(KeyCode.F4); Host.Frame();
        Host.Slide("Builded surfaces", 30f); Host.Slide("Stonepath", -50f); Host.Frame();
        // Moving the sliders alone does not apply the movement values; the Apply button does.
        Assert.Equal(0f, CorePlugin.Settings.Built);
        Host.Click("Appliquer les mouvements"); Host.Frame();
        Assert.Equal((30f, -50f), (CorePlugin.Settings.Built, CorePlugin.Settings.Stone));
        Assert.Contains("StonePath = -50", ConfigText);
        Assert.NotNull(Sent(peer.m_rpc, "VC_State_v1"));
        Assert.Contains("Réglage enregistré sur le serveur.", Host.GuiText());
    }

    [Theory]
    [InlineData("Tame", "Taming Speed", 40f, "TamingSpeed = 40")]
    [InlineData("Tame", "Star Chance", 30f, "StarChance = 30")]
    [InlineData("Resources", "Capacité des processeurs", 250f, "ProcessorCapacity = 250")]
    [InlineData("Resources", "Furnace — charbon", true, "\nFurnace = true")]
    [InlineData("Equipment", "Arrow Slots Active", 2f, "ArrowSlotsActive = 2")]
    [InlineData("Building", "Shield Generator Range", 50f, "ShieldRange = 50")]
    [InlineData("Storage", "Craft Range", 60f, "CraftRange = 60")]
    [InlineData("Storage", "Build From Containers", false, "BuildFromContainers = false")]
    public void AHostAdminControlSavesItsServerEntryAndBroadcasts(string chapter, string control, object value, string line)
    {
        Start();
        ZNetPeer peer = Connect("c", admin: false);
        Host.Press(KeyCode.F4); Host.Frame(); Host.Click(chapter); Host.Frame();
        // A bool value drives a toggle, and a float drives a slider.
        if (value is bool on) Host.SetToggle(control, on); else Host.Slide(control, (float)value);
        Host.Frame();
        // The leading newline keeps the "HighFurnace = true" line from matching.
        Assert.Contains(line, ConfigText);
        Assert.NotNull(Sent(peer.m_rpc, "VC_State_v1"));
    }

    [Fact]
    public void AClientAdminsChangeIsSentAndTheServerAppliesItAndReplies()
    {
        Start();
        ZRpc server = NewSession(server: false);
        server.Receive(State((1, true)));
        Host.Press(KeyCode.F4); Host.Frame(); Host.Click("Tame"); Host.Frame();
        Host.Slide("Growth Speed", 60f); Host.Frame();
        byte[] change = Sent(server, "VC_Change_v1");
        // On a client, the admin slider sends a change instead of applying it locally, so
        // GrowthSpeed stays 0.
        Assert.Equal(0f, CorePlugin.Settings.GrowthSpeed);

        // The same plug-in then acts as the server receiving that change from an admin peer.
        NewSession(server: true);
        ZNetPeer client = Connect("client-host", admin: true);
        client.m_rpc.Receive(change);
        Assert.Equal(60f, CorePlugin.Settings.GrowthSpeed);
        Assert.Contains("GrowthSpeed = 60", ConfigText);
        Assert.Equal("Réglage enregistré sur le serveur.", Reply(client.m_rpc));
        Assert.NotNull(Sent(client.m_rpc, "VC_State_v1"));
    }

    [Fact]
    public void TheServerRefusesANonAdminAndIgnoresInvalidChanges()
    {
        Start();
        ZNetPeer guest = Connect("guest", admin: false), admin = Connect("admin", admin: true);
        string before = ConfigText;
        Deliver(guest.m_rpc, "VC_Change_v1", "lights", 1f);
        // None of these admin changes is applied: there is no reply, no snapshot, and no change to
        // the file.
        foreach (var (key, value) in new[] { ("processorcapacity", 250.5f), ("utilityslots", 4f), ("speed", 1f), ("craftrange", 250f) })
            Deliver(admin.m_rpc, "VC_Change_v1", key, value);
        Assert.Equal("Modification refusée : administrateur requis.", Reply(guest.m_rpc));
        Assert.Empty(admin.m_rpc.m_sent);
        Assert.Equal(before, ConfigText);
        // The settings keep their starting values.
        Assert.Equal((false, 1000, 1, 20f), (CorePlugin.Settings.Lights, CorePlugin.Settings.ProcessorCapacity, CorePlugin.Settings.UtilitySlots, StoragePolicy.CraftRange));
    }

    // Job 12
    [Fact]
    public void TheServersStoragePolicyIsImposedInTheClientsStorageChapter()
    {
        Start();
        ZNetPeer peer = Connect("c", admin: false);
        string before = ConfigText;
        // 150.5 is refused: the call returns false, the file is unchanged and nothing is sent.
        Assert.False(StoragePolicy.ConfigureServer(true, 150.5f, false, 50f, true, 60f));
        Assert.Equal((before, false), (ConfigText, StoragePolicy.QuickStackRangeSync));
        Assert.Empty(peer.m_rpc.m_sent);
        // This call gives the quick-stack range 40, crafting from containers false and the build
        // range 60, as the client reads them back below.
        Assert.True(StoragePolicy.ConfigureServer(true, 40f, false, 50f, true, 60f));
        Assert.Contains("QuickStackRangeSync = true", ConfigText);
        Assert.Contains("BuildRange = 60", ConfigText);
        byte[] snapshot = Sent(peer.m_rpc, "VC_State_v1");

        ZRpc server = NewSession(server: false);
        server.Receive(snapshot);
        Assert.Equal((40f, false, 60f), (StoragePolicy.QuickStackRange, StoragePolicy.CraftFromContainers, StoragePolicy.BuildRange));
        Host.Press(KeyCode.F4); Host.Frame(); Host.Click("Storage"); Host.Frame();
        // The quick-stack slider is shown disabled, along with the range the server imposes.
        Assert.Contains(Host.Gui, c => c.Kind == "Slider" && c.Text.StartsWith("QuickStack Range") && !c.Enabled);
        Assert.Contains("Portée imposée par le serveur : 40 m", Host.GuiText());
        before = ConfigText;
        // Once this plug-in runs as a client, ConfigureServer is refused and writes nothing.
        Assert.False(StoragePolicy.ConfigureServer(false, 10f, true, 10f, true, 10f));
        Assert.Equal(before, ConfigText);
    }
}
