/*
 * Helpers for dropped obstacles. AxeClearance turns hazard and vehicle radii into a drop distance
 * and a cleared test. AxeDropSafety measures an obstacle's kill-zone reach once in Init, then each
 * physics step checks whether the owning player has moved clear, after which Protects returns
 * false for good. DroppedBlackHoleSize scales a dropped black hole and its gravity fields by a
 * rule percentage. It reapplies the scale in FixedUpdate and LateUpdate under execution order
 * 30000, so it runs after default-order scripts.
 */
using BepInEx;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LanleVo.TankCards
{
    public static class AxeClearance
    {
        public static float Distance(float hazardRadius, float vehicleRadius)
        {
            // NaN, infinite or negative radii fall back to 4 for the hazard and 1 for the vehicle.
            if (float.IsNaN(hazardRadius) || float.IsInfinity(hazardRadius) || hazardRadius < 0f) hazardRadius = 4f;
            if (float.IsNaN(vehicleRadius) || float.IsInfinity(vehicleRadius) || vehicleRadius < 0f) vehicleRadius = 1f;
            // Hazard 4, vehicle 1 gives max(7, 6) = 7; hazard 8, vehicle 1 gives max(7, 10) = 10.
            return Math.Max(6f + vehicleRadius, hazardRadius + vehicleRadius + 1f);
        }
        public static bool Cleared(float separation, float hazardRadius, float vehicleRadius)
        {
            // Hazard 4, vehicle 1 counts as cleared only beyond 5.5.
            return separation > hazardRadius + vehicleRadius + .5f;
        }
    }
    public sealed class AxeDropSafety : MonoBehaviour
    {
        /// <summary>
        /// born uses unscaled time; cleared latches and is never reset.
        /// </summary>
        Obstacle obstacle; float born, radius; bool cleared;
        internal void Init(Obstacle value) { obstacle = value; born = Time.unscaledTime; radius = Measure(value); }
        /// <summary>
        /// The result starts at 4, so that is the smallest radius ever returned.
        /// </summary>
        internal static float Measure(Obstacle obj)
        {
            // The selection preview collider must not set the safety radius.
            if (obj.description && obj.description.prefab) obj = obj.description.prefab;
            float result = 4f;
            // Distinct drops colliders found under more than one KillZone, such as nested zones.
            foreach (Collider collider in obj.GetComponentsInChildren<KillZone>(true)
                .SelectMany(zone => zone.GetComponentsInChildren<Collider>(true)).Distinct().ToArray())
            {
                // Colliders under a split-screen audio player are skipped and do not widen the
                // radius.
                if (collider.GetComponentInParent<Sounds.SplitScreenAudio.SplitScreenAudioPlayer>()) continue;
                Vector3 center = Vector3.zero, extents = Vector3.zero; bool valid = false;
                if (collider is BoxCollider box) { center = box.center; extents = box.size * .5f; valid = true; }
                else if (collider is SphereCollider sphere) { center = sphere.center; extents = Vector3.one * sphere.radius; valid = true; }
                else if (collider is CapsuleCollider capsule)
                {
                    // Capsule values are read through reflection; if any property is missing or a
                    // read throws, valid stays false and the collider is skipped.
                    Type type = typeof(CapsuleCollider);
                    var centerProperty = type.GetProperty("center"); var radiusProperty = type.GetProperty("radius"); var heightProperty = type.GetProperty("height"); var directionProperty = type.GetProperty("direction");
                    if (centerProperty != null && radiusProperty != null && heightProperty != null && directionProperty != null)
                    {
                        try
                        {
                            center = (Vector3)centerProperty.GetValue(capsule, null);
                            float capsuleRadius = (float)radiusProperty.GetValue(capsule, null);
                            extents = Vector3.one * capsuleRadius;
                            // direction 0, 1 or 2 selects the x, y or z extent, which becomes half
                            // the height but never less than the radius: radius 1, height 5,
                            // direction 1 gives extents (1, 2.5, 1).
                            extents[(int)directionProperty.GetValue(capsule, null)] = Mathf.Max(capsuleRadius, (float)heightProperty.GetValue(capsule, null) * .5f);
                            valid = true;
                        }
                        catch (Exception) { }
                    }
                }
                else if (collider is MeshCollider meshCollider)
                {
                    var meshProperty = typeof(MeshCollider).GetProperty("sharedMesh"); var boundsProperty = typeof(Mesh).GetProperty("bounds");
                    if (boundsProperty != null && meshProperty != null)
                    {
                        try
                        {
                            if (meshProperty.GetValue(meshCollider, null) is Mesh mesh && mesh)
                            {
                                Bounds bounds = (Bounds)boundsProperty.GetValue(mesh, null);
                                center = bounds.center; extents = bounds.extents; valid = true;
                            }
                        }
                        catch (Exception) { }
                    }
                }
                if (!valid) continue;
                // Euclidean distance preserves cube/sphere corners.
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                            result = Mathf.Max(result, Vector3.Distance(collider.transform.TransformPoint(center + Vector3.Scale(extents, new Vector3(x, y, z))), obj.transform.position));
            }
            return result;
        }
        void FixedUpdate()
        {
            // The first half second after Init is never checked, and once cleared no further work
            // is done.
            if (cleared || !obstacle || Time.unscaledTime - born < .5f || !GameManager.instance) return;
            // The owner is the player whose playerIndex equals the obstacle's playerInfosIndex.
            PlayerData owner = GameManager.Players.FirstOrDefault(p => p && p.playerIndex.Value == obstacle.playerInfosIndex.Value);
            if (!owner || !owner.controller) return;
            cleared = AxeClearance.Cleared(Vector3.Distance(owner.controller.sphereRigidbody.position, obstacle.transform.position), radius, owner.controller.SphereRadius);
        }
        /// <summary>
        /// Only the owner is protected, and only until the owner's sphere has cleared the radius.
        /// </summary>
        internal bool Protects(PlayerData player) { return !cleared && obstacle && player && player.playerIndex.Value == obstacle.playerInfosIndex.Value; }
    }
    [DefaultExecutionOrder(30000)]
    public sealed class DroppedBlackHoleSize : MonoBehaviour
    {
        /// <summary>
        /// The native scale and radii are captured once so every Apply scales from the originals
        /// instead of compounding.
        /// </summary>
        Vector3 nativeScale; World.GravityShapeSimpleSphere[] fields; float[] inner, outer; bool ready;
        internal void Init(Obstacles.Obstacle obj) { nativeScale = obj.description.prefab.transform.localScale; fields = GetComponentsInChildren<World.GravityShapeSimpleSphere>(true); inner = new float[fields.Length]; outer = new float[fields.Length]; for (int i = 0; i < fields.Length; i++) { inner[i] = fields[i].innerRadius; outer[i] = fields[i].outerRadius; } ready = true; Apply(); }
        /// <summary>
        /// Fields with useObjectScale are left untouched; only the others get their radii scaled
        /// directly. At 150%, a field with outer radius 10 becomes 15.
        /// </summary>
        void Apply() { if (!ready || !TankPlugin.Instance || TankPlugin.Instance.Suite == null) return; float size = TankPlugin.Instance.Suite.Rules.BlackHoleSizePercent / 100f; transform.localScale = nativeScale * size; for (int i = 0; i < fields.Length; i++) if (fields[i] && !fields[i].useObjectScale) { fields[i].innerRadius = inner[i] * size; fields[i].outerRadius = outer[i] * size; } }
        /// <summary>
        /// Reapplying every physics step and late update picks up rule changes and overrides other
        /// writes to the scale.
        /// </summary>
        void FixedUpdate() { Apply(); }
        void LateUpdate() { Apply(); }
    }
}
