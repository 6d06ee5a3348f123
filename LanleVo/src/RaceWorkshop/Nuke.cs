/*
 * Runs a placeable nuke obstacle during races. Each client tests its own players against a capsule
 * around the bomb model and asks the host to ignite; the host checks the contact again with a
 * looser margin and broadcasts ignition. After a fuse it broadcasts a blast packet. Receive
 * applies both packets on every peer: ignition starts the warning sound and charge effect, while
 * the blast hides the model, kills locally owned players within the lethal radius and spawns
 * NukeBlastEffects. When the rules epoch changes, the per-bomb flags are reset in both Update and
 * Receive, so the bomb rearms every round.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Game;
using UnityEngine;
using Player;
using Obstacles;
using Unity.Netcode;
namespace LanleVo.RaceWorkshop
{
    /// <summary>
    /// Sits on a placed workshop object; does nothing until Init has given it an owner.
    /// </summary>
    public sealed class WorkshopNuke : MonoBehaviour
    {
        /// <summary>
        /// Placed workshop object; while it is null, Update returns at once.
        /// </summary>
        private WorkshopObject owner;
        /// <summary>
        /// ignited means the fuse is running; spent means the blast was applied. Both stay set
        /// until the rules epoch changes.
        /// </summary>
        private bool ignited, spent;
        /// <summary>
        /// detonateAt is in unscaled time and only the host acts on it; nextRequest throttles
        /// ignition requests from this client.
        /// </summary>
        private float detonateAt, nextRequest;
        private AudioSource source;
        /// <summary>
        /// Starts at -1 so the first active Update always runs the reset branch.
        /// </summary>
        private int epoch = -1;
        private readonly static float FuseSeconds = 1.6f;
        private GameObject bombModel;
        /// <summary>
        /// Keeps the host from emitting a blast packet on every frame between detonateAt and the
        /// arrival of its own blast packet.
        /// </summary>
        private bool blastSent;
        private NukeChargeEffect chargeEffect;
        /// <summary>
        /// Shared by all nukes; audioAttempted makes the WAV load run at most once per process,
        /// even after it fails.
        /// </summary>
        private static AudioClip warningClip;
        private static bool audioAttempted;

        /// <summary>
        /// Builds a child holder for the model and tries the external model before falling back to
        /// primitives. The audio source is fully 2D (spatialBlend 0), so the warning sounds the
        /// same wherever the listener is.
        /// </summary>
        internal void Init(WorkshopObject item)
        {
            owner = item;
            bombModel = new GameObject("Nuke visible model");
            bombModel.transform.SetParent(transform, false);
            if (!WorkshopNukeModel.TryAttach(bombModel.transform, WorkshopPlugin.Instance))
                CreateFallbackModel();
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0.8f;
        }

        private void CreateFallbackModel()
        {
            GameObject bomb = WorkshopVisual.Shape(PrimitiveType.Cylinder, "Nuclear bomb casing",
                new Color(.32f, .39f, .24f), new Vector3(1.2f, 2.3f, 1.2f));
            bomb.transform.SetParent(bombModel.transform, false);
            bomb.transform.localPosition = Vector3.up * 1.3f;

            GameObject nose = WorkshopVisual.Shape(PrimitiveType.Sphere, "Nuclear bomb nose",
                new Color(.42f, .48f, .27f), new Vector3(1.2f, .85f, 1.2f));
            nose.transform.SetParent(bombModel.transform, false);
            nose.transform.localPosition = Vector3.up * 2.55f;

            for (int i = 0; i < 4; i++)
            {
                GameObject fin = WorkshopVisual.Shape(PrimitiveType.Cube, "Bomb fin",
                    new Color(.20f, .24f, .19f), new Vector3(.17f, .9f, .8f));
                fin.transform.SetParent(bombModel.transform, false);
                // Rotates the offset (.7, .45, 0) about Y so each fin sits on a different side,
                // then turns the fin to match.
                fin.transform.localPosition = (Quaternion.Euler(0f, i * 90f, 0f) *
                    new Vector3(.7f, .45f, 0f));
                fin.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
            }
            // Shifts every part down by 1.55, for example the casing centre from 1.3 to -0.25 and
            // the nose from 2.55 to 1.0, relative to the holder origin.
            foreach (Transform child in bombModel.transform)
                child.localPosition -= Vector3.up * 1.55f;
        }

        private void Update()
        {
            WorkshopPlugin p = WorkshopPlugin.Instance;
            // Nothing runs outside an active, racing round or before the object is placed.
            if (!p || !owner || !owner.Placed || !p.Racing || !p.Rules.active)
                return;
            // Rearms the bomb for a new round, clears the request throttle, shows the model again
            // and removes any leftover charge effect.
            if (epoch != p.Rules.epoch)
            {
                epoch = p.Rules.epoch;
                ignited = false;
                spent = false;
                blastSent = false;
                nextRequest = 0f;
                if (bombModel)
                    bombModel.SetActive(true);
                StopCharge();
            }
            // Host only. Unscaled time keeps the fuse independent of time scale. The settings
            // travel in the packet, so every peer applies the host's radius and force.
            if (p.Host && ignited && !spent && !blastSent && Time.unscaledTime >= detonateAt)
            {
                blastSent = true;
                p.Emit(new WorkshopPacket
                {
                    kind = "nukeblast",
                    objectId = owner.obstacle.NetworkObjectId,
                    number = p.Settings["NukeRadius"],
                    shockRadius = p.Settings["NukeShockRadius"],
                    shockForce = p.Settings["NukeShockForce"]
                });
            }
            // Once ignited or spent, or within the .35 s throttle, no further ignition requests
            // are sent.
            if (ignited || spent || Time.unscaledTime < nextRequest)
                return;

            // Only players owned by this client are tested, so each client speaks for its own
            // players.
            foreach (PlayerData player in GameManager.Players)
            {
                if (!player || !player.IsOwner || player.isDead.Value || player.finishedRace.Value ||
                    !player.controller || !player.controller.sphereRigidbody)
                    continue;
                if (InTriggerZone(player.controller.sphereRigidbody.position, false))
                {
                    // If the host rejects the request, the next attempt comes .35 s later.
                    nextRequest = Time.unscaledTime + .35f;
                    p.Request(new WorkshopPacket
                    {
                        kind = "nukeignite",
                        player = player.playerIndex.Value,
                        objectId = owner.obstacle.NetworkObjectId,
                        hasContact = true,
                        position = player.controller.sphereRigidbody.position,
                        velocity = player.controller.sphereRigidbody.velocity
                    });
                    // Sends at most one request per frame.
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a local-space box from every enabled renderer and tests the player against an
        /// upright capsule inside it. The host passes true for a wider allowance (.18 vs .08), so
        /// small position drift doesn't reject a request the client already accepted.
        /// </summary>
        private bool InTriggerZone(Vector3 playerPosition, bool hostValidation)
        {
            // A hidden or destroyed model never triggers.
            if (!bombModel || !bombModel.activeInHierarchy)
                return false;

            Transform modelTransform = bombModel.transform;
            Renderer[] modelRenderers = bombModel.GetComponentsInChildren<Renderer>(false);
            bool hasBounds = false;
            Vector3 minimum = Vector3.zero;
            Vector3 maximum = Vector3.zero;
            foreach (Renderer modelRenderer in modelRenderers)
            {
                if (!modelRenderer || !modelRenderer.enabled)
                    continue;
                Bounds bounds = modelRenderer.bounds;
                // Transforms all eight corners of each world-space bounds into model space, so the
                // box follows the model's rotation.
                for (int xSign = -1; xSign <= 1; xSign += 2)
                for (int ySign = -1; ySign <= 1; ySign += 2)
                for (int zSign = -1; zSign <= 1; zSign += 2)
                {
                    Vector3 local = modelTransform.InverseTransformPoint(bounds.center +
                        Vector3.Scale(bounds.extents, new Vector3(xSign, ySign, zSign)));
                    if (!hasBounds)
                    {
                        minimum = maximum = local;
                        hasBounds = true;
                    }
                    else
                    {
                        minimum = Vector3.Min(minimum, local);
                        maximum = Vector3.Max(maximum, local);
                    }
                }
            }
            // No enabled renderer means there is no zone at all.
            if (!hasBounds)
                return false;

            Vector3 playerLocal = modelTransform.InverseTransformPoint(playerPosition);
            Vector3 center = (minimum + maximum) * .5f;
            Vector3 size = maximum - minimum;
            const float playerRadius = .55f;
            float allowance = hostValidation ? .18f : .08f;
            // Example: width 1.2 on x and z with the client allowance gives radius .6 + .55 + .08
            // = 1.23.
            float radius = Mathf.Max(size.x, size.z) * .5f + playerRadius + allowance;
            float bottom = minimum.y + radius;
            float top = maximum.y - radius;
            // The capsule's segment runs from bottom to top. If the model is shorter than twice
            // the radius, bottom exceeds top, and Min/Max keep the clamp range valid. With min.y
            // -1.4 and max.y 2.2 the segment is -0.17..0.97; a player at local (1, 3, 0) with
            // centre x 0 clamps to 0.97, and 1 + 4.12 > 1.51 puts it outside.
            float height = Mathf.Clamp(playerLocal.y, Mathf.Min(bottom, top), Mathf.Max(bottom, top));
            Vector3 deltaFromCenter = playerLocal - new Vector3(center.x, height, center.z);
            return deltaFromCenter.sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// World centre of the union of enabled renderer bounds. Receive calls it before hiding the
        /// model; once the model is inactive no renderers are found and the holder's position is
        /// used.
        /// </summary>
        private Vector3 BlastCentre()
        {
            if (!bombModel)
                return owner ? owner.Area.position : transform.position;
            Renderer[] renderers = bombModel.GetComponentsInChildren<Renderer>(false);
            bool has = false;
            Bounds b = new Bounds();
            foreach (Renderer r in renderers)
            {
                if (!r || !r.enabled)
                    continue;
                if (!has)
                {
                    b = r.bounds;
                    has = true;
                }
                else
                    b.Encapsulate(r.bounds);
            }
            return has ? b.center : bombModel.transform.position;
        }

        /// <summary>
        /// Host-side check of an ignition request. It finds the placed object with kind 14 and the
        /// packet's network id, and ignores bombs that are already ignited or spent.
        /// </summary>
        internal static void RequestIgnition(WorkshopPlugin p, PlayerData player, WorkshopPacket packet)
        {
            if (!p.Host || !p.Rules.active || !p.Racing || !player || player.isDead.Value ||
                !player.controller || !player.controller.sphereRigidbody)
                return;
            ulong id = packet.objectId;
            WorkshopObject item = p.World.objects.FirstOrDefault(o => o && o.kind == 14 &&
                o.Placed && o.obstacle.NetworkObjectId == id);
            if (!item)
                return;
            WorkshopNuke nuke = item.GetComponentInChildren<WorkshopNuke>();
            if (!nuke || nuke.ignited || nuke.spent)
                return;
            // Rejects the request unless the client reported contact, the shared contact validator
            // accepts the position and velocity, and the position lies in the wider host zone.
            if (!packet.hasContact ||
                !CyvoLio.ExtendedCore.CoreContact.Validate(player, packet.position, packet.velocity) ||
                !nuke.InTriggerZone(packet.position, true))
            {
                CyvoLio.ExtendedCore.CorePlugin.Instance.ContactDiagnostic(
                    "Nuke contact rejected: player=" + player.playerIndex.Value + " object=" + id);
                return;
            }
            p.Note("Nuke contact accepted: player=" + player.playerIndex.Value + " object=" + id);
            // The broadcast carries only the object id; every peer, the host included, starts the
            // fuse in Receive.
            p.Emit(new WorkshopPacket { kind = "nukeignite", objectId = id });
        }
        /// <summary>
        /// Applies nukeignite and nukeblast on every peer. It repeats the epoch reset because a
        /// packet can arrive before Update has seen the new epoch.
        /// </summary>
        internal static void Receive(WorkshopPlugin p, WorkshopPacket packet)
        {
            WorkshopObject item = p.World.objects.FirstOrDefault(o => o && o.kind == 14 &&
                o.Placed && o.obstacle.NetworkObjectId == packet.objectId);
            if (!item)
                return;
            WorkshopNuke nuke = item.GetComponentInChildren<WorkshopNuke>();
            if (!nuke)
                return;
            if (nuke.epoch != p.Rules.epoch)
            {
                nuke.epoch = p.Rules.epoch;
                nuke.ignited = false;
                nuke.spent = false;
                nuke.blastSent = false;
                if (nuke.bombModel)
                    nuke.bombModel.SetActive(true);
                nuke.StopCharge();
            }
            if (packet.kind == "nukeignite")
            {
                // Duplicate ignitions are ignored, so the fuse and the sound start once.
                if (nuke.ignited || nuke.spent)
                    return;
                nuke.ignited = true;
                // Set on every peer, but only the host's Update acts on it.
                nuke.detonateAt = Time.unscaledTime + FuseSeconds;
                nuke.PlayWarning(p);

                nuke.StopCharge();
                // Any earlier charge effect was cleared just above, so one is attached to the
                // model.
                nuke.chargeEffect = NukeChargeEffect.Spawn(nuke.bombModel.transform);
                return;
            }

            if (packet.kind == "nukeblast")
            {
                // A duplicate blast is ignored. ignited is also set so Update stops sending
                // requests until the next epoch.
                if (nuke.spent)
                    return;
                nuke.spent = true;
                nuke.ignited = true;
                nuke.StopCharge();
                // The clamps bound host-supplied values, for example a radius of 300 becomes 200
                // and a negative force becomes 0.
                float radius = Mathf.Clamp(packet.number, 1f, 200f);
                float waveRadius = Mathf.Clamp(packet.shockRadius, 1f, 500f);
                float force = Mathf.Clamp(packet.shockForce, 0f, 50f);
                Vector3 centre = nuke.BlastCentre();
                if (nuke.bombModel)
                    nuke.bombModel.SetActive(false);
                HashSet<int> immediateVictims = new HashSet<int>();
                // Each peer kills only players it owns, so each victim dies once, through its
                // owner. The check uses full 3D distance from the centre.
                foreach (PlayerData victim in GameManager.Players)
                {
                    if (!victim || !victim.IsOwner || victim.isDead.Value ||
                        victim.finishedRace.Value || !victim.controller ||
                        !victim.controller.sphereRigidbody || !victim.playerNetworking)
                        continue;
                    if (Vector3.Distance(victim.controller.sphereRigidbody.position, centre) <= radius)
                    {
                        immediateVictims.Add(victim.playerIndex.Value);
                        victim.playerNetworking.Die(null);
                    }
                }
                // Players killed here are passed on so the shockwave skips them.
                NukeBlastEffects.Spawn(centre, radius, waveRadius, force, immediateVictims);
            }
        }
        /// <summary>
        /// Destroys the charge effect object and clears the reference; calling it twice does
        /// nothing.
        /// </summary>
        private void StopCharge()
        {
            if (chargeEffect)
            {
                Destroy(chargeEffect.gameObject);
                chargeEffect = null;
            }
        }
        private void OnDestroy()
        {
            StopCharge();
        }

        /// <summary>
        /// On first use, loads a WAV beside the plugin assembly and builds an AudioClip through
        /// reflection, including non-public members. A missing file or method throws, and the
        /// exception is only logged.
        /// </summary>
        private void PlayWarning(WorkshopPlugin p)
        {
            if (!warningClip && !audioAttempted)
            {
                audioAttempted = true;
                try
                {
                    string path = Path.Combine(Path.GetDirectoryName(p.Info.Location), "believe_nuke.wav");
                    if (!File.Exists(path))
                        throw new FileNotFoundException("Nuke warning audio missing", path);
                    PcmWave wave = PcmWave.Decode(File.ReadAllBytes(path));
                    BindingFlags flags = BindingFlags.Static | BindingFlags.Instance |
                        BindingFlags.Public | BindingFlags.NonPublic;
                    MethodInfo construct = typeof(AudioClip).GetMethod("Construct_Internal", flags);
                    MethodInfo create = typeof(AudioClip).GetMethod("CreateUserSound", flags);
                    MethodInfo setData = typeof(AudioClip).GetMethod("SetData", flags, null,
                        new[] { typeof(AudioClip), typeof(float[]), typeof(int), typeof(int) }, null);
                    if (construct == null || create == null || setData == null)
                        throw new InvalidOperationException("Audio patcher required for WAV playback");
                    warningClip = (AudioClip)construct.Invoke(null, null);
                    // Length is frames per channel: for example 88200 interleaved stereo samples
                    // give 44100 frames.
                    create.Invoke(warningClip, new object[] { "Nuke warning", wave.samples.Length / wave.channels,
                        wave.channels, wave.rate, false });
                    bool uploaded = (bool)setData.Invoke(null, new object[] { warningClip, wave.samples,
                        wave.samples.Length / wave.channels, 0 });
                    if (!uploaded) throw new InvalidOperationException("Unable to upload WAV samples");
                }
                catch (Exception exception)
                {
                    p.Note("Nuke audio could not load: " + exception.Message);
                }
            }
            // Restarts the clip from the beginning if it is already playing.
            if (source && warningClip)
            {
                source.Stop();
                source.clip = warningClip;
                source.Play();
            }
        }
    }

    /// <summary>
    /// Self-contained blast visuals that destroy themselves after Lifetime. They push each
    /// unaffected owned player once as a shockwave ring sweeps past.
    /// </summary>
    public sealed class NukeBlastEffects : MonoBehaviour
    {
        private sealed class Ring
        {
            internal LineRenderer line;
            internal Material material;
            internal readonly HashSet<int> hit = new HashSet<int>();
            /// <summary>
            /// delay offsets each ring's start; lastRadius is the previous frame's radius, which
            /// bounds the band swept this frame.
            /// </summary>
            internal float delay, lastRadius;
        }
        private Transform fireball;
        private Renderer fireRenderer;
        private float started, lethalRadius, shockRadius, shockForce;
        private readonly List<Ring> rings = new List<Ring>();
        /// <summary>
        /// Players already killed or pushed. It is shared by all rings, so each player is pushed at
        /// most once per blast.
        /// </summary>
        private readonly HashSet<int> affectedPlayers = new HashSet<int>();
        private readonly List<Transform> cloud = new List<Transform>();
        private readonly List<Renderer> cloudRenderers = new List<Renderer>();
        private readonly List<Material> materials = new List<Material>();
        private const float ShockDuration = 3.8f, Lifetime = 12f;
        private const int Segments = 72;

        /// <summary>
        /// Clamps to the same ranges as Receive, so direct callers are bounded too.
        /// </summary>
        internal static void Spawn(Vector3 centre, float radius, float waveRadius, float pushStrength,
            IEnumerable<int> initiallyAffected = null)
        {
            GameObject go = new GameObject("Nuclear explosion visuals and shockwave");
            go.transform.position = centre;
            NukeBlastEffects effect = go.AddComponent<NukeBlastEffects>();
            effect.Begin(Mathf.Clamp(radius, 1f, 200f), Mathf.Clamp(waveRadius, 1f, 500f),
                Mathf.Clamp(pushStrength, 0f, 50f));
            if (initiallyAffected != null)
            {
                foreach (int playerIndex in initiallyAffected)
                    effect.affectedPlayers.Add(playerIndex);
            }
        }

        /// <summary>
        /// The fireball is a unit sphere scaled in Update. The three rings start .22 s apart. Of
        /// the 25 cloud spheres, the first 9 form the stem and the other 16 the cap.
        /// </summary>
        private void Begin(float radius, float waveRadius, float pushStrength)
        {
            started = Time.unscaledTime;
            lethalRadius = radius;
            shockRadius = waveRadius;
            shockForce = pushStrength;

            GameObject core = WorkshopVisual.Shape(PrimitiveType.Sphere, "Rapid expanding nuclear fireball",
                new Color(1f, .55f, .14f, 1f), Vector3.one);
            core.transform.SetParent(transform, false);
            fireball = core.transform;
            fireRenderer = core.GetComponent<Renderer>();

            for (int i = 0; i < 3; i++)
            {
                GameObject ringObject = new GameObject("Shockwave distortion ring " + (i + 1));
                ringObject.transform.SetParent(transform, false);
                LineRenderer ring = ringObject.AddComponent<LineRenderer>();
                ring.useWorldSpace = false;
                ring.loop = true;
                ring.positionCount = Segments;
                // Each ring gets its own material so its alpha fades independently; OnDestroy
                // frees these materials.
                Material material = WorkshopVisual.Material(new Color(.80f, .94f, 1f, .56f));
                ring.sharedMaterial = material;
                materials.Add(material);
                ring.startWidth = ring.endWidth = 1f;
                ring.numCornerVertices = 2;
                rings.Add(new Ring { line = ring, material = material, delay = i * .22f });
            }

            for (int i = 0; i < 25; i++)
            {
                bool cap = i >= 9;
                GameObject part = WorkshopVisual.Shape(PrimitiveType.Sphere,
                    cap ? "Mushroom cloud cap" : "Mushroom cloud stem",
                    new Color(.48f, .42f, .37f, .78f), Vector3.one);
                part.transform.SetParent(transform, false);
                cloud.Add(part.transform);
                cloudRenderers.Add(part.GetComponent<Renderer>());
            }
        }

        /// <summary>
        /// Writes both _BaseColor and _Color, whichever the shader exposes.
        /// </summary>
        private static void Tint(Renderer r, Color c)
        {
            if (!r) return;
            Material m = r.sharedMaterial;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }

        private static void Tint(Material m, Color c)
        {
            if (!m) return;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }

        private void Update()
        {
            float t = Time.unscaledTime - started;
            if (t >= Lifetime) { Destroy(gameObject); return; }

            // The fireball reaches full size at .55 s with a cubic ease-out: at t .275, burst .5
            // gives expand .875.
            float burst = Mathf.Clamp01(t / .55f);
            float expand = 1f - Mathf.Pow(1f - burst, 3f);
            if (fireball)
            {
                float diameter = Mathf.Max(1f, lethalRadius * 2f * expand);
                fireball.localScale = Vector3.one * diameter;
                Tint(fireRenderer, new Color(1f, .65f, .20f, 1f));
                // The fireball is hidden after 1.1 s.
                if (t > 1.1f) fireball.gameObject.SetActive(false);
            }

            for (int i = 0; i < rings.Count; i++)
            {
                Ring ring = rings[i];
                // Each ring runs for ShockDuration after its delay; the third ring is visible from
                // .44 s to 4.24 s.
                float local = (t - ring.delay) / ShockDuration;
                if (local < 0f || local >= 1f)
                {
                    ring.line.enabled = false;
                    continue;
                }
                ring.line.enabled = true;
                // Ease-out growth: at local .5 the radius is about .67 of shockRadius. Alpha falls
                // with the square of the remaining time.
                float ease = 1f - Mathf.Pow(1f - local, 1.6f);
                float radius = shockRadius * ease;
                float alpha = .62f * (1f - local) * (1f - local);
                ring.line.startWidth = ring.line.endWidth = Mathf.Max(.08f, shockRadius * .0225f * (1f - local));
                Tint(ring.material, new Color(.76f, .92f, 1f, alpha));
                for (int j = 0; j < Segments; j++)
                {
                    float angle = j * Mathf.PI * 2f / Segments;
                    // The ring arches up to .4 above the centre at mid-life.
                    ring.line.SetPosition(j, new Vector3(Mathf.Cos(angle) * radius,
                        Mathf.Sin(local * Mathf.PI) * .4f, Mathf.Sin(angle) * radius));
                }
                // Runs before lastRadius is updated, because the push band uses last frame's
                // radius.
                PushPlayers(ring, radius, local);
                ring.lastRadius = radius;
            }

            // The cloud rises over 2.4 s and fades out over the last 5 s, from t 7 to 12.
            float rise = Mathf.Clamp01(t / 2.4f);
            float decay = Mathf.Clamp01((Lifetime - t) / 5f);
            float lift = lethalRadius * (.20f + .95f * rise);
            for (int i = 0; i < cloud.Count; i++)
            {
                bool cap = i >= 9;
                // Stem spheres are spaced 2π/9 apart and stacked upward by index; cap spheres form
                // a 16-sphere ring near the top, with a small sine wobble in height.
                float angle = cap ? (i - 9) * Mathf.PI * 2f / 16f : i * Mathf.PI * 2f / 9f;
                float radius = cap ? lethalRadius * (.24f + .18f * rise) : lethalRadius * .09f;
                float height = cap ? lift + lethalRadius * .06f * Mathf.Sin(i * 2.4f) : lift * (.06f + i * .105f);
                cloud[i].localPosition = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
                float scale = cap ? lethalRadius * (.36f + .13f * rise) : lethalRadius * (.18f + .085f * rise);
                cloud[i].localScale = Vector3.one * Mathf.Max(1f, scale);
                Tint(cloudRenderers[i], new Color(.42f, .39f, .36f, .75f * decay));
            }
        }

        /// <summary>
        /// A player is hit when its horizontal distance lies in the swept band from lastRadius -
        /// 1.5 to radius + 1.5 and within shockRadius.
        /// </summary>
        private void PushPlayers(Ring ring, float radius, float t)
        {
            foreach (PlayerData player in GameManager.Players)
            {
                if (!player || !player.IsOwner || player.isDead.Value || player.finishedRace.Value
                    || !player.controller || !player.controller.sphereRigidbody)
                    continue;
                int playerIndex = player.playerIndex.Value;
                if (affectedPlayers.Contains(playerIndex))
                    continue;
                Rigidbody body = player.controller.sphereRigidbody;
                Vector3 away = body.position - transform.position;
                float horizontal = new Vector2(away.x, away.z).magnitude;
                if (horizontal > radius + 1.5f || horizontal < ring.lastRadius - 1.5f || horizontal > shockRadius)
                    continue;
                affectedPlayers.Add(playerIndex);
                Vector3 flat = new Vector3(away.x, 0f, away.z).normalized;
                // A player exactly above the centre has no horizontal direction, so it is pushed
                // along +Z.
                if (flat.sqrMagnitude < .001f) flat = Vector3.forward;
                // Force falls linearly from shockForce at the ring's start to a fixed fraction of
                // it at the end. VelocityChange ignores mass, and the .22 upward part lifts the
                // player slightly.
                float strength = Mathf.Lerp(shockForce, shockForce * .17647058f, t);
                if (strength > 0f) body.AddForce((flat + Vector3.up * .22f) * strength, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Frees only the ring materials created in Begin.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Material material in materials)
            {
                if (material) Destroy(material);
            }
        }
    }
}
