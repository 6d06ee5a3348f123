/*
 * Runs a handshake and message protocol on one named Netcode channel, so that gameplay modules
 * exchange messages only between peers with identical modules and card lists. Modules register
 * before any lobby and open one channel each. When a NetworkManager listens, Bind hashes modules
 * and cards into a manifest and freezes the card catalog; on the host it also creates a session
 * ID. Clients send hello until welcomed. The host admits matching clients as peers, pushes round
 * state, checks their requests through ProtocolRules and broadcasts events to them. Round epochs
 * let callers discard work from earlier rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using Game;
using HarmonyLib;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CyvoLio.ExtendedCore
{
    /// <summary>
    /// The high execution order makes this Update run after scripts with lower order values in the
    /// same frame.
    /// </summary>
    [BepInPlugin(Guid, "Slip & Skid Extended Core", Version), DefaultExecutionOrder(29000)]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        public const string Guid = "cyvolio.extendedcore";
        public const string Version = "1.0.3";
        public const string Channel = "cyvolio.extendedcore.protocol.v1";
        /// <summary>
        /// Module ID mapped to its protocol version, compared ordinally; part of the manifest hash.
        /// </summary>
        readonly Dictionary<string, string> modules = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// One channel per module ID; incoming envelopes are routed by their module field.
        /// </summary>
        readonly Dictionary<string, CoreChannel> channels = new Dictionary<string, CoreChannel>(StringComparer.Ordinal);
        ConfigEntry<string> forceDraft;
        NetworkManager network;
        Harmony harmony;
        string session, manifest;
        bool acknowledged, wasCountdown;
        float helloAt, stateAt, warningAt;
        /// <summary>
        /// nextRequest and nextEvent number outgoing messages. lastEvent is the highest event
        /// sequence a client has accepted, and later events must exceed it.
        /// </summary>
        int nextRequest, nextEvent, lastEvent;
        /// <summary>
        /// Clients whose hello manifest matched. Only these receive state and events and may send
        /// requests.
        /// </summary>
        readonly HashSet<ulong> peers = new HashSet<ulong>();
        /// <summary>
        /// The last accepted request sequence per sender, so a repeated or older sequence is
        /// rejected.
        /// </summary>
        readonly Dictionary<ulong, int> requests = new Dictionary<ulong, int>();
        public static CorePlugin Instance { get; private set; }
        internal string ForcedDraftId => forceDraft.Value;
        float contactDiagnosticAt;
        /// <summary>
        /// Logs at most one message per three seconds of unscaled time; messages in between are
        /// dropped.
        /// </summary>
        public void ContactDiagnostic(string message)
        {
            if (Time.unscaledTime < contactDiagnosticAt) return;
            contactDiagnosticAt = Time.unscaledTime + 3;
            Note(message);
        }
        public string SessionId => session;
        public RoundToken CaptureRound() => new RoundToken(session, RoundEpoch);
        /// <summary>
        /// A token from CaptureRound stays current only while a round is active and neither the
        /// session nor the epoch has changed since it was captured.
        /// </summary>
        public bool IsCurrent(RoundToken token) => ProtocolRules.IsCurrentRound(RoundActive, session, RoundEpoch, token);
        public int RoundEpoch { get; private set; }
        public bool RoundActive { get; private set; }
        public bool Host => network && network.IsListening && network.IsServer;
        public bool Racing => CoreGame.IsState(GameManager.GameState.Racing);
        public event Action MatchReset;
        public event Action<int> PlayerTeleported;
        public static PlayerData Player(int id) => CoreGame.Players.FirstOrDefault(p => p && p.playerIndex.Value == id);
        public void Note(string text) => Logger.LogInfo(text);

        void Awake()
        {
            Instance = this;
            forceDraft = Config.Bind("Testing", "ForceDraftCardId", "",
                "Host only. Empty disables the override. Set a registered card ID to replace the last native draft offer, without a numeric slot limit. Hidden internal cards are excluded.");
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(CorePlugin).Assembly);
            Note("Extended Core " + Version + " ready; no gameplay cards are supplied by Core. [Core JSON serialization hotfix 1]");
        }

        /// <summary>
        /// Registration throws once networking listens, because Bind computes the manifest from the
        /// modules at that point. Registering the same ID and version again does nothing; a
        /// different version throws.
        /// </summary>
        public void RegisterModule(string id, string version)
        {
            if ((network && network.IsListening) || (NetworkManager.Singleton && NetworkManager.Singleton.IsListening))
                throw new InvalidOperationException("Register modules before entering a network lobby.");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version) || id.Length > 128 || version.Length > 64)
                throw new ArgumentException("Stable module ID and protocol version are required.");
            if (modules.TryGetValue(id, out var existing))
            {
                if (existing != version) throw new InvalidOperationException("Conflicting module versions: " + id);
                return;
            }
            modules.Add(id, version);
        }

        internal void RequireModule(string id)
        {
            if (id == null || !modules.ContainsKey(id))
                throw new InvalidOperationException("Register the owning module before its cards or channel: " + id);
        }

        /// <summary>
        /// A module gets at most one channel. hostRequest runs on the host for accepted requests.
        /// serverEvent runs on the host when it broadcasts and on clients when an event arrives.
        /// requiresRace rejects requests unless a round is active and the game is racing.
        /// </summary>
        public CoreChannel OpenChannel(string module, Action<CoreMessage> hostRequest, Action<CoreMessage> serverEvent, bool requiresRace = true)
        {
            RequireModule(module);
            if (channels.ContainsKey(module)) throw new InvalidOperationException("Duplicate module channel: " + module);
            var channel = new CoreChannel(module, hostRequest, serverEvent, requiresRace);
            channels.Add(module, channel);
            return channel;
        }

        string Manifest()
        {
            // Modules are sorted, so their registration order doesn't matter. Cards follow
            // CoreCards.Entries order, so peers must list the same cards in the same order to
            // match. The SHA-256 hex string is what hello and welcome compare.
            var input = "ExtendedCore/protocol1|" + string.Join("|", modules.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "@" + x.Value)) +
                "|" + string.Join("|", CoreCards.Entries.Select(h => h.Id + ":" + h.AffixTag + ":" + h.Definition.ModuleId + ":" + h.Definition.Template + ":" + h.Definition.Hidden + ":" + h.Definition.Rarity));
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        /// <summary>
        /// Called every frame. It returns early while still bound to the same listening manager, or
        /// while unbound with nothing listening. Otherwise it unhooks the old manager, resets all
        /// protocol state, unfreezes cards and raises MatchReset, then binds to the current manager
        /// if it listens.
        /// </summary>
        void Bind()
        {
            var current = NetworkManager.Singleton;
            if (current == network && current && current.IsListening) return;
            if (!network && (!current || !current.IsListening)) return;
            if (network && network.CustomMessagingManager != null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            if (network) network.OnClientDisconnectCallback -= Disconnected;
            network = null; session = null; peers.Clear(); requests.Clear(); acknowledged = false; RoundEpoch = 0; RoundActive = false; wasCountdown = false;
            nextRequest = nextEvent = lastEvent = 0;
            CoreCards.Unfreeze();
            MatchReset?.Invoke();
            if (!current || !current.IsListening) return;
            network = current; manifest = Manifest(); CoreCards.Freeze();
            // Only the host creates a session; clients take it from the welcome message.
            session = Host ? System.Guid.NewGuid().ToString("N") : null;
            network.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            network.OnClientDisconnectCallback += Disconnected;
            // Zeroed timers make the next Update send the first hello or state immediately.
            helloAt = stateAt = 0;
        }

        void Update()
        {
            CoreCards.EnsureCatalog();
            Bind();
            CoreCards.CompleteModifierPlacements();
            if (!network || !CoreGame.TryGetState(out var state)) return;
            // Clients repeat hello once a second until a welcome is accepted.
            if (!Host && !acknowledged && Time.unscaledTime >= helloAt)
            {
                helloAt = Time.unscaledTime + 1;
                Send(NetworkManager.ServerClientId, new CoreEnvelope { operation = "hello", manifest = manifest });
            }
            var countdown = state == GameManager.GameState.Starting;
            if (Host)
            {
                // The epoch rises once on each entry into the Starting countdown. For example,
                // epoch 3 becomes 4, which invalidates tokens captured during the earlier round.
                if (countdown && !wasCountdown) RoundEpoch++;
                RoundActive = countdown || Racing;
                if (Time.unscaledTime >= stateAt)
                {
                    stateAt = Time.unscaledTime + .5f;
                    // Half-second state pushes let admitted clients follow epoch and active
                    // changes.
                    foreach (var id in network.ConnectedClientsIds.Where(id => id != network.LocalClientId && peers.Contains(id))) SendState(id, "state");
                }
            }
            wasCountdown = countdown;
        }
        void Disconnected(ulong id) { peers.Remove(id); requests.Remove(id); }

        /// <summary>
        /// On the host the epoch rises, which invalidates tokens from the finished round. Clients
        /// only reset locally and take the epoch from the next state push, which is accepted
        /// because it is not lower.
        /// </summary>
        public void MatchEnded()
        {
            if (Host) RoundEpoch++;
            RoundActive = false; wasCountdown = false;
            MatchReset?.Invoke();
        }

        public void NotifyTeleported(int player) => PlayerTeleported?.Invoke(player);

        void Send(ulong id, CoreEnvelope envelope) => CoreWire.Send(network, Channel, id, CoreJsonCodec.Serialize(envelope));
        void SendState(ulong id, string operation) => Send(id, new CoreEnvelope { operation = operation, session = session, manifest = manifest, epoch = RoundEpoch, active = RoundActive });

        /// <summary>
        /// Clients drop requests until acknowledged. The host dispatches its own requests directly
        /// with its own client ID as sender, so they pass the same checks as remote ones.
        /// </summary>
        internal void Request(CoreChannel channel, CoreMessage message)
        {
            if (!network || message == null) return;
            if (!Host && !acknowledged)
            {
                if (message.hasContact) ContactDiagnostic("Contact request waiting for Core compatibility handshake");
                return;
            }
            var envelope = new CoreEnvelope { operation = "request", module = channel.Module, session = session, epoch = RoundEpoch, sequence = ++nextRequest, message = message };
            if (Host) DispatchRequest(network.LocalClientId, envelope);
            else Send(NetworkManager.ServerClientId, envelope);
        }
        internal void Broadcast(CoreChannel channel, CoreMessage message)
        {
            // Only the host broadcasts. Admitted peers get the envelope, then the host's own
            // ServerEvent handler runs with the same message.
            if (!Host || message == null) return;
            var envelope = new CoreEnvelope { operation = "event", module = channel.Module, session = session, epoch = RoundEpoch, sequence = ++nextEvent, message = message };
            foreach (var id in network.ConnectedClientsIds.Where(id => id != network.LocalClientId && peers.Contains(id))) Send(id, envelope);
            channel.ServerEvent?.Invoke(message);
        }
        /// <summary>
        /// A request is rejected unless its player index resolves to a player owned by the sender,
        /// and the session, epoch, race and sequence checks pass.
        /// </summary>
        void DispatchRequest(ulong sender, CoreEnvelope envelope)
        {
            if (envelope.message == null || envelope.module == null || !channels.TryGetValue(envelope.module, out var channel)) return;
            var player = Player(envelope.message.player);
            // A sender with no earlier request gets previous 0, so its first sequence must be at
            // least 1.
            requests.TryGetValue(sender, out var previous);
            var ownerMatches = player && player.OwnerClientId == sender;
            if (!ProtocolRules.AcceptRequest(sender == network.LocalClientId || peers.Contains(sender),
                envelope.session == session, envelope.epoch == RoundEpoch, ownerMatches,
                channel.RequiresRace, RoundActive && Racing, envelope.sequence, previous))
            {
                ContactDiagnostic("Core request rejected: module=" + envelope.module + " sender=" + sender + " player=" + envelope.message.player +
                    " owner=" + ownerMatches + " peer=" + peers.Contains(sender) + " session=" + (envelope.session == session) +
                    " epoch=" + envelope.epoch + "/" + RoundEpoch + " racing=" + (RoundActive && Racing));
                return;
            }
            // The sequence is stored only after acceptance, so rejected requests don't advance it.
            requests[sender] = envelope.sequence;
            channel.HostRequest?.Invoke(envelope.message);
        }

        /// <summary>
        /// Oversized payloads and strings are dropped before decoding. Any exception is logged and
        /// the message is discarded. The host reacts only to hello and request; clients accept
        /// messages only from the server.
        /// </summary>
        void Receive(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (reader.Length > CoreWire.MaxReceiveBytes) return;
                reader.ReadValueSafe(out string json, false);
                if (json == null || json.Length > CoreWire.MaxCharacters) return;
                if (!(CoreJsonCodec.Deserialize(json, typeof(CoreEnvelope)) is CoreEnvelope envelope)) return;
                if (Host)
                {
                    if (envelope.operation == "hello")
                    {
                        // A hello is ignored unless the sender is currently connected.
                        if (!network.ConnectedClients.ContainsKey(sender)) return;
                        // A mismatched manifest gets a denial and the client never becomes a peer,
                        // so CanStart keeps waiting.
                        if (envelope.manifest != manifest) { Send(sender, new CoreEnvelope { operation = "denied" }); return; }
                        peers.Add(sender);
                        SendState(sender, "welcome");
                    }
                    else if (envelope.operation == "request") DispatchRequest(sender, envelope);
                    return;
                }
                if (sender != NetworkManager.ServerClientId) return;
                if (envelope.operation == "denied")
                {
                    Note("Core compatibility mismatch: every player needs the same gameplay modules and versions.");
                    return;
                }
                if (envelope.operation == "welcome")
                {
                    if (envelope.manifest != manifest || string.IsNullOrEmpty(envelope.session)) return;
                    // A new session resets the event sequence, since the new host numbers events
                    // from 1.
                    if (session != envelope.session) lastEvent = 0;
                    session = envelope.session; acknowledged = true; RoundEpoch = envelope.epoch; RoundActive = envelope.active; return;
                }
                if (!acknowledged || envelope.session != session) return;
                if (envelope.operation == "state")
                {
                    // A lower epoch is ignored, so a delayed state cannot roll the round back.
                    if (envelope.epoch >= RoundEpoch) { RoundEpoch = envelope.epoch; RoundActive = envelope.active; }
                    return;
                }
                // fromServer and sessionMatches are passed as true because the checks above have
                // already enforced them.
                if (envelope.operation != "event" ||
                    envelope.message == null ||
                    !ProtocolRules.AcceptEvent(true, acknowledged, true, envelope.epoch == RoundEpoch,
                        envelope.sequence, lastEvent))
                    return;
                if (envelope.module == null || !channels.TryGetValue(envelope.module, out var channel)) return;
                lastEvent = envelope.sequence; channel.ServerEvent?.Invoke(envelope.message);
            }
            catch (Exception ex) { Note("Rejected Core message: " + ex.Message); }
        }

        /// <summary>
        /// Starting is never blocked on a client or when no modules are registered. Otherwise every
        /// connected client except the host must be a peer. A waiting note is logged at most every
        /// five seconds.
        /// </summary>
        internal bool CanStart()
        {
            if (!Host || modules.Count == 0) return true;
            var peersReady = network.ConnectedClientsIds.All(id => id == network.LocalClientId || peers.Contains(id));
            if (!peersReady && Time.unscaledTime >= warningAt)
            {
                warningAt = Time.unscaledTime + 5;
                Note("Waiting for matching Extended Core gameplay modules on every client.");
            }
            return peersReady;
        }
        void OnDestroy()
        {
            if (network) network.OnClientDisconnectCallback -= Disconnected;
            if (network && network.CustomMessagingManager != null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            harmony?.UnpatchSelf();
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>
    /// Destroys the materials in owned when its object is destroyed. CoreVisual records each
    /// material it creates for a shape or clone here.
    /// </summary>
    public sealed class CoreMaterials : MonoBehaviour
    {
        internal readonly List<Material> owned = new List<Material>();
        void OnDestroy() { foreach (var material in owned) if (material) Destroy(material); }
    }

    public static class CoreVisual
    {
        public static Material Material(Color color)
        {
            // Tries the URP unlit shader, then Unlit/Color for opaque colors only, then Standard;
            // transparent colors without URP go straight to Standard.
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? (color.a < 1 ? null : Shader.Find("Unlit/Color")) ?? Shader.Find("Standard"));
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            // For alpha below 1, sets both the URP surface and Standard mode properties where
            // present, alpha blending without depth writes, and the transparent render queue 3000.
            if (color.a < 1)
            {
                if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1);
                if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3);
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.renderQueue = 3000;
            }
            return material;
        }
        public static GameObject Shape(PrimitiveType type, string name, Color color, Vector3 scale)
        {
            var obj = GameObject.CreatePrimitive(type);
            obj.name = name;
            var collider = obj.GetComponent<Collider>();
            // The collider is also disabled because Destroy only takes effect at the end of the
            // frame.
            if (collider) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            obj.transform.localScale = scale;
            var material = Material(color);
            obj.GetComponent<Renderer>().sharedMaterial = material;
            obj.AddComponent<CoreMaterials>().owned.Add(material);
            return obj;
        }
        public static GameObject Bomb(string name, Color color)
        {
            var root = new GameObject(name);
            Shape(PrimitiveType.Sphere, "Bomb", color, Vector3.one * .8f).transform.SetParent(root.transform, false);
            var fuse = Shape(PrimitiveType.Cylinder, "Fuse", new Color(1, .8f, .2f, color.a), new Vector3(.08f, .15f, .08f));
            fuse.transform.SetParent(root.transform, false);
            fuse.transform.localPosition = new Vector3(.1f, .45f, 0);
            fuse.transform.localRotation = Quaternion.Euler(0, 0, -25);
            var spark = Shape(PrimitiveType.Sphere, "Fuse spark", new Color(1, .5f, .1f, color.a), Vector3.one * .16f);
            spark.transform.SetParent(root.transform, false);
            spark.transform.localPosition = new Vector3(.16f, .6f, 0);
            return root;
        }
        public static GameObject Clone(GameObject source, string name, Color tint, bool recolor = true)
        {
            // The copy is created under an inactive parent so its scripts don't start while it is
            // stripped. Scripts are disabled and then destroyed, obstacles first and NetworkObject
            // last. Animators, colliders, bodies, audio and particles are removed, leaving
            // renderers.
            var staging = new GameObject("Chaos clone staging");
            staging.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(source, staging.transform);
            clone.name = name;
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true).OrderBy(b => b is NetworkObject ? 2 : b is Obstacles.Obstacle ? 0 : 1)) UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var animator in clone.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(animator);
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            foreach (var audio in clone.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(audio);
            foreach (var effect in clone.GetComponentsInChildren<ParticleSystem>(true)) UnityEngine.Object.DestroyImmediate(effect);
            var owner = clone.AddComponent<CoreMaterials>();
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (recolor)
                {
                    // Each material slot gets its own new tint material, all owned by the clone's
                    // CoreMaterials.
                    var materials = renderer.sharedMaterials.Select(m => Material(tint)).ToArray();
                    renderer.sharedMaterials = materials;
                    owner.owned.AddRange(materials);
                }
                renderer.enabled = true;
            }
            // The copy is detached to the scene root and activated before the staging object is
            // destroyed.
            clone.transform.SetParent(null, false);
            clone.SetActive(true);
            UnityEngine.Object.Destroy(staging);
            return clone;
        }
        public static GameObject Line(Vector3 a, Vector3 b, Color color, float width)
        {
            var line = Shape(PrimitiveType.Cube, "Chaos line", color, Vector3.one);
            PositionLine(line, a, b, width);
            return line;
        }
        public static void PositionLine(GameObject line, Vector3 a, Vector3 b, float width)
        {
            var delta = b - a;
            line.transform.position = (a + b) * .5f;
            // Segments shorter than about 0.03 units get no rotation, since LookRotation needs a
            // nonzero direction.
            line.transform.rotation = delta.sqrMagnitude > .001f ? Quaternion.LookRotation(delta) : Quaternion.identity;
            // The cube's local z, aimed from a to b, is stretched to the segment length. For
            // example, a (0,0,0), b (0,0,4) and width 0.1 give a 0.1 by 0.1 by 4 box centred at
            // (0,0,2).
            line.transform.localScale = new Vector3(width, width, delta.magnitude);
        }
        public static void Pulse(Vector3 position, Color color)
        {
            // A 40 percent transparent sphere with a diameter of 2, destroyed after 0.3 seconds.
            var pulse = Shape(PrimitiveType.Sphere, "Chaos pulse", new Color(color.r, color.g, color.b, .4f), Vector3.one * 2);
            pulse.transform.position = position;
            UnityEngine.Object.Destroy(pulse, .3f);
        }
    }

    public readonly struct RoundToken
    {
        public string Session { get; }
        public int Epoch { get; }
        public RoundToken(string session, int epoch) { Session = session; Epoch = epoch; }
    }

    /// <summary>Pure protocol gates as small helpers.</summary>
    public static class ProtocolRules
    {
        /// <summary>
        /// A non-empty session is required, so a token captured before any session exists is never
        /// current.
        /// </summary>
        public static bool IsCurrentRound(bool active, string session, int epoch, RoundToken token)
            => active && !string.IsNullOrEmpty(session) && session == token.Session && epoch == token.Epoch;

        public static bool AcceptRequest(bool peerReady, bool sessionMatches, bool epochMatches, bool ownerMatches,
            bool raceRequired, bool racing, int sequence, int previous)
            => peerReady && sessionMatches && epochMatches && ownerMatches && (!raceRequired || racing) && sequence > previous;

        public static bool AcceptEvent(bool fromServer, bool acknowledged, bool sessionMatches,
            bool epochMatches, int sequence, int previous)
            => fromServer && acknowledged && sessionMatches && epochMatches && sequence > previous;
    }
}
