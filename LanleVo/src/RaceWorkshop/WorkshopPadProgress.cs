/*
 * Draws a ring of 48 thin wall segments around a workshop pad, plus a floating caption, to show
 * refill progress reported by packets. Receive keeps the latest sample for each player or removes
 * it on a clear card. Update drops samples older than one second, picks one to show, extends its
 * progress by the time elapsed, and lights the matching share of segments with a phase colour and
 * caption. Init must run before Update, because Update uses the material, segments and caption
 * that Init creates.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.RaceWorkshop;

// Lets the racers understand that a held refill is progressing without opening settings.
public sealed class WorkshopPadProgress : MonoBehaviour
{
    readonly Dictionary<int, Sample> samples = new();
    readonly List<GameObject> bars = new(); Material material; WorkshopObject pad; TMP_Text caption;
    internal void Init(WorkshopObject owner)
    {
        // Pads of kind 3 get a ring of radius 2.55, and all other pads get 1.55.
        pad = owner; float radius = pad.kind == 3 ? 2.55f : 1.55f;
        var anchor = new GameObject("Pad refill curtain"); anchor.transform.SetParent(transform, false);
        material = WorkshopVisual.Material(new(.2f, .8f, 1, .55f));
        anchor.AddComponent<WorkshopMaterials>().owned.Add(material);
        // Around the cylinder: visible from every approach direction.
        const int segments = 48;
        for (int i = 0; i < segments; i++)
        {
            var theta = i * Mathf.PI * 2 / segments;
            var segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
            segment.name = "Refill progress segment";
            var segmentPhysics = segment.GetComponent<Collider>();
            // The collider is disabled at once and then destroyed, so cars never hit the segments,
            // even before the deferred Destroy takes effect.
            segmentPhysics.enabled = false; Destroy(segmentPhysics);
            segment.transform.SetParent(anchor.transform, false);
            segment.transform.localPosition = new(Mathf.Sin(theta) * radius, .65f, Mathf.Cos(theta) * radius);
            // 57.29578 converts radians to degrees, so each segment faces outward along its
            // radius.
            segment.transform.localRotation = Quaternion.Euler(0, theta * 57.29578f, 0);
            // Each segment is 86% of its share of the circumference, leaving gaps. At radius 1.55
            // that is 9.74 / 48 × 0.86 ≈ 0.17 wide.
            segment.transform.localScale = new(radius * 2 * Mathf.PI / segments * .86f, 1.1f, 0.045f);
            segment.GetComponent<Renderer>().sharedMaterial = material; segment.SetActive(false);
            bars.Add(segment);
        }
        var status = new GameObject("Pad progress status"); status.transform.SetParent(anchor.transform, false);
        status.transform.localPosition = Vector3.up * 2.8f;
        caption = status.AddComponent<TextMeshPro>(); caption.fontSize = 2.6f; caption.alignment = TextAlignmentOptions.Top;
        caption.rectTransform.sizeDelta = new(6, 1.5f); caption.text = "";
    }
    internal void Receive(WorkshopPacket packet)
    {
        // card: 0 clear, otherwise phase as 1 holding, 2 cooling, 3 ready, 4 stopped.
        if (packet.card == 0) { samples.Remove(packet.player); return; }
        // The receive time is stored so Update can extend progress over time and drop samples that
        // stop arriving.
        samples[packet.player] = new() { player = packet.player, stage = packet.card, progress = packet.number,
            duration = packet.volume, received = Time.unscaledTime };
    }
    internal void Clear()
    {
        samples.Clear();
        foreach (var bar in bars) if (bar) bar.SetActive(false);
        if (caption) caption.text = "";
    }
    void Update()
    {
        WorkshopPlugin plugin = WorkshopPlugin.Instance;
        if (!plugin || !pad || !pad.Placed || !plugin.Rules.active || !plugin.Racing)
        { Clear(); return; }
        // Keys are copied into an array before removal so the dictionary is not changed while it
        // is being enumerated.
        foreach (var id in samples.Where(x => Time.unscaledTime - x.Value.received > 1).Select(x => x.Key).ToArray()) samples.Remove(id);
        var shown = samples.Values.OrderByDescending(x => { var p = WorkshopPlugin.Player(x.player); return p && p.IsOwner; })
            .ThenByDescending(x => x.stage == 3 ? 2 : x.progress).FirstOrDefault(); // locally owned car first, then ready, then highest progress
        // Stopped shows 0 and ready shows 1. Any other phase adds elapsed time divided by duration
        // to the reported progress, capped at 0.99 so only ready fills the ring. Example: progress
        // 0.4, duration 5, 1 second since receipt gives 0.6.
        float value = shown == null || shown.stage == 4 ? 0 : shown.stage == 3 ? 1 :
            Mathf.Min(.99f, shown.progress + (shown.duration > 0 ? (Time.unscaledTime - shown.received) / shown.duration : 0));
        // Rounding up means any positive value lights at least one segment. 0.6 × 48 = 28.8, which
        // lights 29.
        int count = Mathf.CeilToInt(value * bars.Count);
        // A segment is toggled only when its state differs, which avoids needless SetActive calls
        // each frame.
        for (int i = 0; i < bars.Count; i++) if (bars[i].activeSelf != i < count) bars[i].SetActive(i < count);
        var color = shown != null && shown.stage == 3 ? new Color(.2f, 1, .45f, .65f) :
            shown != null && shown.stage == 2 ? new Color(1, .65f, .15f, .4f) : new Color(.15f, .8f, 1, .55f);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color); // fallback shader path
        // Cooldown shows the seconds left, rounded up. Value 0.6 with duration 5 shows "COOLDOWN
        // 2s". The holding percentage is rounded down.
        caption.text = shown == null ? "" : shown.stage == 3 ? "COMPLETE" : shown.stage == 4 ? "STOP TO REFILL" : shown.stage == 2 ? "COOLDOWN " + Mathf.CeilToInt((1 - value) * shown.duration) + "s" : "HOLD STILL · " + Mathf.FloorToInt(value * 100) + "%";
    }
    sealed class Sample { internal int player, stage; internal float progress, duration, received; }
}
