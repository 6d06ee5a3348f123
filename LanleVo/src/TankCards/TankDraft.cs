using BepInEx;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LanleVo.TankCards
{
    [HarmonyPatch(typeof(GameManager), "GenerateObstaclesToSelect")]
    internal static class DraftGenerationDiagnosticsPatch
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        { if (__exception != null && TankPlugin.Instance) TankPlugin.Instance.DraftFailure("draft generation", __exception); return __exception; }
    }
    public static class DraftReadiness
    {
        public static string CatalogFingerprint(string previous, string[] ids, Func<string[],string> compute)
        {
            // Client-side name and tooltip localization can briefly return no
            // catalog IDs while another Addressables operation settles. Keep using
            // the last authoritative, verified fingerprint until a fresh complete
            // catalog arrives; otherwise keep the draft blocked rather than
            // clearing its key and opening without replaceable cards.
            return ids == null || ids.Length == 0 ? previous ?? "" : compute(ids);
        }
        public static bool CompleteModifier(bool modifier, bool owner, bool selected, bool placing)
        {
            // A modifier is complete only when all four conditions hold together.
            return modifier && owner && selected && placing;
        }
        public static int CatalogIndex(int slot, int[] draft, int catalogSize)
        {
            // Returns -1 for a null draft, an out-of-range slot, or a draft entry outside the
            // catalog.
            return draft == null || slot < 0 || slot >= draft.Length || draft[slot] < 0 || draft[slot] >= catalogSize ? -1 : draft[slot];
        }
        public static bool Ready(int expected, int cards, int affixes, int[] indices, int catalogSize)
        {
            // Cards and affixes must both equal a positive expected count, and every index must
            // fit the catalog. Example: expected 3 with 2 affixes is not ready.
            if (expected <= 0 || cards != expected || affixes != expected || indices == null || indices.Length != cards || catalogSize <= 0) return false;
            foreach (int value in indices) if (value < 0 || value >= catalogSize) return false;
            return true;
        }
    }
}
