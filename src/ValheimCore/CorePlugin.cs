/*
 * Runs a game plugin that binds its settings and installs Harmony patches at startup, then on
 * every frame follows the current network session and registers five RPC handlers on each peer
 * connection. A server answers each query that has a matching protocol with a snapshot of the
 * gameplay settings, the storage policy and the forced time of day. A client polls every two
 * seconds, checks each snapshot and keeps an eight-second lease that holds Ready true. When the
 * server marks a player as admin, that client turns on cheats locally, and its IMGUI menu sends
 * setting changes and console commands to the server. The server checks and applies them, then
 * sends the new state to every ready peer, and a change of session resets all of the shared static
 * state.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;
using HarmonyLib;
using System.Reflection;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Globalization;
using AllaRio.CoreCrafting;
using AllaRio.CoreEquipment;
using AllaRio.CoreBuilding;

namespace AllaRio.ValheimCore
{
    [BepInPlugin(Id, "ValheimCore", Version)]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id also names the Harmony instance, so UnpatchAll in OnDestroy removes only the patches
        /// made through it.
        /// </summary>
        public const string Id = "allario.valheimcore";
        public const string Version = "1.0.7";
        /// <summary>
        /// Set in Awake and cleared last in OnDestroy. Ready reads Instance.leaseUntil only after
        /// Synced is true, and OnDestroy clears Synced before it clears Instance.
        /// </summary>
        internal static CorePlugin Instance;
        /// <summary>
        /// Synced means a valid state is held: a server sets it after loading its config or on each
        /// poll, and a client sets it on each valid snapshot. Authorized is the admin flag from the
        /// snapshot, or on a non-dedicated host it is true.
        /// </summary>
        internal static bool Synced, Authorized;
        /// <summary>
        /// True only while RunServerCommand passes a command to the game console. The finally block
        /// there clears it even when the command throws.
        /// </summary>
        internal static bool ExecutingServerCommand;
        /// <summary>
        /// Records which Player object received the cheat flags. A respawned or different local
        /// player makes UpdateAdmin grant them again, and RevokeAdmin resets player modes only on
        /// this object.
        /// </summary>
        private bool granted; private Player grantedPlayer;
        /// <summary>
        /// Sent in every query and written first in every snapshot. A side that sees a different
        /// number ignores the message, so any change to the snapshot layout has to change this
        /// value too.
        /// </summary>
        private const int Protocol = 13;
        /// <summary>
        /// Register attaches all five RPC names to every connection, so server and client must use
        /// the same strings.
        /// </summary>
        private const string Query = "VC_Query_v1", Snapshot = "VC_State_v1", Change = "VC_Change_v1", Action = "VC_Action_v1", Reply = "VC_Reply_v1";
        /// <summary>
        /// Holds each ZRpc that already has handlers, so the per-frame Register calls attach them
        /// only once per connection.
        /// </summary>
        private readonly HashSet<ZRpc> registered = new HashSet<ZRpc>();
        /// <summary>
        /// Scratch list for PruneRegistered, because a HashSet cannot have items removed while it
        /// is being enumerated.
        /// </summary>
        private readonly List<ZRpc> staleRegistered = new List<ZRpc>();
        /// <summary>
        /// session is the ZNet that the current state belongs to. nextPoll is the unscaled time of
        /// the next poll, and leaseUntil is the client's deadline, eight seconds after the last
        /// valid snapshot.
        /// </summary>
        private ZNet session; private float nextPoll, leaseUntil;
        /// <summary>
        /// A tab index selects a branch in DrawWindow by position: 0 movement, 1 admin, 2
        /// resources, 3 storage, 4 tame, 5 equipment and 6 building. Reordering this array changes
        /// which panel each tab draws.
        /// </summary>
        private readonly string[] chapters = { "Mouvements", "Admin", "Resources", "Storage", "Tame", "Equipment", "Building" };
        /// <summary>
        /// timeOfDay is the admin slider's fraction of a day, with 0.5 at midday. serverTimeOfDay
        /// is -1 for the natural cycle, or else the fraction that Update forces into EnvMan.
        /// </summary>
        private float timeOfDay = 0.5f, serverTimeOfDay = -1f; private string commandText = "", playerTarget = "", status = "En attente du serveur Core…";
        /// <summary>
        /// Window rectangle in unscaled GUI units. Its 980 by 620 size matches the fixed rectangles
        /// used in DrawWindow.
        /// </summary>
        private string selectedEvent = ""; private Rect window = new Rect(40f, 70f, 980f, 620f);
        private Harmony harmony;
        /// <summary>
        /// These server-side entries are bound only in LoadServerSettings, so they stay null on a
        /// client that has never hosted a world.
        /// </summary>
        private ConfigEntry<float> built, dirt, stone;
        private ConfigEntry<bool> lights, kiln, furnace, highFurnace, eitrRefinery, cookingOvens, shieldGenerator;
        private ConfigEntry<int> processorCapacity;
        private ConfigEntry<float> tamingSpeed, birthSpeed, growthSpeed, starChance;
        private ConfigEntry<int> utilitySlots, arrowSlotsActive, consumableSlotsActive;
        private ConfigEntry<float> workshopRange, copperGolemRange, shieldRange, shieldOpacity, comfortRange;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        public static ConfigEntry<KeyboardShortcut> CompanionWheelKey;
        public static ConfigEntry<float> CompanionFollowRange, CompanionStayRange, CompanionBeaconRange;
        /// <summary>
        /// Migration marker for the tame speed scale. LoadServerSettings moves it from 1 to 2 after
        /// it shifts the three speeds.
        /// </summary>
        private ConfigEntry<int> tameScaleVersion;
        /// <summary>
        /// While true, the Config.SettingChanged handler skips its ReadConfig and Broadcast, so
        /// ApplySetting can write every entry without a broadcast for each one.
        /// </summary>
        private bool writingConfig;
        /// <summary>
        /// Replaced by a new instance on a session change, on each valid snapshot and in
        /// ReadConfig. On the server, ApplySetting changes it in place through Set.
        /// </summary>
        internal static CoreSettings Settings = new CoreSettings();
        internal static bool visible;
        private Vector2 tabsScroll, optionsScroll; private int tab;
        /// <summary>
        /// The draft fields hold unapplied movement slider values. movementDirty stops DrawMovement
        /// from overwriting them with server values on each frame until the admin applies them or
        /// reopens the menu.
        /// </summary>
        private float draftBuilt, draftDirt, draftStone; private bool movementDirty, eventDropdown, companionKeyListening; private GUIStyle titleStyle, chapterStyle, statusStyle, sectionStyle;

        /// <summary>
        /// Called on every Update. While CanAdmin holds, it turns on the console cheat flag and
        /// debug mode once for each local Player object; as soon as CanAdmin fails, it revokes
        /// them.
        /// </summary>
        private void UpdateAdmin()
        {
            if (!CanAdmin) { RevokeAdmin(); return; }
            if (!granted || grantedPlayer != Player.m_localPlayer)
            {
                // A respawn creates a new Player, so the mismatch in the check above makes this
                // block run again for the new object.
                granted = true; grantedPlayer = Player.m_localPlayer;
                Terminal.m_cheat = true; Player.m_debugMode = true;
                Logger.LogInfo("Administrateur confirmé par le serveur : devcommands=true, debugmode=true.");
            }
        }
        /// <summary>
        /// Does nothing unless a grant is active. It always clears the two global flags, but it
        /// resets god, ghost, no-cost and flying only while the granted player still exists, is the
        /// local player and a ZNetScene is present.
        /// </summary>
        private void RevokeAdmin()
        {
            if (!granted) return;
            Terminal.m_cheat = false;
            Player.m_debugMode = false;
            if (grantedPlayer && ZNetScene.instance && Player.m_localPlayer == grantedPlayer)
            {
                grantedPlayer.SetGodMode(false);
                grantedPlayer.SetGhostMode(false);
                grantedPlayer.SetNoPlacementCost(false);
                if (grantedPlayer.IsDebugFlying()) grantedPlayer.ToggleDebugFly();
            }
            grantedPlayer = null;
            granted = false;
        }
        /// <summary>
        /// Takes the first space-separated word as the verb. Local verbs run in this machine's
        /// console. Server verbs run directly on a host, or else go to the server through the
        /// Action RPC, and the answer comes back as a Reply that updates status. For example, "kick
        /// Bob" gives the verb "kick", which is in ServerCommands.
        /// </summary>
        private void RequestCommand(string command)
        {
            if (!CanAdmin || !ValidCommandText(command)) return;
            command = command.Trim();
            string verb = command.Split(' ')[0];
            if (LocalCommands.Contains(verb)) status = RunConsole(command);
            else if (!ServerCommands.Contains(verb)) status = "Commande non proposée par Core : " + verb;
            else if (session.IsServer()) status = RunServerCommand(command);
            else { session.GetServerPeer().m_rpc.Invoke(Action, command); status = "Commande envoyée au serveur…"; }
        }
        /// <summary>
        /// A command must hold visible text, be at most 256 characters long and contain no line
        /// break, semicolon or NUL. RequestCommand and OnAction both apply this check.
        /// </summary>
        private static bool ValidCommandText(string text)
        {
            return !string.IsNullOrWhiteSpace(text) && text.Length <= 256 && text.IndexOfAny(new[] {'\n', '\r', ';', '\0'}) < 0;
        }
        /// <summary>
        /// Server-side handler. IsAdmin is false on a client, so a client that receives Action only
        /// replies with a refusal. The server checks the text and the verb again on its side and
        /// accepts only ServerCommands, so a local verb such as god is refused here.
        /// </summary>
        private void OnAction(ZRpc rpc, string command)
        {
            if (!IsAdmin(rpc)) { rpc.Invoke(Reply, "Commande refusée : administrateur requis."); return; }
            if (!ValidCommandText(command) || !ServerCommands.Contains(command.Trim().Split(' ')[0]))
            { rpc.Invoke(Reply, "Commande refusée."); return; }
            Logger.LogInfo("Commande administrateur : " + command);
            rpc.Invoke(Reply, RunServerCommand(command.Trim(), rpc));
        }
        /// <summary>
        /// Splits with RemoveEmptyEntries, so "tod   0.5" still gives two words. tod, event and
        /// stopevent are handled here, and every other verb goes to the game console with
        /// ExecutingServerCommand set.
        /// </summary>
        private string RunServerCommand(string command, ZRpc sender = null)
        {
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0].ToLowerInvariant();
            if (verb == "tod")
            {
                // Needs exactly one invariant-culture number in [-1, 1]. For example, "tod 0.25"
                // forces a quarter of the day, while "tod -0.5" passes this check and is stored as
                // -1, the natural cycle.
                if (words.Length != 2 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || Single.IsNaN(value) || Single.IsInfinity(value) || value < -1f || value > 1f)
                    return "Heure attendue : tod -1 ou tod 0..1.";
                serverTimeOfDay = value < 0f ? -1f : value;
                // Sends the new time to every ready peer. Each client then applies it in Update
                // through the EnvMan debug time.
                Broadcast();
                return "Heure appliquée à tous les joueurs.";
            }
            if (verb == "event")
            {
                // The event name must match one that RandEventSystem has by exact name.
                if (words.Length != 2 || !RandEventSystem.instance || !RandEventSystem.instance.HaveEvent(words[1]))
                    return "Événement inconnu.";
                // The default position is the host's own player, or the origin when no local
                // player exists, as on a dedicated server. A command that arrived by RPC replaces
                // it with the sender's reference position.
                Vector3 position = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
                if (sender != null)
                {
                    // Finds the peer whose connection sent the command. If no peer matches, the
                    // default position stays.
                    foreach (ZNetPeer peer in session.GetPeers()) if (peer.m_rpc == sender) position = peer.GetRefPos();
                }
                RandEventSystem.instance.SetRandomEventByName(words[1], position);
                return "Événement déclenché à la position de l'administrateur.";
            }
            if (verb == "stopevent")
            {
                if (!RandEventSystem.instance) return "Système d'événements indisponible.";
                RandEventSystem.instance.ResetRandomEvent();
                return "Événement arrêté.";
            }
            ExecutingServerCommand = true;
            try { return RunConsole(command); }
            finally { ExecutingServerCommand = false; }
        }
        /// <summary>
        /// Looks up Terminal's private static command table through reflection to check that the
        /// verb exists and is valid before it calls TryRunCommand. A missing or unavailable command
        /// then gives a message instead of running. The detailed output goes to the console, so the
        /// returned string only confirms the run.
        /// </summary>
        private string RunConsole(string command)
        {
            try
            {
                Console terminal = Console.instance;
                if (!terminal) return "Console du jeu indisponible.";
                // If the field cannot be found, the exception raised here is caught below and
                // shown in the returned message.
                var commands = AccessTools.Field(typeof(Terminal), "commands").GetValue(null) as Dictionary<string, Terminal.ConsoleCommand>;
                if (commands == null || !commands.TryGetValue(command.Split(' ')[0].ToLowerInvariant(), out Terminal.ConsoleCommand consoleCommand)) return "Commande absente de cette version du jeu.";
                if (!consoleCommand.IsValid(terminal, false)) return "Commande indisponible dans ce contexte.";
                terminal.TryRunCommand(command, false, false);
                return "Commande exécutée : " + command + " (résultat détaillé dans la console).";
            }
            catch (Exception e) { Logger.LogWarning(e); return "Échec de la commande : " + e.Message; }
        }
        /// <summary>
        /// Builds "goto x z" from the rounded world x and z. For example, a point at (123.6, 40,
        /// -7.4) gives "goto 124 -7". goto is a local verb, and the map is switched to small mode
        /// whether or not the command ran.
        /// </summary>
        internal void RequestMapTeleport(Vector3 point)
        {
            RequestCommand("goto " + Mathf.RoundToInt(point.x) + " " + Mathf.RoundToInt(point.z));
            if (Minimap.instance) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }
        /// <summary>
        /// A server is Ready whenever it is synced. A client also needs an unexpired lease: a
        /// snapshot at t=100 sets the lease to 108, the two-second polls renew it, and if no valid
        /// snapshot arrives by 108, Update clears Synced and Authorized.
        /// </summary>
        internal static bool Ready { get { return Synced && ZNet.instance && (ZNet.instance.IsServer() || Time.unscaledTime < Instance.leaseUntil); } }
        /// <summary>
        /// A local player must also exist, so admin actions stay off in menus and loading screens
        /// where there is no character.
        /// </summary>
        internal static bool CanAdmin { get { return Ready && Authorized && Player.m_localPlayer; } }
        /// <summary>
        /// These fallbacks of 100 and 20 match the defaults bound in LoadServerSettings.
        /// </summary>
        public static float CopperGolemRange => Settings == null ? 100f : Settings.CopperGolemRange;
        public static float WorkshopRange => Settings == null ? 20f : Settings.WorkshopRange;
        /// <summary>
        /// Asks the BepInEx chainloader for a plugin with this id on every access.
        /// </summary>
        public static bool CopperGolemInstalled => Chainloader.PluginInfos.ContainsKey("allario.coppergolem");

        internal static void LogEquipment(string message)
        { if (Instance != null) Instance.Logger.LogInfo("[Equipment] " + message); }
        internal static void LogStorage(string message)
        { if (Instance != null) Instance.Logger.LogInfo("[Storage] " + message); }
        /// <summary>
        /// Binds the client entries right away and leaves the server entries to LoadServerSettings.
        /// The wheel-key migration runs once: below marker 2, a G binding becomes Y and the marker
        /// is set to 2, so a user who picks G later keeps it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            MenuKey = Config.Bind("Client.Input", "CoreMenuKey", new KeyboardShortcut(KeyCode.F4), "Open or close the ValheimCore menu.");
            CompanionWheelKey = Config.Bind("Client.Tame", "CompanionWheelKey", new KeyboardShortcut(KeyCode.Y), "Open the native Companion command wheel.");
            var wheelMigration = Config.Bind("Client.Tame", "CompanionWheelKeyVersion", 1, "Internal migration marker for the Companion wheel default key.");
            if (wheelMigration.Value < 2)
            {
                if (CompanionWheelKey.Value.Equals(new KeyboardShortcut(KeyCode.G))) CompanionWheelKey.Value = new KeyboardShortcut(KeyCode.Y);
                wheelMigration.Value = 2;
                Config.Save();
            }
            // One shared description limits all three companion ranges to 1 through 100 metres.
            var companionRange = new ConfigDescription("Client-only Companion range.", new AcceptableValueRange<float>(1f, 100f));
            CompanionFollowRange = Config.Bind("Client.Tame", "CompanionFollowRange", 30f, companionRange);
            CompanionStayRange = Config.Bind("Client.Tame", "CompanionStayDefenseRange", 30f, companionRange);
            CompanionBeaconRange = Config.Bind("Client.Tame", "CompanionBeaconPatrolRange", 30f, companionRange);
            // The modules bind their config entries here, before InstallPatches applies any patch.
            CoreInventory.InventoryModule.Initialize(Config);
            CoreStorage.StoragePolicy.Initialize(Config);
            CoreCrafting.CraftingModule.Initialize(Config);
            CoreBuild.BuildModule.Initialize(Config);
            MapAdmin.Initialize(Config);
            CoreEquipment.EquipmentModule.Initialize(Config); harmony = new Harmony(Id);
            InstallPatches();
            Logger.LogInfo("ValheimCore " + Version + " — F4, autorité serveur intégrée");
        }
        /// <summary>
        /// Scans this assembly for types marked HarmonyPatch and patches each class on its own. In
        /// Unity batch mode, which has no graphics, it skips the types that ClientOnlyPatch
        /// selects.
        /// </summary>
        private void InstallPatches()
        {
            foreach (Type type in typeof(CorePlugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                if (Application.isBatchMode && ClientOnlyPatch(type)) continue;
                harmony.CreateClassProcessor(type).Patch();
            }
        }
        /// <summary>
        /// Decides by exact namespace string. Whole crafting, equipment, build and inventory
        /// namespaces count as client-only. In storage, only the five named types do, and in the
        /// core namespace only the listed types. A type in any other namespace is patched
        /// everywhere.
        /// </summary>
        private static bool ClientOnlyPatch(Type type)
        {
            string scope = type.Namespace ?? "";
            if (scope == "AllaRio.CoreEquipment" || scope == "AllaRio.CoreCrafting" || scope == "AllaRio.CoreBuild" || scope == "AllaRio.CoreInventory") return true;
            if (scope == "AllaRio.CoreStorage") return type.Name == "QuickStackOwnershipResponse" || type.Name == "ResourceDisplay" || type.Name == "ResourceCounts" || type.Name == "ProcessingSelectorPlayerInput" || type.Name == "ProcessingSelectorControllerInput";
            if (scope != "AllaRio.ValheimCore") return false;
            switch (type.Name)
            {
                case "Movement": case "ContextualInput": case "MenuPlayerInput": case "AdminLocalCommands": case "MapAdminRightClick": case "MapAdminInput": case "MapAdminLeftClick": case "CoreTextChatBlock": case "MapAdminMiddleClick": case "MenuInput": case "MenuEscape": case "MenuCursor": case "MenuCamera": return true;
                default: return false;
            }
        }
        /// <summary>
        /// Steps run in this order each frame: module updates, detection of a session change with a
        /// full reset, storage input, handler registration, a poll every two seconds, the lease
        /// check, the admin grant, time forcing, and finally menu input.
        /// </summary>
        private void Update()
        {
            EquipmentModule.Update();
            BuildingModule.Update();
            // Uses ReferenceEquals because Unity's == treats a destroyed object as null. Leaving a
            // world, where the old ZNet is destroyed and the instance becomes null, would
            // otherwise look like no change and skip the reset.
            if (!ReferenceEquals(session, ZNet.instance))
            {
                RevokeAdmin();
                CoreStorage.MaterialSelector.CloseCurrent();
                SetVisible(false);
                // Old connections belong to the previous session, so their registrations are
                // dropped and the new session's peers register again below.
                session = ZNet.instance; registered.Clear(); Synced = Authorized = false;
                Settings = new CoreSettings();
                BuildingModule.WorldChanged();
                CoreStorage.StoragePolicy.Reset();
                leaseUntil = nextPoll = 0f; serverTimeOfDay = -1f;
                // Only a server or host loads settings. A client waits for its first snapshot.
                if (session && session.IsServer()) LoadServerSettings();
            }
            if (!Application.isBatchMode) CoreStorage.QuickStack.UpdateInput();
            if (!Application.isBatchMode) CoreStorage.VanillaContainerSync.Tick();
            // With no session, the rest is skipped, including the menu key.
            if (!session) return;
            // Runs on every frame so newly connected peers receive handlers. Connections that
            // already have them are rejected by the HashSet at once.
            foreach (ZNetPeer peer in session.GetPeers()) Register(peer.m_rpc);
            if (session.GetServerPeer() != null) Register(session.GetServerPeer().m_rpc);
            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + 2f;
                PruneRegistered();
                // A server is always synced. Authorized is true only on a non-dedicated host. A
                // client sends its protocol number, and a matching server answers with SendState.
                if (session.IsServer()) { Synced = true; Authorized = !session.IsDedicated(); }
                else if (session.GetServerPeer() != null) session.GetServerPeer().m_rpc.Invoke(Query, Protocol);
            }
            // Once the lease lapses, Synced and Authorized are cleared and status is overwritten
            // on each frame. The next valid snapshot then counts as the first one again.
            if (!Ready) { Synced = Authorized = false; status = "Serveur Core absent, incompatible ou déconnecté."; }
            UpdateAdmin();
            if (Ready && EnvMan.instance)
            {
                // Writes to EnvMan only when a value differs. With serverTimeOfDay at -1, only the
                // debug flag is turned off, and the natural cycle resumes.
                bool forced = serverTimeOfDay >= 0f;
                if (EnvMan.instance.m_debugTimeOfDay != forced) EnvMan.instance.m_debugTimeOfDay = forced;
                if (forced && !Mathf.Approximately(EnvMan.instance.m_debugTime, serverTimeOfDay))
                    EnvMan.instance.m_debugTime = serverTimeOfDay;
            }
            // When the UI windows consume Escape, menu toggling and map capture are skipped for
            // this frame.
            if (CoreUiWindows.HandleEscape()) return;
            // The menu opens only when no other Core window is active, but it can always be closed
            // while visible.
            if (CoreInput.IsDown(MenuKey.Value) && Player.m_localPlayer && (visible || !CoreUiWindows.Active)) SetVisible(!visible);
            if (visible) MapAdmin.UpdateCapture();
            else MapAdmin.CancelCapture();
        }
        /// <summary>
        /// Attaches all five handlers to each connection once, on servers and clients alike, and
        /// each handler checks its own role. The Reply handler updates status only for messages
        /// from the server peer.
        /// </summary>
        private void Register(ZRpc rpc)
        {
            if (rpc == null || !registered.Add(rpc)) return;
            rpc.Register<int>(Query, OnQuery); rpc.Register<ZPackage>(Snapshot, OnSnapshot);
            rpc.Register<string, float>(Change, OnChange); rpc.Register<string>(Action, OnAction);
            rpc.Register<string>(Reply, (sender, message) => { if (FromServer(sender)) status = message; });
        }
        /// <summary>
        /// Works in two passes because the set cannot change during enumeration. Dropping closed
        /// connections keeps the set small, and a reconnect gets a new ZRpc that is registered
        /// fresh.
        /// </summary>
        private void PruneRegistered()
        {
            staleRegistered.Clear();
            foreach (ZRpc rpc in registered)
                if (!CurrentRpc(rpc)) staleRegistered.Add(rpc);
            foreach (ZRpc rpc in staleRegistered) registered.Remove(rpc);
            staleRegistered.Clear();
        }
        private bool CurrentRpc(ZRpc rpc)
        {
            if (rpc == null || !session) return false;
            ZNetPeer server = session.GetServerPeer();
            if (server != null && server.m_rpc == rpc) return true;
            foreach (ZNetPeer peer in session.GetPeers())
                if (peer.m_rpc == rpc) return true;
            return false;
        }
        /// <summary>
        /// True only on a server, and only for a ready peer on that connection, whose socket host
        /// name the session checks against its admin list. A host's own changes go through
        /// RequestSetting and never call this.
        /// </summary>
        private bool IsAdmin(ZRpc rpc)
        {
            if (!session || !session.IsServer() || rpc == null) return false;
            foreach (ZNetPeer peer in session.GetPeers())
                if (peer.m_rpc == rpc && peer.IsReady()) return session.IsAdmin(rpc.GetSocket().GetHostName());
            return false;
        }
        /// <summary>
        /// True only on a client, for the connection to its server peer.
        /// </summary>
        private bool FromServer(ZRpc rpc) { return session && !session.IsServer() && session.GetServerPeer() != null && session.GetServerPeer().m_rpc == rpc; }
        /// <summary>
        /// A client with another protocol number gets no answer, so its lease never starts and its
        /// status shows the absent or incompatible message.
        /// </summary>
        private void OnQuery(ZRpc rpc, int protocol) { if (session && session.IsServer() && protocol == Protocol) SendState(rpc); }
        /// <summary>
        /// The write order here is the wire format, and OnSnapshot reads the same fields in the
        /// same order. The admin flag is worked out for each recipient, so each peer learns only
        /// its own status. The empty string at the end is read back and length-checked by the
        /// receiver.
        /// </summary>
        private void SendState(ZRpc rpc)
        {
            ZPackage p = new ZPackage();
            p.Write(Protocol); p.Write(IsAdmin(rpc)); p.Write(Settings.Built); p.Write(Settings.Dirt); p.Write(Settings.Stone);
            p.Write(Settings.Lights); p.Write(Settings.Kiln); p.Write(Settings.Furnace); p.Write(Settings.HighFurnace); p.Write(Settings.EitrRefinery); p.Write(Settings.CookingOvens); p.Write(Settings.ShieldGenerator); p.Write(Settings.ProcessorCapacity);
            p.Write(Settings.TamingSpeed); p.Write(Settings.BirthSpeed); p.Write(Settings.GrowthSpeed); p.Write(Settings.StarChance); p.Write(Settings.UtilitySlots); p.Write(Settings.ArrowSlotsActive); p.Write(Settings.ConsumableSlotsActive); p.Write(Settings.WorkshopRange); p.Write(Settings.CopperGolemRange); p.Write(Settings.ShieldRange); p.Write(Settings.ShieldOpacity); p.Write(Settings.ComfortRange); p.Write(CoreStorage.StoragePolicy.QuickStackRangeSync); p.Write(CoreStorage.StoragePolicy.ServerQuickStackRange);
            p.Write(CoreStorage.StoragePolicy.CraftFromContainers); p.Write(CoreStorage.StoragePolicy.CraftRange); p.Write(CoreStorage.StoragePolicy.BuildFromContainers); p.Write(CoreStorage.StoragePolicy.BuildRange);
            p.Write(serverTimeOfDay);
            p.Write(""); rpc.Invoke(Snapshot, p);
        }
        /// <summary>
        /// Reads every field into a new CoreSettings before checking any of them. A bad value
        /// returns with the previous settings and lease left unchanged, so a server that keeps
        /// sending bad data lets the lease run out. A short packet throws, and the exception is
        /// caught and logged.
        /// </summary>
        private void OnSnapshot(ZRpc rpc, ZPackage p)
        {
            if (!FromServer(rpc)) return;
            try {
                if (p.ReadInt() != Protocol) return;
                bool admin = p.ReadBool(); CoreSettings s = new CoreSettings(); s.Built = p.ReadSingle(); s.Dirt = p.ReadSingle(); s.Stone = p.ReadSingle();
                s.Lights = p.ReadBool(); s.Kiln = p.ReadBool(); s.Furnace = p.ReadBool(); s.HighFurnace = p.ReadBool(); s.EitrRefinery = p.ReadBool(); s.CookingOvens = p.ReadBool(); s.ShieldGenerator = p.ReadBool(); s.ProcessorCapacity = p.ReadInt();
                s.TamingSpeed = p.ReadSingle(); s.BirthSpeed = p.ReadSingle(); s.GrowthSpeed = p.ReadSingle(); s.StarChance = p.ReadSingle(); s.UtilitySlots = p.ReadInt(); s.ArrowSlotsActive = p.ReadInt(); s.ConsumableSlotsActive = p.ReadInt(); s.WorkshopRange = p.ReadSingle(); s.CopperGolemRange = p.ReadSingle(); s.ShieldRange = p.ReadSingle(); s.ShieldOpacity = p.ReadSingle(); s.ComfortRange = p.ReadSingle(); bool storageSync = p.ReadBool(); float storageRange = p.ReadSingle(); bool craft = p.ReadBool(); float craftRange = p.ReadSingle(); bool build = p.ReadBool(); float buildRange = p.ReadSingle();
                float tod = p.ReadSingle(); string trailer = p.ReadString();
                // The time range matches the one RunServerCommand accepts. The trailing string may
                // hold at most 128 characters.
                if (Single.IsNaN(tod) || Single.IsInfinity(tod) || tod < -1f || tod > 1f || trailer.Length > 128) return;
                // These limits match the config ranges bound in LoadServerSettings: 1 to 3 utility
                // slots, 1 to 4 arrow and consumable slots, a QuickStack range up to 150 and craft
                // and build ranges up to 200.
                if (!CoreSettings.ValidSpeed(s.Built) || !CoreSettings.ValidSpeed(s.Dirt) || !CoreSettings.ValidSpeed(s.Stone) || !CoreSettings.ValidRate(s.TamingSpeed) || !CoreSettings.ValidRate(s.BirthSpeed) || !CoreSettings.ValidRate(s.GrowthSpeed) || !CoreSettings.ValidPercent(s.StarChance) || !CoreSettings.ValidProcessorCapacity(s.ProcessorCapacity) || s.UtilitySlots < 1 || s.UtilitySlots > 3 || s.ArrowSlotsActive < 1 || s.ArrowSlotsActive > 4 || s.ConsumableSlotsActive < 1 || s.ConsumableSlotsActive > 4 || !CoreSettings.ValidWorkshopRange(s.WorkshopRange) || !CoreSettings.ValidCopperGolemRange(s.CopperGolemRange) || !CoreSettings.ValidShieldRange(s.ShieldRange) || !CoreSettings.ValidPercent(s.ShieldOpacity) || !CoreSettings.ValidComfortRange(s.ComfortRange) || !CoreStorage.StoragePolicy.ValidRange(storageRange, 150f) || !CoreStorage.StoragePolicy.ValidRange(craftRange, 200f) || !CoreStorage.StoragePolicy.ValidRange(buildRange, 200f)) return;
                // firstSnapshot is true when this is the first snapshot since the session changed or
                // since Ready lapsed, which forces the building ranges to be reapplied even if
                // no range changed.
                bool firstSnapshot = !Synced; CoreSettings old = Settings;
                // An eight-second lease against a two-second poll tolerates about three missed
                // replies. For example, a snapshot at t=50 holds until 58, across the polls near
                // 52, 54 and 56.
                Settings = s; Authorized = admin; Synced = true; leaseUntil = Time.unscaledTime + 8f;
                if (firstSnapshot || !Mathf.Approximately(old.WorkshopRange, s.WorkshopRange) || !Mathf.Approximately(old.ShieldRange, s.ShieldRange) || !Mathf.Approximately(old.ShieldOpacity, s.ShieldOpacity)) BuildingModule.ApplyRangeSoon();
                // The storage policy and the forced time take effect only after every check has
                // passed.
                CoreStorage.StoragePolicy.ReceiveFromCore(storageSync, storageRange, craft, craftRange, build, buildRange); serverTimeOfDay = tod;
                // Replaces only a waiting or absent message, so a command reply already on screen
                // stays visible.
                if (status.StartsWith("Serveur") || status.StartsWith("En attente")) status = "Réglages synchronisés avec le serveur.";
            } catch (Exception e) { Logger.LogWarning("État Core invalide : " + e.Message); }
        }
        /// <summary>
        /// Server-side handler. When ApplySetting rejects the key or value, no reply is sent, and
        /// the client's status stays at its pending message.
        /// </summary>
        private void OnChange(ZRpc rpc, string key, float value)
        {
            if (!IsAdmin(rpc)) { rpc.Invoke(Reply, "Modification refusée : administrateur requis."); return; }
            if (ApplySetting(key, value)) rpc.Invoke(Reply, "Réglage enregistré sur le serveur.");
        }
        /// <summary>
        /// A host applies the change directly. A client sends Change, and the menu shows the new
        /// value only once the broadcast snapshot arrives, because the sliders read Settings.
        /// </summary>
        private void RequestSetting(string key, float value)
        {
            if (!CanAdmin) return;
            if (session.IsServer()) { ApplySetting(key, value); status = "Réglage enregistré sur le serveur."; }
            else { session.GetServerPeer().m_rpc.Invoke(Change, key, value); status = "Enregistrement sur le serveur…"; }
        }
        /// <summary>
        /// Keys with a storage prefix, such as storagesync, serverquickrange, craftrange or
        /// buildcontainers, go to the storage policy. "built" does not match "build" because its
        /// fifth letter differs, so it reaches Settings.Set. After a successful Set, every entry is
        /// written back under writingConfig and saved once, then the state is broadcast.
        /// </summary>
        private bool ApplySetting(string key, float value)
        {
            if (!session || !session.IsServer()) return false;
            if (key.StartsWith("storage") || key.StartsWith("serverquick") || key.StartsWith("craft") || key.StartsWith("build"))
            {
                if (!CoreStorage.StoragePolicy.ApplyServerSetting(key, value)) return false;
                Broadcast();
                return true;
            }
            if (!Settings.Set(key, value)) return false;
            writingConfig = true;
            try {
                built.Value = Settings.Built; dirt.Value = Settings.Dirt; stone.Value = Settings.Stone;
                lights.Value = Settings.Lights; kiln.Value = Settings.Kiln; furnace.Value = Settings.Furnace; highFurnace.Value = Settings.HighFurnace; eitrRefinery.Value = Settings.EitrRefinery;
                cookingOvens.Value = Settings.CookingOvens;
                shieldGenerator.Value = Settings.ShieldGenerator;
                processorCapacity.Value = Settings.ProcessorCapacity; tamingSpeed.Value = Settings.TamingSpeed; birthSpeed.Value = Settings.BirthSpeed; growthSpeed.Value = Settings.GrowthSpeed; starChance.Value = Settings.StarChance;
                utilitySlots.Value = Settings.UtilitySlots; arrowSlotsActive.Value = Settings.ArrowSlotsActive; consumableSlotsActive.Value = Settings.ConsumableSlotsActive;
                workshopRange.Value = Settings.WorkshopRange; copperGolemRange.Value = Settings.CopperGolemRange; shieldRange.Value = Settings.ShieldRange;
                shieldOpacity.Value = Settings.ShieldOpacity; comfortRange.Value = Settings.ComfortRange; Config.Save();
            } finally { writingConfig = false; }
            // Only these three keys change the building ranges or the shield look, so only they
            // reapply them.
            if (key == "workshoprange" || key == "shieldrange" || key == "shieldopacity") BuildingModule.ApplyRangeSoon();
            Broadcast();
            return true;
        }
        /// <summary>
        /// Peers that are not ready yet are skipped. They get state later, when their own query is
        /// answered.
        /// </summary>
        private void Broadcast() { foreach (ZNetPeer peer in session.GetPeers()) if (peer.IsReady()) SendState(peer.m_rpc); }
        /// <summary>
        /// Public entry point for other modules. It does nothing on a client or when the plugin is
        /// gone.
        /// </summary>
        public static void BroadcastState()
        { if (Instance && Instance.session && Instance.session.IsServer()) Instance.Broadcast(); }
        /// <summary>
        /// Binds the server entries only once, because the null check stops a second bind on later
        /// server sessions. It then reads them into Settings.
        /// </summary>
        private void LoadServerSettings()
        {
            if (built == null)
            {
                var movement = new ConfigDescription("Server/admin only. Walking and running, excluding sneak.", new AcceptableValueRange<float>(-100f, 100f));
                built = Config.Bind("Movement", "BuildedSurfaces", 0f, movement); dirt = Config.Bind("Movement", "DirtPath", 0f, movement); stone = Config.Bind("Movement", "StonePath", 0f, movement);
                lights = Config.Bind("Resources", "Lights", false, "Refill consuming lights when empty (0 -> 1).");
                kiln = Config.Bind("Resources", "CharcoalKiln", false, "Refill kiln wood when empty (0 -> 1).");
                furnace = Config.Bind("Resources", "Furnace", false, "Refill fuel only; never ore.");
                highFurnace = Config.Bind("Resources", "HighFurnace", false, "Refill fuel only; never ore.");
                eitrRefinery = Config.Bind("Resources", "EitrRefinery", false, "Refill sap when the Eitr refinery reaches zero (0 -> 1).");
                cookingOvens = Config.Bind("Resources", "CookingOvens", false, "Refill fuel in cooking ovens when empty (0 -> 1); ordinary cooking grills are excluded.");
                shieldGenerator = Config.Bind("Resources", "ShieldGenerator", false, "Refill shield-generator fuel when empty (0 -> 1).");
                processorCapacity = Config.Bind("Resources", "ProcessorCapacity", 1000, new ConfigDescription("Server/admin only. Capacity of Smelter-based processors; cooking stations are excluded.", new AcceptableValueRange<int>(1, 1000)));
                var speed = new ConfigDescription("Server/admin only. -100 pauses, 0 is Vanilla, +100 is instant.", new AcceptableValueRange<float>(-100f, 100f));
                tamingSpeed = Config.Bind("Tame", "TamingSpeed", 100f, speed); birthSpeed = Config.Bind("Tame", "BirthSpeed", 100f, speed); growthSpeed = Config.Bind("Tame", "GrowthSpeed", 100f, speed);
                tameScaleVersion = Config.Bind("Tame", "ScaleVersion", 1, "Internal migration marker for the centered speed scale.");
                starChance = Config.Bind("Tame", "StarChance", 0f, new ConfigDescription("Server/admin only. Chance to improve offspring by one level, capped at two stars.", new AcceptableValueRange<float>(0f, 100f)));
                utilitySlots = Config.Bind("Equipment", "UtilitySlots", 1, new ConfigDescription("Server/admin only. Active Utility slots.", new AcceptableValueRange<int>(1, 3)));
                arrowSlotsActive = Config.Bind("Equipment", "ArrowSlotsActive", 4, new ConfigDescription("Server/admin only. Active arrow slots, unlocked bottom-up.", new AcceptableValueRange<int>(1, 4)));
                consumableSlotsActive = Config.Bind("Equipment", "ConsumableSlotsActive", 4, new ConfigDescription("Server/admin only. Active consumable slots, unlocked bottom-up.", new AcceptableValueRange<int>(1, 4)));
                workshopRange = Config.Bind("Building", "WorkshopRange", 20f, new ConfigDescription("Server/admin only. Base workshop build and PlayerBase range.", new AcceptableValueRange<float>(20f, 200f)));
                copperGolemRange = Config.Bind("Building", "CopperGolemRange", 100f, new ConfigDescription("Server/admin only. Withdrawer range when CopperGolem is installed.", new AcceptableValueRange<float>(1f, 200f)));
                shieldRange = Config.Bind("Building", "ShieldRange", 30f, new ConfigDescription("Server/admin only. Shield generator radius.", new AcceptableValueRange<float>(1f, 200f)));
                shieldOpacity = Config.Bind("Building", "ShieldOpacity", 100f, new ConfigDescription("Server/admin only. Shield dome opacity; zero hides the visual only.", new AcceptableValueRange<float>(0f, 100f)));
                comfortRange = Config.Bind("Building", "ComfortRange", 10f, new ConfigDescription("Server/admin only. Radius in which placed comfort pieces contribute; 10 m is Vanilla.", new AcceptableValueRange<float>(0f, 100f)));
                // Moves the tame speeds from the old scale, where 100 was vanilla, to the centred
                // one: old 150 becomes 50 and old 0 becomes -100. A fresh config binds 100 under
                // marker 1, so its speeds end up at 0, the vanilla rate.
                if (tameScaleVersion.Value < 2) { tamingSpeed.Value = Mathf.Clamp(tamingSpeed.Value - 100f, -100f, 100f); birthSpeed.Value = Mathf.Clamp(birthSpeed.Value - 100f, -100f, 100f); growthSpeed.Value = Mathf.Clamp(growthSpeed.Value - 100f, -100f, 100f); tameScaleVersion.Value = 2; Config.Save(); }
                // SettingChanged fires for any entry in this config file, client entries included.
                // So on a server, any outside edit rereads all server entries and broadcasts,
                // unless ApplySetting is the one writing.
                Config.SettingChanged += (s, e) => { if (!writingConfig && session && session.IsServer()) { ReadConfig(); Broadcast(); } };
            }
            ReadConfig(); Synced = true; CoreStorage.StoragePolicy.StartServer();
        }
        /// <summary>
        /// Movement values go through Settings.Set with their keys, while the others are assigned
        /// directly. The new instance then replaces Settings, and the building ranges are
        /// reapplied.
        /// </summary>
        private void ReadConfig()
        {
            CoreSettings s = new CoreSettings(); s.Set("built", built.Value); s.Set("dirt", dirt.Value); s.Set("stone", stone.Value);
            s.Lights = lights.Value; s.Kiln = kiln.Value; s.Furnace = furnace.Value; s.HighFurnace = highFurnace.Value; s.EitrRefinery = eitrRefinery.Value; s.CookingOvens = cookingOvens.Value; s.ShieldGenerator = shieldGenerator.Value; s.ProcessorCapacity = processorCapacity.Value;
            s.TamingSpeed = tamingSpeed.Value; s.BirthSpeed = birthSpeed.Value; s.GrowthSpeed = growthSpeed.Value; s.StarChance = starChance.Value;
            s.UtilitySlots = utilitySlots.Value; s.ArrowSlotsActive = arrowSlotsActive.Value; s.ConsumableSlotsActive = consumableSlotsActive.Value; s.WorkshopRange = workshopRange.Value; s.CopperGolemRange = copperGolemRange.Value; s.ShieldRange = shieldRange.Value; s.ShieldOpacity = shieldOpacity.Value; s.ComfortRange = comfortRange.Value;
            Settings = s; BuildingModule.ApplyRangeSoon();
        }
        /// <summary>
        /// Revokes cheats and closes the UI while Instance is still set, clears the sync flags,
        /// removes this plugin's patches by id and clears Instance last.
        /// </summary>
        private void OnDestroy() { EquipmentModule.Shutdown(); RevokeAdmin(); CoreStorage.MaterialSelector.CloseCurrent(); SetVisible(false); Synced = Authorized = false; if (harmony != null) harmony.UnpatchAll(harmony.Id); Instance = null; }

        /// <summary>
        /// Opening the menu copies the server's movement values into the drafts and registers with
        /// CoreUiWindows along with a close callback. Closing it cancels any pending capture of the
        /// companion key.
        /// </summary>
        private void SetVisible(bool value)
        {
            if (visible == value) return;
            visible = value;
            if (value) { movementDirty = false; CopyMovement(); CoreUiWindows.Open(this, () => SetVisible(false)); }
            else { companionKeyListening = false; CoreUiWindows.CloseRegistration(this); }
        }
        private void CopyMovement() { draftBuilt = Settings.Built; draftDirt = Settings.Dirt; draftStone = Settings.Stone; }

        /// <summary>
        /// Keeps the cursor state in line after every Update has run.
        /// </summary>
        private void LateUpdate()
        {
            CoreUiWindows.MaintainCursor();
        }
        /// <summary>
        /// Map coordinates and the equipment GUI are drawn even when the menu is hidden. Everything
        /// after the early return draws only the open menu.
        /// </summary>
        private void OnGUI()
        {
            MapAdmin.DrawCoordinates();
            EquipmentModule.OnGUI();

            if (!visible || !Player.m_localPlayer) return;
            Event current = Event.current;
            // Escape closes only the topmost Core window and records the frame so other escape
            // handling can ignore the same press; a press Update already handled is not handled twice.
            if (current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape && CoreUiWindows.EscapeConsumedFrame != Time.frameCount)
            {
                // Records the frame of the closing Escape in the static field, where other code
                // can read it.
                menuClosedFrame = Time.frameCount;
                CoreUiWindows.CloseTop();
                current.Use();
                return;
            }
            if (current.type == EventType.KeyDown && current.keyCode == MenuKey.Value.MainKey && !CoreInput.IsDown(MenuKey.Value))
            {
                bool modifiersHeld = true;
                // The menu key closes the menu only when all of its modifiers are also held; a
                // press that Update already toggled this frame is not handled twice.
                foreach (KeyCode modifier in MenuKey.Value.Modifiers) modifiersHeld &= Input.GetKey(modifier);
                if (modifiersHeld) { SetVisible(false); current.Use(); return; }
            }
            // Any click clears keyboard focus, so a text field lets go of typing once the user
            // clicks elsewhere.
            if (current.type == EventType.MouseDown) GUI.FocusControl(null);

            // Only shrinks the window, never enlarges it. At 1280 by 720, the factors are 1.23 and
            // 0.973, so the scale is 0.973.
            float scale = Mathf.Min(1f, Mathf.Min(Screen.width / 1040f, Screen.height / 740f));
            Matrix4x4 previous = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Clamps in scaled units so the window stays on screen after a resize.
            window.x = Mathf.Clamp(window.x, 0f, Screen.width / scale - window.width); window.y = Mathf.Clamp(window.y, 0f, Screen.height / scale - window.height);
            window = GUI.Window(734203, window, DrawWindow, "");
            // Mouse and scroll events over the window are used up here, so later IMGUI handlers in
            // this frame do not receive them.
            if (window.Contains(Event.current.mousePosition) && (Event.current.isMouse || Event.current.type == EventType.ScrollWheel)) Event.current.Use();
            GUI.matrix = previous;
        }
        /// <summary>
        /// Lays out fixed rectangles for the 980-wide window. The storage, equipment and building
        /// tabs draw even before sync. The tame tab needs sync and handles its own enabled state.
        /// Movement, admin and resources need sync and are shown disabled to anyone who is not an
        /// admin.
        /// </summary>
        private void DrawWindow(int id)
        {
            EnsureMenuStyles();

            GUI.Label(new Rect(20, 10, 420, 32), "VALHEIM CORE", titleStyle);
            GUI.Label(new Rect(440, 16, 460, 25), CanAdmin ? "ADMIN / SERVEUR" : "Réglages réservés aux administrateurs");
            if (GUI.Button(new Rect(935, 12, 28, 28), "×")) SetVisible(false);

            GUI.Box(new Rect(15, 52, 195, 508), "");
            GUI.Box(new Rect(220, 52, 745, 508), "");
            GUILayout.BeginArea(new Rect(25, 64, 176, 484));
            tabsScroll = GUILayout.BeginScrollView(tabsScroll, false, true);
            for (int i = 0; i < chapters.Length; i++)
            {
                if (GUILayout.Button((tab == i ? "●  " : "") + chapters[i], GUILayout.Height(42))) { tab = i; optionsScroll = Vector2.zero; }
                GUILayout.Space(6);
            }
            GUILayout.EndScrollView(); GUILayout.EndArea();

            GUILayout.BeginArea(new Rect(237, 64, 712, 484));
            optionsScroll = GUILayout.BeginScrollView(optionsScroll, false, true);
            GUILayout.Label(chapters[tab], chapterStyle); GUILayout.Space(12);
            if (tab == 3) DrawStorage();
            else if (tab == 5) EquipmentModule.DrawSettings(CanAdmin, RequestSetting);
            else if (tab == 6) BuildingModule.DrawSettings(CanAdmin, RequestSetting);
            else if (!Ready) GUILayout.Label("En attente d'un serveur équipé de ValheimCore " + Version + ".");
            else if (tab == 4) DrawTame();
            else { bool oldEnabled = GUI.enabled; GUI.enabled = CanAdmin; if (tab == 0) DrawMovement(); else if (tab == 1) DrawAdmin(); else if (tab == 2) DrawResources(); GUI.enabled = oldEnabled; }
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            GUI.Label(new Rect(22, 573, 935, 38), status, statusStyle);
            // Only the top strip, above the tabs, drags the window.
            GUI.DragWindow(new Rect(0, 0, 925, 46));
        }

        /// <summary>
        /// Built once, on the first draw, because GUI.skin can only be used from inside OnGUI.
        /// </summary>
        private void EnsureMenuStyles()
        {
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            chapterStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
            statusStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
            sectionStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
        }

        /// <summary>
        /// While listening, the next non-modifier key becomes the shortcut, with every held
        /// modifier stored as its left variant, and Escape cancels. For example, Right Ctrl plus H
        /// is saved as H with LeftControl.
        /// </summary>
        private void DrawTame()
        {
            GUILayout.Label("COMPANION — CLIENT", sectionStyle); GUILayout.Space(5);
            if (GUILayout.Button(companionKeyListening ? "Appuyez sur la combinaison…" : "Roue Companion : " + CompanionWheelKey.Value, GUILayout.Height(30))) companionKeyListening = true;
            if (companionKeyListening && Event.current.type == EventType.KeyDown && Event.current.keyCode != KeyCode.None)
            {
                if (Event.current.keyCode == KeyCode.Escape) { companionKeyListening = false; Event.current.Use(); }
                else if (Event.current.keyCode != KeyCode.LeftShift && Event.current.keyCode != KeyCode.RightShift && Event.current.keyCode != KeyCode.LeftControl && Event.current.keyCode != KeyCode.RightControl && Event.current.keyCode != KeyCode.LeftAlt && Event.current.keyCode != KeyCode.RightAlt)
                {
                    List<KeyCode> modifiers = new List<KeyCode>();
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) modifiers.Add(KeyCode.LeftControl);
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) modifiers.Add(KeyCode.LeftShift);
                    if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) modifiers.Add(KeyCode.LeftAlt);
                    CompanionWheelKey.Value = new KeyboardShortcut(Event.current.keyCode, modifiers.ToArray());
                    companionKeyListening = false;
                    Event.current.Use();
                }
            }
            ClientRange("Détection en Follow", CompanionFollowRange);
            ClientRange("Défense en Stay", CompanionStayRange);
            ClientRange("Patrouille de balise", CompanionBeaconRange);

            GUILayout.Space(18); GUILayout.Label("TAME — ADMIN / SERVEUR", sectionStyle);
            // The server section is disabled for anyone who is not an admin and keeps any outer
            // disabled state, and the old value is restored at the end.
            bool old = GUI.enabled; GUI.enabled = old && CanAdmin;
            GUILayout.Label("−100 = arrêté · 0 = Vanilla · +100 = instantané");
            GUILayout.Space(12);
            ServerRate("Taming Speed", "tamingspeed", Settings.TamingSpeed);
            ServerRate("Birth Speed", "birthspeed", Settings.BirthSpeed);
            ServerRate("Growth Speed", "growthspeed", Settings.GrowthSpeed);
            ServerPercent("Star Chance", "starchance", Settings.StarChance);
            GUILayout.Label("Les naissances restent limitées à 2 étoiles maximum.");
            GUI.enabled = old;
        }
        /// <summary>
        /// Rounds to whole metres and writes the config entry only when the rounded value differs.
        /// </summary>
        private static void ClientRange(string label, ConfigEntry<float> entry)
        {
            GUILayout.Label(label + "   " + entry.Value.ToString("0") + " m");
            float value = Mathf.Round(GUILayout.HorizontalSlider(entry.Value, 1f, 100f));
            if (!Mathf.Approximately(value, entry.Value)) entry.Value = value;
            GUILayout.Space(7);
        }
        /// <summary>
        /// The suffix for 35 is "+35 %", for -100 "Arrêté" and for 0 "Vanilla". A request goes out
        /// only when the rounded slider value differs, so each step of a drag sends one request.
        /// </summary>
        private void ServerRate(string label, string key, float value)
        { string suffix = value == 0f ? "Vanilla" : value <= -100f ? "Arrêté" : value >= 100f ? "Instantané" : value.ToString("+0;-0") + " %"; GUILayout.Label(label + "   " + suffix); float f = Mathf.Round(GUILayout.HorizontalSlider(value, -100f, 100f)); if (f != value) RequestSetting(key, f); GUILayout.Space(10); }
        /// <summary>
        /// Works like ServerRate over 0 to 100, with no special labels.
        /// </summary>
        private void ServerPercent(string label, string key, float value)
        { GUILayout.Label(label + "   " + value.ToString("0") + " %"); float f = Mathf.Round(GUILayout.HorizontalSlider(value, 0f, 100f)); if (f != value) RequestSetting(key, f); GUILayout.Space(10); }

        /// <summary>
        /// Until the admin edits a slider, the drafts follow Settings on each frame. Apply sends
        /// all three keys, and the reset button changes only the drafts and marks them as
        /// unapplied.
        /// </summary>
        private void DrawMovement()
        {
            GUILayout.Label("Vitesse de marche et de course. Sneak inchangé.");
            GUILayout.Label("0 % = vitesse normale · −100 % = arrêt · +100 % = vitesse ×2");
            GUILayout.Space(15);
            if (!movementDirty) CopyMovement();
            Slider("Builded surfaces", ref draftBuilt); Slider("Dirtpath", ref draftDirt); Slider("Stonepath", ref draftStone);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Appliquer les mouvements", GUILayout.Height(32))) { RequestSetting("built", draftBuilt); RequestSetting("dirt", draftDirt); RequestSetting("stone", draftStone); movementDirty = false; }
            if (GUILayout.Button("Remettre à 0 %", GUILayout.Height(32))) { draftBuilt = draftDirt = draftStone = 0f; movementDirty = true; }
            GUILayout.EndHorizontal();
            GUILayout.Space(12); GUILayout.Label("Les valeurs validées s'appliquent à tous les joueurs du serveur.");
        }
        /// <summary>
        /// The format shows +25, -25 and 0. Any change marks the drafts as unapplied.
        /// </summary>
        private void Slider(string label, ref float value)
        {
            GUILayout.Label(label + "   " + value.ToString("+0;-0;0") + " %");
            float f = Mathf.Round(GUILayout.HorizontalSlider(value, -100f, 100f));
            if (f != value) { value = f; movementDirty = true; }
            GUILayout.Space(18);
        }

        /// <summary>
        /// Each toggle sends its new state as 1 or 0 through RequestSetting. The capacity slider
        /// covers 1 to 1000 in whole steps.
        /// </summary>
        private void DrawResources()
        {
            GUILayout.Label("Quand le combustible arrive à 0, Core remet 1 unité.");
            GUILayout.Label("Les réserves restantes sont consommées normalement.");
            GUILayout.Space(18);
            ResourceToggle("Lights — toutes les lumières consommant du combustible", "lights", Settings.Lights);
            ResourceToggle("Four à charbon — bois", "kiln", Settings.Kiln);
            ResourceToggle("Furnace — charbon", "furnace", Settings.Furnace);
            ResourceToggle("High furnace — charbon", "highfurnace", Settings.HighFurnace);
            ResourceToggle("Raffinerie d'Eitr — sève", "eitrrefinery", Settings.EitrRefinery);
            ResourceToggle("Fours de cuisine — combustible", "cookingovens", Settings.CookingOvens);
            ResourceToggle("Générateur de bouclier — combustible", "shieldgenerator", Settings.ShieldGenerator);
            GUILayout.Space(16);
            GUILayout.Label("Capacité des processeurs   " + Settings.ProcessorCapacity);
            int capacity = (int)Mathf.Round(GUILayout.HorizontalSlider(Settings.ProcessorCapacity, 1f, 1000f));
            if (capacity != Settings.ProcessorCapacity) RequestSetting("processorcapacity", capacity);
            GUILayout.Label("Fourneaux, haut fourneaux, raffinerie d'Eitr et autres processeurs. Les grills et fours de cuisine sont exclus.");
            GUILayout.Space(16);
            GUILayout.Label("Les minerais ne sont jamais renouvelés. Le four à charbon vide reçoit du bois ordinaire.");
        }
        private void ResourceToggle(string label, string key, bool value)
        {
            bool checkedValue = GUILayout.Toggle(value, label, GUILayout.Height(35));
            if (checkedValue != value) RequestSetting(key, checkedValue ? 1 : 0);
        }

        /// <summary>
        /// Every player sees the client section. The range slider is locked when a received server
        /// policy synchronizes the range. The admin section needs CanAdmin.
        /// </summary>
        private void DrawStorage()
        {
            GUILayout.Label("CLIENT", sectionStyle);
            GUILayout.Space(5);
            GUILayout.Label("QuickStack Range   " + CoreStorage.StoragePolicy.QuickStackRange.ToString("0") + " m");
            bool clientOwnsRange = !CoreStorage.StoragePolicy.Received || !CoreStorage.StoragePolicy.QuickStackRangeSync;
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && clientOwnsRange;
            float range = Mathf.Round(GUILayout.HorizontalSlider(CoreStorage.StoragePolicy.ClientQuickStackRange.Value, 0f, 150f));
            if (range != CoreStorage.StoragePolicy.ClientQuickStackRange.Value) CoreStorage.StoragePolicy.ClientQuickStackRange.Value = range;
            GUI.enabled = oldEnabled;
            if (!clientOwnsRange) GUILayout.Label("Portée imposée par le serveur : " + CoreStorage.StoragePolicy.ServerQuickStackRange.ToString("0") + " m");
            bool enabled = GUILayout.Toggle(CoreStorage.StoragePolicy.ClientQuickStackEnabled.Value, "QuickStack Enabled", GUILayout.Height(30));
            if (enabled != CoreStorage.StoragePolicy.ClientQuickStackEnabled.Value) CoreStorage.StoragePolicy.ClientQuickStackEnabled.Value = enabled;
            GUILayout.Space(8); GUILayout.Label(CoreStorage.StoragePolicy.ClientQuickStackKey.Value.ToString() + " while inventory is open = Quick Stack\n" + CoreInventory.InventoryModule.SlotLockKey.Value.ToString() + " while inventory is open = Lock / Unlock slot");

            if (!CanAdmin) return;
            GUILayout.Space(22);
            GUILayout.Label("ADMIN / SERVEUR", sectionStyle);
            ServerToggle("Synchronize QuickStack Range", "storagesync", CoreStorage.StoragePolicy.QuickStackRangeSync);
            ServerRange("Server QuickStack Range", "serverquickrange", CoreStorage.StoragePolicy.ServerQuickStackRange, 150f, CoreStorage.StoragePolicy.QuickStackRangeSync);
            ServerToggle("Craft From Containers", "craftcontainers", CoreStorage.StoragePolicy.CraftFromContainers);
            ServerRange("Craft Range", "craftrange", CoreStorage.StoragePolicy.CraftRange, 200f, CoreStorage.StoragePolicy.CraftFromContainers);
            ServerToggle("Build From Containers", "buildcontainers", CoreStorage.StoragePolicy.BuildFromContainers);
            ServerRange("Build Range", "buildrange", CoreStorage.StoragePolicy.BuildRange, 200f, CoreStorage.StoragePolicy.BuildFromContainers);
        }
        /// <summary>
        /// Sends the new state as 1 or 0, and only when it changed.
        /// </summary>
        private void ServerToggle(string label, string key, bool value)
        {
            bool checkedValue = GUILayout.Toggle(value, label, GUILayout.Height(30));
            if (checkedValue != value) RequestSetting(key, checkedValue ? 1 : 0);
        }
        /// <summary>
        /// When the linked toggle is off, the slider is disabled and no request is sent.
        /// </summary>
        private void ServerRange(string label, string key, float value, float maximum, bool active)
        {
            GUILayout.Label(label + "   " + value.ToString("0") + " m");
            bool oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && active;
            float range = Mathf.Round(GUILayout.HorizontalSlider(value, 0f, maximum)); GUI.enabled = oldEnabled;
            if (active && range != value) RequestSetting(key, range);
            GUILayout.Space(8);
        }

        /// <summary>
        /// The buttons show the local player's current state and route through RequestCommand. The
        /// time slider reads 0.75 as "18.0 h" and sends "tod 0.750" in invariant culture, so a
        /// comma-decimal locale still produces a number the server can parse.
        /// </summary>
        private void DrawAdmin()
        {
            GUILayout.Label("Devcommands et debugmode activés à la connexion de l'administrateur.");
            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            CommandButton("God : " + (Player.m_localPlayer.InGodMode() ? "ON" : "OFF"), "god");
            CommandButton("Fly : " + (Player.m_localPlayer.IsDebugFlying() ? "ON" : "OFF"), "fly");
            CommandButton("No cost : " + (Player.m_localPlayer.NoCostCheat() ? "ON" : "OFF"), "nocost");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            CommandButton("Ghost : " + (Player.m_localPlayer.InGhostMode() ? "ON" : "OFF"), "ghost");
            CommandButton("Soigner", "heal");
            CommandButton("Position", "pos");
            GUILayout.EndHorizontal();
            GUILayout.Space(18);
            GUILayout.Label("Heure du serveur : " + (timeOfDay * 24f).ToString("00.0") + " h");
            timeOfDay = GUILayout.HorizontalSlider(timeOfDay, 0f, 1f);
            GUILayout.BeginHorizontal(); CommandButton("Fixer l'heure", "tod " + timeOfDay.ToString("0.000", CultureInfo.InvariantCulture)); CommandButton("Cycle naturel", "tod -1"); GUILayout.EndHorizontal();
            GUILayout.Space(18);
            GUILayout.Label("Événements");
            List<string> events = AvailableEvents();
            if (selectedEvent.Length == 0 && events.Count > 0) selectedEvent = events[0];
            if (GUILayout.Button(selectedEvent.Length == 0 ? "Aucun événement disponible" : selectedEvent, GUILayout.Height(30))) eventDropdown = !eventDropdown;
            if (eventDropdown) foreach (string name in events) if (GUILayout.Button(name)) { selectedEvent = name; eventDropdown = false; }
            // Both event buttons stay disabled until an event is selected.
            GUI.enabled = GUI.enabled && selectedEvent.Length != 0;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Lancer événement", GUILayout.Height(30))) RequestCommand("event " + selectedEvent);
            if (GUILayout.Button("Arrêter événement", GUILayout.Height(30))) RequestCommand("stopevent");
            GUILayout.EndHorizontal();
            // Returns to CanAdmin, the state DrawWindow set before it called this method.
            GUI.enabled = CanAdmin;
            GUILayout.Space(18);
            GUILayout.Label("Map Teleport Shortcut");
            if (GUILayout.Button(MapAdmin.Listening ? "Appuyez sur la combinaison…" : MapAdmin.FormatShortcut(), GUILayout.Height(30)))
                MapAdmin.BeginCapture();
            bool showCoords = GUILayout.Toggle(MapAdmin.ShowCoordinates.Value, "Show Map Coordinates", GUILayout.Height(30));
            if (showCoords != MapAdmin.ShowCoordinates.Value)
                MapAdmin.ShowCoordinates.Value = showCoords;
            GUILayout.Space(18);
            CommandButton("Sauvegarder le monde", "save");
            GUILayout.Space(18);
            GUILayout.Label("Joueurs — nom ou identifiant");
            // The length limits are 80 and 256; the 256 matches ValidCommandText.
            playerTarget = GUILayout.TextField(playerTarget, 80);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Kick")) RequestCommand("kick " + playerTarget.Trim());
            if (GUILayout.Button("Ban")) RequestCommand("ban " + playerTarget.Trim());
            if (GUILayout.Button("Unban")) RequestCommand("unban " + playerTarget.Trim());
            GUILayout.EndHorizontal();
            GUILayout.Space(18);
            GUILayout.Label("Commande admin");
            commandText = GUILayout.TextField(commandText, 256);
            if (GUILayout.Button("Exécuter", GUILayout.Height(30))) RequestCommand(commandText);
            GUILayout.Label("god · fly · nocost · ghost · heal · debugmode · pos · goto · spawn\nsave · kick · ban · unban · banned · players · tod · event · stopevent");
        }
        /// <summary>
        /// Collects the enabled events that have a name, drops duplicate names and sorts them
        /// ignoring case. It returns an empty list when there is no event system.
        /// </summary>
        private static List<string> AvailableEvents()
        {
            List<string> names = new List<string>();
            if (!RandEventSystem.instance) return names;
            foreach (RandomEvent randomEvent in RandEventSystem.instance.m_events)
                if (randomEvent != null && randomEvent.m_enabled && !string.IsNullOrEmpty(randomEvent.m_name) && !names.Contains(randomEvent.m_name)) names.Add(randomEvent.m_name);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
        private void CommandButton(string label, string command) { if (GUILayout.Button(label, GUILayout.Height(30))) RequestCommand(command); }
        /// <summary>
        /// These verbs run on the requesting machine's own console. Matching ignores case, so "GOD"
        /// counts too.
        /// </summary>
        internal static readonly HashSet<string> LocalCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "god", "fly", "nocost", "ghost", "heal", "debugmode", "pos", "goto", "spawn" };
        /// <summary>
        /// These verbs run on the server, either directly on a host or through the Action RPC.
        /// </summary>
        private static readonly HashSet<string> ServerCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "save", "kick", "ban", "unban", "banned", "players", "tod", "event", "stopevent" };
        /// <summary>
        /// Holds the frame number of the last Escape close in OnGUI, and -1 before any close.
        /// </summary>
        internal static int menuClosedFrame = -1;
    }
}
