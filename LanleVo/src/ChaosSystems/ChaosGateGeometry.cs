/*
 * Turns a box trigger into a gate whose crossing is tested by geometry instead of physics events.
 * Init keeps the non-trigger colliders as solids, switches every collider off, takes the box's
 * thinnest axis as the normal, and can tile an 8 by 8 translucent checker over the opening.
 * SetSpent hides the tracked renderers and later restores their saved enabled state, and
 * LateUpdate reapplies the spent state every frame. Crossed works in the aperture's centred local
 * space and needs a live aperture.
 */
using System.Linq;
using UnityEngine;

namespace LanleVo.ChaosSystems
{
public sealed class ChaosGateGeometry : MonoBehaviour
{
    BoxCollider aperture;
    Collider[] solids;
    int normal;
    Renderer[] surface;
    bool[] surfaceEnabled;
    bool isSpent;

    internal bool Valid => aperture;

    internal void Init(BoxCollider trigger, bool fallbackPanel = true, Renderer[] triggerSurface = null)
    {
        surface = triggerSurface;
        aperture = trigger;
        // Solids must be collected before the next line, which disables every collider, including
        // the aperture trigger itself.
        solids = GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
        foreach (var existing in GetComponentsInChildren<Collider>(true)) existing.enabled = false;
        if (!aperture)
        {
            if (ChaosPlugin.Instance) ChaosPlugin.Instance.Note("Chaos Gate: native aperture unavailable; please send the log.");
            return;
        }
        if (ChaosPlugin.Instance)
            ChaosPlugin.Instance.Note("Chaos Gate geometry: aperture=" + aperture.name + " size=" + aperture.size +
                " rotation=" + aperture.transform.localRotation + " solidColliders=" + solids.Length);
        normal = ChaosGateRules.NormalAxis(aperture.size.x, aperture.size.y, aperture.size.z);
        if (fallbackPanel)
        {
            // u and v are the two in-plane axes: normal 0 gives (2,1), normal 1 gives (0,2) and
            // normal 2 gives (0,1).
            int u = normal == 0 ? 2 : 0, v = normal == 1 ? 2 : 1;
            for (int i = 0; i < 8; i++) for (int j = 0; j < 8; j++)
            {
                var cube = ChaosVisual.Shape(PrimitiveType.Cube, "Orange checker", (i + j) % 2 == 0
                    ? new Color(1f, .45f, .04f, .45f) : new Color(.65f, .19f, .01f, .25f), Vector3.one);
                cube.transform.SetParent(aperture.transform, false);
                var size = aperture.size; size[normal] = Mathf.Min(size[normal], .04f);
                size[u] /= 8f; size[v] /= 8f;
                // Tile centres step from -3.5 to +3.5 tile widths, so the eight tiles cover the
                // face exactly; on a 4-unit face, i=0 sits at -1.75 and i=7 at +1.75.
                var local = aperture.center; local[u] += (i - 3.5f) * size[u]; local[v] += (j - 3.5f) * size[v];
                cube.transform.localPosition = local; cube.transform.localScale = size;
            }
        }
        if (fallbackPanel) surface = (surface ?? new Renderer[0]).Concat(aperture.GetComponentsInChildren<Renderer>(true)).ToArray();
        if (surface == null) surface = new Renderer[0];
        surface = surface.Where(r => r).Distinct().ToArray();
        // Each renderer's enabled flag at Init, which ApplySpent restores once the gate is no
        // longer spent.
        surfaceEnabled = surface.Select(r => r.enabled).ToArray();
        if (ChaosPlugin.Instance) ChaosPlugin.Instance.Note("Chaos Gate checkerboard: tracking " + surface.Length + " renderers for synchronized removal.");
    }

    internal void SetSpent(bool spent)
    {
        isSpent = spent;
        ApplySpent();
    }

    void LateUpdate()
    {
        if (isSpent) ApplySpent();
    }

    void ApplySpent()
    {
        if (surface != null && surfaceEnabled != null)
            for (int i = 0; i < surface.Length; i++)
                if (surface[i]) surface[i].enabled = !isSpent && surfaceEnabled[i];
        // Solids are only ever switched off here; clearing spent does not turn them back on, only
        // SetSolid does.
        if (isSpent && solids != null) foreach (var c in solids) if (c) c.enabled = false;
    }

    internal void SetSolid(bool active)
    {
        if (solids != null) foreach (var c in solids) if (c) c.enabled = active && !isSpent;
        if (aperture) aperture.enabled = false;
    }

    internal Vector3 Local(Vector3 world) => aperture.transform.InverseTransformPoint(world) - aperture.center;

    internal bool Crossed(Vector3 previous, Vector3 current, float radius)
    {
        var scale = aperture.transform.lossyScale;
        if (Mathf.Min(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)) < .001f) return false;
        // A step longer than 15 world units (squared length over 225) never counts as a crossing.
        if (aperture.transform.TransformVector(current - previous).sqrMagnitude > 225f) return false;
        var size = aperture.size;
        // The radius is converted into local units per axis, so a radius of 0.5 on an axis scaled
        // by 2 becomes 0.25.
        return ChaosGateRules.Entered(previous.x, previous.y, previous.z, current.x, current.y, current.z,
            size.x, size.y, size.z,
            radius / Mathf.Abs(scale.x), radius / Mathf.Abs(scale.y), radius / Mathf.Abs(scale.z));
    }
}
}
