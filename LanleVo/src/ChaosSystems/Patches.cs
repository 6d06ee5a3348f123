/*
 * Hides or restores parts of a car and replaces a placed obstacle's native look with a custom pad
 * or gate, plus two small data holders for car snapshots and trail segments. VisualMask records
 * each renderer's, world-space canvas's and name label's enabled state before changing it. Enforce
 * re-applies the hiding and Restore puts every recorded value back, then forgets it. ChaosPlaced
 * is attached to an obstacle, builds its replacement visual in Init and registers itself with the
 * plugin's world. From then on its Update keeps the native renderers hidden and, once the obstacle
 * is placed, its native physics switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Obstacles;
using Player;
using Effects;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.ChaosSystems
{

    /// <summary>
    /// Snapshot of what was hidden on a car, so the change can be undone exactly; each instance
    /// comes from Cosmetic or Car and is filled by one Hide call.
    /// </summary>
    internal sealed class VisualMask
    {
        private sealed class Entry { internal Renderer renderer; internal bool enabled; internal Material[] materials; internal Material[] copies; }
        private readonly List<Entry> entries = new List<Entry>();
        private readonly List<KeyValuePair<Canvas, bool>> canvases = new List<KeyValuePair<Canvas, bool>>();
        private readonly List<KeyValuePair<Behaviour, bool>> labels = new List<KeyValuePair<Behaviour, bool>>();
        private bool translucent;

        /// <summary>
        /// Records each renderer's enabled flag and shared materials before changing it; with self
        /// the renderer stays visible but every material slot is swapped for a faint blue copy,
        /// keeping the slot count.
        /// </summary>
        private void Hide(IEnumerable<Renderer> renderers, bool self)
        {
            translucent = self;
            // The Unity bool conversion drops null and already-destroyed renderers.
            foreach (var r in renderers.Where(r => r))
            {
                var e = new Entry { renderer = r, enabled = r.enabled, materials = r.sharedMaterials };
                entries.Add(e);
                if (!self) r.enabled = false;
                else
                {
                    e.copies = e.materials.Select(m => ChaosVisual.Material(new Color(.65f, .85f, 1, .2f))).ToArray();
                    r.sharedMaterials = e.copies;
                }
            }
        }

        internal static VisualMask Cosmetic(SphereCarController car)
        {
            var mask = new VisualMask();
            var found = new List<Renderer>();
            if (car.effects && car.effects.accessoryHolder)
                found.AddRange(car.effects.accessoryHolder.GetComponentsInChildren<Renderer>(true));
            if (car.effects)
            {
                // Reads the private skin field by reflection; a null or non-CarSkin value is
                // skipped.
                var skin = AccessTools.Field(typeof(CarEffects), "_currentSkin").GetValue(car.effects) as CarSkin;
                if (skin) found.AddRange(skin.parts);
            }
            // Distinct matters: a renderer listed twice would have its second entry record
            // enabled=false, and Restore, writing entries in order, would leave it disabled.
            mask.Hide(found.Distinct(), false);
            return mask;
        }

        internal static VisualMask Car(SphereCarController car, bool self)
        {
            var mask = new VisualMask();
            // Particle, trail and line renderers and anything under the death effects are left
            // alone, so those effects still show while the body is hidden.
            var all = car.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer)
                && (!car.effects || !car.effects.deathEffects || !r.transform.IsChildOf(car.effects.deathEffects.transform)));
            mask.Hide(all, self);
            // Only world-space canvases under the player are hidden; screen-space UI is untouched.
            foreach (var canvas in car.player.GetComponentsInChildren<Canvas>(true).Where(c => c.renderMode == RenderMode.WorldSpace))
            { mask.canvases.Add(new KeyValuePair<Canvas, bool>(canvas, canvas.enabled)); canvas.enabled = false; }
            var label = car.player.playerNetworking.playerNameLabel;
            if (label) { mask.labels.Add(new KeyValuePair<Behaviour, bool>(label, label.enabled)); label.enabled = false; }
            return mask;
        }

        /// <summary>
        /// Forces the hidden state again in case something re-enabled it; in translucent mode
        /// renderers stay on, so only canvases and labels are forced off, and materials are not
        /// re-applied.
        /// </summary>
        internal void Enforce()
        {
            if (!translucent) foreach (var e in entries) if (e.renderer) e.renderer.enabled = false;
            foreach (var canvas in canvases) if (canvas.Key) canvas.Key.enabled = false;
            foreach (var label in labels) if (label.Key) label.Key.enabled = false;
        }

        /// <summary>
        /// Original materials are put back on every renderer before any copy is destroyed; the
        /// lists are then cleared, so a second call does nothing.
        /// </summary>
        internal void Restore()
        {
            foreach (var e in entries)
                if (e.renderer)
                {
                    e.renderer.enabled = e.enabled;
                    if (e.copies != null) e.renderer.sharedMaterials = e.materials;
                }
            foreach (var e in entries) if (e.copies != null) foreach (var m in e.copies) if (m) UnityEngine.Object.Destroy(m);
            foreach (var canvas in canvases) if (canvas.Key) canvas.Key.enabled = canvas.Value;
            foreach (var label in labels) if (label.Key) label.Key.enabled = label.Value;
            entries.Clear(); canvases.Clear(); labels.Clear();
        }
    }

    public sealed class ChaosPlaced : MonoBehaviour
    {
        internal const int PadTag = -90900, GateTag = -90901, TemporaryTag = -90903;
        /// <summary>
        /// Card 0 builds the pickup pad; any other value builds a gate.
        /// </summary>
        internal int card;
        internal Obstacle obstacle;
        internal readonly Dictionary<int, Vector3> previous = new Dictionary<int, Vector3>();
        private GameObject visual, hologram;
        internal ChaosGateGeometry gateGeometry;
        private Renderer[] original;
        private Collider[] nativeColliders;
        private Rigidbody[] nativeBodies;
        /// <summary>
        /// True only while the obstacle exists, is in the player-placed state and is not destroyed.
        /// </summary>
        internal bool Ready => obstacle && obstacle.state == Obstacle.ObstacleState.PLACED_BY_PLAYER && !obstacle.Destroyed;

        /// <summary>
        /// Collects native renderers, colliders and bodies including inactive ones, then builds the
        /// replacement under a child object so it follows the obstacle.
        /// </summary>
        internal void Init(Obstacle obj, int kind)
        {
            obstacle = obj;
            card = kind;
            original = obj.GetComponentsInChildren<Renderer>(true);
            nativeColliders = obj.GetComponentsInChildren<Collider>(true);
            nativeBodies = obj.GetComponentsInChildren<Rigidbody>(true);
            visual = new GameObject(kind == 0 ? "Hot Potato Pad" : "Orange Chaos Gate");
            visual.transform.SetParent(obj.transform, false);
            foreach (var r in original) r.enabled = false;
            if (kind == 0)
            {
                ChaosVisual.Shape(PrimitiveType.Cylinder, "Pickup circle", new Color(1, .55f, .08f), new Vector3(2.2f, .06f, 2.2f)).transform.SetParent(visual.transform, false);
                hologram = ChaosVisual.Bomb("Holographic pickup bomb", new Color(1, .6f, .1f, .45f));
                hologram.transform.SetParent(visual.transform, false);
                hologram.transform.localPosition = Vector3.up * 1.5f;
            }
            else
            {
                // Recreate the native checkpoint geometry instead of scaling its place-time proxy.
                var cp = ChaosPlugin.Instance.Catalog("7ce86b77-d41b-4ddb-b48d-db4e4bec6051");
                if (cp && cp.prefab)
                {
                    var clone = ChaosVisual.Clone(cp.prefab.gameObject, "Checkpoint gate visual", Color.white, false, true);
                    clone.transform.SetParent(visual.transform, false);
                    clone.transform.localPosition = Vector3.zero;
                    clone.transform.localRotation = cp.prefab.transform.localRotation;
                    gateGeometry = clone.GetComponent<ChaosGateGeometry>();
                    // Example: a prefab scale of (2, 1, 0.5) gives the visual a scale of (0.5, 1,
                    // 2); any axis within 0.001 of zero stays at 1 instead of dividing.
                    var s = obj.description.prefab.transform.localScale;
                    // The home anchor already owns native scale. Only cancel that one transform.
                    visual.transform.localScale = new Vector3(Mathf.Abs(s.x) > .001f ? 1 / s.x : 1,
                        Mathf.Abs(s.y) > .001f ? 1 / s.y : 1, Mathf.Abs(s.z) > .001f ? 1 / s.z : 1);
                }
                else
                {
                    // Fallback gate: two 4-unit posts at x = -2 and 2, a 4.25-wide top bar at
                    // height 4, and a 4 by 4 trigger aperture only 0.08 deep between them.
                    var left = ChaosVisual.Shape(PrimitiveType.Cube, "Gate left", new Color(.6f, .6f, .6f), new Vector3(.25f, 4f, .25f));
                    left.transform.SetParent(visual.transform, false); left.transform.localPosition = new Vector3(-2, 2, 0);
                    left.AddComponent<BoxCollider>();
                    // Instantiating the left post copies its BoxCollider too.
                    var right = UnityEngine.Object.Instantiate(left, visual.transform);
                    right.transform.localPosition = new Vector3(2, 2, 0);
                    var top = ChaosVisual.Shape(PrimitiveType.Cube, "Gate top", new Color(.6f, .6f, .6f), new Vector3(4.25f, .25f, .25f));
                    top.transform.SetParent(visual.transform, false); top.transform.localPosition = Vector3.up * 4;
                    top.AddComponent<BoxCollider>();
                    var gateBounds = new GameObject("Gate aperture");
                    gateBounds.transform.SetParent(visual.transform, false);
                    var gateZone = gateBounds.AddComponent<BoxCollider>();
                    gateZone.center = Vector3.up * 2; gateZone.size = new Vector3(4, 4, .08f); gateZone.isTrigger = true;
                    gateGeometry = visual.AddComponent<ChaosGateGeometry>();
                    gateGeometry.Init(gateZone, true, null);
                }
            }
            ChaosPlugin.Instance.World.Register(this);
        }

        /// <summary>
        /// Runs every frame so native renderers stay hidden even if other code re-enables them;
        /// native colliders and bodies are only switched off once the obstacle is Ready, and the
        /// gate is solid only then.
        /// </summary>
        private void Update()
        {
            if (!obstacle || !ChaosPlugin.Instance) return;
            foreach (var r in original) if (r) r.enabled = false;
            if (Ready)
            {
                foreach (var c in nativeColliders) if (c) c.enabled = false;
                foreach (var b in nativeBodies) if (b) b.isKinematic = true;
            }
            if (gateGeometry) gateGeometry.SetSolid(Ready);
            if (hologram)
            {
                // Bobs 0.15 around height 1.5 and turns 35 degrees per second on unscaled time, so
                // it keeps moving when the time scale is zero.
                hologram.transform.localPosition = Vector3.up * (1.5f + Mathf.Sin(Time.unscaledTime * 2) * .15f);
                hologram.transform.localRotation = Quaternion.Euler(0, Time.unscaledTime * 35, 0);
            }
        }

        internal void SetGateSpent(bool spent)
        {
            if (gateGeometry) gateGeometry.SetSpent(spent);
        }

        /// <summary>
        /// The hologram hides only when the pad is used and a round is running; otherwise it shows.
        /// </summary>
        internal void Present(bool used)
        {
            if (hologram) hologram.SetActive(!used || !ChaosPlugin.Instance.Rules.RoundActive);
        }

        /// <summary>
        /// The visual is destroyed explicitly so it does not linger when only this component is
        /// removed.
        /// </summary>
        private void OnDestroy()
        {
            if (ChaosPlugin.Instance) ChaosPlugin.Instance.World.pads.Remove(this);
            if (visual) UnityEngine.Object.Destroy(visual);
        }
    }

    /// <summary>
    /// One timed snapshot of a car: current and previous position, velocity, rotation, radius and a
    /// dash flag.
    /// </summary>
    internal sealed class CarFrame
    {
        internal int id;
        internal Vector3 position, previous, velocity;
        internal Quaternion rotation;
        internal float radius, time;
        internal bool dash;
    }

    /// <summary>
    /// A line segment from a to b with its owner's id, creation time, length and optional scene
    /// object.
    /// </summary>
    internal sealed class TrailSegment
    {
        internal int id, owner;
        internal Vector3 a, b;
        internal float born, length;
        internal GameObject visual;
    }
}
