/*
 * Builds display-only scene objects and decodes 16-bit PCM WAV bytes into float samples. Material
 * picks a shader and sets it up as opaque or alpha-blended. Shape wraps it around a primitive with
 * no collider, and Bomb, Line and Pulse are built from Shape. Clone copies an existing object and
 * strips its behaviour, colliders, physics, audio and particles. Every material created here is
 * added to the owned list of a WorkshopMaterials component on the object that uses it. The small
 * classes at the end only hold state.
 */
using System.Linq;
using System.IO;
using System.Text;
using UnityEngine;

namespace LanleVo.RaceWorkshop
{
    internal static class WorkshopVisual
    {
        internal static Material Material(Color color)
        {
            // Shader order: URP Unlit if present, otherwise Unlit/Color for opaque colors only,
            // otherwise Standard. Translucent colors skip Unlit/Color and fall through to
            // Standard.
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? (color.a < 1 ? null : Shader.Find("Unlit/Color")) ?? Shader.Find("Standard"));
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            // Any alpha below 1 switches to alpha blending. _Surface=1 is the URP transparent
            // surface and _Mode=3 is the Standard transparent mode; each is set only if the shader
            // has that property. Depth writes are turned off and the queue is set to 3000, the
            // transparent queue.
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
            var primitive = GameObject.CreatePrimitive(type);
            primitive.name = name;
            var collider = primitive.GetComponent<Collider>();
            if (collider)
            {
                // Destroy is deferred to the end of the frame, so the collider is disabled first
                // to keep it out of physics for the rest of this frame.
                collider.enabled = false;
                Object.Destroy(collider);
            }
            primitive.transform.localScale = scale;
            var material = Material(color);
            primitive.GetComponent<Renderer>().sharedMaterial = material;
            primitive.AddComponent<WorkshopMaterials>().owned.Add(material);
            return primitive;
        }

        internal static GameObject Bomb(string name, Color color)
        {
            var bomb = new GameObject(name);
            var body = Shape(PrimitiveType.Sphere, "Bomb", color, Vector3.one * .8f);
            body.transform.SetParent(bomb.transform, false);
            // The fuse and spark reuse the body's alpha, so a translucent bomb stays translucent
            // throughout.
            var fuse = Shape(PrimitiveType.Cylinder, "Fuse", new Color(1, .8f, .2f, color.a), new Vector3(.08f, .15f, .08f));
            fuse.transform.SetParent(bomb.transform, false);
            fuse.transform.localPosition = new Vector3(.1f, .45f, 0);
            fuse.transform.localRotation = Quaternion.Euler(0, 0, -25);
            var spark = Shape(PrimitiveType.Sphere, "Fuse spark", new Color(1, .5f, .1f, color.a), Vector3.one * .16f);
            spark.transform.SetParent(bomb.transform, false);
            spark.transform.localPosition = new Vector3(.16f, .6f, 0);
            return bomb;
        }

        internal static GameObject Clone(GameObject source, string name, Color tint, bool recolor = true)
        {
            // The copy is made under an inactive parent, so its components are not enabled while
            // they are being stripped.
            var staging = new GameObject("Chaos clone staging");
            staging.SetActive(false);
            var clone = Object.Instantiate(source, staging.transform);
            clone.name = name;
            var scripts = clone.GetComponentsInChildren<MonoBehaviour>(true);
            // Scripts are disabled first, then destroyed in this order: Obstacle scripts, then
            // other MonoBehaviours, then NetworkObject last.
            foreach (var script in scripts) script.enabled = false;
            // DestroyImmediate is used because the clone is activated before this method returns,
            // and a deferred Destroy would still leave these components present at that point.
            foreach (var script in scripts.OrderBy(b => b is Unity.Netcode.NetworkObject ? 2 : b is Obstacles.Obstacle ? 0 : 1)) Object.DestroyImmediate(script);
            foreach (var animator in clone.GetComponentsInChildren<Animator>(true)) Object.DestroyImmediate(animator);
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
            foreach (var audio in clone.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);
            foreach (var particles in clone.GetComponentsInChildren<ParticleSystem>(true)) Object.DestroyImmediate(particles);
            var owner = clone.AddComponent<WorkshopMaterials>();
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (recolor)
                {
                    // Each material slot gets a new material of the tint, so the slot count is
                    // kept. With recolor false, the source's shared materials stay in place and
                    // are not added to the owned list.
                    var materials = renderer.sharedMaterials.Select(m => Material(tint)).ToArray();
                    renderer.sharedMaterials = materials;
                    owner.owned.AddRange(materials);
                }
                renderer.enabled = true;
            }
            // Detaching from the staging object before activating it means destroying staging does
            // not take the clone with it.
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
        /// Stretches a unit cube between a and b along its local z axis. For a=(0,0,0), b=(0,0,4)
        /// and width 0.1, position is (0,0,2) and scale is (0.1,0.1,4).
        /// </summary>
        internal static void PositionLine(GameObject line, Vector3 a, Vector3 b, float width)
        {
            var delta = b - a;
            line.transform.position = (a + b) * .5f;
            // Points closer than about 0.03 apart give a near-zero direction, so rotation is reset
            // to identity instead of being taken from LookRotation.
            line.transform.rotation = delta.sqrMagnitude > .001f ? Quaternion.LookRotation(delta) : Quaternion.identity;
            line.transform.localScale = new Vector3(width, width, delta.magnitude);
        }

        internal static void Pulse(Vector3 position, Color color)
        {
            // Alpha is fixed at 0.4, so the pulse always takes the transparent material path. The
            // sphere has diameter 2 and is destroyed after 0.3 seconds.
            var sphere = Shape(PrimitiveType.Sphere, "Chaos pulse", new Color(color.r, color.g, color.b, .4f), Vector3.one * 2);
            sphere.transform.position = position;
            Object.Destroy(sphere, .3f);
        }
    }

    public sealed class PcmWave
    {
        /// <summary>
        /// Samples are interleaved by channel and scaled to the range [-1, 1).
        /// </summary>
        public float[] samples; public int channels, rate;

        public static PcmWave Decode(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(stream);
            if (bytes.Length < 12 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                throw new InvalidDataException("Expected RIFF WAV");
            var riffSize = reader.ReadUInt32();
            // The declared RIFF size plus the 8-byte header must fit in the array, and chunk
            // walking stops at that end.
            if (riffSize + 8L > bytes.Length) throw new InvalidDataException("Truncated WAV");
            long riffEnd = riffSize + 8L;
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("Expected WAV header");
            int channels = 0, rate = 0, block = 0; byte[] pcm = null;
            while (stream.Position + 8L <= riffEnd)
            {
                var id = Encoding.ASCII.GetString(reader.ReadBytes(4)); uint size = reader.ReadUInt32();
                // Chunks are padded to even length, so an odd size skips one extra byte.
                long next = stream.Position + size + (size & 1);
                if (next > riffEnd || size > int.MaxValue) throw new InvalidDataException("Truncated WAV chunk");
                if (id == "fmt ")
                {
                    // Format tag 1 is integer PCM. Extra fmt bytes beyond 16 are skipped by the
                    // seek to next.
                    if (size < 16 || reader.ReadUInt16() != 1) throw new InvalidDataException("Use PCM 16-bit WAV");
                    channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadUInt32(); block = reader.ReadUInt16();
                    int bits = reader.ReadUInt16(); if (channels is not (1 or 2) || rate is < 8000 or > 192000 || bits != 16 || block != channels * 2) throw new InvalidDataException("Use mono/stereo PCM 16-bit WAV");
                }
                else if (id == "data") pcm = reader.ReadBytes((int)size);
                stream.Position = next;
            }
            // fmt and data may appear in either order, and a repeated chunk replaces the earlier
            // one. The data length must be a whole number of frames: with stereo, block is 4, so
            // 10 bytes is rejected.
            if (channels == 0 || pcm == null || pcm.Length == 0 || pcm.Length % block != 0) throw new InvalidDataException("Missing or incomplete WAV samples");
            var samples = new float[pcm.Length / 2];
            // Little-endian signed 16-bit: bytes 0x00,0x80 give -32768, which maps to -1.0.
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)(pcm[i * 2] | pcm[i * 2 + 1] << 8) / 32768f;
            return new PcmWave { channels = channels, rate = rate, samples = samples };
        }
    }

    internal sealed class WorkshopFrame
    {
        internal int id;
        internal Vector3 position, previous, velocity;
        internal Quaternion rotation;
        internal bool ground;
        internal float time;
    }

    internal sealed class Flight
    {
        internal bool airborne;
        internal float start;
        internal Vector3 origin;
        /// <summary>
        /// A HashSet stores each ulong hoop id at most once.
        /// </summary>
        internal readonly System.Collections.Generic.HashSet<ulong> hoops = new();
    }

    internal sealed class SpawnWarning
    {
        internal int id;
        internal string description;
        internal int owner;
        internal Vector3 position;
        internal Quaternion rotation;
        /// <summary>
        /// due is a time value for this warning, and visual is the object shown for it.
        /// </summary>
        internal float due; internal GameObject visual;
    }

    internal sealed class SpawnBurst
    {
        /// <summary>
        /// remaining is a count held by the burst, and at is a time value.
        /// </summary>
        internal int remaining;
        internal float at;
        internal Vector3 center;
    }
}
