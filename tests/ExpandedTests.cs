/*
 * Checks the Expanded workshop boot as a whole. The log must report each bundled module. Each
 * module ID must resolve to a component on the workshop plugin's GameObject. No Harmony patch
 * owned by these modules may be applied twice to one target. Every patch class in the workshop
 * assembly must have at least one applied patch. Card identities 0 to 22 must resolve to
 * registered cards in the combined catalog.
 */
using System.Linq;
using CyvoLio.Expanded;
using CyvoLio.ExtendedCore;
using HarmonyLib;
using LanleVo.RaceWorkshop;
using Xunit;

namespace Tests;

public class ExpandedTests
{
    public ExpandedTests() { _ = Host.Game; }

    [Fact]
    public void BootStartsTheWorkshopItsModulesPatchesAndCards()
    {
        var log = Host.Log.ToString();
        Assert.Contains("CyvoLio.Expanded 1.1.32 loaded", log);
        Assert.Contains("Tank Cards 0.4.11 loaded", log);
        Assert.Contains("Chaos Pack 0.3.0 (The Nuh-Uh) loaded", log);
        Assert.Contains("Chaos Shuffle Cards 0.3.6 loaded", log);
        Assert.True(WorkshopPlugin.Instance);
        foreach (var id in new[] { "lanlevo.tankcards", "lanlevo.chaossystems", "lanlevo.chaoscards" })
            Assert.Same(WorkshopPlugin.Instance.gameObject, ExpandedModules.Find(id).gameObject);

        var owners = new[] { WorkshopPlugin.Guid, "lanlevo.tankcards", "lanlevo.chaossystems", "lanlevo.chaoscards" };
        // This gathers (target, patch method) pairs from all four patch kinds on every patched
        // method, keeping only patches owned by the workshop or its three modules.
        var pairs = Harmony.GetAllPatchedMethods().SelectMany(target => Harmony.GetPatchInfo(target).Prefixes
            .Concat(Harmony.GetPatchInfo(target).Postfixes).Concat(Harmony.GetPatchInfo(target).Transpilers).Concat(Harmony.GetPatchInfo(target).Finalizers)
            .Where(p => owners.Contains(p.owner)).Select(p => (target, p.PatchMethod))).ToList();
        // Equal counts before and after Distinct mean no patch method is applied twice to the same
        // target.
        Assert.Equal(pairs.Count, pairs.Distinct().Count());
        var applied = pairs.Select(p => p.PatchMethod).ToList();
        // Only types marked with HarmonyPatch themselves count as patch classes, because inherit
        // is false.
        var classes = typeof(WorkshopPlugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
        Assert.All(classes, c => Assert.Contains(applied, m => m.DeclaringType == c));

        var catalog = Host.Game.Obstacles.allowedObstacleDescriptions.Concat(Host.Game.Obstacles.hiddenObstacleDescriptions).ToList();
        // The bound is inclusive, so 23 card identities are checked.
        for (int i = 0; i <= 22; i++)
        {
            var card = CoreCards.Find(WorkshopCardIdentity.Id(i));
            Assert.NotNull(card);
            Assert.Contains(card.Description, catalog);
        }
    }
}
