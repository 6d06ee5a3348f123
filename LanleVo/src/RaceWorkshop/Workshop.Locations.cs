/*
 * Adds three pieces of workshop placement behaviour. A portal pad draws a ring of spheres whose
 * colour each frame shows whether its obstacle is paired. Harmony patches on obstacle placement
 * and deletion forward those events to the portal and depot trackers and can veto them. A
 * relocate/duplicate workflow lets a host-side tool gather nearby obstacles and broadcast a begin
 * packet. Every peer then hides the originals behind translucent previews while the owner streams
 * preview poses. On confirm the host checks bounds, then emits per-object poses or commits a
 * duplicate. Shared state is the group table keyed by tool id, the reserved-id set and a
 * frame-based schedule for re-arming tool controls.
 */
using System.Collections.Generic;
using System.Linq;
using Obstacles;
using HarmonyLib;
using Player;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Game;
using CyvoLio.ExtendedCore;

namespace LanleVo.RaceWorkshop
{
    /// <summary>
    /// Init must run first to build the child visuals and label that Update then recolours and
    /// rewrites every frame.
    /// </summary>
    public sealed class WorkshopPortalPad : MonoBehaviour
    {
        /// <summary>
        /// The workshop object whose obstacle's network id is the key for every portal lookup in
        /// Update.
        /// </summary>
        WorkshopObject pad;
        TMP_Text label;
        /// <summary>
        /// Renderers of the ring spheres, kept so Update can tint them all together.
        /// </summary>
        Renderer[] rings;
        internal void Init(WorkshopObject owner)
        {
            pad = owner;
            WorkshopVisual
                .Shape(
                    PrimitiveType.Cylinder,
                    "Portal pad",
                    new Color(0.08f, 0.15f, 0.20f),
                    new Vector3(3.6f, 0.035f, 3.6f)
                )
                .transform.SetParent(transform, false);
            List<Renderer> r = [];
            // Places 24 spheres evenly on a circle of radius 1.65, 15 degrees apart. For example,
            // i = 6 gives a = π/2 and a local position of (1.65, 0.08, 0).
            for (int i = 0; i < 24; i++)
            {
                float a = (i * Mathf.PI * 2f) / 24f;
                GameObject sphere = WorkshopVisual.Shape(
                    PrimitiveType.Sphere,
                    "Portal ring",
                    new Color(0.10f, 0.80f, 1.00f),
                    new Vector3(0.20f, 0.08f, 0.20f)
                );
                sphere.transform.SetParent(transform, false);
                sphere.transform.localPosition = new Vector3(
                    Mathf.Sin(a) * 1.65f,
                    0.08f,
                    Mathf.Cos(a) * 1.65f
                );
                r.Add(sphere.GetComponent<Renderer>());
            }
            rings = [.. r];
            WorkshopObject.Arrow(transform, new Vector3(0, 0.09f, 0), new Color(0.3f, 1, 0.8f), false);
            GameObject text = new("Portal pair label");
            text.transform.SetParent(transform, false);
            text.transform.localPosition = new Vector3(-2f, 1.2f, 0f);
            label = text.AddComponent<TextMeshPro>();
            label.fontSize = 3;
            label.alignment = TextAlignmentOptions.Center;
            label.rectTransform.sizeDelta = new Vector2(5f, 1.5f);
        }
        /// <summary>
        /// Returns early until the plugin, pad, obstacle and its network object all exist, because
        /// the network id drives both the label and the colour.
        /// </summary>
        void Update()
        {
            WorkshopPlugin plugin = WorkshopPlugin.Instance;
            if (
                !plugin
                || !pad
                || !pad.obstacle
                || !pad.obstacle.NetworkObject
            )
                return;
            ulong id = pad.obstacle.NetworkObjectId;
            label.text = plugin.Portals.Label(id);
            // Grey when the portal has no pair, cyan when it is the A side of a pair, purple for
            // the other side.
            Color c =
                plugin.Portals.Pair(id) == null ? new(.45f, .45f, .45f)
                : plugin.Portals.IsA(id) ? new(.1f, .8f, 1f)
                : new(.7f, .3f, 1f);
            foreach (Renderer r in rings)
            {
                Material m = r.sharedMaterial;
                // Both colour property names are checked so the tint applies whether the shader
                // exposes _BaseColor or _Color.
                if (m.HasProperty("_BaseColor"))
                    m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", c);
            }
        }
    }

    /// <summary>
    /// Runs after every obstacle placement and notifies the portal tracker first, then the depot
    /// tracker, but only while a plugin instance exists.
    /// </summary>
    [HarmonyPatch(typeof(Obstacle), nameof(Obstacle.OnPlace))]
    internal static class WorkshopPortalPlacePatch
    {
        [HarmonyPostfix]
        static void Postfix(Obstacle __instance, bool inScene)
        {
            if (WorkshopPlugin.Instance)
            {
                WorkshopPlugin.Instance.Portals.Placed(__instance, inScene);
                WorkshopPlugin.Instance.Depots.Placed(__instance, inScene);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.PlaceObstacle))]
    internal static class WorkshopPortalPlayerPlacePatch
    {
        [HarmonyPrefix]
        static bool Prefix(Obstacle obstacle, bool inScene, bool delete)
        {
            WorkshopPlugin plugin = WorkshopPlugin.Instance;
            return !plugin
                || inScene || delete || plugin.Portals.committing
                || !WorkshopPortals.IsPortal(obstacle);
        }
    }

    [HarmonyPatch(typeof(ObstacleManager), nameof(ObstacleManager.Delete), [typeof(Obstacle)])]
    internal static class WorkshopPortalDeletePatch
    {
        [HarmonyPrefix]
        static bool Prefix(Obstacle obstacle, out ulong __state)
        {
            __state =
                obstacle && obstacle.NetworkObject
                    ? obstacle.NetworkObjectId
                    : 0UL;
            // Deletion goes ahead only if both the portal and depot trackers allow it; with no
            // plugin instance it always goes ahead.
            return !WorkshopPlugin.Instance
                || (
                    WorkshopPlugin.Instance.Portals.CanDelete(obstacle)
                    && WorkshopPlugin.Instance.Depots.CanDelete(obstacle)
                );
        }

        /// <summary>
        /// When a prefix has cancelled the deletion, __runOriginal is false and neither tracker is
        /// told.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(ulong __state, bool __runOriginal)
        {
            if (__runOriginal && WorkshopPlugin.Instance)
            {
                WorkshopPlugin.Instance.Portals.Deleted(__state);
                WorkshopPlugin.Instance.Depots.Deleted(__state);
            }
        }
    }

    /// <summary>
    /// Snapshot of one selected obstacle: its pose when the group began, plus parallel arrays
    /// holding each component's original enabled or kinematic flag. Restore walks these by matching
    /// index.
    /// </summary>
    internal sealed class MoveItem
    {
        internal ulong id;
        internal Vector3 position;
        internal Vector3 scale;
        internal Quaternion rotation;
        internal Renderer[] renderers;
        internal bool[] enabled;
        internal Collider[] colliders;
        internal bool[] collisionEnabled;
        internal Rigidbody[] bodies;
        internal bool[] kinematic;
        internal GameObject preview;
    }

    /// <summary>
    /// One relocate or duplicate in progress, keyed by its tool's network id. origin and rotation
    /// are the tool pose at begin; destination and destinationRotation follow the tool afterwards.
    /// </summary>
    internal sealed class MoveGroup
    {
        internal int player;
        internal bool duplicate;
        internal ulong tool;
        internal ulong client;
        internal Vector3 origin;
        internal Vector3 destination;
        internal Quaternion rotation;
        internal Quaternion destinationRotation;
        internal readonly List<MoveItem> items = [];
    }

    internal sealed class WorkshopRelocate
    {
        readonly WorkshopPlugin p;
        /// <summary>
        /// Live groups keyed by tool network id; a second begin for the same tool is ignored.
        /// </summary>
        readonly Dictionary<ulong, MoveGroup> groups = [];
        /// <summary>
        /// Ids of every object held by any group, so new selections and duplicate selections skip
        /// them.
        /// </summary>
        readonly HashSet<ulong> reserved = [];
        /// <summary>
        /// Tool id mapped to the frame at or after which Tick re-arms that tool's placement
        /// controls.
        /// </summary>
        readonly Dictionary<ulong, int> control = [];
        float previewAt;
        /// <summary>
        /// True only for the duration of the PlaceObstacle or unbind call that ends a group in
        /// Event.
        /// </summary>
        internal bool committing;

        internal WorkshopRelocate(WorkshopPlugin plugin)
        {
            p = plugin;
        }

        /// <summary>
        /// Resolves a network id through the spawn manager; returns null when there is no network
        /// manager or the id is not spawned.
        /// </summary>
        internal static Obstacle Obstacle(ulong id)
        {
            NetworkManager net = NetworkManager.Singleton;
            return net
                && net.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o)
                ? o.GetComponent<Obstacle>()
                : null;
        }

        /// <summary>
        /// A tool is recognised by either of two affix values; DuplicateTool matches only one of
        /// them.
        /// </summary>
        internal bool Tool(Obstacles.Obstacle obj) =>
            (obj && obj.affixIndex.Value == -918006) || DuplicateTool(obj);
        internal static bool DuplicateTool(Obstacles.Obstacle obj) =>
            obj && obj.affixIndex.Value == -918011;
        internal bool Reserved(Obstacles.Obstacle obj) =>
            obj && reserved.Contains(obj.NetworkObjectId);

        /// <summary>
        /// Host only. If a group already exists for this tool, the placement is the confirm step.
        /// Otherwise it is the first drop, which selects the objects to move.
        /// </summary>
        internal void Placed(ObstacleDelete tool)
        {
            if (!p.Host || !Tool(tool))
                return;
            if (groups.TryGetValue(tool.NetworkObjectId, out MoveGroup group))
            {
                group.destination = tool.transform.position;
                group.destinationRotation = tool.transform.rotation;
                if (!DestinationValid(group))
                {
                    p.Emit(
                        new WorkshopPacket
                        {
                            kind = "relocateinvalid",
                            objectId = group.tool,
                            player = group.player,
                            text = "The group would leave valid map bounds; choose another position.",
                        }
                    );
                    ScheduleControl(tool);
                    return;
                }
                // Rotation from the begin orientation to the destination orientation. For example,
                // a 90° turn about Y sends an item that began at origin + (2,0,0) to destination +
                // (0,0,-2).
                Quaternion delta =
                    group.destinationRotation * Quaternion.Inverse(group.rotation);
                if (group.duplicate)
                {
                    if (!WorkshopDuplicate.Commit(p, group, out string error))
                    {
                        p.Emit(
                            new WorkshopPacket
                            {
                                kind = "relocateinvalid",
                                objectId = group.tool,
                                player = group.player,
                                text = error,
                            }
                        );
                        ScheduleControl(tool);
                        return;
                    }
                }
                else
                {
                    // The mover takes ownership of every moved object, as a spawn by them would set it.
                    PlayerData mover = WorkshopPlugin.Player(group.player);
                    // Where(o => o) drops ids that no longer resolve to a live obstacle.
                    foreach (Obstacle moved in group.items.Select(item => Obstacle(item.id)).Where(o => o))
                    {
                        moved.playerInfosIndex.Value = group.player;
                        moved.playerInfos = mover;
                    }
                    // Poses are emitted as packets rather than applied here, so every peer applies
                    // them through Event and Pose. Each offset from origin is rotated by delta and
                    // re-anchored at destination.
                    foreach (MoveItem item in group.items)
                        p.Emit(
                            new WorkshopPacket
                            {
                                kind = "relocatedpose",
                                objectId = item.id,
                                position = group.destination + delta * (item.position - group.origin),
                                rotation = delta * item.rotation,
                                scale = item.scale,
                            }
                        );
                }
                // The finish packet is emitted after all poses, and the tool obstacle is deleted
                // after that.
                p.Emit(
                    new WorkshopPacket
                    {
                        kind = "relocatefinish",
                        objectId = group.tool,
                        player = group.player,
                        target = group.client,
                    }
                );
                ObstacleManager.Delete(tool);
                return;
            }
            bool duplicate = DuplicateTool(tool);
            // The selection radius comes from settings, picked by mode, before neighbours are
            // gathered.
            tool.triggerSphere.radius = p.Settings[
                duplicate ? "DuplicateRadius" : "MoveRadius"
            ];
            tool.GetNeighbours();
            // Keeps player-placed, live, unreserved, non-temporary neighbours, limited to the
            // tool's own player unless MoveOthers is 1. The nearest MoveCount are taken: with
            // MoveCount 3 and eligible distances 1, 2, 4, 5 and 7, the first three are kept.
            Obstacle[] selected =
            [
                .. tool.neighboursObstacles.Where(o =>
                        o
                        && o != tool
                        && o.state == Obstacles.Obstacle.ObstacleState.PLACED_BY_PLAYER
                        && !o.Destroyed
                        && !reserved.Contains(o.NetworkObjectId)
                        && !IsTemporary(o)
                        && (
                            p.Settings["MoveOthers"] == 1
                            || o.playerInfosIndex.Value == tool.playerInfosIndex.Value
                        )
                    )
                    .OrderBy(o =>
                        Vector3.Distance(tool.transform.position, o.transform.position)
                    )
                    .Take(p.Settings["MoveCount"]),
            ];
            // In duplicate mode this selection is replaced entirely by WorkshopDuplicate.Select,
            // which is given reserved ids as the exclusion test.
            if (duplicate)
                selected =
                [
                    .. WorkshopDuplicate.Select(
                        p,
                        tool,
                        tool.neighboursObstacles,
                        o => reserved.Contains(o.NetworkObjectId)
                    ),
                ];
            // Nothing to move: the player is told why and the tool is re-armed so it can be
            // dropped again.
            if (selected.Length == 0)
            {
                p.Emit(
                    new WorkshopPacket
                    {
                        kind = "relocateinvalid",
                        objectId = tool.NetworkObjectId,
                        player = tool.playerInfosIndex.Value,
                        text = "No eligible objects in the selected area.",
                    }
                );
                ScheduleControl(tool);
                return;
            }
            // The group itself is created only when this packet arrives in Event. The packet
            // carries parallel arrays of ids and starting poses.
            p.Emit(
                new WorkshopPacket
                {
                    kind = "relocatebegin",
                    duplicate = duplicate,
                    objectId = tool.NetworkObjectId,
                    player = tool.playerInfosIndex.Value,
                    target = tool.OwnerClientId,
                    position = tool.transform.position,
                    rotation = tool.transform.rotation,
                    objects = [.. selected.Select(o => o.NetworkObjectId)],
                    positions = [.. selected.Select(o => o.transform.position)],
                    rotations = [.. selected.Select(o => o.transform.rotation)],
                    scales = [.. selected.Select(o => o.transform.localScale)],
                }
            );
        }

        /// <summary>
        /// An obstacle counts as temporary when its affix equals any one of four tag values.
        /// </summary>
        internal static bool IsTemporary(Obstacle o)
        {
            int a = o.affixIndex.Value;
            return a == WorkshopObject.Temporary || a == LanleVo.ChaosSystems.ChaosPlaced.TemporaryTag || a == LanleVo.TankCards.NativeAssets.FiredMineAffix || a == LanleVo.TankCards.WeaponSuite.TemporaryAffix;
        }

        /// <summary>
        /// The whole group fails if any item is missing or destroyed, or if any item's transformed
        /// target fails Valid or the bounds check with margin 1.
        /// </summary>
        bool DestinationValid(MoveGroup group)
        {
            Quaternion relativeRotation =
                group.destinationRotation * Quaternion.Inverse(group.rotation);
            foreach (MoveItem item in group.items)
            {
                Obstacle obstacle = Obstacle(item.id);
                if (!obstacle || obstacle.Destroyed)
                    return false;
                Vector3 target =
                    group.destination
                    + relativeRotation * (item.position - group.origin);
                if (
                    !WorkshopPlugin.Valid(target)
                    || !ObstacleManager.IsObstaclePositionValidBounds(target, 1f)
                )
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Host-side handling of a client request. The group must exist, and both its player index
        /// and its client id must match the sender. Cancel and preview are then handled.
        /// </summary>
        internal void Request(PlayerData player, WorkshopPacket packet)
        {
            _ = GameManager.instance;
            if (!CoreGame.IsState(GameManager.GameState.PlaceObstacles))
                return;
            if (
                !groups.TryGetValue(packet.objectId, out MoveGroup group)
                || group.player != player.playerIndex.Value
                || group.client != player.OwnerClientId
            )
                return;
            // Cancel broadcasts the cancellation and deletes the tool; the group is torn down when
            // the packet reaches Event.
            if (packet.kind == "relocatecancel")
            {
                p.Emit(
                    new WorkshopPacket
                    {
                        kind = "relocatecancelled",
                        objectId = group.tool,
                        player = group.player,
                        target = group.client,
                    }
                );
                Obstacle tool = Obstacle(group.tool);
                if (tool)
                    ObstacleManager.Delete(tool);
                return;
            }
            // Rejects invalid position or rotation x, y, z, a NaN w, or |w| above 2. For example,
            // (0,0,0,1) passes and w = 3 is dropped.
            if (
                !WorkshopPlugin.Valid(packet.position)
                || !WorkshopPlugin.Valid(new Vector3(packet.rotation.x, packet.rotation.y, packet.rotation.z))
                || float.IsNaN(packet.rotation.w)
                || Mathf.Abs(packet.rotation.w) > 2f
            )
                return;
            Obstacle toolObject = Obstacle(group.tool);
            // A preview more than 15 units from the tool's current position is ignored. The
            // rotation is normalised before it is broadcast.
            if (
                !toolObject
                || Vector3.Distance(toolObject.transform.position, packet.position) > 15f
            )
                return;
            p.Emit(
                new WorkshopPacket
                {
                    kind = "relocatepreview",
                    objectId = group.tool,
                    position = packet.position,
                    rotation = Quaternion.Normalize(packet.rotation),
                }
            );
        }

        /// <summary>
        /// Applies broadcast relocate packets on each receiving peer and keeps the local group
        /// table and visuals in step.
        /// </summary>
        internal void Event(WorkshopPacket packet)
        {
            if (packet.kind == "relocatedpose")
            {
                Pose(packet.objectId, packet.position, packet.rotation, packet.scale);
                return;
            }
            if (packet.kind == "relocatebegin")
            {
                // A begin is ignored for a tool that already has a group or when any array is null
                // or its length differs. For example, 3 objects with 2 positions is ignored.
                if (
                    groups.ContainsKey(packet.objectId)
                    || packet.objects == null
                    || packet.positions == null
                    || packet.rotations == null
                    || packet.scales == null
                    || packet.objects.Length != packet.positions.Length
                    || packet.objects.Length != packet.rotations.Length
                    || packet.objects.Length != packet.scales.Length
                )
                    return;
                MoveGroup group =
                    new()
                    {
                        duplicate = packet.duplicate,
                        tool = packet.objectId,
                        player = packet.player,
                        client = packet.target,
                        origin = packet.position,
                        destination = packet.position,
                        rotation = packet.rotation,
                        destinationRotation = packet.rotation,
                    };
                groups[group.tool] = group;
                // Ids that do not resolve locally are skipped. The remaining items keep the
                // packet's pose at the same index i.
                for (int i = 0; i < packet.objects.Length; i++)
                {
                    Obstacle o = Obstacle(packet.objects[i]);
                    if (!o)
                        continue;
                    MoveItem item =
                        new()
                        {
                            id = packet.objects[i],
                            position = packet.positions[i],
                            rotation = packet.rotations[i],
                            scale = packet.scales[i],
                            renderers = o.GetComponentsInChildren<Renderer>(true),
                            colliders = o.GetComponentsInChildren<Collider>(true),
                            bodies = o.GetComponentsInChildren<Rigidbody>(true),
                        };
                    // Original flags are recorded before anything is changed, in the same order as
                    // the component arrays, so Restore can undo index by index.
                    item.enabled = [.. item.renderers.Select(r => r.enabled)];
                    item.collisionEnabled = [.. item.colliders.Select(c => c.enabled)];
                    item.kinematic = [.. item.bodies.Select(b => b.isKinematic)];
                    // Only relocation freezes bodies and, below, hides the originals. Duplication
                    // leaves them visible where they are.
                    if (!group.duplicate)
                        foreach (Rigidbody body in item.bodies)
                            body.isKinematic = true;
                    // Translucent clone: purple for duplicate and cyan for relocate, at 0.35
                    // alpha.
                    item.preview = WorkshopVisual.Clone(
                        o.gameObject,
                        group.duplicate ? "Duplicate preview" : "Relocate preview",
                        group.duplicate
                            ? new Color(0.85f, 0.40f, 1f, 0.35f)
                            : new Color(0.25f, 0.85f, 1f, 0.35f),
                        true
                    );
                    if (!group.duplicate)
                    {
                        foreach (Renderer renderer in item.renderers)
                            renderer.enabled = false;
                        foreach (Collider collider in item.colliders)
                            collider.enabled = false;
                    }
                    group.items.Add(item);
                    reserved.Add(item.id);
                }
                // The controls component is added only once per tool. ScheduleControl re-arms
                // placement on the next frame.
                Obstacle tool = Obstacle(group.tool);
                if (tool && !tool.GetComponent<RelocatePlacementControls>())
                    tool.gameObject.AddComponent<RelocatePlacementControls>().Init(tool);
                ScheduleControl(tool);
                WorkshopOverlay.Notice(
                    (group.duplicate ? "Duplicate" : "Relocate")
                        + ": move or rotate with normal placement controls, then confirm. Backspace cancels."
                );
                return;
            }
            // Only the previews move here. The real objects keep their pose until relocatedpose
            // packets arrive.
            if (packet.kind == "relocatepreview")
            {
                if (!groups.TryGetValue(packet.objectId, out MoveGroup group))
                    return;
                group.destination = packet.position;
                group.destinationRotation = packet.rotation;
                Preview(group);
                return;
            }
            // Re-arms the tool so the player can pick another spot, then shows the host's reason.
            if (packet.kind == "relocateinvalid")
            {
                ScheduleControl(Obstacle(packet.objectId));
                WorkshopOverlay.Notice(packet.text);
                return;
            }
            // The group is restored and removed, then only the peer that owns the player and
            // matches the target client id places the tool or unbinds.
            if (packet.kind == "relocatefinish" || packet.kind == "relocatecancelled")
            {
                if (groups.TryGetValue(packet.objectId, out MoveGroup group))
                {
                    Restore(group);
                    groups.Remove(group.tool);
                }
                PlayerData player = WorkshopPlugin.Player(packet.player);
                Obstacle tool = Obstacle(packet.objectId);
                if (
                    player
                    && player.IsOwner
                    && player.OwnerClientId == packet.target
                )
                {
                    // Reset in finally, so the flag is cleared even if the call throws.
                    committing = true;
                    try
                    {
                        if (tool)
                            player.PlaceObstacle(tool, false, false);
                        else
                        {
                            player.placedObstacle.Value = true;
                            player.UnBindFromObstacle();
                        }
                    }
                    finally
                    {
                        committing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Defers the re-arm by one frame: a call on frame 100 runs once Tick sees frame 101 or
        /// later. Another call overwrites the earlier frame.
        /// </summary>
        void ScheduleControl(Obstacle tool)
        {
            if (tool)
                control[tool.NetworkObjectId] = Time.frameCount + 1;
        }

        /// <summary>
        /// Returns the tool to a placing state. It leaves its tile, gets a fresh invisible target
        /// at its current pose in place of the old one, and points both eases at that target. Its
        /// state is set by ownership through reflection, then inputs are enabled.
        /// </summary>
        static void Control(Obstacle tool)
        {
            if (!tool)
                return;
            ObstacleManager.RemoveFromTile(tool);
            if (
                AccessTools.Field(typeof(Obstacle), "_invisibleTarget").GetValue(tool)
                    is Transform old
                && old
            )
                Object.Destroy(old.gameObject);
            Transform target = new GameObject("Relocate movement target").transform;
            target.SetPositionAndRotation(
                tool.transform.position,
                tool.transform.rotation
            );
            AccessTools.Field(typeof(Obstacle), "_invisibleTarget").SetValue(tool, target);
            tool.positionEase.target = target;
            tool.rotationEase.target = target;
            AccessTools.Method(typeof(Obstacle), "SetState")
                .Invoke(
                    tool,
                    [
                        tool.IsOwner
                            ? Obstacles.Obstacle.ObstacleState.PLACING_BY_PLAYER
                            : Obstacles.Obstacle.ObstacleState.PLACING_BY_OTHER,
                    ]
                );
            tool.EnableInputs();
        }

        /// <summary>
        /// Each preview gets the same offset rotation as the final pose, so what the owner sees
        /// matches what the host will emit.
        /// </summary>
        static void Preview(MoveGroup group)
        {
            Quaternion delta =
                group.destinationRotation * Quaternion.Inverse(group.rotation);
            foreach (MoveItem item in group.items)
            {
                if (!item.preview)
                    continue;
                item.preview.transform.SetPositionAndRotation(
                    group.destination + delta * (item.position - group.origin),
                    delta * item.rotation
                );
                item.preview.transform.localScale = item.scale;
            }
        }

        /// <summary>
        /// Component flags are restored only for relocation, skipping components that are already
        /// destroyed. Every item's preview is destroyed and its id unreserved.
        /// </summary>
        void Restore(MoveGroup group)
        {
            foreach (MoveItem item in group.items)
            {
                if (!group.duplicate)
                {
                    for (int i = 0; i < item.renderers.Length; i++)
                        if (item.renderers[i])
                            item.renderers[i].enabled = item.enabled[i];
                    for (int i = 0; i < item.colliders.Length; i++)
                        if (item.colliders[i])
                            item.colliders[i].enabled = item.collisionEnabled[i];
                    for (int i = 0; i < item.bodies.Length; i++)
                        if (item.bodies[i])
                            item.bodies[i].isKinematic = item.kinematic[i];
                }
                if (item.preview)
                    Object.Destroy(item.preview);
                reserved.Remove(item.id);
            }
        }

        /// <summary>
        /// Runs each frame. Due control entries are removed and acted on only during
        /// PlaceObstacles. Groups are then torn down or driven by their owner.
        /// </summary>
        internal void Tick()
        {
            GameManager.GameState state =
                GameManager.instance && GameManager.instance.networkVariables
                    ? GameManager.instance.networkVariables.state.Value
                    : default;
            // Iterates a copy so entries can be removed inside the loop.
            foreach (
                KeyValuePair<ulong, int> item in control.ToArray()
            )
            {
                if (Time.frameCount >= item.Value)
                {
                    control.Remove(item.Key);
                    if (state == GameManager.GameState.PlaceObstacles)
                        Control(Obstacle(item.Key));
                }
            }
            foreach (MoveGroup group in groups.Values.ToArray())
            {
                PlayerData player = WorkshopPlugin.Player(group.player);
                Obstacle tool = Obstacle(group.tool);
                // A group ends when its player is gone, its client id changed, its tool vanished
                // or the phase left PlaceObstacles. The host also deletes the tool.
                if (
                    !player
                    || player.OwnerClientId != group.client
                    || !tool
                    || state != GameManager.GameState.PlaceObstacles
                )
                {
                    Restore(group);
                    groups.Remove(group.tool);
                    if (p.Host && tool)
                        ObstacleManager.Delete(tool);
                    continue;
                }
                // Hiding is reapplied every frame, so renderers or colliders turned back on
                // elsewhere stay off during relocation.
                if (!group.duplicate)
                    foreach (MoveItem item in group.items)
                    {
                        foreach (Renderer renderer in item.renderers)
                            if (renderer)
                                renderer.enabled = false;
                        foreach (Collider collider in item.colliders)
                            if (collider)
                                collider.enabled = false;
                    }
                // Only the owning peer follows the tool locally, listens for Backspace and sends
                // throttled preview requests.
                if (player.IsOwner)
                {
                    group.destination = tool.transform.position;
                    group.destinationRotation = tool.transform.rotation;
                    Preview(group);
                    if (
                        Keyboard.current != null
                        && Keyboard.current.backspaceKey.wasPressedThisFrame
                    )
                        p.Request(
                            new WorkshopPacket
                            {
                                kind = "relocatecancel",
                                player = group.player,
                                objectId = group.tool,
                            }
                        );
                    if (Time.unscaledTime >= previewAt)
                        p.Request(
                            new WorkshopPacket
                            {
                                kind = "relocatepreview",
                                player = group.player,
                                objectId = group.tool,
                                position = tool.transform.position,
                                rotation = tool.transform.rotation,
                            }
                        );
                }
            }
            // The throttle advances once per frame after all groups, so they share a 0.1 s window.
            // For example, at 5.03 s with previewAt 5.0, requests go out and previewAt becomes
            // 5.13.
            if (Time.unscaledTime >= previewAt)
                previewAt = Time.unscaledTime + .1f;
        }

        /// <summary>
        /// Moves an obstacle completely. It leaves its tile, then gets the new transform, private
        /// place fields, invisible target and rigidbody pose with zero velocity. It is added back
        /// to a tile at the new position.
        /// </summary>
        internal static void Pose(
            ulong id,
            Vector3 position,
            Quaternion rotation,
            Vector3 scale
        )
        {
            Obstacle obstacle = Obstacle(id);
            if (!obstacle)
                return;
            ObstacleManager.RemoveFromTile(obstacle);
            obstacle.transform.SetPositionAndRotation(position, rotation);
            obstacle.transform.localScale = scale;
            AccessTools.Field(typeof(Obstacle), "_placePosition").SetValue(obstacle, position);
            AccessTools.Field(typeof(Obstacle), "_placeRotation").SetValue(obstacle, rotation);
            AccessTools.Field(typeof(Obstacle), "_placeScale").SetValue(obstacle, scale);
            if (
                AccessTools.Field(typeof(Obstacle), "_invisibleTarget").GetValue(obstacle)
                    is Transform target
                && target
            )
                target.SetPositionAndRotation(position, rotation);
            Rigidbody body = obstacle.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = position;
                body.rotation = rotation;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            ObstacleManager.AddToTile(obstacle);
        }

        /// <summary>
        /// Replays a begin packet for each live group to one client, using the stored begin poses.
        /// The current destination reaches that client through later preview packets.
        /// </summary>
        internal void Welcome(ulong client)
        {
            foreach (MoveGroup group in groups.Values)
                p.Send(
                    client,
                    new WorkshopPacket
                    {
                        kind = "relocatebegin",
                        duplicate = group.duplicate,
                        objectId = group.tool,
                        player = group.player,
                        target = group.client,
                        position = group.origin,
                        rotation = group.rotation,
                        objects = [.. group.items.Select(i => i.id)],
                        positions = [.. group.items.Select(i => i.position)],
                        rotations = [.. group.items.Select(i => i.rotation)],
                        scales = [.. group.items.Select(i => i.scale)],
                    }
                );
        }

        /// <summary>
        /// Each group is restored before the table is cleared, so hidden originals reappear and
        /// previews are destroyed.
        /// </summary>
        internal void Clear()
        {
            control.Clear();
            foreach (MoveGroup group in groups.Values)
                Restore(group);
            groups.Clear();
            reserved.Clear();
        }
    }
}
