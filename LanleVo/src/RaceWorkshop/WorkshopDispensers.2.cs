/*
 * Builds the visuals of a reward dispenser, keeps its floating card in step with the dispenser
 * service, and relays horn input from car controllers to that service. Two Harmony postfixes run
 * after either SetHonk overload and pass the car and a pressed flag to Dispensers.Horn. Each view
 * receives its placed object through Init, which builds a pedestal, a rim, corner stripes and a
 * two-sided card. Every frame, Update asks the service for the reward by network id, and it swaps
 * the artwork and label text only when that value changes.
 */
using System;
using HarmonyLib;
using Obstacles;
using Player;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanleVo.RaceWorkshop {
    // Forwards native honks to the workshop dispensers. Both the InputAction
    // callback and the bool setter are wrapped.
    [HarmonyPatch(typeof(SphereCarController), "SetHonk",
                  new Type[] { typeof(InputAction.CallbackContext) })]
    internal static class WorkshopDispenserHornInputPatch {
        [HarmonyPostfix] private static void Postfix(SphereCarController __instance, InputAction.CallbackContext ctx) {
            var plugin = WorkshopPlugin.Instance;
            // Only the performed and canceled phases are forwarded, as true and false. The started
            // phase never reaches Horn.
            if (plugin && plugin.Dispensers && (ctx.performed || ctx.canceled)) plugin.Dispensers.Horn(__instance, ctx.performed);
        }
    }
    [HarmonyPatch(typeof(SphereCarController), "SetHonk", new Type[] { typeof(bool) })]
    internal static class WorkshopDispenserHornValuePatch {
        [HarmonyPostfix] private static void Postfix(SphereCarController __instance, bool v) {
            var plugin = WorkshopPlugin.Instance;
            // The bool overload forwards every value it receives, without the phase filter that
            // the callback overload applies.
            if (plugin && plugin.Dispensers) plugin.Dispensers.Horn(__instance, v);
        }
    }

    // A slowly turning card floats above every pickup. When no reward is
    // available, the pedestal remains and only the card hides.
    public sealed class WorkshopDispenserView : MonoBehaviour {
        private WorkshopObject owner;
        private GameObject holo;
        private TextMeshPro label, backLabel;
        private Renderer cardRenderer;
        private Texture2D art;
        private Material artMaterial, labelMaterial;
        private float angle;
        /// <summary>
        /// Starts below -1, so a first result of -1 (no card) still counts as a change and runs the
        /// refresh branch once.
        /// </summary>
        private int shown = int.MinValue;
        internal void Init(WorkshopObject item) {
            owner = item;
            Color color = item.kind == 21 ? new Color(.95f, .59f, .12f) : new Color(.14f, .82f, 1f);
            Part(transform, PrimitiveType.Cylinder, "Dispenser pedestal", new Color(.24f, .29f, .37f), new Vector3(0f, .35f, 0f), new Vector3(1.1f, .34f, 1.1f));
            Part(transform, PrimitiveType.Cylinder, "Glowing dispenser rim", color, new Vector3(0f, .73f, 0f), new Vector3(1.15f, .12f, 1.15f));
            // i%2 picks x and i<2 picks z, so i = 0..3 place stripes at (-.7,-.7), (.7,-.7),
            // (-.7,.7) and (.7,.7).
            for (int i = 0; i < 4; i++) Part(transform, PrimitiveType.Cube, "Warning stripe", color, new Vector3(i % 2 == 0 ? -.7f : .7f, .37f, i < 2 ? -.7f : .7f), new Vector3(.16f, .35f, .16f));
            holo = new GameObject("Rotating holographic pickup");
            holo.transform.SetParent(transform, false);
            holo.transform.localPosition = new Vector3(0f, 2f, 0f);
            WorkshopVisual.Shape(PrimitiveType.Cube, "Holographic card frame", new Color(.14f,.83f,.99f,.50f), new Vector3(1.35f,1.9f,.07f)).transform.SetParent(holo.transform, false);
            // Falls back through the shaders in order. Both card faces share this one material, so
            // setting mainTexture once updates the front and the back.
            artMaterial = new Material(Shader.Find("Unlit/Texture") ?? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Standard"));
            // The faces sit .1 apart on z and face opposite ways (yaw 180 and 0), so the spinning
            // card shows artwork from either side.
            cardRenderer = CardFace("front", .05f, 180f);
            CardFace("back", -.05f, 0f);
            label = CardLabel("front", .10f, 180f); backLabel = CardLabel("back", -.10f, 0f);
            // A private copy of the font material with back-face culling hides the reverse side of
            // each label, so the rear text doesn't show through mirrored. OnDestroy destroys the
            // copy.
            if (label.fontSharedMaterial) {
                labelMaterial = new Material(label.fontSharedMaterial);
                if (labelMaterial.HasProperty("_CullMode")) labelMaterial.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Back);
                if (labelMaterial.HasProperty("_Cull")) labelMaterial.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
                label.fontSharedMaterial = backLabel.fontSharedMaterial = labelMaterial;
            }
        }
        private Renderer CardFace(string side, float z, float yaw) {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad); q.name = "Holographic modifier card artwork " + side;
            q.transform.SetParent(holo.transform,false); q.transform.localPosition = new Vector3(0f,.13f,z);
            q.transform.localRotation = Quaternion.Euler(0f,yaw,0f); q.transform.localScale = new Vector3(1.15f,1.45f,1f);
            // Destroy takes effect only at the end of the frame, so the collider is disabled first
            // to keep the card out of physics right away.
            var collider = q.GetComponent<Collider>(); if (collider) { collider.enabled=false; Destroy(collider); }
            var r = q.GetComponent<Renderer>(); r.sharedMaterial = artMaterial; return r;
        }
        private TextMeshPro CardLabel(string side,float z,float y) { var g=new GameObject("Dispenser reward label "+side); g.transform.SetParent(holo.transform,false); g.transform.localPosition=new Vector3(0f,-.78f,z); g.transform.localRotation=Quaternion.Euler(0f,y,0f); var t=g.AddComponent<TextMeshPro>(); t.alignment=TextAlignmentOptions.Center; t.fontSize=3.1f; t.rectTransform.sizeDelta=new Vector2(4.2f,1f); t.transform.localScale=Vector3.one*.27f; t.color=Color.white; return t; }
        private static void Part(Transform parent, PrimitiveType shape, string name, Color color, Vector3 pos, Vector3 scale) {
            var o = WorkshopVisual.Shape(shape,name,color,scale); o.transform.SetParent(parent,false); o.transform.localPosition = pos;
        }
        private void Update() {
            var plugin = WorkshopPlugin.Instance; if (!plugin || !owner || !holo) return;
            bool live = owner.Placed && plugin.Rules.active && plugin.Racing;
            // -1 means no card. It applies while the object is unplaced, the rules are inactive,
            // no race is running, or the service is missing.
            int reward = live && plugin.Dispensers ? plugin.Dispensers.Reward(owner.obstacle.NetworkObjectId) : -1;
            if (reward != shown) {
                // The old texture belongs to this view and is destroyed before the next one loads,
                // so the view holds at most one texture.
                shown = reward; if (art) Destroy(art); art=null;
                if (reward >= 0) {
                    // For kind 22 the reward indexes ModifierCards to choose the icon. Any other
                    // kind always uses icon 21, and its label comes from WeaponNames[reward].
                    int icon = owner.kind == 22 ? WorkshopDispensers.ModifierCards[reward] : 21;
                    art = WorkshopArtwork.Load(icon, plugin.ModuleInfo.Location,
                    () => WorkshopIcons.Create(icon),
                    message => plugin.ModuleLogger.LogWarning(message));
                    artMaterial.mainTexture=art;
                    label.text=backLabel.text=owner.kind==22?WorkshopDispensers.ModifierName(reward):WorkshopDispensers.WeaponNames[reward];
                }
            }
            holo.SetActive(live && reward>=0);
            // Spins at 65 degrees per second and bobs ±.15 around height 2. The angle only
            // advances while the card is visible, so the card resumes where it stopped.
            if (holo.activeSelf) { angle += Time.deltaTime * 65f; holo.transform.localRotation=Quaternion.Euler(0f,angle,0f); holo.transform.localPosition=new Vector3(0f,2f+Mathf.Sin(Time.time*2.6f)*.15f,0f); }
        }
        private void OnDestroy(){ if(art)Destroy(art); if(artMaterial)Destroy(artMaterial); if(labelMaterial)Destroy(labelMaterial); }
    }
}
