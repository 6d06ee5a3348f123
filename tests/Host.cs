/*
 * Boots one game for the whole test process and exposes what the tests inspect: captured console
 * output, counters raised by the test cards' callbacks, and messages from registrations expected
 * to fail. It also offers helpers for the simulated network and for private members. The boot sits
 * behind a Lazy, so whichever test first reads Game runs it, and later reads reuse the same
 * GameHost. Parallel test execution is turned off for the assembly because every test shares this
 * game and these static fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CyvoLio.ExtendedCore;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The one boot of a test run, as the game process has one: the example's boot with a test module's cards.</summary>
public static class Host
{
    /// <summary>
    /// This holds everything written to the console after the boot redirects output here.
    /// </summary>
    public static readonly StringBuilder Log = new();
    /// <summary>
    /// These counters are raised by the test cards' Attach, NetworkSpawned and ModifierSelected
    /// callbacks; tests read them as deltas.
    /// </summary>
    public static int Attached, Spawned, Modifiers;
    public static CorePlacedObject LastAttached;
    public static readonly System.Collections.Generic.List<string> RegistrationErrors = new();
    /// <summary>
    /// A registration that throws is recorded by its message instead of aborting the boot, so tests
    /// can assert the exact error texts.
    /// </summary>
    static void Expect(Action register) { try { register(); } catch (Exception e) { RegistrationErrors.Add(e.Message); } }
    static readonly Lazy<GameHost> boot = new(() =>
    {
        // Output is redirected before the boot, so the plugins' startup log lines are captured as
        // well.
        Console.SetOut(new StringWriter(Log));
        // A fixed seed makes the random parts of draft generation repeat from run to run.
        UnityEngine.Random.InitState(20261218);
        // The working folder is keyed by process id, so separate test processes do not share boot
        // files.
        return GameHost.Boot(Path.Combine(Path.GetTempPath(), "cyvolio-tests-" + Environment.ProcessId), host =>
        {
            // The module must be registered before its cards, or registration fails with the
            // "Register the owning module" error.
            CorePlugin.Instance.RegisterModule("tests.core", "1");
            CoreCards.Register(new CardDefinition { Id = "tests.pickup", ModuleId = "tests.core", Name = "Test Pickup", Description = "Picks up", Template = CardTemplate.Pickup, Rarity = Obstacles.ObstacleDescription.ObstacleRarity.Rare, Attach = o => { Attached++; LastAttached = o; }, NetworkSpawned = o => Spawned++ });
            CoreCards.Register(new CardDefinition { Id = "tests.delete", ModuleId = "tests.core", Name = "Test Delete", Template = CardTemplate.DeleteTool, Hidden = true });
            CoreCards.Register(new CardDefinition { Id = "tests.modifier", ModuleId = "tests.core", Name = "Test Modifier", Template = CardTemplate.Modifier, ModifierSelected = p => Modifiers++ });
            // Each of these four calls is expected to throw, and each message lands in
            // RegistrationErrors for CoreTests to check.
            Expect(() => CoreCards.Register(new CardDefinition { Id = "tests.pickup", ModuleId = "tests.core", Name = "Again" }));
            Expect(() => CoreCards.Register(new CardDefinition { Id = "tests.other", ModuleId = "tests.unknown", Name = "Orphan" }));
            Expect(() => CorePlugin.Instance.RegisterModule(new string('m', 129), "1"));
            Expect(() => CorePlugin.Instance.RegisterModule("tests.core", "2"));
        });
    });
    public static GameHost Game => boot.Value;

    /// <summary>Hands the host a named message from a remote client, as the transport would.</summary>
    public static void Receive(string channel, ulong sender, string json)
    {
        // The writer is sized by GetWriteSize(json) and disposed at the end of the scope. The
        // string is written with full-width characters (false for one-byte chars) before the bytes
        // are handed on as if a client had sent them.
        using var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(json), Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(json, false);
        Game.Network.Receive(channel, sender, writer.ToArray());
    }
    /// <summary>The JSON texts the host sent to a client on a channel, oldest first.</summary>
    public static string[] Sent(string channel, ulong target) => Game.Network.Sent
        .Where(m => m.Name == channel && m.Target == target)
        .Select(m => m.ReadString()).ToArray();
    /// <summary>
    /// This returns a non-public instance field if one exists. Otherwise it invokes a parameterless
    /// method of that name. If neither exists, GetMethod returns null and the call throws.
    /// </summary>
    public static T Private<T>(object target, string name)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        var field = target.GetType().GetField(name, flags);
        return (T)(field != null ? field.GetValue(target) : target.GetType().GetMethod(name, flags).Invoke(target, null));
    }
}
