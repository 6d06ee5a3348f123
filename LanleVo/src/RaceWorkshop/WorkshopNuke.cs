/*
 * Implements the bomb obstacle: contact from a local racer lights a fuse, and when the fuse ends,
 * racers within the blast radius are eliminated. Each client checks its own racers against a
 * capsule around the bomb's rendered bounds and sends an ignite request. The host checks that
 * request again with a wider tolerance and, if it passes, broadcasts "nukeignite". After
 * FuseSeconds the host broadcasts "nukeblast" carrying radius and shock settings. Every peer
 * handles both packets in Receive, starting the fuse effects and killing only the racers it owns.
 * Each object's ignited and spent state is cleared whenever the rules epoch changes.
 */
using System;
using System.Linq;
using Game;
using Obstacles;
using Player;
using CyvoLio.ExtendedCore;
using UnityEngine;

namespace LanleVo.RaceWorkshop
{
    public sealed class WorkshopNuke : MonoBehaviour
    {
        private static readonly float FuseSeconds = 1.6f;

        /// <summary>
        /// The epoch starts at -1 so that the first Update or Receive with any real epoch resets
        /// the bomb's state.
        /// </summary>
        private WorkshopObject owner; private int epoch = -1; private bool ignited, spent;
        private float detonateAt, nextRequest; private AudioSource source; private static AudioClip warningClip;
        private GameObject bombModel; private static bool audioAttempted; private bool blastSent;
        private NukeChargeEffect chargeEffect;

        internal void Init(WorkshopObject item)
        {
            owner = item;
            bombModel = new GameObject("Nuke visible model");
            bombModel.transform.SetParent(transform, false);
            // A simple primitive model is built only when the external model cannot be attached.
            if (!WorkshopNukeModel.TryAttach(bombModel.transform, WorkshopPlugin.Instance))
                CreateFallbackModel();
            source = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 0 plays the warning as 2D, at the same loudness wherever the
            // listener is.
            source.playOnAwake = false; source.spatialBlend = 0f; source.volume = 0.8f;
        }

        private void CreateFallbackModel()
        {
            GameObject main = WorkshopVisual.Shape(PrimitiveType.Cylinder, "Nuclear bomb casing", new Color(.32f,.39f,.24f), new Vector3(1.2f,2.3f,1.2f));
            main.transform.SetParent(bombModel.transform, false); main.transform.localPosition=Vector3.up*1.3f;
            GameObject nose = WorkshopVisual.Shape(PrimitiveType.Sphere, "Nuclear bomb nose", new Color(.42f,.48f,.27f), new Vector3(1.2f,.85f,1.2f));
            nose.transform.SetParent(bombModel.transform, false); nose.transform.localPosition=Vector3.up*2.55f;
            for (int f=0; f<4; f++)
            {
                GameObject fin = WorkshopVisual.Shape(PrimitiveType.Cube, "Bomb fin", new Color(.2f,.24f,.19f), new Vector3(.17f,.9f,.8f));
                fin.transform.SetParent(bombModel.transform, false); fin.transform.localPosition=Quaternion.Euler(0,f*90,0)*new Vector3(.7f,.45f,0); fin.transform.localRotation=Quaternion.Euler(0,f*90,0);
            }
            // Every part is lowered by 1.55 in the bomb model's local space, which moves the
            // casing, nose and fins down together.
            foreach (Transform child in bombModel.transform) child.localPosition -= Vector3.up * 1.55f;
        }

        private void Update()
        {
            WorkshopPlugin p = WorkshopPlugin.Instance; if (!p || !owner || !owner.Placed || !p.Racing || !p.Rules.active) return;
            // A new rules epoch clears the fuse and blast flags, shows the model again and removes
            // any charge effect, so a bomb used in an earlier round can trigger again.
            if (epoch != p.Rules.epoch) { epoch = p.Rules.epoch; ignited = spent = false; blastSent = false; nextRequest = 0f; if (bombModel) bombModel.SetActive(true); StopCharge(); }
            // Only the host sends the blast, and only once per epoch, because blastSent stays set
            // until the next epoch reset. The radius and shock values are read from host settings
            // at that moment.
            if (p.Host && ignited && !spent && !blastSent && Time.unscaledTime >= detonateAt) { blastSent = true; p.Emit(new WorkshopPacket { kind = "nukeblast", objectId = owner.obstacle.NetworkObjectId, number = p.Settings["NukeRadius"], shockRadius = p.Settings["NukeShockRadius"], shockForce = p.Settings["NukeShockForce"] }); }
            // Requests are throttled: after one is sent, no further request is made until 0.35
            // seconds of unscaled time have passed.
            if (ignited || spent || Time.unscaledTime < nextRequest) return;
            // Only locally owned, living racers that are still in the race are tested, and at most
            // one request is sent per frame.
            foreach (PlayerData player in GameManager.Players)
                if (player && player.IsOwner && !player.isDead.Value && !player.finishedRace.Value && player.controller && player.controller.sphereRigidbody
                    && InTriggerZone(player.controller.sphereRigidbody.position, false))
                { nextRequest = Time.unscaledTime + .35f; p.Request(new WorkshopPacket { kind = "nukeignite", player = player.playerIndex.Value, objectId = owner.obstacle.NetworkObjectId, hasContact = true, position = player.controller.sphereRigidbody.position, velocity = player.controller.sphereRigidbody.velocity }); break; }
        }

        // Mirror ContactObstacle.ClosestPoint/InTriggerZone: a cylinder around the
        // trigger, using its local bounds and up axis rather than world axes.
        private bool InTriggerZone(Vector3 playerPosition, bool hostValidation)
        {
            // A hidden model, as after a blast, has no trigger zone at all.
            if (!bombModel || !bombModel.activeInHierarchy) return false;
            Transform t = bombModel.transform; Renderer[] renderers = bombModel.GetComponentsInChildren<Renderer>(false);
            bool any = false; Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (Renderer renderer in renderers)
            {
                if (!renderer || !renderer.enabled) continue; Bounds b = renderer.bounds;
                // Each renderer's world box gives 8 corners, and each corner is moved into the
                // model's local space. The local min and max therefore follow the model's own axes
                // even when it is rotated.
                for (int x=-1;x<=1;x+=2) for (int y=-1;y<=1;y+=2) for (int z=-1;z<=1;z+=2)
                {
                    Vector3 local = t.InverseTransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(x,y,z)));
                    if (!any) { min = max = local; any = true; } else { min = Vector3.Min(min, local); max = Vector3.Max(max, local); }
                }
            }
            if (!any) return false;
            Vector3 localPlayer = t.InverseTransformPoint(playerPosition);
            // The host adds 0.18 rather than 0.08, giving host validation 0.1 more slack than the
            // client check. A contact the client accepted from a slightly different position can
            // then still pass.
            const float playerRadius = .55f; float vertical = hostValidation ? .18f : .08f;
            // With local x and z each spanning -0.6..0.6, the half-width is 0.6, so the radius is
            // 0.6+0.55+0.08=1.23 on the client and 1.33 on the host.
            float radius = Mathf.Max((max.x-min.x)*.5f, (max.z-min.z)*.5f) + playerRadius + vertical;
            float cx = (min.x+max.x)*.5f, cz = (min.z+max.z)*.5f;
            // The player's height is clamped to a vertical segment shortened by the radius at each
            // end, and the distance is measured to that point. The zone is therefore a capsule.
            // When the model is shorter than twice the radius, low and high cross, so the order is
            // normalised with Min and Max.
            float low = min.y + radius, high = max.y - radius;
            float cy = Mathf.Clamp(localPlayer.y, Mathf.Min(low, high), Mathf.Max(low, high));
            Vector3 delta = localPlayer - new Vector3(cx,cy,cz);
            return delta.sqrMagnitude <= radius*radius;
        }

        private Vector3 BlastCentre()
        {
            // With no model it falls back to the object's area position, or to this transform when
            // there is no owner.
            if (!bombModel) return owner ? owner.Area.position : transform.position;
            Renderer[] renderers = bombModel.GetComponentsInChildren<Renderer>(false);
            Bounds bounds = default(Bounds); bool seen = false;
            foreach (Renderer renderer in renderers) if (renderer && renderer.enabled) { if (!seen) { bounds=renderer.bounds; seen=true; } else bounds.Encapsulate(renderer.bounds); }
            return seen ? bounds.center : bombModel.transform.position;
        }

        internal static void RequestIgnition(WorkshopPlugin p, PlayerData player, WorkshopPacket packet)
        {
            // Host-only validation. Dead racers and racers without a physics sphere are ignored,
            // and so are requests made outside an active race.
            if (!p.Host || !p.Rules.active || !p.Racing || !player || player.isDead.Value || !player.controller || !player.controller.sphereRigidbody) return;
            ulong id = packet.objectId; WorkshopObject item = p.World.objects.FirstOrDefault(o => o && o.kind == 14 && o.Placed && o.obstacle.NetworkObjectId == id);
            if (!item) return; WorkshopNuke nuke = item.GetComponentInChildren<WorkshopNuke>(); if (!nuke || nuke.ignited || nuke.spent) return;
            // Contact must be flagged, then pass CoreContact.Validate, and then land inside the
            // wider host zone. Any failure is only logged as a diagnostic.
            if (!packet.hasContact || !CoreContact.Validate(player, packet.position, packet.velocity) || !nuke.InTriggerZone(packet.position, true))
            { CorePlugin.Instance.ContactDiagnostic("Nuke contact rejected: player=" + player.playerIndex.Value + " object=" + id); return; }
            p.Note("Nuke contact accepted: player=" + player.playerIndex.Value + " object=" + id);
            // The broadcast carries only the object id. Receive then finds the bomb and starts the
            // fuse on every peer, including the host.
            p.Emit(new WorkshopPacket { kind = "nukeignite", objectId = id });
        }
        internal static void Receive(WorkshopPlugin p, WorkshopPacket packet)
        {
            WorkshopObject item = p.World.objects.FirstOrDefault(o => o && o.kind == 14 && o.Placed && o.obstacle.NetworkObjectId == packet.objectId);
            if (!item) return; WorkshopNuke nuke = item.GetComponentInChildren<WorkshopNuke>(); if (!nuke) return;
            // The same epoch reset as in Update is repeated here, so a packet that arrives before
            // this peer's Update has seen the new epoch is not dropped as stale.
            if (nuke.epoch != p.Rules.epoch) { nuke.epoch = p.Rules.epoch; nuke.ignited = nuke.spent = false; nuke.blastSent = false; if (nuke.bombModel) nuke.bombModel.SetActive(true); nuke.StopCharge(); }
            // A repeated ignite is ignored while the fuse is lit or after the blast. The fuse
            // deadline is set locally on each peer from its own unscaled clock.
            if (packet.kind == "nukeignite") { if (nuke.ignited || nuke.spent) return; nuke.ignited = true; nuke.detonateAt = Time.unscaledTime + FuseSeconds; nuke.PlayWarning(p); nuke.StopCharge(); nuke.chargeEffect = NukeChargeEffect.Spawn(nuke.bombModel.transform); return; }
            if (packet.kind != "nukeblast" || nuke.spent) return;
            // Packet values are clamped before use: blast radius to 1..200, shock radius to 1..500
            // and shock force to 0..50. The centre is taken before the model is hidden, because
            // BlastCentre reads the enabled renderers.
            nuke.spent = true; nuke.ignited = true; nuke.StopCharge(); float r = Mathf.Clamp(packet.number,1,200); float shockRadius = Mathf.Clamp(packet.shockRadius,1,500); float shockForce = Mathf.Clamp(packet.shockForce,0,50); Vector3 c = nuke.BlastCentre(); if (nuke.bombModel) nuke.bombModel.SetActive(false);
            System.Collections.Generic.HashSet<int> killed = new System.Collections.Generic.HashSet<int>();
            // Each peer kills only racers it owns, so every racer is eliminated exactly once by
            // its own owner. The set of killed indices is passed to the blast effects.
            foreach (PlayerData player in GameManager.Players) if (player && player.IsOwner && !player.isDead.Value && !player.finishedRace.Value && player.controller && player.controller.sphereRigidbody && player.playerNetworking && Vector3.Distance(player.controller.sphereRigidbody.position,c) <= r) { killed.Add(player.playerIndex.Value); player.playerNetworking.Die(null); }
            NukeBlastEffects.Spawn(c, r, shockRadius, shockForce, killed);
        }

        private void StopCharge() { if (chargeEffect) { Destroy(chargeEffect.gameObject); chargeEffect = null; } }
        private void OnDestroy() { StopCharge(); }
        private void PlayWarning(WorkshopPlugin p)
        {
            // audioAttempted is static, so the clip is loaded at most once per process, and a
            // failed load is not retried for later bombs.
            if (!warningClip && !audioAttempted)
            {
                audioAttempted = true;
                try {
                    string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(p.Info.Location), "believe_nuke.wav");
                    if (!System.IO.File.Exists(file)) throw new System.IO.FileNotFoundException("Nuke warning audio missing", file);
                    PcmWave wave = PcmWave.Decode(System.IO.File.ReadAllBytes(file));
                    System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
                    // AudioClip is built through non-public members found by reflection. If any of
                    // the three is missing, loading stops with an error and the warning plays
                    // without sound.
                    System.Reflection.MethodInfo construct = typeof(AudioClip).GetMethod("Construct_Internal", flags), user = typeof(AudioClip).GetMethod("CreateUserSound", flags);
                    System.Reflection.MethodInfo set = typeof(AudioClip).GetMethod("SetData", flags, null, new[] { typeof(AudioClip), typeof(float[]), typeof(int), typeof(int) }, null);
                    if (construct == null || user == null || set == null) throw new InvalidOperationException("Audio patcher required for WAV playback");
                    warningClip = (AudioClip)construct.Invoke(null, null);
                    // The length in sample frames is the interleaved sample count divided by
                    // channels: 88200 stereo samples give 44100 frames.
                    user.Invoke(warningClip, new object[] { "Nuke warning", wave.samples.Length / wave.channels, wave.channels, wave.rate, false });
                    if (!(bool)set.Invoke(null, new object[] { warningClip, wave.samples, wave.samples.Length / wave.channels, 0 })) throw new InvalidOperationException("Unable to upload WAV samples");
                } catch (Exception e) { p.Note("Nuke audio could not load: " + e.Message); }
            }
            // The clip restarts from the beginning on each ignition. Nothing plays when loading
            // failed.
            if (source && warningClip) { source.Stop(); source.clip = warningClip; source.Play(); }
        }
    }
}
