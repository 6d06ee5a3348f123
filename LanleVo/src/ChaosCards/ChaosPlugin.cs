/*
 * Adds five Chaos cards to the game's obstacle catalog and runs their effects in networked races.
 * Each frame, Update registers the cards if needed, keeps one NetworkManager attached, and checks
 * peers against a SHA-256 fingerprint of the catalog. On the host it also drives race start and
 * end, a clock that rerolls handling profiles, gravity and surfaces, and match cleanup in menu or
 * lobby. The host alone changes effect state and pushes all of it as a JSON "state" snapshot to
 * acknowledged clients. A client applies a snapshot only if its session matches and its sequence
 * is not older. Internal members expose hooks for card selection, surface capture, stat
 * application and gravity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using Game;
using HarmonyLib;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using LanleVo.ChaosSystems;
using CyvoLio.Expanded;
using CyvoLio.ExtendedCore;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using World;

namespace LanleVo.ChaosCards;

/// <summary>
/// Harmony patches from ExpandedPatches target this type in Awake; most fields below are host-owned
/// state that Snapshot mirrors to clients.
/// </summary>
public sealed class ChaosPlugin : ExpandedModule
{
    /// <summary>
    /// Set in Awake and cleared at the end of OnDestroy.
    /// </summary>
    public static ChaosPlugin Instance;
    /// <summary>
    /// Named-message channel registered on each attached NetworkManager; host and clients must both
    /// use it for packets to arrive.
    /// </summary>
    private const string Channel = "lanlevo.chaoscards.v2";
    /// <summary>
    /// Position in this array is the card index and ChaosKind value. CardIndex returns it, and
    /// EnsureCards refuses to register if any of these ids is already in the catalog.
    /// </summary>
    internal static readonly string[] Ids =
    {
        "a6b35269-8db5-4d12-bae3-8703613e0101", "a6b35269-8db5-4d12-bae3-8703613e0102",
        "a6b35269-8db5-4d12-bae3-8703613e0103", "a6b35269-8db5-4d12-bae3-8703613e0104",
        "a6b35269-8db5-4d12-bae3-8703613e0105"
    };
    /// <summary>
    /// Parallel to Ids; Names[kind] names the card and appears in status and log text.
    /// </summary>
    private static readonly string[] Names = { "CHAOS ENGINES", "CHAOS STATS", "CHAOS GRAVITY", "CHAOS SURFACES", "ALL CHAOS SURFACES" };
    /// <summary>
    /// Parallel to Ids; served through Text for the card's fresh LocalizedString description.
    /// </summary>
    private static readonly string[] Descriptions =
    {
        "Every player gets random acceleration, reverse speed, top speed and steering speed every 10 seconds. NEXT RACE ONLY.",
        "Players exchange their handling profiles every 10 seconds for the REST OF THE MATCH. Automatically swaps Chaos Engine profiles whenever that card is chosen. Identical profiles produce no handling change.",
        "Everyone's gravity strength shuffles every 10 seconds. NEXT RACE ONLY.",
        "Choose a track section and make it's surface shuffle for the REST OF THE MATCH. Ordinary terrain cards can override this unless permanent randomisation is enabled.",
        "Non-tarmac track tiles change shuffle for the REST OF THE MATCH. Tarmac is ignored. Ordinary terrain cards override chaos unless permanent randomisation is enabled."
    };
    /// <summary>
    /// Keyed by ChaosKind cast from indices 0 to 4; Count == 5 means registration finished.
    /// </summary>
    private readonly Dictionary<ChaosKind, ObstacleDescription> cards = new();
    /// <summary>
    /// Keyed by reference identity, because the LocalizedString instances are created here and only
    /// these exact objects should resolve.
    /// </summary>
    private readonly Dictionary<LocalizedString, string> texts = new(new ReferenceComparer());
    /// <summary>
    /// Cloned descriptions and thumbnails, destroyed in OnDestroy.
    /// </summary>
    private readonly List<UnityEngine.Object> assets = new();
    /// <summary>
    /// Next-race card kinds; BeginRace reads and clears it.
    /// </summary>
    private readonly HashSet<ChaosKind> pending = new();
    /// <summary>
    /// Player indices that have already queued a card this round; a failed Add rejects a second
    /// pick from the same player.
    /// </summary>
    private readonly HashSet<int> selectors = new();
    /// <summary>
    /// Per-player handling multipliers keyed by player index; ApplyStats reads them and snapshots
    /// carry them to clients.
    /// </summary>
    private readonly Dictionary<int, Profile> profiles = new();
    /// <summary>
    /// Each player's car speed, reverse speed, max speed and rotation speed captured at race start,
    /// in that order.
    /// </summary>
    private readonly Dictionary<int, float[]> baseline = new();
    /// <summary>
    /// Captured tile mapped to the surface ClearMatch restores: the surface at capture, or a later
    /// ordinary terrain surface.
    /// </summary>
    private readonly Dictionary<LevelTileObject, Surface> tiles = new();
    private readonly Dictionary<Obstacle, Surface> obstacles = new();
    /// <summary>
    /// Tarmac tiles found by global discovery; they stay out of chaos until the match is cleared.
    /// </summary>
    private readonly HashSet<LevelTileObject> protectedTiles = new();
    private readonly HashSet<Obstacle> protectedObstacles = new();
    /// <summary>
    /// Client ids whose hello matched the host catalog; only these receive snapshots and count for
    /// AllReady.
    /// </summary>
    private readonly HashSet<ulong> ready = new();
    private readonly ChaosClock clock = new();
    private readonly ChaosMatchRules matchRules = new();
    private readonly ChaosSurfacePolicy<LevelTileObject> tilePolicy = new();
    private readonly ChaosSurfacePolicy<Obstacle> obstaclePolicy = new();
    private readonly System.Random random = new();
    /// <summary>
    /// Patch sizes received from the host; on clients they stand in for the config entries.
    /// </summary>
    private int remotePatchMin = 8, remotePatchMax = 12;
    /// <summary>
    /// Cached patch grouping for global surfaces, rebuilt only when patchSignature no longer
    /// matches.
    /// </summary>
    private List<List<LevelTileObject>> surfacePatches = new();
    /// <summary>
    /// True while this class swaps surfaces itself, so OrdinaryTerrain does not treat those swaps
    /// as ordinary terrain cards.
    /// </summary>
    internal bool ChaosSurfaceMutation;
    private bool remotePermanentSurfaces, surfacePrepared, remoteSwapSelected;
    private string remoteSurfaceTiming;
    private NetworkManager network;
    private ObstacleManager catalogOwner;
    private Harmony harmony;
    private ConfigEntry<string> forced, tarmacName, surfaceTiming;
    private ConfigEntry<bool> showHud, permanentSurfaces;
    private ConfigEntry<int> patchMin, patchMax;
    private string patchSignature;
    private string session, status = "Chaos Shuffle: initializing", catalog;
    private bool acknowledged, activeStats, activeSwap, activeGravity;
    private bool allSurfaces;
    internal bool CapturingSelection;
    private bool catalogUnavailable;
    private bool wasRacing, roundStopped;
    /// <summary>
    /// nextHello spaces client hellos 2 seconds apart; displayDeadline is the HUD countdown target.
    /// </summary>
    private float nextHello, displayDeadline, gravityFactor = 1f;
    /// <summary>
    /// sequence rises on each Broadcast, and clients drop older packets. effectRevision rises when
    /// a shuffle changes something, and notifiedRevision ensures each revision is announced once.
    /// </summary>
    private int sequence, receivedSequence = -1, effectRevision, notifiedRevision, surfaceChanges;
    private string surfacePoolSignature;
    /// <summary>
    /// True only for a listening server, so every host-only path depends on an attached network.
    /// </summary>
    private bool Host => network && network.IsListening && network.IsServer;
    private bool Racing => GameManager.instance && GameManager.instance.networkVariables != null && GameManager.instance.networkVariables.state.Value == GameManager.GameState.Racing;
    internal bool IsHost => Host;
    /// <summary>
    /// Host reads its config; clients use the clamped values from the last snapshot.
    /// </summary>
    internal int PatchMinimum => Host ? patchMin.Value : remotePatchMin;
    internal int PatchMaximum => Host ? patchMax.Value : remotePatchMax;
    /// <summary>
    /// Moves one bound while keeping min ≤ max ≤ 64 and min ≥ 1. With min 8 and max 12, a maximum
    /// delta of -5 clamps 7 up to 8, and a minimum delta of +10 clamps 18 down to 12.
    /// </summary>
    internal void SetPatchSize(bool maximum, int delta)
    {
        if (!Host) return;
        if (maximum) patchMax.Value = Mathf.Clamp(patchMax.Value + delta, patchMin.Value, 64);
        else patchMin.Value = Mathf.Clamp(patchMin.Value + delta, 1, patchMax.Value);
        // Null forces ShuffleSurfaces to rebuild patches on its next run.
        patchSignature = null;
        // Saves, pushes the new sizes to clients in a snapshot, and redraws the lobby settings.
        Config.Save(); Broadcast(); ChaosLobbySettings.Refresh();
    }
    /// <summary>
    /// Restores the 8 and 12 defaults used in Awake; host only, like the other setters.
    /// </summary>
    internal void ResetPatchSizes()
    {
        if (!Host) return;
        patchMin.Value = 8;
        patchMax.Value = 12;
        patchSignature = null;
        Config.Save(); Broadcast(); ChaosLobbySettings.Refresh();
    }
    /// <summary>
    /// Host reads its config; clients use the flag from the last snapshot.
    /// </summary>
    internal bool PermanentChaos => Host ? permanentSurfaces.Value : remotePermanentSurfaces;
    internal void SetPermanentChaos(bool value)
    {
        if (!Host) return;
        permanentSurfaces.Value = value;
        Config.Save(); Broadcast(); ChaosLobbySettings.Refresh();
        Logger.LogInfo("Permanent surface randomisation: " + (value ? "On" : "Off"));
    }
    /// <summary>
    /// Effects apply only after this instance has seen a race begin, while the game is Racing, and
    /// on a client only once the host has accepted its catalog.
    /// </summary>
    internal bool EffectsActive => wasRacing && Racing && (Host || acknowledged);
    /// <summary>
    /// Compares by reference and uses the identity hash, so two equal-looking LocalizedStrings stay
    /// separate keys.
    /// </summary>
    private sealed class ReferenceComparer : IEqualityComparer<LocalizedString>
    {
        public bool Equals(LocalizedString x, LocalizedString y) => ReferenceEquals(x, y);
        public int GetHashCode(LocalizedString value) => RuntimeHelpers.GetHashCode(value);
    }
    /// <summary>
    /// Binds config, applies patches and publishes Instance; cards and network wait for Update.
    /// </summary>
    private void Awake()
    {
        Initialize("lanlevo.chaoscards");
        Instance = this;
        forced = Config.Bind("Testing", "ForceDraft", "Off", "Off, Stats, Swap, Gravity, Surface, AllSurfaces or All. F8 cycles offers for the next draft.");
        tarmacName = Config.Bind("Surfaces", "TarmacAssetName", "", "Optional exact surface asset name. Empty recognizes names containing tarmac or asphalt. Global surface chaos is held until tarmac is identified.");
        surfaceTiming = Config.Bind("Surfaces", "ShuffleTiming", "BetweenRounds", "BetweenRounds changes surfaces once before each race. InRace changes every 10 seconds (experimental), without native scene refresh that resets finish/start lines. Host setting is synchronized.");
        permanentSurfaces = Config.Bind("Surfaces", "PermanentRandomisation", false, "Host lobby option. Off: ordinary terrain cards stop chaos on the sections they change. On: chaos keeps randomising those sections. Explicitly placing Chaos Surface always re-enables a section.");
        patchMin = Config.Bind("Surfaces", "PatchMinimumTiles", 8, new ConfigDescription("Target minimum connected tiles per global surface patch; small islands can be smaller.", new AcceptableValueRange<int>(1, 64)));
        patchMax = Config.Bind("Surfaces", "PatchMaximumTiles", 12, new ConfigDescription("Maximum tiles per global surface patch.", new AcceptableValueRange<int>(1, 64)));
        // Repairs a saved pair where max is below min by raising max to min.
        if (patchMax.Value < patchMin.Value) patchMax.Value = patchMin.Value;
        showHud = Config.Bind("Display", "ShowInfoPanel", false, "Show chaos countdown and announcements. F9 toggles. Hidden by default.");
        harmony = new Harmony("lanlevo.chaoscards");
        ExpandedPatches.Apply(harmony, typeof(ChaosPlugin));
        Logger.LogInfo("Chaos Shuffle Cards 0.3.6 loaded.");
    }
    /// <summary>
    /// Runs every frame and is idempotent. It returns at once while the five cards are still in the
    /// same manager's list, and otherwise clones templates and appends new cards.
    /// </summary>
    internal void EnsureCards()
    {
        ObstacleManager manager = ObstacleManager.instance;
        if (!manager || manager.allowedObstacleDescriptions == null || manager.allowedObstacleDescriptions.Length == 0) return;
        // Fast path: same manager, five cards, all still present in its allowed list.
        if (catalogOwner == manager && cards.Count == 5 && cards.Values.All(x => manager.allowedObstacleDescriptions.Contains(x))) return;
        // A chaos id already in the catalog without passing the fast path means another copy or a
        // partial one, so registration stops.
        if (manager.allowedObstacleDescriptions.Any(x => x && Ids.Contains(x.id.ToString())))
        { status = "Chaos catalog conflict: duplicate or partial installation"; return; }
        // Templates: the first modifier with a prefab, and the first description whose prefab has
        // an ObstacleSurfaceSwap.
        ObstacleDescription fallback = manager.allowedObstacleDescriptions.FirstOrDefault(x => x && x.type == ObstacleType.Modifier && x.prefab), surference = manager.allowedObstacleDescriptions.FirstOrDefault(x => x && x.prefab && x.prefab.GetComponent<ObstacleSurfaceSwap>());
        if (!fallback || !surference) { status = "Waiting for native modifier and terrain templates"; return; }
        cards.Clear(); texts.Clear();
        for (int i = 0; i < 5; i++)
        {
            // Card 3 clones the terrain template so it keeps surface-swap placement; the others
            // clone the modifier template. Card 4 is made rare and the rest common.
            ObstacleDescription card = UnityEngine.Object.Instantiate(i == 3 ? surference : fallback);
            card.name = Names[i]; card.id = Ids[i]; card.maxQuantity = -1; card.rarity = i == 4 ? ObstacleDescription.ObstacleRarity.Rare : ObstacleDescription.ObstacleRarity.Common;
            card.generationContexts = Array.Empty<Obstacles.ObstacleGenerationContexts.ObstacleDescriptionGenerationContext>();
            card.allowedAffixes = Array.Empty<Obstacles.ObstacleAffixes.ObstacleAffixDescription>();
            // New LocalizedString objects are mapped to plain text in texts, which Text serves by
            // reference.
            card.displayName = new LocalizedString(); card.description = new LocalizedString(); texts[card.displayName] = Names[i]; texts[card.description] = Descriptions[i];
            // ChaosArtwork.Load receives a fallback that builds the procedural Thumbnail for this
            // index.
            card.thumbnail = ChaosArtwork.Load(i, Info.Location, () => Thumbnail(i), message => Logger.LogWarning(message));
            assets.Add(card); assets.Add(card.thumbnail); cards[(ChaosKind)i] = card;
        }
        // Appended in ChaosKind order, so the catalog and its fingerprint list the cards in a
        // fixed order.
        manager.allowedObstacleDescriptions = manager.allowedObstacleDescriptions.Concat(cards.OrderBy(x => x.Key).Select(x => x.Value)).ToArray();
        // The catalog fingerprint is recomputed now that the card ids are part of the list.
        catalogOwner = manager; catalog = CatalogHash(); status = "Chaos cards ready"; Logger.LogInfo("Registered five Chaos cards, including both persistent terrain variants.");
    }
    /// <summary>
    /// Draws a 128×128 fallback image: two diagonal bands and two small wedges in the card's accent
    /// colour on a dark background. kind indexes the five colours.
    /// </summary>
    private static Texture2D Thumbnail(int kind)
    {
        Texture2D t = new(128, 128, TextureFormat.RGBA32, false); Color[] pixels = new Color[128 * 128]; Color accent = new[] { new Color(0.7f, 0.3f, 1f), new Color(1f, 0.35f, 0.65f), new Color(0.2f, 0.7f, 1f), new Color(0.2f, 1f, 0.6f), new Color(1f, 0.65f, 0.15f) }[kind];
        for (int x = 0; x < 128; x++) for (int y = 0; y < 128; y++)
        {
            // Band centres move half a pixel per row. At y = 40 the first centres on x = 48 (28 +
            // 20), the second on x = 80 (100 - 20), each 9 pixels wide.
            bool arrows = y > 16 && y < 108 && (Math.Abs(x - 28 - y / 2) < 5 || Math.Abs(x - 100 - (-y) / 2) < 5);
            // Wedges widen with y: at y = 100 the half-width is (100 - 94) / 2 = 3.
            bool shuffle = y > 96 && y < 113 && (Math.Abs(x - 79) < (y - 94) / 2 || Math.Abs(x - 49) < (y - 94) / 2);
            pixels[x * 128 + y] = arrows || shuffle ? accent : new Color(.045f, .035f, .08f);
        }
        t.SetPixels(pixels); t.Apply(); return t;
    }
    /// <summary>
    /// True only for the LocalizedString objects created in EnsureCards.
    /// </summary>
    internal bool Text(LocalizedString value, out string result) { result = null; return value != null && texts.TryGetValue(value, out result); }
    /// <summary>
    /// Returns -1 for null or any non-chaos description.
    /// </summary>
    internal static int CardIndex(ObstacleDescription description) => description ? Array.IndexOf(Ids, description.id.ToString()) : -1;
    /// <summary>
    /// Builds the compatibility fingerprint. While the allowed list is missing, it passes null ids
    /// and the previous fingerprint to ChaosCompatibility.CatalogFingerprint and logs only on the
    /// first missing frame.
    /// </summary>
    private string CatalogHash()
    {
        ObstacleManager manager = ObstacleManager.instance;
        ObstacleDescription[] allowed = manager ? manager.allowedObstacleDescriptions : null;
        bool temporarilyUnavailable = allowed == null || allowed.Length == 0;
        if (temporarilyUnavailable && !catalogUnavailable && !string.IsNullOrEmpty(catalog))
            Logger.LogInfo("Chaos Shuffle compatibility: retaining the last valid catalog during a scene transition.");
        catalogUnavailable = temporarilyUnavailable;
        string[] ids = temporarilyUnavailable ? null : allowed.Select(x => x ? x.id.ToString() : "null").ToArray();
        return ChaosCompatibility.CatalogFingerprint(catalog, ids, values =>
        {
            // The hashed text covers a version tag, the tarmac setting and every catalog id in
            // order, so peers that differ in any of these get different fingerprints.
            string text = "Chaos/0.3.6|" + tarmacName.Value + "|" + string.Join("|", values);
            using System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create();
            return BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)));
        });
    }
    /// <summary>
    /// Order matters: cards and network are settled before the fingerprint is compared, and the
    /// host race logic runs last.
    /// </summary>
    private void Update()
    {
        EnsureCards(); AttachNetwork();
        if (Keyboard.current != null)
        {
            // F9 toggles the HUD on every peer and persists it.
            if (Keyboard.current.f9Key.wasPressedThisFrame) { showHud.Value = !showHud.Value; Config.Save(); }
            if (Keyboard.current.f8Key.wasPressedThisFrame && Host)
            {
                // F8 steps through the choices on the host. An unknown saved value gives IndexOf
                // -1, so the next choice wraps to "Off".
                string[] forcedChoices = { "Off", "Stats", "Swap", "Gravity", "Surface", "AllSurfaces", "All" }; int forcedIndex = Array.IndexOf(forcedChoices, forced.Value);
                forced.Value = forcedChoices[(forcedIndex + 1) % forcedChoices.Length]; Config.Save(); status = "Next draft: " + forced.Value;
            }
        }
        if (network == null || !network.IsListening) return;
        string current = CatalogHash();
        // A changed fingerprint invalidates every handshake, so clients must hello again and the
        // host must accept them again.
        if (catalog != current) { catalog = current; ready.Clear(); acknowledged = false; }
        // Clients repeat hello every 2 seconds until a welcome arrives, but only after their own
        // five cards exist.
        if (!Host && !acknowledged && cards.Count == 5 && Time.unscaledTime >= nextHello) { nextHello = Time.unscaledTime + 2f; Send(NetworkManager.ServerClientId, new ChaosPacket { kind = "hello", catalog = catalog }); }
        // Runs on clients too, so local players finish their own chaos placements.
        CompleteModifierPlacements();
        if (!Host) return;
        if (GameManager.instance && GameManager.instance.networkVariables != null)
        {
            GameManager.GameState state = GameManager.instance.networkVariables.state.Value;
            // Rearms the end-of-round surface shuffle. surfacePrepared makes that shuffle run at
            // most once per RoundOver.
            if (state == GameManager.GameState.PlaceObstacles || state == GameManager.GameState.Starting) surfacePrepared = false;
            if (state == GameManager.GameState.RoundOver && !surfacePrepared)
            {
                surfacePrepared = true;
                // BetweenRounds timing: surfaces change once here, with a native scene refresh.
                if (!InRaceSurfaces)
                {
                    if (allSurfaces) DiscoverGlobalSections();
                    ShuffleSurfaces(true);
                    // Only actual swaps raise the revision, so clients see a notice only when
                    // something changed.
                    if (surfaceChanges > 0) effectRevision++;
                    Broadcast();
                }
            }
        }
        bool racing = Racing;
        // roundStopped stops a race from restarting after EndRace until the game leaves Racing.
        if (!racing) roundStopped = false;
        // Edge detection: the first Racing frame begins a race and the first non-Racing frame
        // after it ends the race.
        if (racing && !wasRacing && !roundStopped) BeginRace();
        if (!racing && wasRacing) EndRace();
        // Later shuffles come from the clock; BeginRace already ran the first.
        if (racing && wasRacing && clock.Tick(Time.time)) Shuffle();
        // Clears match state on returning to menu or lobby, only while something is left to clear,
        // so this does not rebroadcast every frame.
        if (GameManager.instance && GameManager.instance.networkVariables != null && (GameManager.instance.networkVariables.state.Value == GameManager.GameState.Menu || GameManager.instance.networkVariables.state.Value == GameManager.GameState.Lobby) && (pending.Count > 0 || matchRules.StatSwapSelected || allSurfaces || tiles.Count > 0 || obstacles.Count > 0)) ClearMatch();
    }

    /// <summary>
    /// Returns at once while the same manager is still listening. Otherwise it unhooks the old one,
    /// resets all match and handshake state, and hooks the new one if it is listening.
    /// </summary>
    private void AttachNetwork()
    {
        NetworkManager current = NetworkManager.Singleton;
        if (current == network && current && current.IsListening) return;
        if (network != null)
        {
            if (network.CustomMessagingManager != null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            network.OnClientConnectedCallback -= Connected; network.OnClientDisconnectCallback -= Disconnected;
        }
        wasRacing = false;
        roundStopped = false;
        // Handling is recomputed before profiles and effect flags are cleared.
        RestoreStats();
        pending.Clear(); selectors.Clear(); tiles.Clear(); surfacePatches.Clear(); patchSignature = null; obstacles.Clear(); protectedTiles.Clear(); protectedObstacles.Clear(); allSurfaces = false; clock.End(); matchRules.ResetMatch(); tilePolicy.ResetMatch(); obstaclePolicy.ResetMatch(); remoteSwapSelected = false; surfacePrepared = false; profiles.Clear(); baseline.Clear(); activeStats = activeSwap = activeGravity = false; gravityFactor = 1f; ready.Clear(); acknowledged = false; receivedSequence = -1; sequence = 0; effectRevision = notifiedRevision = surfaceChanges = 0;
        network = null;
        if (current == null || !current.IsListening) return;
        // Only the host creates a session id; clients take theirs from the welcome packet.
        network = current; session = Host ? Guid.NewGuid().ToString("N") : null; catalog = CatalogHash();
        network.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        network.OnClientConnectedCallback += Connected; network.OnClientDisconnectCallback += Disconnected;
    }
    /// <summary>
    /// A client that reconnects must hello again before it counts as ready.
    /// </summary>
    private void Connected(ulong id) { if (Host) ready.Remove(id); }
    private void Disconnected(ulong id)
    {
        ready.Remove(id);
        // Losing our own connection puts local cars back to native handling.
        if (network && id == network.LocalClientId) { RestoreStats(); wasRacing = false; profiles.Clear(); acknowledged = false; }
    }
    /// <summary>
    /// Hello packets carry no session because the client has none until welcomed; every other
    /// packet is stamped with the current session.
    /// </summary>
    private void Send(ulong id, ChaosPacket packet)
    {
        if (network == null || !network.IsListening) return;
        if (packet.kind != "hello") packet.session = session;
        string json = JsonUtility.ToJson(packet); CyvoLio.ExtendedCore.CoreWire.Send(network, Channel, id, json);
    }
    /// <summary>
    /// Host accepts only hello from connected clients. Clients accept only server packets, and only
    /// after welcome with a matching session. Exceptions are logged by type name and the packet is
    /// dropped.
    /// </summary>
    private void Receive(ulong sender, FastBufferReader reader)
    {
        try
        {
            // Size caps are checked before parsing: the transport limit, then 30000 characters of
            // JSON.
            if (reader.Length > CyvoLio.ExtendedCore.CoreWire.MaxReceiveBytes) return;
            reader.ReadValueSafe(out string json, false); if (json == null || json.Length > 30000) return;
            ChaosPacket packet = JsonUtility.FromJson<ChaosPacket>(json); if (packet == null) return;
            if (Host)
            {
                if (packet.kind != "hello" || !network.ConnectedClients.ContainsKey(sender)) return;
                // A fingerprint mismatch, or a host without all five cards, removes the peer from
                // ready and sends denied.
                if (packet.catalog != catalog || cards.Count != 5)
                { Logger.LogWarning("Chaos Shuffle compatibility rejected: peer=" + sender + " received=" + packet.catalog + " expected=" + catalog + " catalogAvailable=" + (!catalogUnavailable) + " cardCount=" + cards.Count); ready.Remove(sender); Send(sender, new ChaosPacket { kind = "denied" }); return; }
                // Welcome carries the catalog, and an immediate snapshot brings the new client up
                // to date.
                ready.Add(sender); Send(sender, new ChaosPacket { kind = "welcome", catalog = catalog }); Send(sender, Snapshot()); return;
            }
            if (sender != NetworkManager.ServerClientId) return;
            // Welcome counts only if it matches our own fingerprint; receivedSequence is reset so
            // the next state packet is accepted.
            if (packet.kind == "welcome" && packet.catalog == catalog) { session = packet.session; acknowledged = true; receivedSequence = -1; return; }
            if (packet.kind == "denied") { acknowledged = false; status = "Chaos versions, surface settings or card catalogs differ"; return; }
            // Equal sequence numbers pass; only packets older than the last applied one are
            // dropped.
            if (!acknowledged || packet.session != session || packet.sequence < receivedSequence) return;
            if (packet.kind == "state") ApplySnapshot(packet);
        }
        catch (Exception e) { Logger.LogWarning("Rejected Chaos message: " + e.GetType().Name); }
    }
    /// <summary>
    /// The host itself is excluded; every other connected client must have passed the handshake.
    /// </summary>
    private bool AllReady() => Host && cards.Count == 5 && network.ConnectedClientsIds.All(x => x == network.LocalClientId || ready.Contains(x));
    /// <summary>
    /// Clients never block a start; the host refuses while any client lacks a matching catalog.
    /// </summary>
    internal bool CanStart()
    {
        EnsureCards(); AttachNetwork(); if (!Host) return true;
        if (AllReady()) return true;
        status = "Every player needs matching Chaos Cards before starting"; Logger.LogWarning(status); return false;
    }
    /// <summary>
    /// Full host state in one packet. remaining is the time to the next clock tick, floored at
    /// zero, and 0 when the clock is inactive.
    /// </summary>
    private ChaosPacket Snapshot() => new()
    {
        kind = "state", sequence = sequence, racing = wasRacing, stats = activeStats, swap = activeSwap,
        swapSelected = matchRules.StatSwapSelected, surfaceTiming = surfaceTiming.Value, permanentSurfaces = permanentSurfaces.Value,
        patchMin = patchMin.Value, patchMax = patchMax.Value, announcement = status, effectRevision = effectRevision, surfaceChanges = surfaceChanges,
        gravity = activeGravity, gravityFactor = gravityFactor, allSurfaces = allSurfaces,
        remaining = clock.Active ? (float)Math.Max(0d, clock.Next - Time.time) : 0f,
        selectors = selectors.ToArray(), profiles = profiles.Values.ToArray()
    };
    private void Broadcast()
    {
        // The host runs NotifyEffects on its own snapshot, so it sees the same announcements as
        // clients.
        sequence++; ChaosPacket packet = Snapshot(); displayDeadline = Time.time + packet.remaining; NotifyEffects(packet);
        foreach (ulong id in network.ConnectedClientsIds) if (id != network.LocalClientId && ready.Contains(id)) Send(id, packet);
    }
    /// <summary>
    /// Validates the whole packet first, then replaces client state. A rejected packet leaves
    /// receivedSequence unchanged.
    /// </summary>
    private void ApplySnapshot(ChaosPacket packet)
    {
        packet.profiles ??= Array.Empty<Profile>();
        // Gravity factor is checked with Profile.Finite against .2 and 1.9. There may be at most
        // 128 profiles, each must pass Valid, and below no two may name the same player.
        if (!Profile.Finite(packet.gravityFactor, .2f, 1.9f) || packet.profiles.Length > 128 || packet.profiles.Any(x => x == null || !x.Valid())) return;
        if (packet.profiles.Select(x => x.player).Distinct().Count() != packet.profiles.Length) return;
        // Restores handling when the host reports the race is over.
        if (!packet.racing && wasRacing) { wasRacing = false; RestoreStats(); }
        // Patch sizes are clamped the same way as on the host: min in 1–64 and max in min–64.
        receivedSequence = packet.sequence; wasRacing = packet.racing; activeStats = packet.stats; activeSwap = packet.swap; activeGravity = packet.gravity; gravityFactor = packet.gravityFactor; allSurfaces = packet.allSurfaces; remoteSwapSelected = packet.swapSelected; remoteSurfaceTiming = packet.surfaceTiming; remotePermanentSurfaces = packet.permanentSurfaces; remotePatchMin = Mathf.Clamp(packet.patchMin, 1, 64); remotePatchMax = Mathf.Clamp(packet.patchMax, remotePatchMin, 64);
        profiles.Clear(); foreach (Profile profile in packet.profiles) profiles[profile.player] = profile;
        selectors.Clear(); foreach (int id in packet.selectors ?? Array.Empty<int>()) selectors.Add(id);
        // Re-runs native ApplyModifiers on each car after the new profiles are stored.
        RestoreStats();
        // The countdown is capped at the 10-second shuffle interval.
        displayDeadline = Time.time + Mathf.Clamp(packet.remaining, 0f, 10f);
        status = packet.announcement ?? "Chaos queued / waiting for race";
        NotifyEffects(packet);
    }
    /// <summary>
    /// Announces each effect revision once, and only during Racing or RoundOver. The revision is
    /// marked seen before the state check, so a revision reached in another state is skipped, not
    /// delayed.
    /// </summary>
    private void NotifyEffects(ChaosPacket packet)
    {
        if (packet.effectRevision <= notifiedRevision) return;
        notifiedRevision = packet.effectRevision;
        GameManager manager = GameManager.instance;
        if (!manager || manager.networkVariables == null) return;
        GameManager.GameState state = manager.networkVariables.state.Value;
        if (state != GameManager.GameState.Racing && state != GameManager.GameState.RoundOver) return;
        List<string> lines = new();
        // For example, factor 0.85 shows "Gravity ×0.85 · Lighter".
        if (packet.racing && packet.gravity) lines.Add("Gravity ×" + packet.gravityFactor.ToString("0.00") + (packet.gravityFactor < 1f ? " · Lighter" : packet.gravityFactor > 1f ? " · Heavier" : " · Normal"));
        // Only players this peer owns get handling lines, taken from the packet's profile for
        // their index.
        if (packet.racing && (packet.stats || packet.swap)) foreach (PlayerData player in GameManager.Players.Where(p => p && p.IsOwner))
        {
            Profile p = (packet.profiles ?? Array.Empty<Profile>()).FirstOrDefault(candidate => candidate.player == player.playerIndex.Value);
            if (p == null) continue;
            string name = player.DisplayNameRaw ?? "Player " + (p.player + 1);
            // Names are cut to 24 characters; a missing name falls back to "Player" plus the
            // one-based index.
            if (name.Length > 24) name = name.Substring(0, 24);
            if (packet.swap)
            {
                PlayerData source = GameManager.Players.FirstOrDefault(candidate => candidate && candidate.playerIndex.Value == p.sourcePlayer);
                string sourceName = source ? source.DisplayNameRaw : "Player " + (p.sourcePlayer + 1);
                if (sourceName != null && sourceName.Length > 24) sourceName = sourceName.Substring(0, 24);
                lines.Add(name + " · Stats received from " + sourceName);
            }
            else lines.Add(name + " · Chaos Engines reshuffled");
            // When all four swapped factors are within .001 of 1, the message says handling is
            // unchanged, not the numbers.
            if (packet.swap && Math.Abs(p.acceleration - 1f) < .001f && Math.Abs(p.reverse - 1f) < .001f && Math.Abs(p.topSpeed - 1f) < .001f && Math.Abs(p.steering - 1f) < .001f)
                lines.Add("Handling unchanged · Received stats match your current handling");
            else lines.Add("Accel ×" + p.acceleration.ToString("0.00") + " · Top speed ×" + p.topSpeed.ToString("0.00") + " · Reverse ×" + p.reverse.ToString("0.00") + " · Steering ×" + p.steering.ToString("0.00"));
        }
        if (packet.surfaceChanges > 0) lines.Add("Chaos Surfaces · " + packet.surfaceChanges + " track surfaces reshuffled");
        if (lines.Count > 0) ChaosFeedback.NotifyLatest("shuffle", "CHAOS UPDATE\n" + string.Join("\n", lines));
    }
    /// <summary>
    /// Host only. Kinds 0–4 except 3 are accepted, one per player per round through selectors. Kind
    /// 4 turns on global surfaces, kind 1 arms Stat Swap for the match, and kinds 0 and 2 wait in
    /// pending for the next race.
    /// </summary>
    internal void Queue(PlayerData player, int kind)
    {
        if (!Host || !player || kind < 0 || kind > 4 || kind == 3 || !selectors.Add(player.playerIndex.Value)) return;
        if (kind == 4) allSurfaces = true;
        else if (kind == 1) matchRules.SelectStatSwap();
        else pending.Add((ChaosKind)kind);
        status = Names[kind] + " selected"; Broadcast();
    }
    /// <summary>
    /// Turns next-race picks into active effects, clears the picks, and records each car's current
    /// stats as the baseline before the first shuffle.
    /// </summary>
    private void BeginRace()
    {
        activeStats = pending.Contains(ChaosKind.Stats); activeSwap = matchRules.StatSwapSelected; matchRules.BeginRace(); activeGravity = pending.Contains(ChaosKind.Gravity); pending.Clear(); selectors.Clear(); wasRacing = true; gravityFactor = 1f; profiles.Clear(); baseline.Clear();
        foreach (PlayerData player in GameManager.Players)
            if (player && player.controller)
            {
                SphereCarController car = player.controller;
                baseline[player.playerIndex.Value] = new[] { car.speed, car.reverseSpeed, car.maxSpeed, car.rotationSpeed };
            }
        clock.Begin(Time.time); Shuffle();
    }
    /// <summary>
    /// Ends effects locally, sets roundStopped and, on the host, broadcasts racing = false so
    /// clients restore handling.
    /// </summary>
    internal void EndRace()
    {
        wasRacing = false; roundStopped = true; RestoreStats(); activeStats = activeSwap = activeGravity = false; gravityFactor = 1f; profiles.Clear(); baseline.Clear(); clock.End(); selectors.Clear(); matchRules.EndRace();
        if (Host) Broadcast();
    }
    /// <summary>
    /// Calls the car's private ApplyModifiers through reflection for every car with a controller
    /// and effects.
    /// </summary>
    private void RestoreStats()
    {
        if (!GameManager.instance || GameManager.Players == null) return;
        foreach (PlayerData player in GameManager.Players)
            if (player && player.controller && player.controller.effects)
                AccessTools.Method(typeof(SphereCarController), "ApplyModifiers").Invoke(player.controller, null);
    }
    /// <summary>
    /// One chaos tick: new engine profiles, then a stat exchange, gravity, and in-race surfaces. It
    /// then recomputes handling and broadcasts.
    /// </summary>
    private void Shuffle()
    {
        surfaceChanges = 0;
        PlayerData[] players = GameManager.Players.Where(x => x && x.controller).OrderBy(x => x.playerIndex.Value).ToArray();
        // Engines gives every player a fresh roll, replacing all profiles.
        if (activeStats) { profiles.Clear(); foreach (PlayerData player in players) profiles[player.playerIndex.Value] = Profile.Roll(player.playerIndex.Value, random); }
        // Stat Swap needs at least two players. Each recipient takes the donor's current effective
        // stats, rebuilt from the donor's baseline times its present profile.
        if (activeSwap && players.Length > 1)
        {
            int[] source = ChaosShuffle.Permutation(players.Length, random);
            float[][] rolled = new float[players.Length][];
            for (int i = 0; i < players.Length; i++)
            {
                int id = players[i].playerIndex.Value;
                // A player who joined after race start gets a baseline taken now.
                if (!baseline.TryGetValue(id, out float[] basis)) { SphereCarController car = players[i].controller; basis = new[] { car.speed, car.reverseSpeed, car.maxSpeed, car.rotationSpeed }; baseline[id] = basis; }
                // A player without a profile uses a default-constructed Profile as the multiplier.
                if (!profiles.TryGetValue(id, out Profile beforeSwap)) beforeSwap = new Profile();
                rolled[i] = new[] { basis[0] * beforeSwap.acceleration, basis[1] * beforeSwap.reverse, basis[2] * beforeSwap.topSpeed, basis[3] * beforeSwap.steering };
            }

            Dictionary<int, Profile> exchanged = new();
            for (int recipient = 0; recipient < players.Length; recipient++)
            {
                int id = players[recipient].playerIndex.Value;
                // source[recipient] picks the donor slot from a permutation, so each rolled stat
                // set goes to exactly one recipient.
                float[] basis = baseline[id], receivedStats = rolled[source[recipient]];
                exchanged[id] = new Profile
                {
                    player = id,
                    sourcePlayer = players[source[recipient]].playerIndex.Value,
                    acceleration = Ratio(receivedStats[0], basis[0], .45f, 2.2f),
                    reverse = Ratio(receivedStats[1], basis[1], .65f, 1.7f),
                    topSpeed = Ratio(receivedStats[2], basis[2], .55f, 1.9f),
                    steering = Ratio(receivedStats[3], basis[3], .55f, 1.8f)
                };
            }
            // Exchanged profiles replace all others, including any Engines roll from this tick.
            profiles.Clear(); foreach (KeyValuePair<int, Profile> entry in exchanged) profiles[entry.Key] = entry.Value;
        }
        if (activeGravity) gravityFactor = ChaosShuffle.Gravity(random, gravityFactor);
        status = "CHAOS SHUFFLED! Gravity ×" + gravityFactor.ToString("0.00");
        // Logs every pairing with one-based player numbers. The status notes when every factor
        // stays within .001 of 1.
        if (activeSwap) { bool materialChange = profiles.Values.Any(p => Math.Abs(p.acceleration - 1f) > .001f || Math.Abs(p.reverse - 1f) > .001f || Math.Abs(p.topSpeed - 1f) > .001f || Math.Abs(p.steering - 1f) > .001f); status += materialChange ? " · Stats exchanged" : " · Stat Swap armed: cars currently have identical stats"; Logger.LogInfo("Chaos Stat Swap: " + string.Join(", ", profiles.Values.Select(p => "P" + (p.player + 1) + " receives P" + (p.sourcePlayer + 1)))); }
        // InRace timing changes surfaces each tick without a scene refresh.
        if (InRaceSurfaces) { if (allSurfaces) DiscoverGlobalSections(); ShuffleSurfaces(false); }
        if (activeStats || activeSwap || activeGravity || surfaceChanges > 0) effectRevision++;
        RestoreStats();
        Broadcast();
    }
    /// <summary>
    /// Converts an absolute stat into a multiplier of the recipient's baseline, clamped. Basis 10
    /// and value 15 give 1.5; value 30 gives 3, clamped to max 2.2. A basis near zero gives 1.
    /// </summary>
    private static float Ratio(float value, float basis, float min, float max) => Mathf.Clamp(Math.Abs(basis) < .0001f ? 1f : value / basis, min, max);
    /// <summary>
    /// Multiplies the four fields in place. It must run on freshly computed native values, since a
    /// second run on the same values compounds the factors.
    /// </summary>
    internal void ApplyStats(SphereCarController car)
    {
        // Nothing applies outside active effects, for players under ModifierImmunity suppression,
        // or for players without a profile.
        if (!EffectsActive || !car || !car.player || ModifierImmunity.IsSuppressed(car.player.playerIndex.Value)) return;
        if (!profiles.TryGetValue(car.player.playerIndex.Value, out Profile p)) return;
        car.speed *= p.acceleration; car.reverseSpeed *= p.reverse; car.maxSpeed *= p.topSpeed; car.rotationSpeed *= p.steering;
    }
    /// <summary>
    /// 1 whenever effects are inactive or gravity chaos is off.
    /// </summary>
    internal float GravityFactor => EffectsActive && activeGravity ? gravityFactor : 1f;
    /// <summary>
    /// Case-insensitive; any other value means surfaces change between rounds.
    /// </summary>
    private bool InRaceSurfaces => string.Equals(surfaceTiming.Value, "InRace", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Reads SurfaceManager's private surfaces array; an empty array stands for a missing manager
    /// or field.
    /// </summary>
    private static Surface[] NativeSurfaces()
    {
        SurfaceManager manager = SurfaceManager.instance; if (!manager) return Array.Empty<Surface>();
        return (AccessTools.Field(typeof(SurfaceManager), "surfaces").GetValue(manager) as Surface[]) ?? Array.Empty<Surface>();
    }
    /// <summary>
    /// Finds the tarmac surface in three ways. A configured name must match exactly, ignoring case,
    /// with no fallback. Next, the surface a fixed catalog terrain card swaps to. Last, the first
    /// surface whose name contains tarmac or asphalt.
    /// </summary>
    private Surface Tarmac()
    {
        Surface[] all = NativeSurfaces(); if (all == null) return null;
        if (!string.IsNullOrWhiteSpace(tarmacName.Value)) return all.FirstOrDefault(x => x && string.Equals(x.name, tarmacName.Value, StringComparison.OrdinalIgnoreCase));
        ObstacleDescription tarmac = ObstacleManager.instance.allowedObstacleDescriptions.FirstOrDefault(x => x && x.id == "0022e483-7348-4ed8-9a70-b7e0761f713c");
        ObstacleSurfaceSwap swap = tarmac && tarmac.prefab ? tarmac.prefab.GetComponent<ObstacleSurfaceSwap>() : null;
        return swap && swap.surfaceToSwapTo ? swap.surfaceToSwapTo : all.FirstOrDefault(x => x && (x.name.IndexOf("tarmac", StringComparison.OrdinalIgnoreCase) >= 0 || x.name.IndexOf("asphalt", StringComparison.OrdinalIgnoreCase) >= 0));
    }
    /// <summary>
    /// Adds tiles from loaded scenes and placed obstacles to global chaos. Nothing happens until
    /// tarmac is known.
    /// </summary>
    private void DiscoverGlobalSections()
    {
        Surface tarmac = Tarmac();
        if (!tarmac)
        {
            status = "Global surface chaos paused: tarmac asset unidentified";
            Logger.LogWarning(status + ". Available surfaces: " + string.Join(", ", (NativeSurfaces() ?? Array.Empty<Surface>()).Where(x => x).Select(x => x.name)));
            return;
        }
        foreach (LevelTileObject tile in Resources.FindObjectsOfTypeAll<LevelTileObject>().Where(x => x && x.gameObject.scene.IsValid() && x.gameObject.scene.isLoaded))
        {
            SurfaceInfo info = TileInfo(tile);
            // Each tile is checked once per match. Tarmac tiles go to protectedTiles and others
            // record their surface; the tile policy may exclude tiles changed by ordinary cards.
            if (info && info.surface && !tiles.ContainsKey(tile)
                && !protectedTiles.Contains(tile) && tilePolicy.Allows(tile, permanentSurfaces.Value))
            {
                if (info.surface == tarmac) protectedTiles.Add(tile);
                else tiles[tile] = info.surface;
            }
        }
        // Obstacles follow the same rules, minus those still being placed or not
        // surface-swappable.
        foreach (Obstacle obstacle in UnityEngine.Object.FindObjectsOfType<Obstacle>())
            if (obstaclePolicy.Allows(obstacle, permanentSurfaces.Value)
                && obstacle && !obstacle.IsCurrentlyBeingPlaced && obstacle.canBeSurfaceSwapped
                && obstacle.CurrentSurface && !obstacles.ContainsKey(obstacle) && !protectedObstacles.Contains(obstacle))
            {
                if (obstacle.CurrentSurface == tarmac) protectedObstacles.Add(obstacle);
                else obstacles[obstacle] = obstacle.CurrentSurface;
            }
    }
    /// <summary>
    /// Prefers the tile's own SurfaceInfo, else the first in its children, inactive ones included.
    /// </summary>
    private static SurfaceInfo TileInfo(LevelTileObject tile) => tile ? (tile.SurfaceInfo ? tile.SurfaceInfo : tile.GetComponentInChildren<SurfaceInfo>(true)) : null;
    /// <summary>
    /// Chaos Surface placement: marks each tile in the policy, then keeps its pre-chaos surface
    /// only the first time it is captured.
    /// </summary>
    internal void Capture(List<LevelTileObject> chosen)
    {
        if (!Host) return;
        foreach (LevelTileObject tile in chosen)
        {
            tilePolicy.ChaosCard(tile);
            SurfaceInfo info = TileInfo(tile);
            if (info && info.surface && !tiles.ContainsKey(tile)) tiles[tile] = info.surface;
        }
        Logger.LogInfo("Chaos Surface captured " + chosen.Count + " track tiles; total=" + tiles.Count);
    }
    /// <summary>
    /// The obstacle version of Capture, with the same first-capture rule and a surface-swappable
    /// check.
    /// </summary>
    internal void Capture(List<Obstacle> chosen)
    {
        if (!Host) return;
        foreach (Obstacle obstacle in chosen)
        {
            obstaclePolicy.ChaosCard(obstacle);
            if (obstacle && obstacle.canBeSurfaceSwapped && obstacle.CurrentSurface && !obstacles.ContainsKey(obstacle)) obstacles[obstacle] = obstacle.CurrentSurface;
        }
    }
    /// <summary>
    /// Records an ordinary terrain card on a tile. Calls during our own mutation or selection
    /// capture are ignored. A captured tile's restore target becomes the new surface.
    /// </summary>
    internal void OrdinaryTerrain(LevelTileObject tile, Surface surface)
    {
        if (!Host || ChaosSurfaceMutation || CapturingSelection || !tile || !surface) return;
        tilePolicy.OrdinaryCard(tile);
        if (tiles.ContainsKey(tile)) tiles[tile] = surface;
    }
    /// <summary>
    /// Obstacle counterpart; same guards, and only already-captured obstacles get a new restore
    /// target.
    /// </summary>
    internal void OrdinaryTerrain(Obstacle obstacle, Surface surface)
    {
        if (!Host || ChaosSurfaceMutation || CapturingSelection || !obstacle || !surface) return;
        obstaclePolicy.OrdinaryCard(obstacle);
        if (obstacles.ContainsKey(obstacle)) obstacles[obstacle] = surface;
    }
    /// <summary>
    /// Picks a weighted random surface different from current, or null when no other surface
    /// exists. The pool is de-duplicated and logged again only when its names change.
    /// </summary>
    private Surface NextSurface(Surface current)
    {
        Surface[] all = NativeSurfaces();
        Surface[] unique = all.Where(x => x).Distinct().ToArray();
        string signature = string.Join("|", unique.Select(x => x.name));
        if (signature != surfacePoolSignature)
        {
            surfacePoolSignature = signature;
            bool invisibleRoad = unique.Any(x => x.name == "EvenMoreCards_Invisible");
            Logger.LogInfo("Chaos surface pool: " + string.Join(", ", unique.Select(x => x.name + " (weight " + SurfaceWeight(x) + ")")) + ". EvenMoreCards invisible road: " + (invisibleRoad ? "detected and included" : "not registered"));
        }
        Surface[] choices = unique.Where(x => x != current).ToArray(); if (choices.Length == 0) return null;
        int[] weights = choices.Select(SurfaceWeight).ToArray();
        // random.Next(sum) draws a value in [0, sum), which ChaosSurfaceWeights.Pick maps to an
        // index into choices.
        return choices[ChaosSurfaceWeights.Pick(weights, random.Next(weights.Sum()))];
    }
    private static int SurfaceWeight(Surface surface) => ChaosSurfaceWeights.Weight(surface.name, surface.iconText, surface.effects != null && surface.effects.material ? surface.effects.material.name : null);
    /// <summary>
    /// Swaps every live captured tile and obstacle to a new surface and stores the count in
    /// surfaceChanges. The mutation flag is cleared in finally, even if a swap throws.
    /// </summary>
    private void ShuffleSurfaces(bool refreshScene)
    {
        int changes = 0; ChaosSurfaceMutation = true;
        try
        {
            // Drops tiles whose objects were destroyed.
            foreach (LevelTileObject stale in tiles.Keys.Where(x => !x).ToArray()) tiles.Remove(stale);
            // Ordering by tile id gives patch building and swapping a repeatable tile order.
            List<LevelTileObject> liveTiles = tiles.Keys.Where(x => x && tilePolicy.Allows(x, permanentSurfaces.Value) && TileInfo(x)).OrderBy(x => x.id.ToString()).ToList();
            if (allSurfaces)
            {
                // The signature combines patch sizes and the live tile set, so patches are rebuilt
                // only when either changes.
                string signature = patchMin.Value + ":" + patchMax.Value + "|" + string.Join("|", liveTiles.Select(x => x.GetInstanceID().ToString()).ToArray());
                if (signature != patchSignature) { surfacePatches = ChaosSurfacePatches.Build(liveTiles, patchMin.Value, patchMax.Value, random); patchSignature = signature; }
                foreach (List<LevelTileObject> patch in surfacePatches)
                {
                    // Each patch moves as one: the first live tile's surface is the one avoided,
                    // and the whole patch gets the same replacement.
                    LevelTileObject basis = patch.FirstOrDefault(x => x && TileInfo(x));
                    Surface replacement = basis ? NextSurface(TileInfo(basis).surface) : null;
                    if (!replacement) continue;
                    Game.Levels.LevelManager.SwapSurface(patch, replacement, refreshScene);
                    // Counts tiles, not patches, so the change figure reflects tiles reshuffled.
                    changes += patch.Count;
                }
            }
            else
                foreach (LevelTileObject tile in liveTiles)
                {
                    SurfaceInfo info = TileInfo(tile); if (!info) continue;
                    Surface replacement = NextSurface(info.surface);
                    if (replacement) { Game.Levels.LevelManager.SwapSurface(new List<LevelTileObject> { tile }, replacement, refreshScene); changes++; }
                }
            foreach (Obstacle obstacle in obstacles.Keys.ToArray())
            {
                // Destroyed obstacles are dropped; obstacles the policy currently excludes stay
                // captured but unchanged.
                if (!obstacle || obstacle.Destroyed) { obstacles.Remove(obstacle); continue; }
                if (!obstaclePolicy.Allows(obstacle, permanentSurfaces.Value)) continue;
                Surface replacement = NextSurface(obstacle.CurrentSurface);
                if (replacement) { ObstacleManager.SwapSurface(obstacle, replacement); changes++; }
            }
        }
        finally { ChaosSurfaceMutation = false; }
        surfaceChanges = changes;
        // Status and log are updated only when surface chaos has any targets.
        if (allSurfaces || tiles.Count > 0 || obstacles.Count > 0) { status += " · Surface swaps requested: " + changes; Logger.LogInfo("Chaos surfaces: " + changes + " changes requested; " + tiles.Count + " track tiles, " + obstacles.Count + " obstacles. Timing=" + surfaceTiming.Value); }
    }
    /// <summary>
    /// Ends any race, then on the host puts every captured tile and obstacle back on its recorded
    /// surface and empties all match state.
    /// </summary>
    internal void ClearMatch()
    {
        // Host is read before EndRace so the host-only restore follows the same decision as the
        // final broadcast.
        bool host = Host; EndRace();
        if (host)
        {
            ChaosSurfaceMutation = true;
            try
            {
                foreach (KeyValuePair<LevelTileObject, Surface> tile in tiles.ToArray()) if (tile.Key && tile.Value) Game.Levels.LevelManager.SwapSurface(new List<LevelTileObject> { tile.Key }, tile.Value, false);
                foreach (KeyValuePair<Obstacle, Surface> obstacle in obstacles.ToArray()) if (obstacle.Key && obstacle.Value && !obstacle.Key.Destroyed) ObstacleManager.SwapSurface(obstacle.Key, obstacle.Value);
            }
            finally { ChaosSurfaceMutation = false; }
        }
        pending.Clear(); matchRules.ResetMatch(); tilePolicy.ResetMatch(); obstaclePolicy.ResetMatch(); remoteSwapSelected = false; surfacePrepared = false; tiles.Clear(); surfacePatches.Clear(); patchSignature = null; obstacles.Clear(); protectedTiles.Clear(); protectedObstacles.Clear(); allSurfaces = false; selectors.Clear(); if (host) Broadcast();
    }
    /// <summary>
    /// Host testing aid: writes chaos cards into the first draft slots, in the draft array and its
    /// network index list. Skipped until every client is ready.
    /// </summary>
    internal void ForceDraft(GameManager manager)
    {
        if (!AllReady() || forced.Value == "Off") return;
        var drafts = AccessTools.Field(typeof(GameManager), "_obstaclesToSelect").GetValue(manager) as System.ValueTuple<int, ObstacleDescription>[];
        var affixes = AccessTools.Field(typeof(GameManager), "_obstacleAffixDescriptions").GetValue(manager) as System.ValueTuple<int, ObstacleAffixDescription>[];
        if (drafts == null) return;
        List<ChaosKind> values = new();
        // "All" fills slots with all five cards in kind order, limited by the draft length; other
        // values must parse as a ChaosKind.
        if (forced.Value == "All") values.AddRange(cards.Keys.OrderBy(x => x));
        else if (Enum.TryParse(forced.Value, true, out ChaosKind kind)) values.Add(kind);
        for (int i = 0; i < values.Count && i < drafts.Length; i++)
        {
            ObstacleDescription description = cards[values[i]]; int index = ObstacleManager.GetIndexFromDescription(description, false);
            drafts[i] = new System.ValueTuple<int, ObstacleDescription>(index, description);
            manager.networkVariables.obstaclesToSelectIndices[i] = index;
            // When the affix array exists and a None affix is available, the slot's affix becomes
            // None at index 0.
            if (affixes != null && i < affixes.Length && ObstacleAffixManager.None)
            {
                affixes[i] = new System.ValueTuple<int, ObstacleAffixDescription>(0, ObstacleAffixManager.None);
                manager.networkVariables.obstaclesModifiersIndices[i] = 0;
            }
        }
    }
    /// <summary>
    /// Maps each selecting player's draft slot through the catalog to a chaos card index. When
    /// ChaosPlacement allows completion without a placed object, the host queues the card and an
    /// owning peer marks its placement done.
    /// </summary>
    private void CompleteModifierPlacements()
    {
        GameManager manager = GameManager.instance;
        if (network == null || !network.IsListening || !manager || manager.networkVariables == null || manager.networkVariables.state.Value != GameManager.GameState.PlaceObstacles || GameManager.Players == null) return;
        NetworkList<int> drafts = manager.networkVariables.obstaclesToSelectIndices;
        foreach (PlayerData player in GameManager.Players)
        {
            if (!player || !player.selectedObstacle.Value) continue;
            int slot = player.selectedObstacleIndex.Value;
            int cardIndex = -1;
            if (drafts != null && slot >= 0 && slot < drafts.Count)
            {
                int nativeIndex = drafts[slot]; var catalog = ObstacleManager.instance ? ObstacleManager.instance.allowedObstacleDescriptions : null;
                if (catalog != null && nativeIndex >= 0 && nativeIndex < catalog.Length) cardIndex = CardIndex(catalog[nativeIndex]);
            }
            if (ChaosPlacement.CompleteWithoutObject(cardIndex, true, true, true))
            {
                // The selectors check keeps repeated calls from queuing the same player again.
                if (Host && !selectors.Contains(player.playerIndex.Value)) Queue(player, cardIndex);
                if (player.IsOwner && !player.placedObstacle.Value)
                {
                    player.placedObstacle.Value = true;
                    Logger.LogInfo("Completed local Chaos modifier placement: player=" + player.playerIndex.Value + ", draftSlot=" + slot + ", card=" + Names[cardIndex]);
                }
            }
        }
    }
    /// <summary>
    /// Runs placement completion again after other Update code, along with the lobby settings
    /// refresh.
    /// </summary>
    private void LateUpdate()
    {
        ChaosLobbySettings.Refresh();
        CompleteModifierPlacements();
    }
    /// <summary>
    /// HUD text uses host config or the last snapshot. It shows a whole-second countdown while
    /// effects are active, otherwise the key hints.
    /// </summary>
    private void OnGUI()
    {
        if (showHud.Value) GUI.Box(new Rect(12, 12, 650, 116), "CHAOS SHUFFLE\n" + status + "\nStat Swap: " + ((Host ? matchRules.StatSwapSelected : remoteSwapSelected) ? "ON for rest of match" : "not selected") + " · Surfaces: " + (Host ? surfaceTiming.Value : remoteSurfaceTiming) + "\n" + (EffectsActive ? "Next chaos in " + Mathf.CeilToInt(Mathf.Max(0, displayDeadline - Time.time)) + "s" : "F8: force draft · F9: hide"));
    }
    /// <summary>
    /// Unhooks messaging, restores native handling, removes the patches and this instance's cards
    /// from the catalog, and destroys the cloned assets.
    /// </summary>
    private void OnDestroy()
    {
        if (network)
        {
            if (network.CustomMessagingManager != null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            network.OnClientConnectedCallback -= Connected; network.OnClientDisconnectCallback -= Disconnected;
        }
        wasRacing = false;
        RestoreStats();
        harmony?.UnpatchSelf(); if (catalogOwner && catalogOwner.allowedObstacleDescriptions != null) catalogOwner.allowedObstacleDescriptions = catalogOwner.allowedObstacleDescriptions.Where(x => !cards.Values.Contains(x)).ToArray();
        foreach (UnityEngine.Object item in assets) if (item) UnityEngine.Object.Destroy(item); Instance = null;
    }
}
