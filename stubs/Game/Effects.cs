// Stand-in for the game's car visuals (game assembly, namespaces Effects and Effects.MotionEasing): the car's effects
// holder with its skin, horn and death effects, and the eased followers that move obstacles toward a target.
using Player;
using Sounds;
using UnityEngine;

namespace Effects
{
    public class CarEffects : MonoBehaviour
    {
        public SphereCarController car;
        public Transform accessoryHolder;
        public GameObject deathEffects;
        public AudioClipCollection deathAudioClipCollection;
        public AudioClipCollection honkAudioClipCollection;
        public Material currentCarPaintMaterial;
        CarSkin _currentSkin;

        /// <summary>Wears the skin: its parts join the car's look.</summary>
        internal void SetSkin(CarSkin skin) => _currentSkin = skin;
        /// <summary>Plays the horn at the car.</summary>
        public void Honk()
        {
            if (honkAudioClipCollection) Sounds.SplitScreenAudio.SplitScreenAudioManager.PlayClipAtPoint(transform.position, honkAudioClipCollection, 1f, 1f);
        }
    }
}

namespace Effects.MotionEasing
{
    /// <summary>Moves the object a share of the way to its target every frame.</summary>
    public class EasedPosition : MonoBehaviour
    {
        public Transform target;
        public float speed = 10f;
        void LateUpdate() { if (target) transform.position = Vector3.Lerp(transform.position, target.position, Mathf.Clamp01(speed * Time.deltaTime)); }
    }

    /// <summary>Turns the object a share of the way to its target every frame.</summary>
    public class EasedRotation : MonoBehaviour
    {
        public Transform target;
        public float speed = 10f;
        void LateUpdate() { if (target) transform.rotation = Quaternion.Slerp(transform.rotation, target.rotation, Mathf.Clamp01(speed * Time.deltaTime)); }
    }
}
