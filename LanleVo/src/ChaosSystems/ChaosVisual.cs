/*
 * Builds display-only objects at runtime: unlit coloured materials, collider-free primitives, a
 * bomb model, cube lines, brief pulse spheres and stripped copies of level objects. Every material
 * made here is registered with a ChaosMaterials component on the object that uses it, and that
 * component destroys the material along with the object. Clone instantiates under an inactive
 * parent and strips behaviours, animators, physics, audio and particles. It can recolour the
 * result, and for gates it passes a trigger box and renderers to ChaosGateGeometry before
 * activating the clone.
 */
using System.Linq;
using UnityEngine;

namespace LanleVo.ChaosSystems;

/// <summary>
/// Destroying a GameObject does not free materials or textures created with new, so this component
/// releases the ones listed here when its object is destroyed.
/// </summary>
public sealed class ChaosMaterials : MonoBehaviour
{
    internal readonly System.Collections.Generic.List<Material> owned = new();
    internal readonly System.Collections.Generic.List<Texture> textures = new();
    private void OnDestroy()
    {
        foreach (var m in owned) if (m) Object.Destroy(m);
        foreach (var t in textures) if (t) Object.Destroy(t);
    }
}

internal static class ChaosVisual
{
    /// <summary>
    /// Falls back through the listed shaders and sets whichever colour property the chosen shader
    /// has. Only when alpha is below 1 does it switch to alpha blending with depth writes off and
    /// render queue 3000, Unity's transparent queue.
    /// </summary>
    internal static Material Material(Color color)
    {
        var material = new Material(
            Shader.Find("Universal Render Pipeline/Unlit") ?? (color.a < 1 ? null : Shader.Find("Unlit/Color")) ?? Shader.Find("Standard"));
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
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
    internal static GameObject Shape(PrimitiveType type, string name, Color color, Vector3 scale)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        var col = go.GetComponent<Collider>();
        // The collider is disabled first because Destroy is deferred to the end of the frame;
        // without this it would stay active in physics until then.
        if (col) { col.enabled = false; Object.Destroy(col); }
        go.transform.localScale = scale;
        var material = Material(color);
        // Assigning sharedMaterial avoids Unity making a per-renderer copy that ChaosMaterials
        // would not track.
        go.GetComponent<Renderer>().sharedMaterial = material;
        go.AddComponent<ChaosMaterials>().owned.Add(material);
        return go;
    }
    internal static GameObject Bomb(string name, Color color, bool countdown = false)
    {
        var root = new GameObject(name);
        var body = Shape(PrimitiveType.Sphere, "Bomb", color, Vector3.one * .8f);
        body.transform.SetParent(root.transform, false);
        // The fuse and spark take the body's alpha, so a transparent bomb stays uniformly
        // transparent.
        var fuse = Shape(PrimitiveType.Cylinder, "Fuse", new Color(1, .8f, .2f, color.a), new Vector3(.08f, .15f, .08f));
        fuse.transform.SetParent(root.transform, false);
        fuse.transform.localPosition = new Vector3(.1f, .45f, 0); fuse.transform.localRotation = Quaternion.Euler(0, 0, -25);
        var spark = Shape(PrimitiveType.Sphere, "Fuse spark", new Color(1, .5f, .1f, color.a), Vector3.one * .16f);
        spark.transform.SetParent(root.transform, false); spark.transform.localPosition = new Vector3(.16f, .6f, 0);
        if (countdown) root.AddComponent<ChaosPotatoDisplay>().Build();
        return root;
    }
    internal static GameObject Clone(GameObject source, string name, Color tint,
        bool recolor = true, bool gateFrame = false)
    {
        // Build inactive so trigger and particle components never run while the
        // clone is being stripped down to its art.
        var staging = new GameObject("Chaos clone staging");
        staging.SetActive(false);
        // Parenting under the inactive staging object keeps the clone inactive in the hierarchy,
        // so its Awake and OnEnable do not run during stripping.
        var clone = Object.Instantiate(source, staging.transform);
        clone.name = name;
        var checkpoint = clone.GetComponent<Obstacles.ObstacleCheckpoint>();
        // Prefer the native checkpoint's largest trigger BoxCollider, found by type
        // on the checkpoint and its children.
        BoxCollider native = gateFrame && checkpoint && checkpoint.checkPoint
            ? checkpoint.checkPoint.GetComponentsInChildren<BoxCollider>(true)
                .Where(c => c.isTrigger)
                .OrderByDescending(c => Vector3.Scale(c.size, c.transform.lossyScale).sqrMagnitude)
                .FirstOrDefault()
            : null;
        // The fallback ranks any trigger box in the clone by local size product, ignoring scale.
        if (gateFrame && !native)
            native = clone.GetComponentsInChildren<BoxCollider>(true).Where(c => c.isTrigger)
                .OrderByDescending(c => c.size.x * c.size.y * c.size.z).FirstOrDefault();
        if (gateFrame && checkpoint && checkpoint.checkPoint && checkpoint.checkPoint.splitScreenGates)
        {
            // These renderers are disabled before the temporare snapshot, so they count as
            // source-disabled and stay hidden later.
            foreach (var gate in checkpoint.checkPoint.splitScreenGates.GetComponentsInChildren<Renderer>(true))
                gate.enabled = false;
        }
        var nativeRoot = gateFrame && checkpoint && checkpoint.checkPoint
            ? checkpoint.checkPoint.gameObject : null;
        // Captured before stripping; it is null when this is not a gate or no checkpoint exists.
        var nativeHeldBarriers = nativeRoot?.GetComponentsInChildren<Renderer>(true);
        // Snapshot of renderers that are off in the source, taken before the loop below turns
        // renderers on.
        var temporare = clone.GetComponentsInChildren<Renderer>(true)
            .Where(r => !r.enabled).ToArray();
        // Strip every gameplay-bearing behaviour family.
        var behaviours = clone.GetComponentsInChildren<MonoBehaviour>(true);
        // Everything is disabled first. DestroyImmediate then runs in sort order: Obstacle-derived
        // behaviours, then the rest, then NetworkObject last. Later GetComponentsInChildren calls
        // no longer see what was removed.
        foreach (var behaviour in behaviours) behaviour.enabled = false;
        foreach (var behaviour in behaviours.OrderBy(b => b is Unity.Netcode.NetworkObject ? 2 :
            b is Obstacles.Obstacle ? 0 : 1))
            Object.DestroyImmediate(behaviour);
        foreach (var animator in clone.GetComponentsInChildren<Animator>(true)) Object.DestroyImmediate(animator);
        foreach (var col in clone.GetComponentsInChildren<Collider>(true))
        {
            col.enabled = false;
            // Gate clones keep their colliders, disabled, so the native trigger chosen above
            // remains a live reference.
            if (!gateFrame) Object.DestroyImmediate(col);
        }
        foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
        foreach (var a in clone.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);
        foreach (var particle in clone.GetComponentsInChildren<ParticleSystem>(true)) Object.DestroyImmediate(particle);
        var materials = clone.AddComponent<ChaosMaterials>();
        foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            if (recolor)
            {
                // One new tinted material per slot, so multi-material renderers keep their slot
                // count.
                var replacements = renderer.sharedMaterials.Select(_ => Material(tint)).ToArray();
                renderer.sharedMaterials = replacements;
                materials.owned.AddRange(replacements);
            }
            // For a gate, renderers that were disabled in the source stay off;
            // everything else is shown.
            renderer.enabled = !gateFrame || !temporare.Contains(renderer);
        }
        if (gateFrame)
        {
            var appearance = ChaosGateAppearance.Apply(clone, materials);
            // With no native trigger found, a standalone trigger box is added under the clone and
            // logged.
            if (native == null)
            {
                var gate = new GameObject("Chaos Gate crossing volume");
                gate.transform.SetParent(clone.transform, false);
                native = gate.AddComponent<BoxCollider>();
                native.isTrigger = true;
                native.center = new Vector3(0, 2, 0);
                native.size = new Vector3(4.6f, 4.2f, .65f);
                if (ChaosPlugin.Instance) ChaosPlugin.Instance.Note("Chaos Gate: created independent crossing volume (native checkpoint trigger missing).");
            }
            // true only when no checkpoint renderers were captured.
            bool barriersHideOnCrossing = nativeHeldBarriers == null || nativeHeldBarriers.Length == 0;
            var geometry = clone.AddComponent<ChaosGateGeometry>();
            // Checkpoint renderers and appearance renderers are merged, with destroyed or null
            // entries dropped and duplicates removed.
            geometry.Init(native, barriersHideOnCrossing, (nativeHeldBarriers ?? new Renderer[0]).Concat(appearance)
                .Where(renderer => renderer).Distinct().ToArray());
        }
        // The clone moves to the scene root while keeping its local transform values, which become
        // world values. It is then activated, and the staging object's removal is deferred.
        clone.transform.SetParent(null, false);
        clone.SetActive(true);
        Object.Destroy(staging);
        return clone;
    }
    internal static GameObject Line(Vector3 a, Vector3 b, Color color, float width)
    {
        var line = Shape(PrimitiveType.Cube, "Chaos line", color, Vector3.one);
        PositionLine(line, a, b, width);
        return line;
    }
    /// <summary>
    /// Centres the object at the midpoint, points its z axis from a to b and scales z to the
    /// distance. For a=(0,0,0), b=(0,0,4) and width 0.1, position is (0,0,2) and scale is
    /// (0.1,0.1,4). Near-equal points keep identity rotation.
    /// </summary>
    internal static void PositionLine(GameObject line, Vector3 a, Vector3 b, float width)
    {
        var delta = b - a;
        line.transform.position = (a + b) * .5f;
        line.transform.rotation = delta.sqrMagnitude > .001f ? Quaternion.LookRotation(delta) : Quaternion.identity;
        line.transform.localScale = new Vector3(width, width, delta.magnitude);
    }
    internal static void Pulse(Vector3 position, Color color)
    {
        // Alpha is always 0.4, so the pulse is transparent. It is destroyed after 0.3s, and
        // ChaosMaterials then frees its material.
        var go = Shape(PrimitiveType.Sphere, "Chaos pulse",
            new Color(color.r, color.g, color.b, .4f), Vector3.one * 2);
        go.transform.position = position; Object.Destroy(go, .3f);
    }
}
