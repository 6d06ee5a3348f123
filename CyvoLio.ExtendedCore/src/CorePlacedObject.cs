/*
 * Tracks a placed obstacle that a card has taken over. Initialize records the obstacle's
 * renderers, colliders and rigidbodies, creates an empty child Visual for the card's Attach
 * callback to fill, and registers the component in a static table keyed by network object ID so
 * Find can return it. Each frame, Update keeps Visual at unit world scale and keeps the native
 * parts hidden. OnDestroy clears the table entry and destroys Visual.
 */
using System.Collections.Generic;
using Obstacles;
using Unity.Netcode;
using UnityEngine;

namespace CyvoLio.ExtendedCore
{
    public sealed class CorePlacedObject : MonoBehaviour
    {
        static readonly Dictionary<ulong, CorePlacedObject> objects = new Dictionary<ulong, CorePlacedObject>();
        ulong objectId;
        Renderer[] nativeRenderers;
        Collider[] nativeColliders;
        Rigidbody[] nativeBodies;

        public Obstacle Obstacle { get; private set; }
        public CardHandle Card { get; private set; }
        public GameObject Visual { get; private set; }
        public Transform Area => Visual ? Visual.transform : transform;
        /// <summary>
        /// True only while the obstacle exists, is not flagged destroyed and is in the
        /// player-placed state; HideNative checks it before it touches physics.
        /// </summary>
        public bool Placed => Obstacle && !Obstacle.Destroyed && Obstacle.state == Obstacle.ObstacleState.PLACED_BY_PLAYER;

        internal void Initialize(Obstacle obstacle, CardHandle card)
        {
            Obstacle = obstacle; Card = card;
            nativeRenderers = obstacle.GetComponentsInChildren<Renderer>(true);
            nativeColliders = obstacle.GetComponentsInChildren<Collider>(true);
            nativeBodies = obstacle.GetComponentsInChildren<Rigidbody>(true);
            Visual = new GameObject(card.Definition.Name);
            Visual.transform.SetParent(transform, false);
            NormalizeScale();
            objectId = obstacle.NetworkObjectId;
            objects[objectId] = this;
            // An exception from Attach is logged and swallowed, so the native parts are still
            // hidden below.
            try { card.Definition.Attach?.Invoke(this); }
            catch (System.Exception ex) { CorePlugin.Instance.Note("Card attach failed for " + card.Id + ": " + ex); }
            HideNative();
        }

        public static CorePlacedObject Find(ulong objectId, string cardId = null)
        {
            // Returns null when the ID is unknown, when the stored component has been destroyed,
            // or when a card ID is given and differs.
            if (!objects.TryGetValue(objectId, out var result) || !result || (cardId != null && result.Card.Id != cardId)) return null;
            return result;
        }
        void NormalizeScale()
        {
            if (!Visual) return;
            var scale = transform.lossyScale;
            // Inverts the parent's world scale so Visual ends up at scale 1. For example,
            // lossyScale (2, 4, 0.5) gives (0.5, 0.25, 2). It is skipped when any axis is near
            // zero, to avoid dividing by it.
            if (Mathf.Abs(scale.x) > 0.001f && Mathf.Abs(scale.y) > 0.001f && Mathf.Abs(scale.z) > 0.001f)
                Visual.transform.localScale = new Vector3(1 / Mathf.Abs(scale.x), 1 / Mathf.Abs(scale.y), 1 / Mathf.Abs(scale.z));
        }
        void HideNative()
        {
            foreach (var renderer in nativeRenderers) if (renderer) renderer.enabled = false;
            // Renderers are hidden at any time, but colliders and bodies are changed only once the
            // obstacle counts as placed.
            if (Placed)
            {
                foreach (var collider in nativeColliders) if (collider) collider.enabled = false;
                foreach (var body in nativeBodies) if (body) body.isKinematic = true;
            }
        }
        void Update() { NormalizeScale(); HideNative(); }
        void OnDestroy()
        {
            // Removes the entry only if it still points here, so a newer component registered
            // under the same ID stays findable.
            if (objects.TryGetValue(objectId, out var owner) && owner == this) objects.Remove(objectId);
            if (Visual) Destroy(Visual);
        }
    }
}
