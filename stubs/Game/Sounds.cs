// Stand-in for the game's audio (game assembly, namespaces Sounds and Sounds.SplitScreenAudio): clip collections and
// the split-screen audio manager that plays one-shot clips in the world.
using UnityEngine;

namespace Sounds
{
    /// <summary>Clips of which one is picked at random.</summary>
    public class AudioClipCollection : ScriptableObject
    {
        public AudioClip[] clips = System.Array.Empty<AudioClip>();
        public AudioClip Pick() => clips.Length == 0 ? null : clips[Random.Range(0, clips.Length)];
    }
}

namespace Sounds.SplitScreenAudio
{
    /// <summary>A source that plays for every split-screen listener.</summary>
    public class SplitScreenAudioPlayer : MonoBehaviour
    {
        public AudioSource source;
    }

    public class SplitScreenAudioManager : MonoBehaviour
    {
        public static SplitScreenAudioManager instance;
        public LayerMask splitScreenAudioLayer;
        void Awake() { instance = this; }

        /// <summary>A one-shot player at the position, destroyed when the clip is over.</summary>
        public static SplitScreenAudioPlayer PlayClipAtPoint(Vector3 position, AudioClip clip, float volume, float pitch)
        {
            if (!clip) return null;
            var go = new GameObject("One shot audio " + clip.name);
            go.transform.position = position;
            if (instance) go.layer = Mathf.Max(0, (int)Mathf.Log(Mathf.Max(1, instance.splitScreenAudioLayer.value), 2));
            var player = go.AddComponent<SplitScreenAudioPlayer>();
            player.source = go.AddComponent<AudioSource>();
            player.source.clip = clip; player.source.volume = volume;
            player.source.Play();
            Object.Destroy(go, clip.length / Mathf.Max(Mathf.Abs(pitch), .01f));
            return player;
        }
        public static SplitScreenAudioPlayer PlayClipAtPoint(Vector3 position, AudioClipCollection clips, float volume, float pitch) =>
            clips ? PlayClipAtPoint(position, clips.Pick(), volume, pitch) : null;
    }
}
