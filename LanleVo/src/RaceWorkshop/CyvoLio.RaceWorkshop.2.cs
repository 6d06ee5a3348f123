/*
 * Adds a visual burst effect, horn-driven rocket calls, round diagnostics and rounded panels
 * around the game's own classes. The effect object animates its pieces on unscaled time and then
 * destroys itself. Two Harmony postfixes forward both forms of the honk call to the plugin's
 * rocket handler. A static tracker notes round changes and repeatedly logs a lingering load or
 * cancel state, and a finalizer logs reset exceptions without swallowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Game;
using Player;
namespace LanleVo.RaceWorkshop {
internal sealed class BudgetThrusterPop : MonoBehaviour {
    /// <summary>
    /// Update treats the first two entries as the fireball and core, so Begin must add those two
    /// before the smoke and shards.
    /// </summary>
    private readonly List<Piece> pieces = new List<Piece>();
    private float started;
    private const float Duration = 3.5f;
    /// <summary>
    /// Every piece is parented to the new root, so destroying the root when Duration ends removes
    /// the whole effect.
    /// </summary>
    internal static void Spawn(Vector3 position) {
        GameObject root = new GameObject("Budget Thrusters harmless cartoon pop");
        root.transform.position = position;
        root.AddComponent<BudgetThrusterPop>().Begin();
    }
    private sealed class Piece { internal Transform shape; internal Vector3 direction; internal float radius; internal bool smoke; }
    private void Begin() {
        started = Time.unscaledTime;

        GameObject fireball = WorkshopVisual.Shape(PrimitiveType.Sphere, "Budget rocket large orange fireball", new Color(1f, 0.42f, 0.08f), Vector3.one * 0.1f);
        fireball.transform.SetParent(transform, false);
        pieces.Add(new Piece { shape = fireball.transform, radius = 4.5f });
        GameObject core = WorkshopVisual.Shape(PrimitiveType.Sphere, "Budget rocket bright fireball core", new Color(1f, 0.82f, 0.25f), Vector3.one * 0.1f);
        core.transform.SetParent(transform, false);
        pieces.Add(new Piece { shape = core.transform, radius = 2.7f });

        // (i % 5 - 2) * 0.24 gives lifts from -0.48 to 0.48 before the extra 0.35, so the twenty
        // evenly spaced puffs rise at different slopes; i % 3 varies their grey slightly.
        for (int i = 0; i < 20; i++) {
            float angle = i * Mathf.PI * 2f / 20f;
            float upward = (i % 5 - 2) * 0.24f;
            GameObject smoke = WorkshopVisual.Shape(PrimitiveType.Sphere, "Large rocket explosion soot cloud", new Color(0.17f + (i % 3) * 0.025f, 0.15f + (i % 3) * 0.025f, 0.14f + (i % 3) * 0.025f), Vector3.one * 0.1f);
            smoke.transform.SetParent(transform, false);
            pieces.Add(new Piece {
                shape = smoke.transform, smoke = true,
                radius = UnityEngine.Random.Range(1.5f, 2.8f),
                direction = new Vector3(Mathf.Cos(angle), upward + 0.35f, Mathf.Sin(angle)).normalized });
        }

        for (int i = 0; i < 9; i++) {
            float angle = i * Mathf.PI * 2f / 9f;
            GameObject shard = WorkshopVisual.Shape(PrimitiveType.Cube, "Harmless rocket fragment",
                i % 2 == 0 ? new Color(0.85f, 0.22f, 0.13f) : new Color(0.9f, 0.72f, 0.2f), Vector3.one * 0.15f);
            shard.transform.SetParent(transform, false);
            pieces.Add(new Piece {
                shape = shard.transform, radius = 0.17f,
                direction = new Vector3(Mathf.Cos(angle), 0.5f, Mathf.Sin(angle)).normalized });
        }
    }
    private void Update() {
        float age = Time.unscaledTime - started;
        if (age >= Duration) { Destroy(gameObject); return; }
        for (int i = 0; i < pieces.Count; i++) {
            Piece p = pieces[i];
            if (!p.shape) continue;
            // Inflate reaches full size at 0.17 s and collapse falls to zero over the piece's last
            // 0.23 s. For the fireball at age 0.1, inflate is 0.59, so the scale is 4.5 × 2 × 0.59
            // ≈ 5.3. At age 0.6, collapse is 0.12 / 0.23 ≈ 0.52, so the scale is ≈ 4.7.
            if (i < 2) {
                // Peak size first, then a rapid pop. The bright core lasts
                // 0.52 seconds; the orange fireball lasts 0.72 seconds.
                float pieceAge = i == 0 ? 0.72f : 0.52f;
                if (age > pieceAge) { p.shape.gameObject.SetActive(false); continue; }
                float inflate = Mathf.Clamp01(age / 0.17f);
                float collapse = Mathf.Clamp01((pieceAge - age) / 0.23f);
                p.shape.localScale = Vector3.one * p.radius * 2f * inflate * collapse;
                continue;
            }
            if (p.smoke) {
                // Puffs drift outward, rise and grow with age. cloudGrowth stays at 1 until
                // progress passes 0.72, then shrinks them to nothing over the last 0.98 s (0.28 ×
                // 3.5).
                float progress = Mathf.Clamp01(age / Duration);
                float cloudGrowth = Mathf.Clamp01((1f - progress) / 0.28f);
                p.shape.localPosition = p.direction * (0.5f + age * 2.2f) + Vector3.up * (age * 0.55f);
                p.shape.localScale = Vector3.one * p.radius * (0.5f + age * 0.9f) * cloudGrowth;
            } else {
                // Shards move out linearly, drop quadratically and tumble, then shrink to zero
                // over the final 0.7 s.
                p.shape.localPosition = p.direction * (age * 3.2f) + Vector3.down * (age * age * 1.2f);
                p.shape.localRotation = Quaternion.Euler(age * 250f, age * 190f, age * 300f);
                p.shape.localScale = Vector3.one * p.radius * Mathf.Clamp01((Duration - age) / 0.7f);
            }
        }
    }
}

/// <summary>
/// Only the performed (press) and canceled (release) phases are forwarded, as true and false, so
/// the started phase causes no extra call.
/// </summary>
[HarmonyPatch(typeof(Player.SphereCarController), "SetHonk", new Type[] { typeof(UnityEngine.InputSystem.InputAction.CallbackContext) })]
internal static class WorkshopRocketHornInputPatch {
    [HarmonyPostfix]
    private static void Postfix(Player.SphereCarController __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext ctx) {
        WorkshopPlugin plugin = WorkshopPlugin.Instance;
        if (!plugin || !plugin.Rocket) return;
        if (ctx.performed || ctx.canceled) plugin.Rocket.Horn(__instance, ctx.performed);
    }
}

/// <summary>
/// Forwards the plain boolean as given, so the rocket handler hears honks from both overloads.
/// </summary>
[HarmonyPatch(typeof(Player.SphereCarController), "SetHonk", new Type[] { typeof(bool) })]
internal static class WorkshopRocketHornValuePatch {
    [HarmonyPostfix]
    private static void Postfix(Player.SphereCarController __instance, bool v) {
        WorkshopPlugin plugin = WorkshopPlugin.Instance;
        if (plugin && plugin.Rocket) plugin.Rocket.Horn(__instance, v);
    }
}
/// <summary>
/// State is keyed to one GameManager instance; a new instance, state or round restarts the wait
/// timer.
/// </summary>
internal static class WorkshopRoundDiagnostics {
    private static GameManager observed;
    private static int state = -1, round = -1;
    private static float since, next;
    internal static void Tick(WorkshopPlugin p) {
        GameManager game = GameManager.instance;
        // Clearing here makes the next valid tick count as a fresh transition.
        if (!game || !game.networkVariables) { observed = null; state = round = -1; return; }
        int now = (int)game.networkVariables.state.Value, rd = game.networkVariables.roundIndex.Value;
        if (observed != game || now != state || rd != round) {
            // next is set 8 s ahead, so a stall is first logged after 8 s and then every 15 s.
            // Transitions are noted only on entering CancelGame or Lobby.
            observed = game; state = now; round = rd; since = Time.unscaledTime; next = since + 8f;
            if (game.networkVariables.state.Value == GameManager.GameState.RoundOver ||
                game.networkVariables.state.Value == GameManager.GameState.Lobby)
                p.Note("Round transition: " + Describe(p, game));
        }
        if (game.networkVariables.state.Value != GameManager.GameState.RoundOver &&
            game.networkVariables.state.Value != GameManager.GameState.Starting) return;
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 15f;
        p.Note("Countdown waiting for " + (Time.unscaledTime - since).ToString("F1") + "s: " + Describe(p, game));
    }
    /// <summary>
    /// Reads a private reset flag by reflection on every call and skips destroyed player objects. A
    /// missing PlayerManager yields "none" and an empty list yields empty brackets.
    /// </summary>
    private static string Describe(WorkshopPlugin p, GameManager game) {
        List<PlayerData> players = PlayerManager.instance ? PlayerManager.instance.players : null;
        string rows = players == null ? "none" : string.Join("; ", players.Where(x => x).Select(x =>
            "player=" + x.playerIndex.Value + " owner=" + x.OwnerClientId +
            " local=" + x.IsOwner + " ready=" + x.readyToPlay.Value +
            " loaded=" + x.loadedMap.Value + " car=" + (bool)x.controller +
            " dead=" + x.isDead.Value + " matchPoint=" + x.isInFinishMode.Value).ToArray());
        return "host=" + p.Host + " state=" + game.networkVariables.state.Value +
            " round=" + game.networkVariables.roundIndex.Value +
            " finishMode=" + game.networkVariables.isInFinishMode.Value +
            " resetComplete=" + AccessTools.Field(typeof(GameManager), "_hasResetPlayers").GetValue(game) +
            " menuTransition=" + ((bool)game.inGameMenu && game.inGameMenu.IsTransitioning) +
            " [" + rows + "]";
    }
}
[HarmonyPatch(typeof(GameManager), "ResetPlayers")]
internal static class WorkshopResetDiagnosticPatch {
    private static float nextError;
    [HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception) {
        if (__exception != null && WorkshopPlugin.Instance && Time.unscaledTime >= nextError) {
            nextError = Time.unscaledTime + 15f;
            WorkshopPlugin.Instance.Note("Native player reset failed before countdown: " + __exception);
        }
        return __exception;
    }
}

/// <summary>One procedural rounded surface with corner radius in texture texels.</summary>
public sealed class WorkshopRoundedPanel : MonoBehaviour {
    private Texture2D texture;
    private Sprite sprite;
    /// <summary>
    /// The texture is white with an alpha mask, so image.color alone sets the tint. The 16-texel
    /// slice border covers the 14-texel corners, so Sliced mode stretches only the straight middle.
    /// </summary>
    internal static void Add(GameObject obj) {
        WorkshopRoundedPanel panel = obj.AddComponent<WorkshopRoundedPanel>();
        const int size = 64, radius = 14;
        panel.texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Rounded charcoal panel", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
            // dx and dy measure how far the texel centre lies past a square inset by radius. Texel
            // (0,0) gives dx = dy = 13.5, distance ≈ 19.1 and alpha 0. Texel (0,32) gives distance
            // 13.5 and alpha 1, and the centre gives alpha 1.
            float dx = Mathf.Max(radius - (x + 0.5f), (x + 0.5f) - (size - radius));
            float dy = Mathf.Max(radius - (y + 0.5f), (y + 0.5f) - (size - radius));
            float distance = Mathf.Sqrt(Mathf.Max(0f, dx) * Mathf.Max(0f, dx) + Mathf.Max(0f, dy) * Mathf.Max(0f, dy));
            float alpha = Mathf.Clamp01(radius - distance + 0.5f);
            pixels[y * size + x] = new Color(1, 1, 1, alpha);
        }
        panel.texture.SetPixels(pixels);
        panel.texture.Apply();
        panel.sprite = Sprite.Create(panel.texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(16f, 16f, 16f, 16f));
        Image image = obj.GetComponent<Image>();
        if (!image) image = obj.AddComponent<Image>();
        image.sprite = panel.sprite;
        image.type = Image.Type.Sliced;
        image.color = new Color(0.055f, 0.065f, 0.085f, 0.97f);
        // Not a raycast target, so the panel does not block clicks behind it.
        image.raycastTarget = false;
    }
    /// <summary>
    /// Add creates the texture and sprite at runtime, so they are destroyed along with the
    /// component.
    /// </summary>
    private void OnDestroy() { if (sprite) Destroy(sprite); if (texture) Destroy(texture); }
}
}
