/*
 * Exercises the core plugin through the one shared booted game. Each test drives the game host's
 * states, draft generation and simulated network, then checks the catalog, the spawn hooks, the
 * client handshake, round epochs, module channels and the pure rule helpers. All tests share one
 * game and the static counters on Host. They therefore compare counters with values read at the
 * start of the test rather than with fixed numbers. Several tests put the state back to Lobby, or
 * clear a config value, when they finish.
 */
using System;
using System.Linq;
using CyvoLio.ExtendedCore;
using Example;
using Game;
using HarmonyLib;
using Obstacles;
using UI;
using UnityEngine;
using Xunit;

namespace Tests;

public class CoreTests
{
    /// <summary>
    /// Reading Host.Game runs the one-time lazy boot, so the core plugin and the test module's
    /// cards exist before any test body runs.
    /// </summary>
    public CoreTests() { _ = Host.Game; }
    static CorePlugin Core => CorePlugin.Instance;
    static GameHost Game => Host.Game;
    static void Frames(int n = 3) => EngineLoop.Run(n);
    static void State(GameManager.GameState state) => Game.State(state, 3);

    [Fact]
    public void BootLoadsCoreWithItsPatches()
    {
        Assert.NotNull(Game);
        // A Unity object converts to true only while it exists and is not destroyed, so this
        // checks that the plugin instance is alive.
        Assert.True(Core);
        // Host.Log holds all console output captured since boot, including the plugin's startup
        // line.
        Assert.Contains("Extended Core 1.0.3 ready", Host.Log.ToString());
        // Harmony's patch info for ObstacleDescription.Spawn must list the core plugin's GUID as
        // an owner, because the card spawn tests below go through that method.
        var patched = HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(ObstacleDescription), nameof(ObstacleDescription.Spawn)));
        Assert.Contains(CorePlugin.Guid, patched.Owners);
    }

    [Fact]
    public void RegisteredCardsAreInstalledInTheCatalogWithTextAndRarity()
    {
        // Handles come from CoreCards.Find using the IDs registered in Host's boot callback.
        var pickup = CoreCards.Find("tests.pickup").Description;
        Assert.Contains(pickup, Game.Obstacles.allowedObstacleDescriptions);
        Assert.Equal(ObstacleDescription.ObstacleRarity.Rare, pickup.rarity);
        Assert.Equal("Test Pickup", pickup.displayName.GetLocalizedString());
        Assert.Equal("Picks up", TextProcessor.Process(pickup.description));
        // The first allowed entry is still the native "Pickup", so registered cards are not placed
        // ahead of the existing catalog entries.
        Assert.Equal("Pickup", Game.Obstacles.allowedObstacleDescriptions[0].displayName.GetLocalizedString());
        // A card registered with Hidden goes only into the hidden list, and its DeleteTool
        // template gives its prefab an ObstacleDelete component.
        var hidden = CoreCards.Find("tests.delete").Description;
        Assert.Contains(hidden, Game.Obstacles.hiddenObstacleDescriptions);
        Assert.DoesNotContain(hidden, Game.Obstacles.allowedObstacleDescriptions);
        Assert.NotNull(hidden.prefab.GetComponent<ObstacleDelete>());
    }

    [Fact]
    public void PickupCardSpawnsItsSourceWithTheAffixTagAndAttaches()
    {
        var handle = CoreCards.Find("tests.pickup");
        // The counters are static and shared across tests, so they are snapshotted here and
        // checked as deltas of one.
        int attached = Host.Attached, spawned = Host.Spawned;
        var obstacle = handle.Description.Spawn(Game.Players[0], Vector3.zero, Quaternion.identity, Vector3.one, true, 0);
        // The spawned clone keeps the source prefab's name ("Pickup(Clone)"), so the affix tag is
        // what marks the obstacle as this card's spawn.
        Assert.Equal(handle.AffixTag, obstacle.affixIndex.Value);
        Assert.Same(handle.Description, obstacle.description);
        Assert.Equal("Pickup(Clone)", obstacle.gameObject.name);
        // The Attach callback must receive the same CorePlacedObject component that the spawn
        // added to the obstacle.
        Assert.True(obstacle.GetComponent<CorePlacedObject>());
        Assert.Same(obstacle.GetComponent<CorePlacedObject>(), Host.LastAttached);
        Assert.Equal(attached + 1, Host.Attached);
        Assert.Equal(spawned + 1, Host.Spawned);
        UnityEngine.Object.Destroy(obstacle.gameObject);
    }

    [Fact]
    public void ModifierCardSpawnsNothingAndIsSelectedOncePerDraft()
    {
        var handle = CoreCards.Find("tests.modifier");
        // Generating a draft starts a new selection round; the modifier callback may fire once per
        // round.
        Game.Game.GenerateObstaclesToSelect();
        int before = Host.Modifiers;
        // Spawning a modifier returns null both times, and the two spawns in the same draft raise
        // the counter by only one.
        Assert.Null(handle.Description.Spawn(Game.Players[0], Vector3.zero, Quaternion.identity, Vector3.one, true, 0));
        Assert.Null(handle.Description.Spawn(Game.Players[0], Vector3.zero, Quaternion.identity, Vector3.one, true, 0));
        Assert.Equal(before + 1, Host.Modifiers);
        // After a fresh draft the same card counts again, giving before + 2.
        Game.Game.GenerateObstaclesToSelect();
        handle.Description.Spawn(Game.Players[0], Vector3.zero, Quaternion.identity, Vector3.one, true, 0);
        Assert.Equal(before + 2, Host.Modifiers);
    }

    [Fact]
    public void ForceDraftCardIdReplacesTheLastOffer()
    {
        // Binding the same section and key yields the entry the plugin reads, so setting its value
        // forces a draft card.
        var force = Core.Config.Bind("Testing", "ForceDraftCardId", "");
        try
        {
            force.Value = "tests.pickup";
            Game.Game.GenerateObstaclesToSelect();
            var offers = Game.Game.networkVariables.obstaclesToSelectIndices;
            // The forced card must occupy the last offer slot, compared by its catalog index from
            // GetIndexFromDescription with false.
            Assert.Equal(ObstacleManager.GetIndexFromDescription(CoreCards.Find("tests.pickup").Description, false), offers[offers.Count - 1]);
            // The hidden delete card is not in the allowed catalog, so forcing it is refused and
            // only logged.
            force.Value = "tests.delete";
            Game.Game.GenerateObstaclesToSelect();
            Assert.Contains("not an available registered card", Host.Log.ToString());
        }
        finally { force.Value = ""; }
    }

    [Fact]
    public void ModifierCardsNeedNoPlacement()
    {
        var player = Game.Players[1];
        // Clearing every player's selection leaves only this player's pick to be processed on
        // entering PlaceObstacles.
        foreach (var p in Game.Players) p.selectedObstacle.Value = false;
        int before = Host.Modifiers;
        Game.Game.GenerateObstaclesToSelect();
        // The modifier's catalog index goes into offer slot 0, and the player below selects slot 0
        // without placing it.
        Game.Game.networkVariables.obstaclesToSelectIndices[0] = ObstacleManager.GetIndexFromDescription(CoreCards.Find("tests.modifier").Description, false);
        player.selectedObstacleIndex.Value = 0; player.selectedObstacle.Value = true; player.placedObstacle.Value = false;
        // Entering PlaceObstacles must mark the modifier pick as placed by itself and fire its
        // callback once.
        State(GameManager.GameState.PlaceObstacles);
        Assert.True(player.placedObstacle.Value);
        Assert.Equal(before + 1, Host.Modifiers);
        // The selection and the state are reset so later tests do not see a pending pick.
        player.selectedObstacle.Value = false;
        State(GameManager.GameState.Lobby);
    }

    [Fact]
    public void HandshakeWelcomesMatchingClientsDeniesOthersAndGatesTheStart()
    {
        // The handshake is tested from the lobby, where a connected but unverified client must
        // block the start.
        State(GameManager.GameState.Lobby);
        Game.Network.ConnectClient(7);
        try
        {
            // StartGame is refused and the state stays Lobby while client 7 has not completed the
            // hello exchange.
            Game.Game.StartGame();
            Assert.Equal(GameManager.GameState.Lobby, Game.Game.networkVariables.state.Value);
            // CanStart is private, so Host.Private reads it as a field or calls it as a
            // parameterless method.
            Assert.False(Host.Private<bool>(Core, "CanStart"));
            // A hello whose manifest differs from the host's gets a "denied" reply on the core
            // channel.
            Host.Receive(CorePlugin.Channel, 7, "{\"operation\":\"hello\",\"manifest\":\"other\"}");
            Assert.Contains("\"operation\":\"denied\"", Host.Sent(CorePlugin.Channel, 7).Last());
            // The host's own manifest string is read by reflection, so this hello matches exactly.
            var manifest = Host.Private<string>(Core, "manifest");
            Host.Receive(CorePlugin.Channel, 7, "{\"operation\":\"hello\",\"manifest\":\"" + manifest + "\"}");
            // The last reply is parsed into Welcome, whose field names must equal the JSON keys.
            var welcome = JsonUtility.FromJson<Welcome>(Host.Sent(CorePlugin.Channel, 7).Last());
            Assert.Equal("welcome", welcome.operation);
            // The welcome carries the current session id and round epoch, and the verified client
            // then lets CanStart become true.
            Assert.Equal(Core.SessionId, welcome.session);
            Assert.Equal(Core.RoundEpoch, welcome.epoch);
            Assert.True(Host.Private<bool>(Core, "CanStart"));
        }
        finally { Game.Network.DisconnectClient(7); }
    }
    /// <summary>
    /// JsonUtility fills only public fields of a [Serializable] class, and it matches them to JSON
    /// keys by name.
    /// </summary>
    [Serializable] class Welcome { public string operation, session; public int epoch; }

    [Fact]
    public void RoundEpochAdvancesWithTheCountdownAndTheMatchEnd()
    {
        State(GameManager.GameState.Lobby);
        // The epoch is captured in the lobby, and a counter subscribes to MatchReset to count
        // reset events.
        int epoch = Core.RoundEpoch, resets = 0;
        Action reset = () => resets++;
        Core.MatchReset += reset;
        // Entering Starting (the countdown) advances the epoch by one and marks the round active.
        State(GameManager.GameState.Starting);
        Assert.Equal(epoch + 1, Core.RoundEpoch);
        Assert.True(Core.RoundActive);
        // Racing keeps the epoch from Starting; only the countdown advanced it.
        State(GameManager.GameState.Racing);
        Assert.True(Core.RoundActive && Core.Racing);
        Assert.Equal(epoch + 1, Core.RoundEpoch);
        // RoundOver ends the active round but does not touch the epoch.
        State(GameManager.GameState.RoundOver);
        Assert.False(Core.RoundActive);
        // Cleaning up the match advances the epoch a second time and raises MatchReset once: for a
        // starting epoch of 5 it reads 6 after the countdown and 7 after cleanup.
        Game.Game.CleanUpGame();
        Assert.Equal(epoch + 2, Core.RoundEpoch);
        Assert.Equal(1, resets);
        Core.MatchReset -= reset;
    }

    [Fact]
    public void ModuleChannelsCarryRequestsInTheRaceAndEventsToListeners()
    {
        CoreMessage request = null, received = null;
        // The first handler receives requests and the second receives broadcast events, as the
        // assertions below show.
        var channel = Core.OpenChannel("tests.core", m => request = m, m => received = m);
        // A module may open its channel only once; a second open for "tests.core" throws.
        Assert.Throws<InvalidOperationException>(() => Core.OpenChannel("tests.core", null, null));
        State(GameManager.GameState.Lobby);
        // A request sent in the lobby is dropped, so the request handler is never called.
        channel.Request(new CoreMessage { kind = "early", player = 0 });
        Assert.Null(request);
        State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
        // During the race a request for player 0 is delivered to the request handler.
        channel.Request(new CoreMessage { kind = "hit", player = 0 });
        Assert.Equal("hit", request?.kind);
        // A request naming player 5 is not delivered, so the handler still holds the earlier
        // "hit".
        channel.Request(new CoreMessage { kind = "foreign", player = 5 });
        Assert.Equal("hit", request.kind);
        // Broadcast reaches the event handler registered for the channel.
        channel.Broadcast(new CoreMessage { kind = "boom" });
        Assert.Equal("boom", received?.kind);
        State(GameManager.GameState.Lobby);
    }

    [Fact]
    public void ContactIsValidatedAgainstTheHostCar()
    {
        var player = Game.Players[0];
        // With the car at rest, the allowance depends only on the contact point's distance from
        // the car.
        var car = player.controller.sphereRigidbody;
        car.velocity = Vector3.zero;
        // An offset of 1.5 is accepted and 3 is refused, but 3 passes once the reported velocity
        // is 4, so speed widens the allowance.
        Assert.True(CoreContact.Validate(player, car.position + new Vector3(1.5f, 0, 0), Vector3.zero));
        Assert.False(CoreContact.Validate(player, car.position + new Vector3(3, 0, 0), Vector3.zero));
        Assert.True(CoreContact.Validate(player, car.position + new Vector3(3, 0, 0), new Vector3(4, 0, 0)));
        // A NaN position and a null player are both refused rather than thrown on.
        Assert.False(CoreContact.Validate(player, new Vector3(float.NaN, 0, 0), Vector3.zero));
        Assert.False(CoreContact.Validate(null, Vector3.zero, Vector3.zero));
    }

    [Fact]
    public void ContactRulesCapTheAllowanceAndRejectBadInput()
    {
        // Allowance is 2 at speed 0 and is capped at 20 for speed 1000; negative or NaN input
        // returns -1 as the refusal value.
        Assert.Equal(2, ContactRules.Allowance(0));
        Assert.Equal(20, ContactRules.Allowance(1000));
        Assert.Equal(-1, ContactRules.Allowance(-1));
        Assert.Equal(-1, ContactRules.Allowance(double.NaN));
        // At speed 0 a distance of 4 is the inclusive limit: 4.01 fails, and a negative distance
        // fails.
        Assert.True(ContactRules.Plausible(4, 0));
        Assert.False(ContactRules.Plausible(4.01, 0));
        Assert.False(ContactRules.Plausible(-1, 0));
    }

    [Fact]
    public void ProtocolRulesNeedEveryCondition()
    {
        // AcceptRequest needs its first and fourth flags. The sixth flag matters only when the
        // fifth is set: false/false passes and true/false fails. The seventh argument must exceed
        // the eighth, so 2 against 1 passes and 1 against 1 fails.
        Assert.True(ProtocolRules.AcceptRequest(true, true, true, true, true, true, 2, 1));
        Assert.True(ProtocolRules.AcceptRequest(true, true, true, true, false, false, 2, 1));
        Assert.False(ProtocolRules.AcceptRequest(true, true, true, true, true, false, 2, 1));
        Assert.False(ProtocolRules.AcceptRequest(true, true, true, true, true, true, 1, 1));
        Assert.False(ProtocolRules.AcceptRequest(false, true, true, true, true, true, 2, 1));
        Assert.False(ProtocolRules.AcceptRequest(true, true, true, false, true, true, 2, 1));
        // AcceptEvent needs its second and fourth flags, and its fifth argument must be strictly
        // greater than the sixth: 3 against 2 passes, 2 against 2 fails.
        Assert.True(ProtocolRules.AcceptEvent(true, true, true, true, 3, 2));
        Assert.False(ProtocolRules.AcceptEvent(true, false, true, true, 3, 2));
        Assert.False(ProtocolRules.AcceptEvent(true, true, true, false, 3, 2));
        Assert.False(ProtocolRules.AcceptEvent(true, true, true, true, 2, 2));
        // IsCurrentRound needs the epoch to equal the token's epoch; 1 against a token at 2 is
        // stale.
        Assert.False(ProtocolRules.IsCurrentRound(true, "s", 1, new RoundToken("s", 2)));
        Assert.True(ProtocolRules.IsCurrentRound(true, "s", 2, new RoundToken("s", 2)));
    }

    [Fact]
    public void RegistrationRejectsDuplicatesOversizedIdsUnknownModulesAndLateCards()
    {
        // Each message was caught by Host.Expect during boot: the repeated pickup ID, the card
        // whose module was never registered, the 129-character module ID and the re-registration
        // of "tests.core" with version "2".
        Assert.Contains("Duplicate card ID: tests.pickup", Host.RegistrationErrors);
        Assert.Contains("Register the owning module before its cards or channel: tests.unknown", Host.RegistrationErrors);
        Assert.Contains("Stable module ID and protocol version are required.", Host.RegistrationErrors);
        Assert.Contains("Conflicting module versions: tests.core", Host.RegistrationErrors);
        // Once boot has finished, registering a card throws instead of adding it.
        Assert.Throws<InvalidOperationException>(() => CoreCards.Register(new CardDefinition { Id = "tests.late", ModuleId = "tests.core", Name = "Late" }));
        // Each card gets its own affix tag, so spawns of different cards can be told apart.
        Assert.NotEqual(CoreCards.Find("tests.pickup").AffixTag, CoreCards.Find("tests.modifier").AffixTag);
    }
}
