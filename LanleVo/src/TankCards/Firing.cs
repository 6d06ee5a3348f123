/*
 * Extends the game's obstacles, lasers and rules menu through Harmony patches that either pass
 * native events to TankPlugin.Instance or decide whether native code runs. Fired mines carry a
 * FiredTankMine component that waits a short arming delay and then tests the local player's sphere
 * against its kill-zone collider on each physics step. A KillZone trigger patch blocks hits while
 * that mine is unarmed, or when an AxeDropSafety parent protects the player. Rays with a
 * MountedLaser parent get reflections, width and hit rules from the plugin, plus an extra capsule
 * sweep along each ray segment. Lobby rows are cloned from an existing rules option and read or
 * write plugin state through an integer kind, while PcmWave and TankArtwork check files before
 * decoding them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using HarmonyLib;
using Menus;
using Menus.UI.Rules;
using Obstacles;
using Player;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LanleVo.TankCards
{
    /// <summary>
    /// Gives a spawned Obstacle a local hit check for the owning client. It does nothing until
    /// Initialize sets mine, because FixedUpdate and DirectHit return early while mine is null.
    /// </summary>
    public sealed class FiredTankMine : MonoBehaviour
    {
        Obstacle mine;
        /// <summary>
        /// Unscaled time at which the mine goes live, so pausing or changing the time scale does
        /// not stretch the delay.
        /// </summary>
        float armAt;
        /// <summary>
        /// Latched by DirectHit, so this client gets at most one kill from the mine for each
        /// Initialize.
        /// </summary>
        bool localTriggered;

        /// <summary>
        /// armAt starts at 0, so a component that was never initialized already reports Armed, and
        /// the KillZone patch lets its hits through.
        /// </summary>
        internal bool Armed => Time.unscaledTime >= armAt;

        /// <summary>
        /// Also called by PermanentMineRearmPatch after Respawn. A call at time 10.00 arms the mine
        /// at 10.05 and clears the trigger latch again.
        /// </summary>
        internal void Initialize(Obstacle obstacle)
        {
            mine = obstacle;
            localTriggered = false;
            // Brief settle after spawn.
            armAt = Time.unscaledTime + .05f;
        }

        /// <summary>
        /// Acts only for a player this client owns. It fires the zone's onKill with the player's
        /// networking and then calls Die with the mine as the cause. The latch is set before the
        /// zone lookup, so a mine without a KillZone still uses up its one trigger.
        /// </summary>
        internal void DirectHit(PlayerData player)
        {
            if (!mine || mine.Destroyed || localTriggered || !player || !player.IsOwner) return;
            localTriggered = true;
            // Includes inactive children, unlike the lookup in FixedUpdate, so a direct hit still
            // finds a zone that is switched off.
            KillZone zone = mine.GetComponentInChildren<KillZone>(true);
            if (!zone) return;
            zone.onKill?.Invoke(player.playerNetworking);
            player.playerNetworking.Die(mine);
        }

        void FixedUpdate()
        {
            // The check runs only once the mine is armed, a plugin and a GameManager exist, and
            // the race state is Racing.
            if (!mine || mine.Destroyed || localTriggered || !Armed || !GameManager.instance ||
                !TankPlugin.Instance || GameManager.instance.networkVariables.state.Value != GameManager.GameState.Racing) return;
            KillZone zone = mine.GetComponentInChildren<KillZone>();
            if (!zone) return;
            Collider muzzle = zone.GetComponent<Collider>();
            // A disabled kill-zone collider means the mine is not live, so no overlap test is
            // made.
            if (!muzzle || !muzzle.enabled) return;
            foreach (PlayerData player in GameManager.Players)
            {
                // Only locally owned players that are alive and still racing are tested. Other
                // clients run the same check for their own players.
                if (!player || !player.IsOwner || !player.controller || player.isDead.Value ||
                    player.finishedRace.Value) continue;
                SphereCollider body = player.controller.sphereCollider;
                // The collider's local center is converted to world space, while the radius comes
                // from the controller rather than from the collider.
                Vector3 center = body.transform.TransformPoint(body.center);
                // The test below compares squared distances. With SphereRadius 0.5, a closest
                // point 0.4 away gives 0.16, which is within 0.25 and counts as a hit.
                float radius = player.controller.SphereRadius;
                // ClosestPoint handles partial edge overlap.
                if ((muzzle.ClosestPoint(center) - center).sqrMagnitude > radius * radius) continue;
                // Returning after the first hit limits each step to one kill, and the latch then
                // stops later steps.
                DirectHit(player);
                return;
            }
        }
    }

    /// <summary>
    /// Runs after every Obstacle spawns on the network, not only mines, and does nothing while no
    /// plugin instance exists.
    /// </summary>
    [HarmonyPatch(typeof(Obstacle), "OnNetworkSpawn")]
    static class NativeMineSpawnPatch
    {
        [HarmonyPostfix]
        static void Postfix(Obstacle __instance)
        {
            if (TankPlugin.Instance) TankPlugin.Instance.NativeSpawn(__instance);
        }
    }

    /// <summary>
    /// Runs FastPlacement before the native placement RPC body executes.
    /// </summary>
    [HarmonyPatch(typeof(Obstacle), "PlaceObstacleClientRpc")]
    static class NativeMinePlacePatch
    {
        [HarmonyPrefix]
        static void Prefix(Obstacle __instance) => NativeAssets.FastPlacement(__instance);
    }

    /// <summary>
    /// Reports the obstacle to the plugin after the native destroy RPC has run.
    /// </summary>
    [HarmonyPatch(typeof(Obstacle), "DestroyClientRpc")]
    static class NativeMineCuePatch
    {
        [HarmonyPostfix]
        static void Postfix(Obstacle __instance)
        {
            if (TankPlugin.Instance) TankPlugin.Instance.NativeDestroyed(__instance);
        }
    }

    /// <summary>
    /// Returning false skips the native OnTriggerEnter. An AxeDropSafety ancestor can shield a
    /// specific player, and a FiredTankMine ancestor blocks hits until it is armed. Zones with
    /// neither component pass straight through.
    /// </summary>
    [HarmonyPatch(typeof(KillZone), "OnTriggerEnter")]
    static class NativeMineArmPatch
    {
        [HarmonyPrefix]
        static bool Prefix(KillZone __instance, Collider other)
        { AxeDropSafety owner = __instance.GetComponentInParent<AxeDropSafety>(); if (owner && other) { PlayerNetworking player = other.GetComponentInParent<PlayerNetworking>(); if (player && owner.Protects(player.playerInfos)) return false; } var suite = __instance.GetComponentInParent<FiredTankMine>(); return !suite || suite.Armed; }
    }

    /// <summary>
    /// Lets the plugin clear its mine state after the game resets its players.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "ResetPlayers")]
    static class NativeMineScoringCleanupPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            if (TankPlugin.Instance) TankPlugin.Instance.NativeResetFinished();
        }
    }

    /// <summary>
    /// Harmony still runs postfixes when a prefix returns false, so PermanentMineRearmPatch's
    /// postfix fires even for a skipped Respawn. It then acts only on permanent obstacles.
    /// </summary>
    [HarmonyPatch(typeof(Obstacle), "Respawn")]
    static class NativeMineNoRespawnPatch
    {
        // Only permanent mines are allowed through to the native recovery path.
        [HarmonyPrefix]
        static bool Prefix(Obstacle __instance) =>
            NativeAssets.IsPermanent(__instance) ||
            (!NativeAssets.IsFired(__instance) && !WeaponSuite.IsTemporary(__instance));
    }

    /// <summary>
    /// Looks for FiredTankMine on the obstacle itself, not its children, and restarts the arming
    /// delay and latch after a permanent mine respawns.
    /// </summary>
    [HarmonyPatch(typeof(Obstacle), "Respawn")]
    static class PermanentMineRearmPatch
    {
        [HarmonyPostfix]
        static void Postfix(Obstacle __instance)
        {
            if (NativeAssets.IsPermanent(__instance))
            {
                var suite = __instance.GetComponent<FiredTankMine>();
                if (suite) suite.Initialize(__instance);
            }
        }
    }

    /// <summary>
    /// Holds interleaved samples scaled to the range -1 to just under 1, along with the channel
    /// count and sample rate.
    /// </summary>
    public sealed class PcmWave
    {
        public float[] samples;
        public int channels, rate;
        /// <summary>
        /// Walks the RIFF chunk list and throws InvalidDataException for any unsupported, truncated
        /// or incomplete input rather than returning null.
        /// </summary>
        public static PcmWave Decode(byte[] bytes)
        {
            using var ms = new System.IO.MemoryStream(bytes, false);
            using var r = new System.IO.BinaryReader(ms);
            if (bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF")
                throw new System.IO.InvalidDataException("Expected RIFF WAV");
            uint riffSize = r.ReadUInt32();
            // The RIFF size counts the bytes after the first 8, so a size of 36 gives an end of
            // 44. Using long keeps uint plus 8 from overflowing.
            long riffEnd = (long)riffSize + 8;
            if (riffEnd > bytes.Length) throw new System.IO.InvalidDataException("Truncated WAV");
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE")
                throw new System.IO.InvalidDataException("Expected WAV header");
            int channels = 0, rate = 0, blockAlign = 0; byte[] data = null;
            // Each chunk needs an 8-byte header of id and size, so any shorter tail before riffEnd
            // ends the loop.
            while (ms.Position + 8 <= riffEnd)
            {
                string id = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                // Chunks are padded to an even length, so a 3-byte chunk advances 4 bytes past its
                // header.
                uint size = r.ReadUInt32(); long next = ms.Position + size + (size & 1);
                // The int.MaxValue bound keeps the (int) cast used by the data read below from
                // going negative.
                if (next > riffEnd || size > int.MaxValue) throw new System.IO.InvalidDataException("Truncated WAV chunk");
                if (id == "fmt ")
                {
                    // Only format tag 1 is accepted, and the fmt body must hold at least the 16
                    // standard bytes.
                    if (size < 16 || r.ReadUInt16() != 1) throw new System.IO.InvalidDataException("Use PCM 16-bit WAV");
                    // The unread UInt32 is the byte rate, which is skipped.
                    channels = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadUInt32(); blockAlign = r.ReadUInt16();
                    // blockAlign must equal two bytes per channel: 2 for mono and 4 for stereo.
                    int bits = r.ReadUInt16(); if ((channels != 1 && channels != 2) || rate < 8000 || rate > 192000 || bits != 16 || blockAlign != channels * 2)
                        throw new System.IO.InvalidDataException("Use mono/stereo PCM 16-bit WAV");
                }
                else if (id == "data") data = r.ReadBytes((int)size);
                // Seeking to next skips unknown chunks and any extra fmt bytes, whatever was
                // actually read.
                ms.Position = next;
            }
            // Requiring a whole number of frames means a stereo data chunk of 10 bytes is
            // rejected. A missing fmt chunk throws before the modulo, so blockAlign is never 0
            // there.
            if (channels == 0 || data == null || data.Length == 0 || data.Length % blockAlign != 0)
                throw new System.IO.InvalidDataException("Missing or incomplete WAV samples");
            var wave = new PcmWave { channels = channels, rate = rate, samples = new float[data.Length / 2] };
            for (int i = 0; i < wave.samples.Length; i++)
                wave.samples[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
            return wave;
        }
    }

    static class RoofLaser
    {
        /// <summary>
        /// A ray counts as a roof laser only when some parent carries MountedLaser, and a null ray
        /// yields null.
        /// </summary>
        internal static MountedLaser Mount(Obstacles.Ray ray) => ray ? ray.GetComponentInParent<MountedLaser>() : null;
    }

    /// <summary>
    /// Patches the property getter. For mounted rays, the native count and the network reflection
    /// setting go to the plugin's rules, and the setting is 0 when there is no GameManager.
    /// </summary>
    [HarmonyPatch(typeof(Obstacles.Ray), "get_TotalReflectionsCount")]
    static class RoofLaserReflectionsPatch
    {
        [HarmonyPostfix]
        static void Postfix(Obstacles.Ray __instance, ref int __result)
        {
            if (!RoofLaser.Mount(__instance) || !TankPlugin.Instance) return;
            int ownerCount = GameManager.instance ? GameManager.instance.networkVariables.raysReflectionsCount.Value : 0;
            __result = TankPlugin.Instance.Suite.Rules.LaserReflections(__result, ownerCount);
        }
    }

    [HarmonyPatch(typeof(Obstacles.KillRay), "TryToKill")]
    static class RoofLaserDamagePatch
    {
        /// <summary>
        /// __0 is TryToKill's first argument. For a mounted laser, ClaimHit's answer decides
        /// whether the native kill runs, with null passed when there is no victim.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(Obstacles.KillRay __instance, PlayerNetworking __0)
        {
            MountedLaser mount = RoofLaser.Mount(__instance);
            if (mount) return mount.ClaimHit(__0 ? __0.playerInfos : null);
            return true;
        }
    }

    [HarmonyPatch(typeof(Obstacles.Ray), "FixedUpdate")]
    static class RoofLaserWidthPatch
    {
        /// <summary>
        /// Applies the mount's width before the native FixedUpdate builds its ray segments.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(Obstacles.Ray __instance)
        {
            MountedLaser mount = RoofLaser.Mount(__instance);
            if (mount) mount.SetWidth(__instance);
        }

        /// <summary>
        /// Four-underscore parameters are Harmony's injected private fields. This sweep adds
        /// overlap hits along each segment while the mount is firing.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Obstacles.Ray __instance, System.Collections.Generic.List<Vector3> ____rayPoints, System.Collections.Generic.List<Vector3> ____rayDirections, System.Collections.Generic.List<Vector3> ____raySizes)
        {
            (MountedLaser mount, Obstacles.KillRay laser) = (RoofLaser.Mount(__instance), __instance as Obstacles.KillRay);
            if (!mount || laser == null || !mount.Firing) return;
            // Half-width is rayRadius times the larger mesh extent in x or y, with 0.5 when there
            // is no mesh. For example, 0.2 times 0.5 gives 0.1, and the result is never below
            // 0.001.
            float meshExtent = __instance.sectionMesh ? Mathf.Max(__instance.sectionMesh.bounds.extents.x, __instance.sectionMesh.bounds.extents.y) : .5f;
            float halfWidth = Mathf.Max(.001f, __instance.rayRadius * meshExtent);
            // Stops at the shortest of the three lists, so lists of different lengths never index
            // out of range.
            for (int ray = 0; ray < ____rayPoints.Count && ray < ____rayDirections.Count && ray < ____raySizes.Count; ray++)
            {
                Vector3 start = ____rayPoints[ray], forward = ____rayDirections[ray].normalized;
                float length = ____raySizes[ray].z;
                Vector3 end = start + forward * length;
                int count;
                // A full buffer may have dropped colliders, so the buffer doubles (128 to 256 and
                // so on) and the query repeats until the count is below capacity.
                for (;;) { count = Physics.OverlapCapsuleNonAlloc(start, end, halfWidth, hits, __instance.hitLayers, QueryTriggerInteraction.Ignore); if (count < hits.Length) break; hits = new Collider[hits.Length * 2]; }
                for (int i = 0; i < count; i++)
                {
                    var hit = hits[i];
                    var victim = hit.GetComponentInParent<PlayerNetworking>();
                    PlayerData player = victim ? victim.playerInfos : null;
                    // Only the local, alive, still-racing owner is hit, matching the mine check.
                    if (!player || !player.IsOwner || player.isDead.Value || player.finishedRace.Value) continue;
                    // Projects the collider's bounds center onto the segment, clamped to its
                    // length, and takes the body's closest point to that spot. The next line
                    // projects that point back onto the beam.
                    Vector3 near = hit.ClosestPoint(start + forward * Mathf.Clamp(Vector3.Dot(hit.bounds.center - start, forward), 0f, length));
                    // The following Linecast skips the victim when another player's or a scenery
                    // collider sits between the beam and the body. Near-zero gaps skip the cast
                    // entirely.
                    Vector3 point = start + forward * Mathf.Clamp(Vector3.Dot(near - start, forward), 0f, length);
                    // A beam segment inside the body already overlaps every probe point.
                    if ((near - point).sqrMagnitude > 1e-6f && Physics.Linecast(point, near, out RaycastHit clear, __instance.hitLayers, QueryTriggerInteraction.Ignore) && clear.collider.GetComponentInParent<PlayerNetworking>() != victim) continue;
                    // Goes through RoofLaserDamagePatch, so ClaimHit still decides whether this
                    // kill counts.
                    laser.TryToKill(victim);
                }
            }
        }

        /// <summary>
        /// A shared buffer that only grows, reused across all rays and frames.
        /// </summary>
        static Collider[] hits = new Collider[128];
    }

    static class TankArtwork
    {
        internal static readonly string[] Files =
        { "tank", "tank-warfare", "axe-drop", "mine-drop", "black-hole-drop", "roof-laser" };

        /// <summary>
        /// Reads plugin-folder/artwork/name.png. Index 3, for example, loads mine-drop.png. A
        /// missing file returns fallback without a warning, while any bad file warns and then
        /// returns fallback.
        /// </summary>
        internal static Texture2D Load(int index, string pluginLocation, Func<Texture2D> fallback, Action<string> warn)
        {
            Texture2D result = null;
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pluginLocation), "artwork", Files[index] + ".png");
            try
            {
                if (!System.IO.File.Exists(path)) return fallback();
                var info = new System.IO.FileInfo(path);
                // 33 bytes is the smallest size holding the signature, the IHDR chunk header, its
                // 13-byte body and its CRC, so every fixed offset read below is in range.
                if (info.Length < 33 || info.Length > 8 * 1024 * 1024) throw new System.IO.InvalidDataException("PNG must be between 33 bytes and 8 MiB.");
                byte[] data = System.IO.File.ReadAllBytes(path);
                byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
                for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) throw new System.IO.InvalidDataException("Not a PNG file.");
                // IHDR must be the first chunk and must declare a 13-byte body.
                if (ReadUInt(data, 8) != 13 || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') throw new System.IO.InvalidDataException("Missing PNG image header.");
                // Width and height are big-endian at offsets 16 and 20. Either one at 0 or above
                // 2048 is rejected before decoding.
                uint w = ReadUInt(data, 16), h = ReadUInt(data, 20);
                if (w == 0 || h == 0 || w > 2048 || h > 2048) throw new System.IO.InvalidDataException("PNG dimensions must be 1–2048 pixels.");
                // LoadImage resizes this 2x2 placeholder. Passing true makes the texture
                // non-readable after upload.
                result = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(result, data, true)) throw new System.IO.InvalidDataException("Unity could not decode PNG.");
                result.name = Files[index] + " artwork"; result.wrapMode = TextureWrapMode.Clamp; result.filterMode = FilterMode.Bilinear;
                return result;
            }
            catch (Exception error)
            {
                // Destroys a texture that was created before the failure so it does not linger.
                if (result) UnityEngine.Object.Destroy(result);
                warn("Card artwork skipped: " + path + " (" + error.Message + "). Using default icon.");
                return fallback();
            }
        }

        static uint ReadUInt(byte[] bytes, int offset) => ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
    }

    /// <summary>
    /// One lobby row per kind. Kind 0 is cannon cooldown, 1 turret alignment and 2 ammo. Kinds 3 to
    /// 10 are cooldown and ammo pairs for the four suite weapons, 11 is Black Hole size, and 12 to
    /// 15 are laser settings.
    /// </summary>
    public sealed class TankLobbyOption : GameRulesOption
    {
        internal int kind;

        /// <summary>
        /// Within kinds 3 to 10, even offsets are cooldowns and odd offsets are ammo, so kind 4 is
        /// ammo for weapon 0.
        /// </summary>
        bool SuiteAmmo => kind >= 3 && kind < 11 && (kind - 3) % 2 == 1;
        /// <summary>
        /// Pairs of kinds share a weapon index, so kinds 8 and 9 both map to weapon 2.
        /// </summary>
        int Weapon => (kind - 3) / 2;
        internal string SettingTitle => kind == 12 ? "Roof Laser duration" : kind == 13 ? "Roof Laser friendly fire (self)" : kind == 14 ? "Roof Laser requires The Heist" : kind == 15 ? "Roof Laser beam width" : kind == 11 ? "Black Hole Drop size" : kind < 3 ? (kind == 2 ? "Tank ammo per race" : kind == 1 ? "Tank turret alignment" : "Tank cannon cooldown") : WeaponSuite.Titles[Weapon] + (SuiteAmmo ? " ammo per race" : " cooldown");
        float Value => kind == 12 ? TankPlugin.Instance.Suite.Rules.LaserDuration : kind == 13 ? (TankPlugin.Instance.Suite.Rules.LaserFriendlyFire ? 1f : 0f) : kind == 14 ? (TankPlugin.Instance.Suite.Rules.LaserRequiresHeist ? 1f : 0f) : kind == 15 ? TankPlugin.Instance.Suite.Rules.LaserWidthPercent : kind == 11 ? TankPlugin.Instance.Suite.Rules.BlackHoleSizePercent : kind < 3 ? (kind == 2 ? TankPlugin.Instance.AmmoPerRace : kind == 1 ? TankPlugin.Instance.TurretAlignment : TankPlugin.Instance.CannonCooldown) : (SuiteAmmo ? TankPlugin.Instance.Suite.Rules.limit[Weapon] : TankPlugin.Instance.Suite.Rules.cooldown[Weapon]);

        /// <summary>
        /// Only the host changes values. The toggles at kinds 13 and 14 flip 1 minus Value,
        /// duration steps by 0.25 and width by 25, so width goes from 100 to 125. Black Hole size
        /// steps by 5 and the other kinds by 1, rounded except for turret alignment.
        /// </summary>
        private void Change(float delta)
        {
            if (!TankPlugin.Instance || !TankPlugin.Instance.IsHost) return;
            if (kind >= 12) TankPlugin.Instance.Suite.SetLaser(kind, kind == 13 || kind == 14 ? 1f - Value : Value + delta * (kind == 12 ? .25f : 25f));
            else if (kind == 11) TankPlugin.Instance.Suite.SetBlackHoleSize(Mathf.RoundToInt(Value + delta * 5f));
            else if (kind >= 3) TankPlugin.Instance.Suite.Set(Weapon, SuiteAmmo, Mathf.RoundToInt(Value + delta));
            else if (kind == 2) TankPlugin.Instance.SetAmmoPerRace(Mathf.RoundToInt(Value + delta));
            else if (kind == 1) TankPlugin.Instance.SetTurretAlignment(Value + delta);
            else TankPlugin.Instance.SetCannonCooldown(Mathf.Round(Value + delta));
        }

        /// <summary>
        /// The native rules struct is ignored, because every value lives in plugin state.
        /// </summary>
        public override void PreviousValue(ref GameManagerNetworkVariables.CustomGameRules rules) => Change(-1);
        public override void NextValue(ref GameManagerNetworkVariables.CustomGameRules rules) => Change(1);
        public override void ValidateValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
        public override void ApplyValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }

        /// <summary>
        /// Zero ammo is labeled Unlimited, and booleans stored as 1 or 0 are labeled On or Off.
        /// </summary>
        public override string ValueLabel(GameManagerNetworkVariables.CustomGameRules rules) => kind == 12 ? Value.ToString("0.##") + " seconds" : (kind == 13 || kind == 14 ? Value > 0 ? "On" : "Off" : (kind == 15 || kind == 11 ? Value.ToString("0") + "%" : (kind == 2 || SuiteAmmo ? (Value != 0 ? Value.ToString("0") + " shots" : "Unlimited") : Value.ToString("0") + (kind == 1 ? " deg" : " seconds"))));
        /// <summary>
        /// Defaults are 0.75 seconds for duration, On for both toggles, 100% width, 25% size, 3 for
        /// every cooldown, and 0 for ammo and alignment.
        /// </summary>
        public override int CompareToDefaultValue(GameManagerNetworkVariables.CustomGameRules rules) => Value.CompareTo(kind == 12 ? 0.75f : kind == 13 || kind == 14 ? 1f : kind == 15 ? 100f : kind == 11 ? 25f : kind == 0 || (kind >= 3 && !SuiteAmmo) ? 3 : 0);
        /// <summary>
        /// Ignores the given text and always shows the kind-based title.
        /// </summary>
        public override void UpdateNameLabel(string text) => nameLabel.text = SettingTitle;
        public override void UpdateRules(GameManagerNetworkVariables.CustomGameRules rules) => UpdateStyle();
    }

    static class TankLobbySettings
    {
        /// <summary>
        /// Inserts the 16 rows once, ahead of the first option list that holds a live option. Any
        /// existing TankLobbyOption under the rules menu stops a second insertion.
        /// </summary>
        internal static void Ensure(GameRulesValuesMenu menu)
        {
            if (menu && menu.name == "LanleVo Mod Settings") return;
            if (GameRulesMenu.instance && GameRulesMenu.instance.GetComponentsInChildren<GameRulesOption>(true).Any(o => o is TankLobbyOption)) return;
            if (!TankPlugin.Instance || !menu || menu.options == null || menu.options.Length == 0) return;
            var source = menu.options.FirstOrDefault(x => x != null && x.gameRulesOptionList != null && x.gameRulesOptionList.Any(o => o));
            if (source == null || source.gameRulesOptionList.Any(x => x is TankLobbyOption)) return;
            GameRulesOption template = source.gameRulesOptionList.First(x => x);
            // Clones are built under this inactive object and switched on only after they are
            // configured and placed.
            var staging = new GameObject("Tank Rules Staging");
            staging.SetActive(false);
            var options = new List<TankLobbyOption>();
            try
            {
                int insert = template.transform.GetSiblingIndex();
                Transform parent = template.transform.parent;
                for (int kind = 0; kind < 16; kind++) options.Add(Clone(template, staging.transform, kind));
                foreach (TankLobbyOption option in options) option.transform.SetParent(parent, false);
                // Manual placement happens only when the parent has no LayoutGroup and is the
                // scroll content. Native rows then shift down by 16 row heights, which is 640 at
                // 40 each, and the content grows to match.
                if (template.transform is RectTransform anchor && !parent.GetComponent<LayoutGroup>() && template.scrollRect && template.scrollRect.content == parent)
                {
                    float height = Mathf.Max(anchor.rect.height, 40f);
                    Vector2 top = anchor.anchoredPosition;
                    foreach (var native in source.gameRulesOptionList)
                        if (native && native.transform is RectTransform rect && rect.parent == parent) rect.anchoredPosition -= new Vector2(0, height * options.Count);
                    for (int kind = 0; kind < options.Count; kind++)
                        ((RectTransform)options[kind].transform).anchoredPosition = top - new Vector2(0, height * kind);
                    template.scrollRect.content.sizeDelta += new Vector2(0, height * options.Count);
                }
                // Sibling order starts at the template's old index, so new rows come before the
                // native ones in the hierarchy, as they do in the list.
                for (int kind = 0; kind < options.Count; kind++) options[kind].transform.SetSiblingIndex(insert + kind);
                source.gameRulesOptionList = options.Cast<GameRulesOption>().Concat(source.gameRulesOptionList).ToArray();
                foreach (TankLobbyOption option in options) option.gameObject.SetActive(true);
                TankPlugin.Instance.Note("Added 16 horn-weapon settings rows to lobby rules");
            }
            catch (Exception error)
            {
                // Rows created before the failure are destroyed, and the error is only logged.
                foreach (TankLobbyOption option in options) if (option) UnityEngine.Object.Destroy(option.gameObject);
                TankPlugin.Instance.Note("Weapon lobby settings failed: " + error);
            }
            finally { UnityEngine.Object.Destroy(staging); }
        }

        /// <summary>
        /// Copies every public instance field from the native component onto the new
        /// TankLobbyOption by reflection. Fresh UnityEvents drop the template's button listeners.
        /// The native component is then removed immediately so the clone has a single
        /// GameRulesOption.
        /// </summary>
        static TankLobbyOption Clone(GameRulesOption template, Transform parent, int kind)
        {
            var go = UnityEngine.Object.Instantiate(template.gameObject, parent);
            go.SetActive(false);
            go.name = "Horn weapon setting " + kind;
            var native = go.GetComponent<GameRulesOption>();
            var option = go.AddComponent<TankLobbyOption>();
            foreach (var field in typeof(GameRulesOption).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                field.SetValue(option, field.GetValue(native));
            option.optionDisplayName = null; option.kind = kind;
            option.customButton.onEnter = new UnityEvent(); option.customButton.onSubmit = new UnityEvent();
            option.previousButton.onSubmit = new UnityEvent(); option.nextButton.onSubmit = new UnityEvent();
            UnityEngine.Object.DestroyImmediate(native);
            return option;
        }

        /// <summary>
        /// Restyles only active tank rows, and only while the rules canvas is enabled.
        /// </summary>
        internal static void Refresh()
        {
            var menu = GameRulesMenu.instance;
            if (!menu || !menu.canvas || !menu.canvas.enabled) return;
            foreach (var option in menu.GetComponentsInChildren<GameRulesOption>(true))
                if (option && option.gameObject.activeInHierarchy && option is TankLobbyOption) option.UpdateStyle();
        }
    }

    [HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
    static class TankRulesUiPatch
    {
        /// <summary>
        /// Inserts the rows before the native menu builds its UI.
        /// </summary>
        [HarmonyPrefix] static void Prefix(GameRulesValuesMenu __instance) => TankLobbySettings.Ensure(__instance);
    }

    [HarmonyPatch(typeof(GameRulesMenu), "ResetRules")]
    static class TankRulesResetPatch
    {
        [HarmonyPostfix] static void Postfix()
        {
            // Host-only reset. Cooldown 3, alignment 0 and ammo 0 match CompareToDefaultValue for
            // kinds 0 to 2.
            if (TankPlugin.Instance && TankPlugin.Instance.IsHost)
            { TankPlugin.Instance.SetCannonCooldown(3f); TankPlugin.Instance.SetTurretAlignment(0f); TankPlugin.Instance.SetAmmoPerRace(0); TankPlugin.Instance.Suite.ResetSettings(); }
        }
    }

    /// <summary>
    /// A flat serializable record. Which fields are set depends on how kind is used elsewhere.
    /// </summary>
    [Serializable]
    public sealed class Packet
    {
        public int statToken;
        public string kind, session, catalog, note, extra;
        public int epoch, player, id, ammoLimit, shotsUsed, weapon;
        public ulong objectId;
        public bool active, warfare, pendingWarfare, playSound;
        public int[] activePlayers, pendingPlayers, selectors, ammoPlayers, ammoCounts;
        public Vector3 position, direction;
        public float cooldown, headingCorrection;
    }
}
