/*
 * Adds two tank modifier cards, plus the weapon cards built by WeaponSuite, to the game's draft
 * catalog, and runs a host-authoritative tank mode over one named Netcode message. Clients first
 * exchange a catalog fingerprint with the host through hello and welcome packets. After that they
 * send card, aim, horn-shot and dash-mine requests, which the host checks against session, epoch,
 * peer catalog and player ownership. The host simulates cannon shells in FixedUpdate and publishes
 * results through Emit, which applies each packet locally through HandleServer before relaying it
 * to accepted peers. TankRules holds the round epoch, modes, ammo and cooldown shared by both
 * sides, and snapshots keep clients aligned with the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using CameraUtils;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using CyvoLio.Expanded;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;

namespace LanleVo.TankCards
{
    /// <summary>
    /// Unity runs this component's frame callbacks after components with lower execution order
    /// values, so its Update and LateUpdate see the state other scripts set earlier in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public sealed class TankPlugin : CyvoLio.Expanded.ExpandedModule
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        public static TankPlugin Instance;
        /// <summary>
        /// These card ids feed HandlesCard, the duplicate check in EnsureCards and the thumbnail
        /// slot choice in CloneCard; they must match on every peer.
        /// </summary>
        internal const string PersonalId = "d97cf2a0-3191-4d9a-8c54-516723d6f791";
        internal const string WarfareId = "d97cf2a0-3191-4d9a-8c54-516723d6f792";
        internal const string NativeMineId = "c68ee67e-4213-4716-8133-1d69dbb29eb1";
        /// <summary>
        /// Name of the named message; the handler registered in AttachNetwork and every Send use
        /// it, so both ends must use the same value.
        /// </summary>
        private const string Message = "lanlevo.tankcards.foundation.v1";

        /// <summary>
        /// The NetworkManager whose message handler and connect/disconnect callbacks are currently
        /// registered; AttachNetwork replaces it and unhooks the old one.
        /// </summary>
        private NetworkManager network;
        /// <summary>
        /// session is a random id made by the host on each attach and adopted by clients from
        /// welcome; catalog is the fingerprint from CatalogHash that peers must match.
        /// </summary>
        private string session, catalog;
        /// <summary>
        /// Throttle times: a client resends hello every 2 seconds until acknowledged, and local aim
        /// is streamed every 0.1 seconds.
        /// </summary>
        private float helloTime, aimTime;
        /// <summary>
        /// acknowledged becomes true on a client once a welcome with a matching catalog arrives,
        /// and is cleared on denial, catalog change or reattach; hud is toggled by F7.
        /// </summary>
        private bool acknowledged, hud, roundStopped;
        /// <summary>
        /// Host-side shell id counter, reset to zero when a round begins; it becomes the Projectile
        /// id and the id used in projectile, position and explode packets.
        /// </summary>
        private int sequence;
        private Harmony harmony;
        private ConfigEntry<bool> prototype;
        private ConfigEntry<string> forcedDraft;
        private ConfigEntry<bool> nativeAssets;
        private ConfigEntry<float> turretYaw;
        private ConfigEntry<float> shotCooldown;
        private ConfigEntry<int> ammoLimit;
        private float syncedTurretYaw;
        /// <summary>
        /// Local counter shared by shotrequest and dashmine packets, so their ids keep rising
        /// across both kinds; the host drops any id not above the last it accepted for that player.
        /// </summary>
        private int shotRequestSequence;
        private NativeAssets native;
        internal WeaponSuite Suite;
        /// <summary>
        /// Next unscaled time at which a client may resend its pending card requests; advanced by
        /// 0.25 seconds per retry.
        /// </summary>
        private float cardRetry;
        private CannonAudio cannonAudio;
        private string audioDirectory;

        /// <summary>
        /// The cloned cards and the ObstacleManager they were appended to; EnsureCards compares
        /// against catalogOwner to notice a new manager after a scene change.
        /// </summary>
        internal ObstacleDescription personalCard, warfareCard;
        private ObstacleManager catalogOwner;
        /// <summary>
        /// Each card owns distinct LocalizedString objects so CustomText can recognise them by
        /// reference identity.
        /// </summary>
        private LocalizedString personalName, personalText, warfareName, warfareText;
        /// <summary>
        /// Tracks whether the last CatalogHash saw an empty catalog, so the retention message is
        /// logged once per transition rather than every frame.
        /// </summary>
        private bool catalogUnavailable;

        private readonly TankRules rules = new TankRules();
        /// <summary>
        /// Player indices that already received a card in this draft; blocks a second grant and is
        /// sent in snapshots so clients stop retrying requests.
        /// </summary>
        private readonly HashSet<int> selectors = new HashSet<int>();
        /// <summary>
        /// Client id to the catalog fingerprint accepted in its hello; Emit and AllPeersReady only
        /// count peers whose entry equals the current catalog.
        /// </summary>
        private readonly Dictionary<ulong, string> peers = new Dictionary<ulong, string>();
        /// <summary>
        /// Latest clamped aim per player index; set by the host from aim requests and by clients
        /// from aim packets, and replayed to peers when they join.
        /// </summary>
        private readonly Dictionary<int, Vector3> aims = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, TankVisual> tanks = new Dictionary<int, TankVisual>();
        /// <summary>
        /// Shell objects keyed by shell id, present on every machine; destroyed entries are pruned
        /// in Update.
        /// </summary>
        private readonly Dictionary<int, GameObject> weapons = new Dictionary<int, GameObject>();
        /// <summary>
        /// Shells simulated by the host only; clients just see the objects in weapons.
        /// </summary>
        private readonly List<Projectile> projectiles = new List<Projectile>();
        private readonly List<Flash> flashes = new List<Flash>();
        /// <summary>
        /// Time each player's last accepted shot was seen locally; used for reload displays, while
        /// the host's TryFire enforces the real cooldown.
        /// </summary>
        private readonly Dictionary<int, float> localCooldown = new Dictionary<int, float>();
        private string status = "Tank cards: waiting for game";
        /// <summary>
        /// Player indices whose horn is currently down, so repeated press events from a held key
        /// fire once.
        /// </summary>
        private readonly HashSet<int> hornHeld = new HashSet<int>();
        private readonly Dictionary<int, int> lastShotRequest = new Dictionary<int, int>();
        /// <summary>
        /// Client-side card picks waiting for host confirmation, keyed by player index.
        /// </summary>
        private readonly Dictionary<int, string> waitingCards = new Dictionary<int, string>();
        /// <summary>
        /// Shell ids whose firing sound already played, so a repeated projectile packet does not
        /// play it twice.
        /// </summary>
        private readonly HashSet<int> playedShots = new HashSet<int>();
        /// <summary>
        /// Cloned cards and their thumbnails, destroyed in OnDestroy.
        /// </summary>
        private readonly List<UnityEngine.Object> ownedAssets = new List<UnityEngine.Object>();

        /// <summary>
        /// Only true while the manager is listening as server, so a stopped or missing manager
        /// reads as not host.
        /// </summary>
        private bool Host => network && network.IsListening && network.IsServer;
        private bool Racing => GameManager.instance && GameManager.instance.networkVariables != null &&
            GameManager.instance.networkVariables.state.Value == GameManager.GameState.Racing;
        internal bool IsHost => Host;
        internal int Epoch => rules.Epoch;
        internal bool ActiveRound => rules.RoundActive;
        /// <summary>
        /// Warfare makes every player a tank; otherwise at least one active player is required.
        /// </summary>
        internal bool HasTanks => rules.RoundActive && (rules.Warfare || rules.ActivePlayers().Length > 0);
        /// <summary>
        /// Sets the HUD status line and writes the same text to the log.
        /// </summary>
        internal void Note(string text)
        {
            status = text;
            Logger.LogInfo(text);
        }

        /// <summary>
        /// Forwards a native obstacle spawn to both the native asset handler and the weapon suite;
        /// either may be null, so each is checked.
        /// </summary>
        internal void NativeSpawn(Obstacle mine)
        {
            if (native != null) native.OnSpawn(mine);
            if (Suite != null) Suite.OnSpawn(mine);
        }
        internal void NativeDestroyed(Obstacle mine) { if (native != null) native.OnDestroyed(mine); }
        internal void NativeResetFinished() { if (native != null) native.FinishReset(); if (Suite != null) Suite.FinishReset(); }

        /// <summary>
        /// Binds configuration, seeds the rules from it, builds the helpers and applies patches
        /// last.
        /// </summary>
        private void Awake()
        {
            Initialize("lanlevo.tankcards");
            Instance = this;
            prototype = Config.Bind("Preview", "EnablePrototypeWeapons", true,
                "Legacy setting name: controls whether weapons and tank visuals are enabled. Native assets are now the default. Same setting required on all PCs.");
            nativeAssets = Config.Bind("Integration", "UseNativeAssets", true,
                "Use the game's tank decoration. Networked dropped mines and shell scoring always use native assets. Same value on all PCs; change between matches.");
            turretYaw = Config.Bind("Integration", "TurretYawCorrectionDegrees", 0f,
                "Host-controlled visual barrel alignment in degrees. Adjust in lobby rules; synchronized and applied immediately.");
            shotCooldown = Config.Bind("Gameplay", "CannonCooldownSeconds", 3f, new ConfigDescription(
                "Host-controlled cannon cooldown, 0 to 10 seconds. Zero permits a shot on every horn press. Applies to both cards; synchronized to clients.",
                new AcceptableValueRange<float>(0f, 10f)));
            ammoLimit = Config.Bind("Gameplay", "AmmoPerRace", 0, new ConfigDescription(
                "Host-controlled accepted shots per player per race. 0 is unlimited; 1 to 100 is a finite allowance. Respawning does not refill ammo.",
                new AcceptableValueRange<int>(0, 100)));
            // Cooldown is rounded to whole seconds wherever it comes from config, so 2.6 becomes
            // 3; CustomText prints it with no decimals.
            rules.SetShotInterval(Mathf.Round(shotCooldown.Value));
            rules.SetAmmoLimit(ammoLimit.Value);
            syncedTurretYaw = turretYaw.Value;
            native = new NativeAssets(this);
            Suite = new WeaponSuite(this, Config);
            // Audio files are read from the folder holding the plugin assembly; F9 reloads them
            // from the same place.
            audioDirectory = System.IO.Path.GetDirectoryName(Info.Location);
            cannonAudio = new CannonAudio(this); cannonAudio.Load(audioDirectory);
            forcedDraft = Config.Bind("Testing", "ForceDraft", "Off",
                "Off, Personal, Warfare, or Both. Host replaces draft slots for testing; normal mode uses Rare and UltraRare weights. Press F9 to reload this config.");
            // Patching happens after Instance, native, Suite and the config entries are set, so
            // code entered through patched game methods finds them ready.
            harmony = new Harmony("lanlevo.tankcards");
            CyvoLio.Expanded.ExpandedPatches.Apply(harmony, typeof(TankPlugin));
            Logger.LogInfo("Tank Cards 0.4.11 loaded; native turret and mine integration enabled by default.");
        }

        /// <summary>
        /// Runs every Update and from CanStartGame; it does nothing while the current manager's
        /// catalog already contains both cloned cards. Otherwise it clones them, plus the suite's
        /// cards, from the first modifier card that has a prefab and appends them to the catalog.
        /// </summary>
        internal void EnsureCards()
        {
            ObstacleManager manager = ObstacleManager.instance;
            if (manager == null || manager.allowedObstacleDescriptions == null ||
                manager.allowedObstacleDescriptions.Length == 0) return;
            // Fast path: same manager and both cards still present means nothing to rebuild.
            if (catalogOwner == manager && personalCard && warfareCard &&
                manager.allowedObstacleDescriptions.Contains(personalCard) &&
                manager.allowedObstacleDescriptions.Contains(warfareCard)) return;
            // If another object already carries these ids, a second copy of the plugin or a
            // clashing catalog registered them; appending again would create duplicate ids, so
            // registration stops here.
            ObstacleDescription existingPersonal = manager.allowedObstacleDescriptions.FirstOrDefault(
                x => x && x.id == PersonalId);
            ObstacleDescription existingWarfare = manager.allowedObstacleDescriptions.FirstOrDefault(
                x => x && x.id == WarfareId);
            if (existingPersonal != null || existingWarfare != null)
            {
                Logger.LogError("Tank card IDs already exist; duplicate installation or catalog conflict.");
                status = "Tank card catalog conflict; check duplicate DLLs.";
                return;
            }
            ObstacleDescription template = manager.allowedObstacleDescriptions.FirstOrDefault(
                x => x && x.type == ObstacleType.Modifier && x.prefab);
            if (!template) { status = "Waiting for a modifier card template"; return; }
            // The copies keep the template's table references but are separate objects, which is
            // what lets CustomText replace each text by identity.
            personalName = CopyLocalization(template.displayName); personalText = CopyLocalization(template.description);
            warfareName = CopyLocalization(template.displayName); warfareText = CopyLocalization(template.description);
            personalCard = CloneCard(template, PersonalId, "Tank",
                ObstacleDescription.ObstacleRarity.Rare, personalName, personalText, new Color(0.3f, 0.65f, 0.28f));
            warfareCard = CloneCard(template, WarfareId, "Tank Warfare",
                ObstacleDescription.ObstacleRarity.UltraRare, warfareName, warfareText, new Color(0.85f, 0.35f, 0.12f));
            // The new cards go after all existing entries, so indices of cards already in the
            // catalog do not move; the suite's cards follow the two tank cards.
            manager.allowedObstacleDescriptions = manager.allowedObstacleDescriptions.Concat(
                new[] { personalCard, warfareCard }).Concat(Suite.CreateCards(template)).ToArray();
            // The fingerprint is refreshed right away so the next handshake includes the new
            // entries.
            catalogOwner = manager; catalog = CatalogHash();
            Logger.LogInfo("Registered Tank (Rare), Tank Warfare (UltraRare). Catalog " + catalog.Substring(0, 12));
        }

        /// <summary>
        /// Lets WeaponSuite create its cards through the same cloning, artwork and ownership
        /// tracking as the tank cards.
        /// </summary>
        internal ObstacleDescription MakeWeaponCard(ObstacleDescription template, string id, string name,
            ObstacleDescription.ObstacleRarity rarity, LocalizedString title, LocalizedString detail, Color color)
        {
            return CloneCard(template, id, name, rarity, title, detail, color);
        }
        /// <summary>
        /// Spawns a native mine that is neither permanent nor a shell explosion.
        /// </summary>
        internal Obstacle SpawnDroppedMine(PlayerData player, Vector3 position, Vector3 normal)
        {
            return native.SpawnMine(player, position, normal, false, false);
        }
        /// <summary>
        /// Saves config on any machine, but only the host broadcasts the resulting settings and
        /// suite data.
        /// </summary>
        internal void SaveAndSyncWeapons()
        {
            Config.Save();
            if (Host) Emit(new Packet { kind = "settings", cooldown = (float)rules.ShotInterval,
                ammoLimit = rules.AmmoLimit, headingCorrection = syncedTurretYaw, extra = Suite.Serialize() });
        }
        /// <summary>
        /// Emit does nothing on clients, so only the host actually announces weapon fire.
        /// </summary>
        internal void BroadcastWeaponFire(int player, int weapon, ulong objectId)
        {
            Emit(new Packet { kind = "weaponfire", player = player, weapon = weapon, objectId = objectId,
                extra = Suite.Serialize() });
        }
        /// <summary>
        /// Null when the player is suppressed or not a tank, so callers can hide the line; a limit
        /// of 0 is shown as infinite.
        /// </summary>
        internal string TankAmmoText(int player)
        {
            if (ModifierImmunity.IsSuppressed(player) || rules.Mode(player) == TankMode.None) return null;
            return "Shells " + (rules.AmmoLimit == 0 ? "∞" : rules.AmmoRemaining(player).ToString());
        }
        /// <summary>
        /// True for the two tank ids and for every id in WeaponSuite.CardIds.
        /// </summary>
        internal bool HandlesCard(string id)
        {
            return id == PersonalId || id == WarfareId || Array.IndexOf(WeaponSuite.CardIds, id) >= 0;
        }
        /// <summary>
        /// The host grants immediately; a client records the pick for its own player, and Update
        /// keeps sending cardrequest until the snapshot lists that player among selectors.
        /// </summary>
        internal void RequestCard(PlayerData player, string id)
        {
            if (!player || !HandlesCard(id)) return;
            if (Host) { GrantCard(player, id); return; }
            if (player.IsOwner) waitingCards[player.playerIndex.Value] = id;
        }
        /// <summary>
        /// Copies the networked draft slot indices into an array and lets DraftReadiness map the
        /// player's chosen slot to a catalog index; -1 means no selection or a missing manager.
        /// </summary>
        private int SelectedCatalogIndex(PlayerData player)
        {
            if (!player || !player.selectedObstacle.Value || !GameManager.instance ||
                !ObstacleManager.instance) return -1;
            var list = GameManager.instance.networkVariables.obstaclesToSelectIndices;
            int[] available = new int[list.Count];
            for (int i = 0; i < available.Length; i++) available[i] = list[i];
            return DraftReadiness.CatalogIndex(player.selectedObstacleIndex.Value, available,
                ObstacleManager.instance.allowedObstacleDescriptions.Length);
        }
        /// <summary>
        /// During PlaceObstacles, grants handled cards on the host and marks the player's placement
        /// as done, since these cards are applied as queued modifiers.
        /// </summary>
        private void CompleteModifierPlacements()
        {
            if (!GameManager.instance ||
                GameManager.instance.networkVariables.state.Value !=
                    GameManager.GameState.PlaceObstacles ||
                !ObstacleManager.instance) return;
            ObstacleDescription[] catalog = ObstacleManager.instance.allowedObstacleDescriptions;
            foreach (PlayerData player in GameManager.Players)
            {
                if (!player || !player.selectedObstacle.Value) continue;
                int index = SelectedCatalogIndex(player);
                if (index < 0 || !catalog[index] || !HandlesCard((string)catalog[index].id)) continue;
                // Only the host grants here, and selectors keeps it to one grant per player per
                // draft.
                if (Host && !selectors.Contains(player.playerIndex.Value))
                    GrantCard(player, (string)catalog[index].id);
                // DraftReadiness decides, given whether this machine owns the player, whether this
                // machine should set the placement flag.
                if (!player.placedObstacle.Value && DraftReadiness.CompleteModifier(true,
                    player.IsOwner, player.selectedObstacle.Value, true))
                {
                    player.placedObstacle.Value = true;
                    Note("Completed local Tank modifier placement: player=" + player.playerIndex.Value +
                        " card=" + catalog[index].name);
                }
            }
        }
        /// <summary>
        /// Tank ids go to QueueCard with the warfare flag; weapon ids queue through the suite
        /// rules; unknown ids are ignored. The snapshot lets clients see the player in selectors
        /// and stop retrying.
        /// </summary>
        private void GrantCard(PlayerData player, string id)
        {
            if (id == PersonalId || id == WarfareId) { QueueCard(player, id == WarfareId); return; }
            int weapon = Array.IndexOf(WeaponSuite.CardIds, id);
            if (weapon < 0) return;
            Suite.Rules.Queue(player.playerIndex.Value, weapon);
            selectors.Add(player.playerIndex.Value);
            Note(WeaponSuite.Titles[weapon] + " queued for next race");
            BroadcastSnapshot();
        }

        /// <summary>
        /// Instantiates a copy of the template card, gives it the new id, rarity, texts and
        /// unlimited quantity, and empties generation contexts and affixes so the copy carries none
        /// of the template's.
        /// </summary>
        private ObstacleDescription CloneCard(ObstacleDescription template, string id, string name,
            ObstacleDescription.ObstacleRarity rarity, LocalizedString title, LocalizedString text, Color color)
        {
            ObstacleDescription card = UnityEngine.Object.Instantiate(template);
            card.name = name; card.id = id; card.rarity = rarity; card.maxQuantity = -1;
            card.displayName = title; card.description = text;
            card.generationContexts = new Obstacles.ObstacleGenerationContexts.ObstacleDescriptionGenerationContext[0];
            card.allowedAffixes = new ObstacleAffixDescription[0];
            // Thumbnail slot 0 is the personal card, 1 the warfare card and each weapon uses its
            // CardIds index plus 2, so weapon 0 uses slot 2.
            int slot = id == PersonalId ? 0 : id == WarfareId ? 1 : Array.IndexOf(WeaponSuite.CardIds, id) + 2;
            // MakeThumbnail is passed as the fallback producer and warnings go to the log.
            card.thumbnail = TankArtwork.Load(slot, Info.Location,
                () => MakeThumbnail(color), message => Logger.LogWarning(message));
            ownedAssets.Add(card); ownedAssets.Add(card.thumbnail);
            return card;
        }

        /// <summary>
        /// A null source still gives a new, distinct LocalizedString, keeping identity matching in
        /// CustomText working.
        /// </summary>
        private static LocalizedString CopyLocalization(LocalizedString source)
        {
            if (source == null) return new LocalizedString();
            return new LocalizedString { TableReference = source.TableReference,
                TableEntryReference = source.TableEntryReference };
        }

        /// <summary>
        /// Shows a short failure in the HUD and logs the full exception.
        /// </summary>
        internal void DraftFailure(string step, System.Exception error)
        {
            status = "Object selection failed in " + step + "; see LogOutput.log";
            Logger.LogError(status + "\n" + error);
        }

        /// <summary>
        /// Matches strings by reference, checking the suite first; returning false leaves the
        /// game's own localization in charge. The tank descriptions read the current cooldown each
        /// time, so a changed setting shows on the next read.
        /// </summary>
        internal bool CustomText(LocalizedString s, out string text)
        {
            text = null;
            if (s == null) return false;
            if (Suite != null && Suite.CustomText(s, out text)) return true;
            if (s == personalName) text = "THE TANK";
            if (s == warfareName) text = "ALL TANKS";
            if (s == personalText)
                text = "Tank for the next race. Horn fires explosive shells. Each successful dash drops a mine that persists between races. Cannon cooldown: " +
                    rules.ShotInterval.ToString("0") + " seconds.";
            if (s == warfareText)
                text = "EVERYONE becomes a tank for the next race! Horn fires explosive shells; Each successful dash drops a round-only mine. Cannon cooldown: " +
                    rules.ShotInterval.ToString("0") + " seconds.";
            return text != null;
        }

        /// <summary>
        /// Only applies to strings with no table reference; searches the allowed and hidden
        /// catalogs for the card whose display name or description is this exact object and uses
        /// the card's asset name as its text.
        /// </summary>
        internal bool CatalogTextFallback(LocalizedString value, out string text)
        {
            text = null;
            var manager = ObstacleManager.instance;
            if (value == null || value.TableReference.ReferenceType !=
                UnityEngine.Localization.Tables.TableReference.Type.Empty || !manager) return false;
            foreach (ObstacleDescription card in (manager.allowedObstacleDescriptions ?? new ObstacleDescription[0])
                .Concat(manager.hiddenObstacleDescriptions ?? new ObstacleDescription[0]))
            {
                if (!card || (value != card.displayName && value != card.description)) continue;
                text = card.name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws a 128 by 128 top-down tank: two dark track bands, a hull, a round turret and a
        /// barrel pointing right, on a dark background.
        /// </summary>
        private static Texture2D MakeThumbnail(Color color)
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    bool track = x >= 20 && x < 108 && ((y >= 27 && y < 40) || (y >= 77 && y < 90));
                    bool hull = x >= 25 && x < 94 && y >= 40 && y < 77;
                    // 361 is 19 squared, so the turret is a disc of radius 19 centred on pixel
                    // (59, 59).
                    bool turret = (x - 59) * (x - 59) + (y - 59) * (y - 59) < 361;
                    bool barrel = x >= 60 && x < 118 && y >= 54 && y < 64;
                    // Turret and barrel use the card colour at 1.2 times brightness so they stand
                    // out from the hull; the index y*128+x matches the row order SetPixels
                    // expects.
                    pixels[y * 128 + x] = barrel || turret ? color * 1.2f :
                        hull ? color : track ? new Color(0.12f, 0.15f, 0.13f) : new Color(0.04f, 0.065f, 0.08f);
                }
            }
            texture.SetPixels(pixels); texture.Apply();
            return texture;
        }
        /// <summary>
        /// Fingerprint of the plugin version, the weapons and native settings, and every catalog
        /// card id in order, hashed with SHA-256 to hex. Peers with the same cards in a different
        /// order get different values.
        /// </summary>
        private string CatalogHash()
        {
            ObstacleManager manager = ObstacleManager.instance;
            ObstacleDescription[] cards = manager ? manager.allowedObstacleDescriptions : null;
            bool unavailable = cards == null || cards.Length == 0;
            // The message is logged only when the catalog first becomes empty and a previous
            // fingerprint exists.
            if (unavailable && !catalogUnavailable && !string.IsNullOrEmpty(catalog))
                Logger.LogInfo("Tank compatibility: retaining the last valid catalog during a scene transition.");
            catalogUnavailable = unavailable;
            // With no catalog the values are null and the previous fingerprint is passed along,
            // which is how DraftReadiness.CatalogFingerprint can keep the last valid value across
            // a scene change.
            string[] values = unavailable ? null : cards.Select(x => x ? x.id.ToString() : "null").ToArray();
            return DraftReadiness.CatalogFingerprint(catalog, values, value =>
            {
                string manifest = "TankCards/0.4.11|weapons=" + prototype.Value +
                    "|native=" + nativeAssets.Value + "|" + string.Join("|", value);
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(manifest))).Replace("-", "");
            });
        }

        /// <summary>
        /// Per frame: registers cards, services native assets and the lobby panel, handles debug
        /// keys, manages the network handshake and round state, then completes modifier placements
        /// and ages explosion flashes.
        /// </summary>
        private void Update()
        {
            EnsureCards();
            native.Update();
            TankLobbySettings.Refresh();
            if (Keyboard.current != null)
            {
                if (Keyboard.current.f7Key.wasPressedThisFrame) hud = !hud;
                if (Keyboard.current.f9Key.wasPressedThisFrame)
                {
                    // F9 rereads config and audio; ApplyHostCooldown pushes the new values only on
                    // the host or when offline.
                    Config.Reload(); cannonAudio.Load(audioDirectory); ApplyHostCooldown();
                    status = "Config reloaded; next draft uses " + forcedDraft.Value;
                }
                if (Keyboard.current.f10Key.wasPressedThisFrame && Host)
                {
                    string[] values = { "Off", "Personal", "Warfare", "Both",
                        "AxeDrop", "MineDrop", "BlackHoleDrop", "RoofLaser", "AllWeapons" };
                    // An unrecognised value gives index -1, so the next value is values[0], "Off";
                    // after "AllWeapons" the cycle wraps to "Off".
                    int i = Array.FindIndex(values, x => string.Equals(x, forcedDraft.Value, StringComparison.OrdinalIgnoreCase));
                    forcedDraft.Value = values[(i + 1) % values.Length]; Config.Save();
                    status = "Next draft: " + forcedDraft.Value;
                }
            }
            // Runs before the listening check so a stopped session is detected and its state
            // reset.
            AttachNetwork();
            if (!network || !network.IsListening) return;
            // Pending card picks are resent every 0.25 seconds and dropped once the host's
            // snapshot shows the player among selectors.
            if (!Host && acknowledged && Time.unscaledTime >= cardRetry)
            {
                cardRetry = Time.unscaledTime + 0.25f;
                foreach (var pending in waitingCards.ToArray())
                {
                    if (selectors.Contains(pending.Key)) waitingCards.Remove(pending.Key);
                    else Send(NetworkManager.ServerClientId, new Packet { kind = "cardrequest",
                        player = pending.Key, note = pending.Value, epoch = rules.Epoch });
                }
            }
            string actual = CatalogHash();
            // Any catalog change voids every peer acceptance and this client's acknowledgement,
            // forcing a new handshake on both sides.
            if (actual != catalog) { catalog = actual; peers.Clear(); acknowledged = false; }
            // A client waits until its own cards exist, since a fingerprint without them would be
            // denied.
            if (!Host && !acknowledged && personalCard && Time.unscaledTime >= helloTime)
            {
                helloTime = Time.unscaledTime + 2f;
                Send(NetworkManager.ServerClientId, new Packet { kind = "hello", catalog = catalog });
            }
            if (!GameManager.instance || GameManager.instance.networkVariables == null) return;
            var state = GameManager.instance.networkVariables.state.Value;
            GameManager.GameState drafting = GameManager.GameState.PlaceObstacles;
            // Clients discard pending card picks outside PlaceObstacles and states whose name
            // contains "Select", matching the states in which the host accepts cardrequest.
            if (!Host && state != drafting && state.ToString().IndexOf("Select", StringComparison.OrdinalIgnoreCase) < 0)
                waitingCards.Clear();
            if (Host)
            {
                // roundStopped keeps a round that EndRoundNow closed from restarting while the
                // state is still Racing or RoundOver; it clears once the game leaves Racing and RoundOver.
                if (state != GameManager.GameState.Racing && state != GameManager.GameState.RoundOver) roundStopped = false;
                // The first frame of Racing or RoundOver starts a new round one epoch higher and
                // resets the shell counter; packets stamped with the old epoch are then ignored
                // everywhere.
                if ((state == GameManager.GameState.RoundOver || state == GameManager.GameState.Racing) && !roundStopped)
                {
                    if (!rules.RoundActive) { rules.BeginRound(rules.Epoch + 1); Suite.Rules.Begin(); sequence = 0; BroadcastSnapshot(); }
                }
                else if (rules.RoundActive && state != GameManager.GameState.RoundOver && state != GameManager.GameState.Racing) EndRoundNow();
                // Returning to Lobby or MatchOver discards queued cards for everyone;
                // Snapshot(double.NaN) is called here only to read the pending keys.
                if (state == GameManager.GameState.Lobby || state == GameManager.GameState.MatchOver)
                    if (rules.PendingWarfare || rules.PendingPlayers().Length > 0 || Suite.Rules.Snapshot(double.NaN).pendingKeys.Length > 0)
                    { rules.ClearPending(); Suite.Rules.ClearPending(); selectors.Clear(); BroadcastSnapshot(); }
            }
            CompleteModifierPlacements();
            foreach (var item in weapons.ToArray()) if (!item.Value) weapons.Remove(item.Key);
            // Flashes are walked backwards so RemoveAt does not skip entries.
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                Flash flash = flashes[i];
                if (Time.unscaledTime >= flash.end || !flash.obj)
                {
                    if (flash.obj) Destroy(flash.obj);
                    flashes.RemoveAt(i);
                }
                else if (!flash.nativeEffect)
                    flash.obj.transform.localScale = Vector3.one * Mathf.Lerp(4f, .1f, (flash.end - Time.unscaledTime) / .45f);
            }
        }

        /// <summary>
        /// Ticks the weapon suite, places turrets, and while racing streams each locally owned
        /// living tank's aim to the host every 0.1 seconds; the host handles its own requests
        /// without sending them.
        /// </summary>
        private void LateUpdate()
        {
            if (!network || !network.IsListening || !GameManager.instance) return;
            Suite.Tick();
            UpdateTankVisuals();
            if (Racing && Time.unscaledTime >= aimTime)
            {
                aimTime = Time.unscaledTime + .1f;
                foreach (PlayerData player in GameManager.Players)
                    if (player && player.IsOwner && player.controller && !ModifierImmunity.IsSuppressed(player.playerIndex.Value) &&
                        rules.Mode(player.playerIndex.Value) != TankMode.None && !player.isDead.Value && !player.finishedRace.Value)
                    {
                        Vector3 aim = GetAim(player.controller);
                        var packet = new Packet { kind = "aimrequest", player = player.playerIndex.Value,
                            epoch = rules.Epoch, direction = aim };
                        if (Host) HandleRequest(network.LocalClientId, packet);
                        else Send(NetworkManager.ServerClientId, packet);
                    }
            }
        }

        /// <summary>
        /// Remaining reload equals the last local shot time plus the interval minus now; a shot at
        /// 10.0 with a 3 second interval leaves 1.8 at 11.2. Zero when no shot was seen.
        /// </summary>
        internal float CannonReloadRemaining(int player)
        {
            if (ModifierImmunity.IsSuppressed(player) || rules.Mode(player) == TankMode.None) return 0f;
            float used;
            if (!localCooldown.TryGetValue(player, out used)) return 0f;
            return Mathf.Max(0f, used + (float)rules.ShotInterval - Time.unscaledTime);
        }
        internal string CannonReloadText(int player)
        {
            if (ModifierImmunity.IsSuppressed(player) || rules.Mode(player) == TankMode.None) return null;
            if (rules.AmmoRemaining(player) == 0) return "NO SHELLS";
            float remaining = CannonReloadRemaining(player);
            return remaining > 0f ? "Reload " + remaining.ToString("0.0") + "s" : "Cannon READY";
        }
        internal int AmmoPerRace => rules.AmmoLimit;
        /// <summary>
        /// Host only; the value written back to config is the one TankRules kept, so config and
        /// rules agree, then ApplyHostCooldown broadcasts it.
        /// </summary>
        internal void SetAmmoPerRace(int value)
        {
            if (!Host) return;
            rules.SetAmmoLimit(value); ammoLimit.Value = rules.AmmoLimit; Config.Save();
            ApplyHostCooldown();
        }
        internal float CannonCooldown => (float)rules.ShotInterval;
        internal float TurretAlignment => syncedTurretYaw;
        internal void SetCannonCooldown(float value)
        {
            if (!Host) return;
            // Rounded like the startup value, so 4.4 is stored as 4.
            rules.SetShotInterval(Mathf.Round(value)); shotCooldown.Value = (float)rules.ShotInterval; Config.Save();
            ApplyHostCooldown();
        }
        /// <summary>
        /// Rejects NaN and infinity and clamps to the range -180 to 180, so 200 is stored as 180.
        /// </summary>
        internal void SetTurretAlignment(float value)
        {
            if (!Host || float.IsNaN(value) || float.IsInfinity(value)) return;
            turretYaw.Value = Mathf.Clamp(value, -180f, 180f); Config.Save();
            ApplyHostCooldown();
        }
        // Called by lobby UI and configuration. Clients reject it unless server.
        private void ApplyHostCooldown()
        {
            if (!Host && network && network.IsListening) return;
            rules.SetShotInterval(Mathf.Round(shotCooldown.Value));
            rules.SetAmmoLimit(ammoLimit.Value);
            syncedTurretYaw = turretYaw.Value;
            Suite.Reload();
            if (Host) Emit(new Packet { kind = "settings", cooldown = (float)rules.ShotInterval,
                headingCorrection = syncedTurretYaw, ammoLimit = rules.AmmoLimit, extra = Suite.Serialize() });
        }

        /// <summary>
        /// Does nothing while the same manager is still listening. Otherwise it unhooks the old
        /// manager, resets session, rules, requests and visuals, and hooks the new manager if it is
        /// listening; the host seeds rules from config and makes a new session id.
        /// </summary>
        private void AttachNetwork()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == network && manager && manager.IsListening) return;
            if (network)
            {
                if (network.CustomMessagingManager != null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
                network.OnClientConnectedCallback -= Connected;
                network.OnClientDisconnectCallback -= Disconnected;
            }
            network = null; peers.Clear(); acknowledged = false; session = null;
            // The fingerprint is recomputed before any handshake on the new connection.
            catalog = CatalogHash(); rules.ResetSession();
            if (Suite != null) Suite.Rules.Reset();
            waitingCards.Clear(); selectors.Clear(); CleanWeapons(false); CleanTanks(); aims.Clear();
            if (!manager || !manager.IsListening) return;
            network = manager;
            if (Host) { Suite.Reload(); rules.SetShotInterval(Mathf.Round(shotCooldown.Value)); rules.SetAmmoLimit(ammoLimit.Value); syncedTurretYaw = turretYaw.Value; }
            session = Host ? Guid.NewGuid().ToString("N") : null;
            status = Host ? "Tank host ready" : "Waiting for host compatibility check";
            network.CustomMessagingManager.RegisterNamedMessageHandler(Message, Receive);
            network.OnClientConnectedCallback += Connected;
            network.OnClientDisconnectCallback += Disconnected;
            // Zero lets a client send its first hello on the next Update.
            helloTime = 0f;
        }

        /// <summary>
        /// A reconnecting client id loses any earlier acceptance and must send hello again.
        /// </summary>
        private void Connected(ulong client) { if (Host) peers.Remove(client); }
        /// <summary>
        /// Removes the peer and its native objects; the host drops departed players' tank and
        /// weapon state and despawns their shells for everyone. If the server or this machine
        /// itself disconnected, local round state is reset.
        /// </summary>
        private void Disconnected(ulong client)
        {
            peers.Remove(client);
            if (native != null) native.RemoveOwner(client);
            if (Host && GameManager.instance)
            {
                foreach (PlayerData player in GameManager.Players)
                    if (player && player.OwnerClientId == client)
                    {
                        int id = player.playerIndex.Value; rules.RemovePlayer(id); Suite.Rules.Remove(id);
                        // Shells are removed back to front so indices stay valid during RemoveAt.
                        for (int i = projectiles.Count - 1; i >= 0; i--)
                            if (projectiles[i].owner == id)
                            { Emit(new Packet { kind = "despawn", id = projectiles[i].id }); projectiles.RemoveAt(i); }
                    }
                BroadcastSnapshot();
            }
            if (client == NetworkManager.ServerClientId || client == network.LocalClientId)
            { rules.ResetSession(); if (Suite != null) Suite.Rules.Reset(); waitingCards.Clear(); selectors.Clear(); CleanWeapons(false); CleanTanks(); acknowledged = false; }
        }

        /// <summary>
        /// Drops messages larger than CoreWire.MaxReceiveBytes or with more than 12000 JSON
        /// characters. The host routes every message to HandleRequest; clients accept only messages
        /// from the server id. Parse errors are logged and the message dropped.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (reader.Length > CyvoLio.ExtendedCore.CoreWire.MaxReceiveBytes) return;
                reader.ReadValueSafe(out string json, false);
                if (json == null || json.Length > 12000) return;
                var packet = JsonUtility.FromJson<Packet>(json);
                if (packet == null) return;
                if (Host) HandleRequest(sender, packet);
                else if (sender == NetworkManager.ServerClientId) HandleServer(packet);
            }
            catch (Exception error) { Logger.LogWarning("Tank message rejected: " + error.GetType().Name + ": " + error.Message); }
        }
        private void Send(ulong target, Packet p)
        {
            if (!network || !network.IsListening) return;
            // A hello goes out without a session because a client only learns the session from
            // welcome.
            if (p.kind != "hello") p.session = session;
            string json = JsonUtility.ToJson(p);
            // The same 12000 character limit as Receive, so a packet the receiver would reject is
            // never sent.
            if (json.Length > 12000) return;
            CyvoLio.ExtendedCore.CoreWire.Send(network, Message, target, json);
        }
        /// <summary>
        /// Host only. It stamps session and epoch, replacing any epoch the caller set, applies the
        /// packet locally through HandleServer, then sends it to each remote client whose accepted
        /// catalog is current.
        /// </summary>
        private void Emit(Packet p)
        {
            if (!Host) return;
            p.session = session; p.epoch = rules.Epoch; HandleServer(p);
            foreach (ulong client in network.ConnectedClientsIds)
                if (client != network.LocalClientId && peers.ContainsKey(client) && peers[client] == catalog) Send(client, p);
        }

        /// <summary>
        /// Host entry point for client requests and for the host's own local requests, which use
        /// the host's client id and skip the session and peer checks.
        /// </summary>
        private void HandleRequest(ulong sender, Packet p)
        {
            if (!Host) return;
            // Handshake: the sender must be connected and the host's cards registered. A
            // mismatched fingerprint is denied; a match is accepted and sent settings, then the
            // snapshot, in-flight shells and known aims so a late joiner catches up.
            if (p.kind == "hello")
            {
                if (!network.ConnectedClients.ContainsKey(sender) || !personalCard) return;
                if (p.catalog != catalog)
                {
                    Logger.LogWarning("Tank compatibility rejected: peer=" + sender + " received=" + p.catalog +
                        " expected=" + catalog + " catalogAvailable=" + !catalogUnavailable);
                    peers.Remove(sender); Send(sender, new Packet { kind = "denied",
                        note = "Tank plugin, preview setting or card catalog differs from host." }); return;
                }
                peers[sender] = catalog;
                Send(sender, new Packet { kind = "welcome", catalog = catalog, cooldown = (float)rules.ShotInterval,
                    headingCorrection = syncedTurretYaw, ammoLimit = rules.AmmoLimit, extra = Suite.Serialize() });
                Send(sender, Snapshot());
                foreach (var projectile in projectiles)
                    Send(sender, new Packet { kind = "projectile", epoch = rules.Epoch,
                        id = projectile.id, player = projectile.owner, position = projectile.position });
                foreach (var aim in aims)
                    Send(sender, new Packet { kind = "aim", epoch = rules.Epoch, player = aim.Key, direction = aim.Value });
                return;
            }
            if (p.session != session && sender != network.LocalClientId) return;
            if (sender != network.LocalClientId && (!peers.ContainsKey(sender) || peers[sender] != catalog)) return;
            // Accepted only from the player's owner, during drafting, and only when the player's
            // current draft choice in the host's catalog really is the requested card; selectors
            // keeps it to one grant.
            if (p.kind == "cardrequest")
            {
                PlayerData player = FindPlayer(p.player);
                if (!player || player.OwnerClientId != sender || !HandlesCard(p.note) ||
                    !GameManager.instance) return;
                GameManager.GameState drafting = GameManager.GameState.PlaceObstacles;
                var state = GameManager.instance.networkVariables.state.Value;
                if (state != drafting && state.ToString().IndexOf("Select", StringComparison.OrdinalIgnoreCase) < 0) return;
                int catalogIndex = SelectedCatalogIndex(player);
                ObstacleDescription[] catalog = ObstacleManager.instance.allowedObstacleDescriptions;
                if (catalogIndex < 0 || catalogIndex >= catalog.Length || catalog[catalogIndex].id != p.note) return;
                if (!selectors.Contains(p.player)) GrantCard(player, p.note);
                return;
            }
            // All remaining kinds need the current epoch, an active race and a finite aim with
            // squared length between 0.001 and 1e6.
            if (p.epoch != rules.Epoch || !Racing || !Valid(p.direction)) return;
            PlayerData shooter = FindPlayer(p.player);
            // The shooter must be owned by the sender, alive, not finished, not suppressed, and
            // either a tank or holding a suite weapon.
            if (!shooter || !shooter.controller || shooter.OwnerClientId != sender ||
                ModifierImmunity.IsSuppressed(p.player) || shooter.isDead.Value || shooter.finishedRace.Value ||
                (rules.Mode(p.player) == TankMode.None && !Suite.Rules.Any(p.player))) return;
            // Client aims are clamped again on the host, so the pitch limits hold whatever a
            // client sends.
            Vector3 direction = ClampAim(shooter.controller, p.direction);
            if (p.kind == "aimrequest") { aims[p.player] = direction;
                Emit(new Packet { kind = "aim", player = p.player, direction = direction }); }
            if (p.kind == "shotrequest" || p.kind == "dashmine")
            {
                int last;
                // Shot and dash ids must be positive and greater than the last accepted for that
                // player; after id 7, a repeated 7 or an older 5 is dropped.
                if (p.id <= 0 || (lastShotRequest.TryGetValue(p.player, out last) && p.id <= last)) return;
                lastShotRequest[p.player] = p.id;
            }
            if (p.kind == "dashmine" && StartZoneBlocksDash(shooter.controller)) return;
            // The drop point starts behind the car by its radius plus 2 and 2 units above it, then
            // a raycast of up to 25 units puts it 0.08 above the floor along the floor normal.
            // Without a floor hit it is lowered by 2 units instead.
            if (p.kind == "dashmine" && prototype.Value && AllPeersReady() &&
                rules.CanDropOnDash(p.player, p.epoch, true, Racing, true))
            {
                var car = shooter.controller;
                Vector3 dropOrigin = car.sphereRigidbody.position -
                    car.car.forward * (car.SphereRadius + 2f) + car.car.up * 2f;
                RaycastHit floor;
                Vector3 normal = car.car.up;
                if (Physics.Raycast(dropOrigin, -car.car.up, out floor, 25f,
                    GameManager.instance.floorLayer, QueryTriggerInteraction.Ignore))
                {
                    dropOrigin = floor.point + floor.normal * .08f;
                    normal = floor.normal;
                }
                else dropOrigin -= car.car.up * 2f;
                // Checked again at the final point with a margin of 1, since the drop point can be
                // inside the start zone even when the car was not.
                if (TankStartZone.Contains(dropOrigin, 1f)) return;
                native.SpawnMine(shooter, dropOrigin, normal, rules.PermanentMines(p.player), false);
                return;
            }
            // Suite weapons fire on every accepted shot request before the cannon check, so they
            // work for players without tank mode and when the cannon refuses.
            if (p.kind == "shotrequest" && prototype.Value && AllPeersReady()) Suite.FireAll(shooter);
            // TryFire applies the round, cooldown and ammo rules; only then is a shell created.
            if (p.kind == "shotrequest" && prototype.Value && AllPeersReady() &&
                rules.TryFire(p.player, p.epoch, Time.unscaledTimeAsDouble, true, Racing, true, true))
            {
                aims[p.player] = direction;
                SphereCarController car = shooter.controller;
                // Without a native turret the shell starts near the top of the car's sphere,
                // pushed along the aim past its radius.
                Vector3 position = car.sphereRigidbody.position + car.car.up * car.SphereRadius * .9f;
                position += direction * (car.SphereRadius + .5f);
                TankVisual visual;
                // With a native turret the mount is aimed first so the muzzle point reflects this
                // shot's direction.
                if (nativeAssets.Value && tanks.TryGetValue(p.player, out visual) && visual.mount != null && visual.mount.muzzle)
                {
                    visual.mount.Aim(direction, car.car.up);
                    position = visual.mount.muzzle.TransformPoint(visual.mount.muzzlePoint) + direction * .2f;
                }
                position = ClearLaunchPoint(car, position, direction);
                Logger.LogInfo("Tank shot accepted: epoch=" + rules.Epoch + " shot=" + (++sequence) +
                    " player=" + p.player + " ammoUsed=" + rules.ShotsUsed(p.player) + " limit=" + rules.AmmoLimit);
                // Shells leave at 24 units per second along the aim, plus the car's own velocity.
                Projectile shell = new Projectile { id=sequence, owner=p.player, born=Time.unscaledTime, position=position, velocity=direction*24f+car.sphereRigidbody.velocity };
                projectiles.Add(shell);
                // shotsUsed lets every machine update the shooter's ammo count and start its local
                // reload display.
                Emit(new Packet { kind="projectile", id=sequence, player=p.player,
                    position=position, direction=direction, playSound=true,
                    shotsUsed=rules.ShotsUsed(p.player) });
            }
        }

        /// <summary>
        /// A client is ready once acknowledged; the host needs every remote connected client
        /// accepted with the current catalog, and is ready when alone.
        /// </summary>
        private bool AllPeersReady()
        {
            if (!Host) return acknowledged;
            foreach (ulong client in network.ConnectedClientsIds)
                if (client != network.LocalClientId && (!peers.ContainsKey(client) || peers[client] != catalog)) return false;
            return true;
        }
        /// <summary>
        /// Clients never block game start; the host refuses until its cards exist and every peer
        /// has passed the handshake.
        /// </summary>
        internal bool CanStartGame()
        {
            EnsureCards(); AttachNetwork();
            if (!Host) return true;
            bool ready = personalCard && AllPeersReady();
            if (!ready) { status = "Cannot start: every player needs version 0.4.11 and matching settings/card catalog."; Logger.LogWarning(status); }
            return ready;
        }
        /// <summary>
        /// Selectors are sorted so the packet content does not depend on set ordering.
        /// </summary>
        private Packet Snapshot() { return new Packet { kind="snapshot", epoch=rules.Epoch, active=rules.RoundActive, warfare=rules.Warfare, activePlayers=rules.ActivePlayers(), pendingPlayers=rules.PendingPlayers(), pendingWarfare=rules.PendingWarfare, selectors=selectors.OrderBy(x=>x).ToArray(), ammoPlayers=rules.AmmoPlayers(), ammoCounts=rules.AmmoCounts(), extra=Suite.Serialize() }; }
        private void BroadcastSnapshot() { Emit(Snapshot()); }
        /// <summary>
        /// roundStopped stops Update from starting a new round while the state is still Racing or
        /// RoundOver; CleanWeapons(true) keeps native objects needed for scoring.
        /// </summary>
        internal void EndRoundNow()
        {
            if (!Host || !rules.RoundActive) return;
            roundStopped = true; rules.EndRound(); Suite.Rules.End(); selectors.Clear(); aims.Clear(); CleanWeapons(true); CleanTanks(); BroadcastSnapshot();
        }
        /// <summary>
        /// Unlike EndRoundNow, this also clears queued cards, resets suite rules and does not keep
        /// scoring objects; clients do the same locally without broadcasting.
        /// </summary>
        internal void CancelGame()
        {
            if (Host)
            {
                rules.EndRound(); Suite.Rules.Reset(); rules.ClearPending(); selectors.Clear();
                roundStopped = true; CleanWeapons(false); CleanTanks(); aims.Clear(); BroadcastSnapshot(); return;
            }
            rules.EndRound(); Suite.Rules.Reset(); rules.ClearPending(); selectors.Clear();
            CleanWeapons(false); CleanTanks(); aims.Clear();
        }
        /// <summary>
        /// Applies host packets on clients, and on the host through Emit. Clients act on denied and
        /// welcome first, then ignore everything else until acknowledged and the session matches.
        /// </summary>
        private void HandleServer(Packet p)
        {
            if (!Host)
            {
                if (p.kind == "denied") { acknowledged = false; status = p.note; return; }
                if (p.kind == "welcome")
                {
                    // A welcome carrying a different session than the one held means the host
                    // restarted, so all local round state is discarded before adopting it.
                    if (p.catalog != catalog) return;
                    if (session != p.session) { rules.ResetSession(); if (Suite != null) Suite.Rules.Reset(); waitingCards.Clear(); CleanWeapons(false); CleanTanks(); aims.Clear(); selectors.Clear(); } session = p.session;
                    rules.SetAmmoLimit(p.ammoLimit); rules.SetShotInterval(p.cooldown);
                    syncedTurretYaw = p.headingCorrection; Suite.Apply(p.extra);
                    acknowledged = true; status = "Tank cards connected"; return;
                }
                if (!acknowledged || p.session != session) return;
            }
            if (p.kind == "settings")
            {
                rules.SetAmmoLimit(p.ammoLimit); rules.SetShotInterval(p.cooldown);
                syncedTurretYaw = p.headingCorrection; Suite.Apply(p.extra); return;
            }
            if (p.kind == "snapshot")
            {
                // Snapshots older than the local epoch are ignored; on the host the rules are
                // already the source, so only tank cleanup applies.
                if (p.epoch < rules.Epoch) return;
                if (!Host)
                {
                    // Moving to a new epoch or an inactive round discards the client's shell
                    // objects from the previous round.
                    if (p.epoch != rules.Epoch || !p.active) CleanWeapons(false);
                    rules.ApplySnapshot(p.epoch, p.active, p.warfare, p.activePlayers, p.pendingWarfare, p.pendingPlayers);
                    rules.ApplyAmmoCounts(p.ammoPlayers, p.ammoCounts);
                    Suite.Apply(p.extra);
                    selectors.Clear(); if (p.selectors != null) foreach (int v in p.selectors) selectors.Add(v);
                }
                if (!p.active) CleanTanks(); return;
            }
            // The remaining kinds are round events, valid only for the current epoch while a round
            // is active.
            if (p.epoch != rules.Epoch || !rules.RoundActive) return;
            if (p.kind == "weaponfire") { Suite.Event(p); return; }
            if (p.kind == "nativeimpact") { native.QueueHit(p); return; }
            if (p.kind == "shellblast")
            {
                RemoveWeapon(p.id);
                // Any player with car effects supplies the native explosion template; without one
                // a placeholder flash is shown.
                PlayerData receiver = Game.GameManager.Players.FirstOrDefault(
                    x => x && x.controller && x.controller.effects);
                if (receiver) ShowNativeExplosion(receiver.controller, p.position); else ShowExplosion(p.position);
                native.QueueBlast(p);
                return;
            }
            if (p.kind == "aim") { if (Valid(p.direction)) aims[p.player] = p.direction.normalized; return; }
            if (p.kind == "projectile")
            {
                WeaponObject(p.id, p.position, false);
                // Ammo and the reload timer update on every machine; the sound plays once per
                // shell id.
                if (p.playSound) { rules.RecordShots(p.player, p.shotsUsed); if (playedShots.Add(p.id)) cannonAudio.Play(p.position); }
                if (p.playSound) localCooldown[p.player] = Time.unscaledTime;
                return;
            }
            if (p.kind == "position") { GameObject w; if (weapons.TryGetValue(p.id, out w) && w) w.transform.position = p.position; return; }
            if (p.kind == "despawn") { RemoveWeapon(p.id); return; }
            // Fallback blast when no native shell spawned: each machine kills only its own living,
            // racing players within 3 plus the sphere radius, so radius 1 means 4 units, compared
            // as squared distance 16.
            if (p.kind == "explode")
            {
                RemoveWeapon(p.id); ShowExplosion(p.position);
                foreach (PlayerData player in GameManager.Players)
                    if (player && player.IsOwner && player.controller && !player.isDead.Value && !player.finishedRace.Value &&
                        (player.controller.sphereRigidbody.position - p.position).sqrMagnitude <= Mathf.Pow(3f + player.controller.SphereRadius, 2f))
                        LanleVo.RaceWorkshop.WorkshopKillCredit.Run(p.statToken, () => player.Die(null, false));
            }
        }
        /// <summary>
        /// Host only; queues the tank mode for the next race, marks the player as granted and
        /// broadcasts it.
        /// </summary>
        internal void QueueCard(PlayerData player, bool global)
        {
            if (!Host || !player) return;
            rules.Queue(player.playerIndex.Value, global); selectors.Add(player.playerIndex.Value);
            status = global ? "Tank Warfare queued for next race" : "Tank queued for next race";
            BroadcastSnapshot();
        }
        /// <summary>
        /// True when the obstacle is a native shell and TankRules says that shell's owner may not
        /// damage this player.
        /// </summary>
        internal bool ProtectedFromOwnShell(PlayerData player, Obstacle obstacle)
        {
            return player && obstacle && NativeAssets.IsShell(obstacle) &&
                !TankRules.ShellCanDamage(obstacle.playerInfosIndex.Value, player.playerIndex.Value);
        }
        /// <summary>
        /// True for unsuppressed players who are tanks or hold a suite weapon.
        /// </summary>
        internal bool TankHorn(Effects.CarEffects effects)
        {
            return effects && effects.car && effects.car.player &&
                !ModifierImmunity.IsSuppressed(effects.car.player.playerIndex.Value) &&
                (rules.Mode(effects.car.player.playerIndex.Value) != TankMode.None ||
                    Suite.Rules.Any(effects.car.player.playerIndex.Value));
        }
        /// <summary>
        /// Players who are neither tanks nor weapon holders, or are suppressed, get no tank
        /// handling. A release clears the held flag; a new press by the owner while racing, with
        /// settings closed, sends one shot request with a fresh id. Clients send only after the
        /// welcome.
        /// </summary>
        internal bool Honk(SphereCarController car, bool pressed)
        {
            if (!car || !car.player || ModifierImmunity.IsSuppressed(car.player.playerIndex.Value) ||
                (rules.Mode(car.player.playerIndex.Value) == TankMode.None && !Suite.Rules.Any(car.player.playerIndex.Value))) return true;
            int id = car.player.playerIndex.Value;
            if (!pressed) { hornHeld.Remove(id); return true; }
            if (!car.player.IsOwner || !Racing || Menus.SettingsMenu.IsOpen) return true;
            if (!hornHeld.Add(id)) return true; // Held key producing repeat events is ignored.
            Packet packet = new Packet { kind = "shotrequest", id = ++shotRequestSequence,
                epoch = rules.Epoch, player = id, direction = GetAim(car) };
            if (Host) HandleRequest(network.LocalClientId, packet);
            else if (acknowledged) Send(NetworkManager.ServerClientId, packet);
            return true;
        }
        /// <summary>
        /// Tank players inside the start zone during a race may not drop dash mines.
        /// </summary>
        internal bool StartZoneBlocksDash(SphereCarController car)
        {
            return car && car.player && Racing && rules.Mode(car.player.playerIndex.Value) != TankMode.None && TankStartZone.Contains(car);
        }
        /// <summary>
        /// Local checks before sending a dash mine request; the host repeats its own checks before
        /// spawning anything.
        /// </summary>
        internal void OnTankDash(SphereCarController car)
        {
            if (!network || !car || !car.player || ModifierImmunity.IsSuppressed(car.player.playerIndex.Value) || !car.player.IsOwner || !Racing || !prototype.Value || StartZoneBlocksDash(car) ||
                !rules.CanDropOnDash(car.player.playerIndex.Value, rules.Epoch, true, true,
                    !car.player.isDead.Value && !car.player.finishedRace.Value)) return;
            Packet packet = new Packet { kind = "dashmine", id = ++shotRequestSequence, epoch = rules.Epoch,
                player = car.player.playerIndex.Value, direction = GetAim(car) };
            if (Host) HandleRequest(network.LocalClientId, packet);
            else if (acknowledged) Send(NetworkManager.ServerClientId, packet);
        }
        /// <summary>
        /// Host only and only once all peers are accepted. Reads the private draft arrays by
        /// reflection and overwrites leading slots in the order personal, warfare, then weapons,
        /// also writing the networked indices clients read.
        /// </summary>
        internal void ForceDraft(GameManager manager)
        {
            if (!Host || !personalCard || !AllPeersReady()) return;
            var field = HarmonyLib.AccessTools.Field(typeof(GameManager), "_obstaclesToSelect");
            var values = field.GetValue(manager) as System.ValueTuple<int, ObstacleDescription>[];
            if (values == null || values.Length == 0) return;
            string forced = forcedDraft.Value;
            var cards = new List<ObstacleDescription>();
            if (string.Equals(forced, "Personal", StringComparison.OrdinalIgnoreCase) || string.Equals(forced, "Both", StringComparison.OrdinalIgnoreCase)) cards.Add(personalCard);
            if (string.Equals(forced, "Warfare", StringComparison.OrdinalIgnoreCase) || string.Equals(forced, "Both", StringComparison.OrdinalIgnoreCase)) cards.Add(warfareCard);
            var affixField = HarmonyLib.AccessTools.Field(typeof(GameManager), "_obstacleAffixDescriptions");
            var affixValues = affixField.GetValue(manager) as System.ValueTuple<int, ObstacleAffixDescription>[];
            string[] weaponForces = { "AxeDrop", "MineDrop", "BlackHoleDrop", "RoofLaser" };
            for (int weapon = 0; weapon < 4; weapon++)
                if (string.Equals(forced, weaponForces[weapon], StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(forced, "AllWeapons", StringComparison.OrdinalIgnoreCase))
                {
                    var card = ObstacleManager.instance.allowedObstacleDescriptions.FirstOrDefault(
                        d => d && d.id == WeaponSuite.CardIds[weapon]);
                    if (card) cards.Add(card);
                }
            // Cards beyond the number of draft slots are dropped; "Both" replaces slots 0 and 1,
            // while "Off" adds no cards and changes nothing.
            for (int i = 0; i < cards.Count && i < values.Length; i++)
            {
                ObstacleDescription card = cards[i]; int index = ObstacleManager.GetIndexFromDescription(card, false);
                values[i] = new System.ValueTuple<int, ObstacleDescription>(index, card);
                manager.networkVariables.obstaclesToSelectIndices[i] = index;
                // A suppressed card cannot also carry a base-game affix.
                if (affixValues != null && i < affixValues.Length && affixValues[i].Item2 != null && affixValues[i].Item2.IsValid)
                {
                    ObstacleAffixDescription none = ObstacleAffixManager.None;
                    if (none) { affixValues[i] = new System.ValueTuple<int, ObstacleAffixDescription>(0, none); manager.networkVariables.obstaclesModifiersIndices[i] = 0; }
                }
            }
        }

        /// <summary>
        /// Host only. Each physics step moves every shell, removes shells older than 12 seconds and
        /// explodes a shell at its nearest qualifying hit.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Host || !Racing || !prototype.Value) return;
            float dt = Time.fixedDeltaTime;
            for (int i = projectiles.Count - 1; i >= 0; i--)
            {
                Projectile p = projectiles[i]; if (Time.unscaledTime - p.born > 12f) { Emit(new Packet { kind="despawn", id=p.id }); projectiles.RemoveAt(i); continue; }
                Vector3 move = p.velocity * dt;
                RaycastHit[] buffer = new RaycastHit[256];
                // A sphere of radius 0.12 is cast along exactly this step's movement, and hits are
                // sorted because the cast returns them in no set order.
                int count = Physics.SphereCastNonAlloc(p.position, .12f, move.normalized, buffer,
                    move.magnitude, ProjectileLayerMask(), QueryTriggerInteraction.Ignore);
                var hits = buffer.Take(count).OrderBy(x => x.distance);
                bool block = false;
                foreach (RaycastHit hit in hits)
                {
                    // Audio colliders, the shooter's own car and dead or finished players do not
                    // stop a shell.
                    if (IsAudioCollider(hit.collider)) continue;
                    var network = hit.collider.GetComponentInParent<PlayerNetworking>();
                    PlayerData target = network ? network.playerInfos : null;
                    PlayerData shooter = FindPlayer(p.owner);
                    if (target && target.playerIndex.Value == p.owner) continue;
                    if (IsShooterCollider(hit.collider, shooter)) continue;
                    if (target && (target.isDead.Value || target.finishedRace.Value)) continue;
                    block = true;
                    float shotAge = Time.unscaledTime - p.born;
                    if (shotAge < 0.25f)
                        Logger.LogInfo("Tank early projectile impact: shot=" + p.id +
                            " age=" + shotAge.ToString("0.000") +
                            " collider=" + hit.collider.name +
                            " target=" + (target ? target.playerIndex.Value.ToString() : "surface") +
                            " start=" + p.position + " hit=" + hit.point +
                            " timeScale=" + Time.timeScale);
                    // A native shell mine is spawned and destroyed at once to produce the scored
                    // explosion; if none spawns, an explode packet with a kill credit token is
                    // used instead.
                    Obstacle explosion = native.SpawnMine(shooter, hit.point, Vector3.up, false, true);
                    if (explosion)
                    {
                        explosion.Destroy();
                        Emit(new Packet { kind = "shellblast", player = p.owner, id = p.id,
                            position = hit.point, objectId = explosion.NetworkObjectId });
                    }
                    else Emit(new Packet { kind="explode", id=p.id, position=hit.point,
                        statToken = LanleVo.RaceWorkshop.WorkshopKillCredit.Authorize(p.owner, "Cannon") });
                    projectiles.RemoveAt(i); break;
                }
                // Position advances with the old velocity before gravity is added, and every
                // step's position is broadcast.
                if (!block) { p.position += move; p.velocity += Physics.gravity * dt; Emit(new Packet { kind="position", id=p.id, position=p.position }); }
            }
        }
        /// <summary>
        /// Every layer except the split-screen audio layer, or every layer when no audio manager
        /// exists.
        /// </summary>
        private static int ProjectileLayerMask()
        {
            var manager = Sounds.SplitScreenAudio.SplitScreenAudioManager.instance;
            return manager ? ~manager.splitScreenAudioLayer.value : ~0;
        }
        private static bool IsAudioCollider(Collider collider)
        {
            return collider && collider.GetComponentInParent<Sounds.SplitScreenAudio.SplitScreenAudioPlayer>() != null;
        }
        /// <summary>
        /// Counts colliders under the shooter's car or attached to its sphere rigidbody as the
        /// shooter's own.
        /// </summary>
        private static bool IsShooterCollider(Collider collider, PlayerData shooter)
        {
            return collider && shooter && shooter.controller &&
                (collider.transform.IsChildOf(shooter.controller.transform) ||
                    collider.attachedRigidbody == shooter.controller.sphereRigidbody);
        }
        /// <summary>
        /// Projects each enabled, solid, active collider's world bounds onto the aim: centre
        /// distance plus the box's half size along that direction. The largest sum is how far the
        /// car reaches along the aim.
        /// </summary>
        private static Vector3 ClearLaunchPoint(SphereCarController car, Vector3 muzzle, Vector3 direction)
        {
            Vector3 origin = car.sphereRigidbody.position;
            float vehicleReach = 0;
            foreach (Collider collider in car.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy ||
                    IsAudioCollider(collider)) continue;
                Bounds bounds = collider.bounds;
                float center = Vector3.Dot(bounds.center - origin, direction);
                float projectedHalfSize = Mathf.Abs(direction.x) * bounds.extents.x +
                    Mathf.Abs(direction.y) * bounds.extents.y +
                    Mathf.Abs(direction.z) * bounds.extents.z;
                vehicleReach = Mathf.Max(vehicleReach, center + projectedHalfSize);
            }

            // The projectile sphere cast starts from the spawn point. If that point is still
            // inside the car collider Unity reports a startSolid impact at zero
            // distance, before the shooter's projectile has moved at all.
            float muzzleProjection = Vector3.Dot(muzzle - origin, direction);
            // The margin of 0.22 exceeds the 0.12 cast radius; with a reach of 1.5 and a muzzle
            // projection of 1.2 the muzzle moves 0.52 forward.
            float requiredReach = vehicleReach + 0.22f;
            if (muzzleProjection < requiredReach) muzzle += direction * (requiredReach - muzzleProjection);
            return muzzle;
        }
        /// <summary>
        /// Null when no game is running or no player has that index.
        /// </summary>
        private static PlayerData FindPlayer(int id)
        {
            return GameManager.instance ? Game.GameManager.Players.FirstOrDefault(p => p && p.playerIndex.Value == id) : null;
        }
        /// <summary>
        /// Finite components and a squared length between 0.001 and 1e6, meaning a length from
        /// about 0.032 to 1000.
        /// </summary>
        private static bool Valid(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z) && v.sqrMagnitude > .001f && v.sqrMagnitude < 1e6f; }
        /// <summary>
        /// Owners aim with their split-screen camera, falling back to the car's camera and then the
        /// car's forward, always clamped to the turret limits.
        /// </summary>
        private static Vector3 GetAim(SphereCarController car)
        {
            Camera camera = car.PlayerCamera;
            if (car.player && car.player.IsOwner && CameraManager.instance)
            {
                var split = CameraManager.GetCamerasFromIndex(car.player.LocalIndex);
                camera = split.Item1 ?? camera;
            }
            return ClampAim(car, camera ? camera.transform.forward : car.car.forward);
        }
        /// <summary>
        /// Works in car-local space: yaw is free, and becomes 0 when aiming straight up or down;
        /// pitch is clamped to -10 to 45 degrees, so an aim 60 degrees up becomes 45.
        /// </summary>
        private static Vector3 ClampAim(SphereCarController car, Vector3 direction)
        {
            Vector3 local = car.car.InverseTransformDirection(direction.normalized);
            float yaw = local.x * local.x + local.z * local.z < .0001f ? 0 : Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1, 1)) * Mathf.Rad2Deg, -10, 45);
            // Pitch is negated because a positive rotation about x tips Vector3.forward downward
            // in Unity.
            return car.car.TransformDirection(Quaternion.Euler(-pitch, yaw, 0) * Vector3.forward).normalized;
        }
        /// <summary>
        /// Keeps turret visuals only for unsuppressed tank players while a round is active and
        /// weapons are enabled, removing the rest.
        /// </summary>
        private void UpdateTankVisuals()
        {
            HashSet<int> keep = new HashSet<int>();
            if (prototype.Value && rules.RoundActive)
                foreach (PlayerData player in GameManager.Players)
                    if (player && player.controller && !ModifierImmunity.IsSuppressed(player.playerIndex.Value) && rules.Mode(player.playerIndex.Value) != TankMode.None)
                    {
                        int id = player.playerIndex.Value; keep.Add(id);
                        TankVisual tank;
                        // A visual is rebuilt when missing, attached to a different car after a
                        // respawn, or of the wrong kind for the current native asset setting.
                        if (!tanks.TryGetValue(id, out tank) || !tank.root || tank.car != player.controller ||
                            (nativeAssets.Value && native.TurretPrefab && tank.mount == null) ||
                            (!nativeAssets.Value && tank.mount != null))
                        {
                            if (tank != null) RemoveTank(tank);
                            tank = CreateTank(player.controller); tanks[id] = tank;
                        }
                        Vector3 aim;
                        // Owners use their live camera aim; others use the last synced aim or,
                        // failing that, the car's forward.
                        if (player.IsOwner) aim = GetAim(player.controller);
                        else if (!aims.TryGetValue(id, out aim)) aim = player.controller.car.forward;
                        if (tank.mount != null) { tank.mount.SetYaw(syncedTurretYaw); tank.mount.Aim(aim, player.controller.car.up); }
                        else tank.pivot.rotation = Quaternion.LookRotation(aim, player.controller.car.up);
                    }
            foreach (var tank in tanks.ToArray())
                if (!keep.Contains(tank.Key)) { RemoveTank(tank.Value); tanks.Remove(tank.Key); }
        }
        /// <summary>
        /// Prefers a native turret; otherwise builds a primitive hull, two tracks and an aim pivot
        /// with turret and barrel along local +z, scaled by the sphere radius with a minimum of
        /// 0.5.
        /// </summary>
        private TankVisual CreateTank(SphereCarController car)
        {
            if (nativeAssets.Value)
            {
                NativeTankMount native = this.native.CreateTurret(car, syncedTurretYaw);
                if (native != null) return new TankVisual { root = native.root, pivot = native.pivot, car = car, mount = native };
            }
            GameObject root = new GameObject("Tank Foundation Placeholder");
            root.transform.SetParent(car.car, false);
            float s = Mathf.Max(.5f, car.SphereRadius);
            Shape(PrimitiveType.Cube, root.transform, new Vector3(0, .1f * s, 0), new Vector3(1.65f, .25f, 1.7f) * s, new Color(.22f,.35f,.19f));
            Shape(PrimitiveType.Cube, root.transform, new Vector3(-.9f*s,-.05f*s,0), new Vector3(.3f,.4f,2f)*s, new Color(.08f,.1f,.08f));
            Shape(PrimitiveType.Cube, root.transform, new Vector3( .9f*s,-.05f*s,0), new Vector3(.3f,.4f,2f)*s, new Color(.08f,.1f,.08f));
            Transform pivot = new GameObject("Prototype Aim Pivot").transform;
            pivot.SetParent(root.transform, false); pivot.localPosition = Vector3.up * .4f * s;
            Shape(PrimitiveType.Cube, pivot, Vector3.zero, new Vector3(.9f,.35f,.8f)*s, new Color(.3f,.43f,.24f));
            Shape(PrimitiveType.Cube, pivot, new Vector3(0,0,.8f*s), new Vector3(.15f,.15f,1.2f)*s, new Color(.18f,.25f,.14f));
            return new TankVisual { root = root, pivot = pivot, car = car };
        }
        private GameObject Shape(PrimitiveType type, Transform parent, Vector3 position, Vector3 scale, Color color)
        {
            GameObject o = GameObject.CreatePrimitive(type);
            Collider collider = o.GetComponent<Collider>();
            // Colliders are removed so placeholder shapes do not collide with cars or stop shell
            // casts.
            if (collider) { collider.enabled = false; Destroy(collider); }
            o.transform.SetParent(parent, false); o.transform.localPosition = position; o.transform.localScale = scale;
            // Tries the URP Lit shader, then Standard, then Unlit/Color; with none found the
            // primitive keeps its default material.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
            if (shader)
            {
                // Primitive materials must be owned. Renderer.material would
                // instantiate one for the renderer and hide cleanup leaks.
                Material material = new Material(shader);
                material.color = color;
                o.GetComponent<Renderer>().sharedMaterial = material;
                o.AddComponent<OwnedMaterial>().material = material;
            }
            return o;
        }
        /// <summary>
        /// Any existing object with the same id is replaced, so a repeated projectile packet leaves
        /// one shell.
        /// </summary>
        private void WeaponObject(int id, Vector3 position, bool mine)
        {
            RemoveWeapon(id);
            GameObject o = Shape(mine ? PrimitiveType.Cylinder : PrimitiveType.Sphere, null, position, mine ? new Vector3(.65f,.075f,.65f) : Vector3.one*.24f, mine ? new Color(.65f,.18f,.08f) : new Color(.85f,.55f,.12f));
            o.name = mine ? "Tank Mine" : "Tank Cannon Shell"; weapons[id] = o;
        }
        private void RemoveWeapon(int id) { GameObject o; if (weapons.TryGetValue(id, out o)) { if (o) Destroy(o); weapons.Remove(id); } }
        /// <summary>
        /// Copies the car's death explosion effect to the blast point. The copy is built under an
        /// inactive host, its scripts and colliders are disabled and destroyed, and its particles
        /// are cleared before activation, so only particles play.
        /// </summary>
        private void ShowNativeExplosion(SphereCarController car, Vector3 position)
        {
            if (!car || !car.effects || !car.effects.deathEffects) return;
            Transform named = car.effects.deathEffects.transform.Find("CarExplosionVFX");
            if (!named) { Logger.LogWarning("Native CarExplosionVFX was not found on this vehicle"); return; }
            GameObject host = new GameObject("Tank Cannon Explosion");
            host.SetActive(false);
            host.transform.position = position;
            host.transform.rotation =
                Quaternion.FromToRotation(Vector3.up, car.car.up);

            GameObject copy = Instantiate(named.gameObject, host.transform);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // The host is unscaled, so giving the copy the source's world scale as its local scale
            // keeps the effect the same size.
            copy.transform.localScale = named.lossyScale;
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            { behaviour.enabled = false; Destroy(behaviour); }
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
            { collider.enabled = false; Destroy(collider); }

            var systems = copy.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var particle in systems) particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            copy.SetActive(true);
            host.SetActive(true);
            foreach (var particle in systems) particle.Play(false);
            if (car.effects.deathAudioClipCollection)
                Sounds.SplitScreenAudio.SplitScreenAudioManager.PlayClipAtPoint(position, car.effects.deathAudioClipCollection, 1, 1);
            flashes.Add(new Flash { obj = host, end = Time.unscaledTime + 10f, nativeEffect = true });
        }
        /// <summary>
        /// A small placeholder sphere that Update grows and removes after 0.45 seconds.
        /// </summary>
        private void ShowExplosion(Vector3 position) { GameObject o = Shape(PrimitiveType.Sphere, null, position, Vector3.one*.1f, new Color(.8f,.3f,.06f)); flashes.Add(new Flash { obj=o, end=Time.unscaledTime+.45f }); }
        /// <summary>
        /// preserveScoring retires native objects rather than clearing them; both paths reset
        /// shells, reload timers, played sounds, horn state, replay ids and flashes.
        /// </summary>
        private void CleanWeapons(bool preserveScoring = false)
        {
            if (Suite != null) Suite.Cleanup(preserveScoring);
            if (native != null)
            {
                if (preserveScoring) native.RetireForScoring(); else native.Clear();
            }
            foreach (GameObject o in weapons.Values) if (o) Destroy(o); weapons.Clear(); projectiles.Clear(); localCooldown.Clear(); playedShots.Clear();
            hornHeld.Clear(); lastShotRequest.Clear();
            foreach (Flash flash in flashes) if (flash.obj) Destroy(flash.obj); flashes.Clear();
        }
        /// <summary>
        /// Native mounts remove themselves; placeholders are destroyed through their root.
        /// </summary>
        private void RemoveTank(TankVisual tank)
        {
            if (tank.mount != null) tank.mount.Remove();
            else if (tank.root) Destroy(tank.root);
        }
        private void CleanTanks()
        {
            foreach (TankVisual tank in tanks.Values) RemoveTank(tank);
            tanks.Clear();
        }
        /// <summary>
        /// Debug overlay toggled by F7, showing status, keys and ammo and reload for each local
        /// tank player.
        /// </summary>
        private void OnGUI()
        {
            if (!hud) return;
            var text = new System.Text.StringBuilder("TANK CARDS 0.4.11 — " +
                (nativeAssets.Value ? "NATIVE ASSETS" : "PROTOTYPE FALLBACK") + "\n");
            text.AppendLine(status);
            text.AppendLine("F7 hide HUD | F9 reload config | F10 cycle forced draft: " + forcedDraft.Value);
            if (GameManager.instance)
                foreach (PlayerData player in GameManager.Players)
                    if (player && player.IsOwner && !ModifierImmunity.IsSuppressed(player.playerIndex.Value) && rules.Mode(player.playerIndex.Value) != TankMode.None)
                    {
                        float used; localCooldown.TryGetValue(player.playerIndex.Value, out used);
                        text.AppendLine("Ammo: " + (rules.AmmoLimit == 0 ? "Unlimited" : rules.AmmoRemaining(player.playerIndex.Value) + " / " + rules.AmmoLimit));
                        text.AppendLine("Local player " + player.LocalIndex + ": " + rules.Mode(player.playerIndex.Value) + " | Horn: " + Mathf.Max(0f, localCooldown.ContainsKey(player.playerIndex.Value) ? used + (float)rules.ShotInterval - Time.unscaledTime : 0f).ToString("0.0") + "s");
                    }
            GUI.Box(new Rect(12, 75, 650, 125), text.ToString());
        }
        /// <summary>
        /// Unhooks network callbacks, removes patches, and destroys weapons, tanks, owned cards and
        /// thumbnails, native assets and audio.
        /// </summary>
        private void OnDestroy()
        {
            if (network)
            {
                if (network.CustomMessagingManager != null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
                network.OnClientConnectedCallback -= Connected; network.OnClientDisconnectCallback -= Disconnected;
            }
            if (harmony != null) harmony.UnpatchSelf();
            CleanWeapons(); CleanTanks();
            foreach (UnityEngine.Object asset in ownedAssets) if (asset) Destroy(asset);
            if (native != null) native.Dispose();
            if (cannonAudio != null) cannonAudio.Dispose();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Host-only shell state; born uses unscaled time for the 12 second lifetime.
        /// </summary>
        private sealed class Projectile { public int id, owner; public float born; public Vector3 position, velocity; }
        /// <summary>
        /// nativeEffect marks cloned native explosions, which Update leaves unscaled.
        /// </summary>
        private sealed class Flash { public GameObject obj; public float end; public bool nativeEffect; }
        /// <summary>
        /// mount is null for primitive placeholders, which rotate pivot directly.
        /// </summary>
        private sealed class TankVisual { public GameObject root; public Transform pivot; public SphereCarController car; public NativeTankMount mount; }
    }
}
