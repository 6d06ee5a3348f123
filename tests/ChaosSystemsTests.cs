/*
 * Integration and unit tests for the chaos card plugin, written with xUnit. The integration tests
 * share one hosted game (Host.Game) and one ChaosPlugin.Instance. They move that game through its
 * states, place cars by writing sphere rigidbody positions and velocities, advance EngineLoop,
 * then check the plugin's rules, world, HUD, feedback panel, settings and network messages.
 * Because that state outlives each test, every integration test ends with Finish, which restores
 * the lobby, the lives, the car poses and the default settings. The remaining tests build
 * ChaosRules, ChaosGateRules, ChaosGateState, ChaosLinkCycle, ChaosMath and StuntmanRules
 * directly, with explicit times and ids.
 */
using System;
using System.Linq;
using Example;
using Game;
using LanleVo.ChaosSystems;
using Player;
using UI;
using UnityEngine;
using Xunit;
using S = Game.GameManager.GameState;

namespace Tests;

public class ChaosSystemsTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so touching Host.Game here creates the shared
    /// host before any test body runs.
    /// </summary>
    public ChaosSystemsTests() { _ = Host.Game; }
    static ChaosPlugin Chaos => ChaosPlugin.Instance;
    static GameHost G => Host.Game;
    /// <summary>
    /// Tests index players 0 and 1 throughout, so the host must already hold at least two players.
    /// </summary>
    static PlayerData P(int i) => G.Players[i];
    static Rigidbody Body(int i) => P(i).controller.sphereRigidbody;

    /// <summary>The draft offers the given chaos cards, player i taking slot i, as the host's draft would.</summary>
    static void Select(params int[] cards)
    {
        // Replaces the current offers entirely, so only the cards passed in can be chosen.
        var nv = G.Game.networkVariables;
        nv.obstaclesToSelectIndices.Clear(); nv.obstaclesModifiersIndices.Clear();
        // Each offer is the card's position in the allowed catalog, with modifier 0. A card
        // missing from the catalog would give index -1.
        foreach (var c in cards) { nv.obstaclesToSelectIndices.Add(Array.IndexOf(G.Obstacles.allowedObstacleDescriptions, Chaos.Cards[c])); nv.obstaclesModifiersIndices.Add(0); }
        // Player i takes slot i, so the number of cards must not exceed the number of players. For
        // example, Select(7, 2) gives card 7 to player 0 and card 2 to player 1.
        for (int i = 0; i < cards.Length; i++) { P(i).selectedObstacleIndex.Value = i; P(i).selectedObstacle.Value = true; }
    }
    /// <summary>A round in which the players pick the cards, then the next round's selection and race, where they act.</summary>
    static void RaceWith(params int[] cards)
    {
        // Picking happens in SelectObstacle and placing in PlaceObstacles, so this order matters.
        G.State(S.SelectObstacle); Select(cards); G.State(S.PlaceObstacles);
        // Ending the round and running three frames lets the end-of-round work finish before the
        // next round begins.
        G.Game.EndRoundClientRpc(); EngineLoop.Run(3);
        // The unit test further down shows that queued cards only take effect at the next Begin,
        // so the race that follows is where the cards act.
        G.State(S.SelectObstacle); G.State(S.Starting); G.State(S.Racing);
    }
    /// <summary>
    /// Reads an instance field of any visibility by name. If the name is not found, GetField
    /// returns null and the GetValue call throws.
    /// </summary>
    static object Field(object target, string name) => target.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(target);
    static void Drive(int i, Vector3 position, Vector3 velocity = default)
    {
        // Teleports the car's physics sphere. When no velocity is given it defaults to zero, so
        // the car is also stopped.
        Body(i).position = position; Body(i).velocity = velocity;
    }
    /// <summary>Back to the lobby with the match cleaned up, cars at their start and settings at their defaults.</summary>
    static void Finish()
    {
        // Cleans up the match from the lobby, then runs frames so the plugin can react before
        // lives and poses are reset.
        G.State(S.Lobby); G.Game.CleanUpGame(); EngineLoop.Run(3);
        for (int i = 0; i < G.Players.Count; i++)
        {
            var p = P(i); p.isDead.Value = false; p.finishedRace.Value = false; p.lifeCount.Value = 3;
            p.selectedObstacle.Value = false; p.placedObstacle.Value = false;
            // Player i goes to x = 4i, so players 0 and 1 start four units apart on the x axis,
            // and the proximity tests depend on that.
            Drive(i, new Vector3(i * 4, 0, 0)); p.controller.car.rotation = Quaternion.identity;
        }
        // Writes each default both to the live value and to the backing config entry, so a setting
        // changed in one test does not carry into the next.
        foreach (var o in Chaos.Settings.options) { o.value = o.defaultValue; o.config.Value = o.value; }
        // Runs a couple of frames so the reset values are applied before the next test starts.
        EngineLoop.Run(2);
    }
    /// <summary>
    /// Returns only the log lines written after the snapshot passed in. It relies on the host log
    /// only ever growing.
    /// </summary>
    static string[] Log(string since) => Host.Log.ToString().Substring(since.Length).Split('\n');

    [Fact]
    public void ElevenCardsAreRegisteredWithTextsAndIconsAndDraftCardForcesTheTofuDriver()
    {
        var catalog = G.Obstacles.allowedObstacleDescriptions;
        for (int i = 0; i <= 10; i++)
        {
            var card = catalog.Single(d => d && (string)d.id == "a26dc2d4-6c49-43b2-bbd9-0d0e90000" + (800 + i));
            Assert.Same(Chaos.Cards[i], card);
            Assert.Equal(ChaosPlugin.Titles[i], card.displayName.GetLocalizedString());
            // The description goes through TextProcessor, so the check compares the text a player
            // would actually see.
            Assert.Equal(ChaosPlugin.Details[i], TextProcessor.Process(card.description));
            Assert.Equal(128, card.thumbnail.width);
        }
        Assert.Equal("Tofu Driver", Chaos.Cards[10].displayName.GetLocalizedString());
        Assert.Equal(10, Chaos.CardIndex("a26dc2d4-6c49-43b2-bbd9-0d0e90000810"));

        // DraftCard stores the card index plus one. Here 11 selects card 10, and further down 2
        // selects card 1. Zero is the default.
        Chaos.Settings.options.Single(o => o.key == "DraftCard").value = 11;
        G.Game.StartGame(); EngineLoop.Run(3);
        var offers = G.Game.networkVariables.obstaclesToSelectIndices;
        // The forced draft card shows up as the last offer.
        Assert.Equal(Array.IndexOf(catalog, Chaos.Cards[10]), offers[offers.Count - 1]);
        P(0).selectedObstacleIndex.Value = offers.Count - 1; P(0).selectedObstacle.Value = true;
        // Entering PlaceObstacles places a card that is already selected without any driving, and
        // queues its effect as pending.
        G.State(S.PlaceObstacles);
        Assert.True(P(0).placedObstacle.Value);
        Assert.True(Chaos.Rules.PendingTofu);
        G.Game.EndRoundClientRpc(); EngineLoop.Run(2);
        G.State(S.SelectObstacle);
        // The pending effect becomes active only at the next SelectObstacle.
        Assert.True(Chaos.Rules.TofuEnabled);
        Finish();
    }

    [Fact]
    public void HotPotatoIsClaimedOnThePadPassedOnContactAndExplodesWhenTheFuseRunsOut()
    {
        Chaos.Settings.options.Single(o => o.key == "Fuse").value = 3;
        G.State(S.SelectObstacle); Select(0);
        G.State(S.PlaceObstacles);
        var pad = G.Place(P(0));
        Assert.Same(Chaos.Cards[0], pad.description);
        // The placed pad must carry this exact affixIndex value.
        Assert.Equal(-90900, pad.affixIndex.Value);
        Assert.Contains(pad.GetComponent<ChaosPlaced>(), Chaos.World.pads);
        G.State(S.Starting, 30); G.State(S.Racing, 10);
        // Driving onto the pad makes player 0 claim the potato.
        Drive(0, new Vector3(0, 0, 10)); EngineLoop.Run(10);
        Assert.Equal(0, Chaos.Rules.Carrier);
        var display = UnityEngine.Object.FindObjectsOfType<ChaosPotatoDisplay>().Single();
        Assert.Equal(3, Host.Private<int>(display, "shown"));
        // The wait mirrors the unit test further down, where a pass 0.5 s after a claim is refused
        // and one 1.2 s after is accepted.
        EngineLoop.RunSeconds(1.2f);
        // Player 1 is placed one unit from the carrier, and that contact hands the potato over.
        Drive(1, new Vector3(1, 0, 10)); EngineLoop.Run(10);
        Assert.Equal(1, Chaos.Rules.Carrier);
        // Player 1 is moved away, so the potato stays with them until the fuse runs out.
        Drive(1, new Vector3(8, 0, 10));
        // About 3.7 s have now passed since the claim, which is longer than the 3 s fuse. Only the
        // holder at that moment loses a life.
        EngineLoop.RunSeconds(2.5f);
        Assert.Equal(-1, Chaos.Rules.Carrier);
        Assert.Equal(2, P(1).lifeCount.Value);
        Assert.Equal(3, P(0).lifeCount.Value);
        UnityEngine.Object.Destroy(pad.gameObject);
        Finish();
    }

    [Fact]
    public void ChaosGateFiresItsForcedEventOnceForTheFirstCrossingAndShowsTheNotice()
    {
        // This value forces the gate's event. The later checks show that it turns on Tofu Driver.
        Chaos.Settings.options.Single(o => o.key == "GateTestEvent").value = 2 + 35;
        G.State(S.SelectObstacle); Select(1);
        G.State(S.PlaceObstacles);
        var gate = G.Place(P(0));
        var placed = gate.GetComponent<ChaosPlaced>();
        // The placed component records the card index of the gate, which is 1.
        Assert.Equal(1, placed.card);
        Assert.True(placed.gateGeometry.Valid);
        var banner = gate.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Banner");
        var orange = (Texture2D)banner.sharedMaterial.mainTexture;
        Assert.Equal("Checkpoint checker (Chaos orange)", orange.name);
        Color.RGBToHSV(orange.GetPixel(0, 0), out float hue, out _, out _);
        // The first pixel of the checker has a hue near 0.075, and its neighbour is white, so the
        // banner alternates colour and white.
        Assert.Equal(.075f, hue, 3);
        Assert.Equal(Color.white, orange.GetPixel(1, 0));
        Assert.True(banner.enabled);
        G.State(S.Starting, 30); G.State(S.Racing, 10);
        // Moving from the start at z = 0 to z = 12 carries player 0 through the gate.
        Drive(0, new Vector3(0, 0, 12)); EngineLoop.Run(10);
        Assert.Equal(new[] { gate.NetworkObjectId }, Chaos.World.SpentGates());
        Assert.True(Chaos.Rules.TofuEnabled);
        // Once the gate is spent, its banner is hidden.
        Assert.False(banner.enabled);
        var feedback = Chaos.GetComponent<ChaosFeedback>();
        // Inactive children are included, so the notice text is found even when its panel is
        // hidden.
        var texts = feedback.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text).ToArray();
        Assert.Contains("CHAOS GATE ACTIVATED!", texts);
        Assert.Contains(texts, t => t.StartsWith("Tofu Driver"));
        Drive(0, new Vector3(0, 0, 0)); EngineLoop.Run(10);
        // After player 0 has left, player 1 crosses the same gate. The spent list still holds one
        // id, so each gate fires only once.
        Drive(1, new Vector3(0, 0, 12)); EngineLoop.Run(10);
        Assert.Single(Chaos.World.SpentGates());
        UnityEngine.Object.Destroy(gate.gameObject);
        Finish();
    }

    [Fact]
    public void TofuDriverPaysAHighlightPointPerDriftThresholdAndTheOwnersBarFollows()
    {
        // A one-second drift threshold, so the 1.4 s wait below fits exactly one payout.
        Chaos.Settings.options.Single(o => o.key == "TofuSeconds").value = 1;
        RaceWith(10);
        // The snapshot sent to clients has to carry the Tofu flag.
        Assert.True(Host.Private<ChaosPacket>(Chaos, "MakeSnapshot").tofu);
        var stats = LanleVo.RaceWorkshop.WorkshopPlugin.Instance.Rules.Stats(0);
        int before = stats.highlightPoints;
        // Velocity (10, 0, 10) points 45° off the car's forward axis, and the test expects that to
        // count as drifting.
        Drive(0, Vector3.zero, new Vector3(10, 0, 10));
        EngineLoop.RunSeconds(1.4f);
        Assert.Equal(before + 1, stats.highlightPoints);
        var hud = Chaos.GetComponent<ChaosTofuHud>();
        // The HUD keeps one entry per local player, keyed here by player 0. It counts earned
        // points and the drifting flag.
        var local = ((System.Collections.IDictionary)Field(hud, "locals"))[0];
        Assert.Equal(1, Field(local, "earned"));
        Assert.True((bool)Field(local, "drifting"));
        // Straight-ahead velocity ends the drift, and the points stay at before + 1.
        Drive(0, Vector3.zero, new Vector3(0, 0, 14));
        EngineLoop.RunSeconds(1.4f);
        Assert.Equal(before + 1, stats.highlightPoints);
        Assert.False((bool)Field(local, "drifting"));
        Finish();
    }

    [Fact]
    public void HandshakeWelcomesOnlyTheSameCatalogAndHoldsTheStartUntilThen()
    {
        G.State(S.Lobby);
        // Client 7 connects but does not send a hello at first.
        G.Network.ConnectClient(7);
        try
        {
            var mark = Host.Log.ToString();
            // Starting is attempted while a client is still unconfirmed, and the state stays at
            // Lobby.
            G.Game.StartGame(); EngineLoop.Run(2);
            Assert.Equal(S.Lobby, G.Game.networkVariables.state.Value);
            // The hold works through a Harmony prefix on GameManager.StartGame that is registered
            // under the plugin's Harmony id.
            Assert.Contains("lanlevo.chaossystems", HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(GameManager), "StartGame")).Prefixes.Select(x => x.owner));
            Assert.False(Chaos.CanStart());
            Host.Receive(ChaosPlugin.Message, 7, "{\"kind\":\"hello\",\"catalog\":\"other\"}");
            // A hello with a catalog that does not match is answered with a denied packet, and the
            // start stays blocked.
            Assert.Contains("\"kind\":\"denied\"", Host.Sent(ChaosPlugin.Message, 7).Last());
            Assert.False(Chaos.CanStart());
            var catalog = Host.Private<string>(Chaos, "catalog");
            Host.Receive(ChaosPlugin.Message, 7, "{\"kind\":\"hello\",\"catalog\":\"" + catalog + "\"}");
            var sent = Host.Sent(ChaosPlugin.Message, 7).Select(JsonUtility.FromJson<ChaosPacket>).ToArray();
            var welcome = sent.Last(p => p.kind == "welcome");
            Assert.Equal(44, welcome.values.Length);
            // After the welcome comes exactly one state packet, carrying the host's session and
            // the player indices in order.
            var state = sent.SkipWhile(p => p.kind != "welcome").Single(p => p.kind == "state");
            Assert.Equal(Host.Private<string>(Chaos, "session"), state.session);
            Assert.Equal(G.Players.Select(p => p.playerIndex.Value), state.players);
            Assert.True(Chaos.CanStart());
        }
        finally { G.Network.DisconnectClient(7); EngineLoop.Run(2); }
        Finish();
    }

    [Fact]
    public void RoundRunsFromSelectionToRoundOverAndTemporaryGateTrapsNeitherRespawnNorOutliveIt()
    {
        G.State(S.Lobby);
        // The epoch goes up by one each time SelectObstacle is entered.
        int epoch = Chaos.Rules.Epoch;
        // Player 0 picks card 2, which is shown below to turn on Magnetic. Player 1 picks card 7,
        // which is shown below to make them immune.
        G.State(S.SelectObstacle); Select(2, 7);
        Assert.True(Chaos.Rules.RoundActive);
        Assert.Equal(epoch + 1, Chaos.Rules.Epoch);
        G.State(S.PlaceObstacles); G.State(S.Starting); G.State(S.Racing);
        Assert.True(Chaos.Rules.RoundActive);
        // During this round the cards are only pending, not active.
        Assert.True(Chaos.Rules.PendingMagnetic);
        var block = G.Obstacles.allowedObstacleDescriptions.First(d => d.name == "Block");
        Assert.True(Chaos.World.SpawnGateTemporary(block, P(0), new Vector3(0, 0, 30)));
        // Temporary gate traps are tracked by network id in the world's private set. It holds
        // exactly one id here.
        var trap = Obstacles.ObstacleManager.GetObstacleByNetworkId(((System.Collections.Generic.HashSet<ulong>)Field(Chaos.World, "temporary")).Single());
        // A temporary trap that has been destroyed must stay destroyed, even when Respawn is
        // called.
        trap.Destroy(); trap.Respawn();
        Assert.True(trap.Destroyed);
        G.Game.EndRoundClientRpc(); EngineLoop.Run(2);
        Assert.False(Chaos.Rules.RoundActive);
        // The trap survives the end of the round. Unity's bool conversion is true while the object
        // is alive.
        Assert.True(trap);
        G.Game.ResetPlayers(); EngineLoop.Run(2);
        // ResetPlayers is the step that removes it.
        Assert.False(trap);
        G.State(S.SelectObstacle);
        Assert.True(Chaos.Rules.Magnetic);
        Assert.True(Chaos.Rules.IsImmune(1));
        // Cleaning up the game clears the round, the Magnetic flag and every immunity.
        G.Game.CleanUpGame(); EngineLoop.Run(2);
        Assert.False(Chaos.Rules.RoundActive);
        Assert.False(Chaos.Rules.Magnetic);
        Assert.Empty(Chaos.Rules.ImmunePlayers());
        Finish();
    }

    [Fact]
    public void MagneticMayhemPushesNearbyCarsSidewaysInOppositeDirections()
    {
        RaceWith(2);
        Assert.True(Chaos.Rules.Magnetic);
        EngineLoop.RunSeconds(.3f);
        float a = Body(0).velocity.x, b = Body(1).velocity.x;
        // The two cars start four units apart. They must be pushed along x in opposite directions
        // with equal strength.
        Assert.True(a * b < 0, a + " " + b);
        Assert.Equal(a, -b, 3);
        Finish();
    }

    [Fact]
    public void MomentumTheftHornTakesTheStealPercentOfTheNearestCarsVelocity()
    {
        RaceWith(3);
        // Player 1 sits four units to the side and moves at 40 along z.
        Drive(1, new Vector3(4, 0, 0), new Vector3(0, 0, 40));
        EngineLoop.Run(10);
        P(0).controller.SetHonk(true); EngineLoop.Run(6);
        // The horn takes 40 % of the nearest car's speed. Player 0 goes from 0 to 16, and player 1
        // keeps 24.
        Assert.Equal(16, Body(0).velocity.z, 3);
        Assert.Equal(24, Body(1).velocity.z, 3);
        P(0).controller.SetHonk(false); EngineLoop.Run(2);
        // A second press soon after takes nothing more, so player 0 stays at 16.
        P(0).controller.SetHonk(true); EngineLoop.Run(6);
        Assert.Equal(16, Body(0).velocity.z, 3);
        P(0).controller.SetHonk(false);
        Finish();
    }

    [Fact]
    public void EchoTrafficKillsAnotherCarTouchingTheOwnersPoseFromTheEchoDelayAgo()
    {
        RaceWith(4);
        // The waits let the owner's pose history build up before the owner moves to z = 10.
        EngineLoop.RunSeconds(2);
        Drive(0, new Vector3(0, 0, 10));
        EngineLoop.RunSeconds(1.5f);
        // After 1.5 s player 1 has not touched any recorded pose, so they still have three lives.
        Assert.Equal(3, P(1).lifeCount.Value);
        // Moving player 1 to half a unit from where player 0 sat earlier costs player 1 a life.
        // The owner is not harmed.
        Drive(1, new Vector3(.5f, 0, 0)); EngineLoop.Run(10);
        Assert.Equal(2, P(1).lifeCount.Value);
        Assert.Equal(3, P(0).lifeCount.Value);
        Finish();
    }

    [Fact]
    public void TronTrailKillsAnotherCarCrossingItButNeverItsOwner()
    {
        RaceWith(5);
        Drive(1, new Vector3(4, 0, 5));
        // Player 0 drives from z = 1 to z = 10 along x = 0, one unit every 0.1 s, and this lays
        // down the trail.
        for (int z = 1; z <= 10; z++) { Drive(0, new Vector3(0, 0, z)); EngineLoop.RunSeconds(.1f); }
        Assert.NotEmpty((System.Collections.IDictionary)Field(Chaos.World, "trails"));
        // The owner crosses back over its own trail and loses no life.
        Drive(0, new Vector3(0, 0, 4)); EngineLoop.Run(10);
        Assert.Equal(3, P(0).lifeCount.Value);
        // Player 1 jumps from x = 4 to x = -4 at z = 5, so its path crosses the trail at x = 0,
        // and it dies.
        Drive(1, new Vector3(-4, 0, 5)); EngineLoop.Run(10);
        Assert.Equal(2, P(1).lifeCount.Value);
        Finish();
    }

    [Fact]
    public void LinkedDriversInGroupModeAreTetheredAndRespawnTogetherAfterADeath()
    {
        Chaos.Settings.options.Single(o => o.key == "TetherGroupMode").value = 1;
        Chaos.Settings.options.Single(o => o.key == "TetherDeathMode").value = 1;
        RaceWith(6);
        Assert.True(Chaos.Rules.LinkAll);
        Assert.True(Host.Private<ChaosPacket>(Chaos, "MakeSnapshot").linkAll);
        Assert.True(Chaos.Rules.CanTether(0, 1));
        // With the cars twelve units apart, the tether pulls them toward each other: player 0
        // moves toward +x and player 1 toward -x.
        Drive(1, new Vector3(12, 0, 0)); EngineLoop.Run(6);
        Assert.True(Body(0).velocity.x > 0 && Body(1).velocity.x < 0);
        Drive(0, Vector3.zero); Drive(1, new Vector3(4, 0, 0));
        P(0).lifeCount.Value = 2;
        // A link-death request pauses the link for player 0, and pulling stops.
        Chaos.Request(new ChaosPacket { kind = "linkdeath", player = 0, card = 2, active = true });
        Assert.Contains(0, Chaos.Rules.pausedLinks);
        Assert.False(Chaos.Links.CanPull(0, 1));
        // After about 0.6 s the paused link is cleared and pulling is allowed again.
        EngineLoop.RunSeconds(.6f);
        Assert.Empty(Chaos.Rules.pausedLinks);
        Assert.True(Chaos.Links.CanPull(0, 1));
        P(1).Die(null); EngineLoop.Run(6);
        // After player 1 dies, the team table is empty.
        Assert.Empty(Chaos.Rules.teams);
        Finish();
    }

    [Fact]
    public void TheNuhUhShieldsItsHolderFromEveryModifierForTheNextRace()
    {
        // Player 0 holds card 7 and player 1 holds the magnet card 2, so only player 1 should be
        // pushed.
        RaceWith(7, 2);
        Assert.True(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(0));
        Assert.False(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(1));
        EngineLoop.RunSeconds(.3f);
        Assert.Equal(Vector3.zero, Body(0).velocity);
        Assert.NotEqual(0, Body(1).velocity.x);
        // A surface that halves speed is applied through reflection. The immune car keeps its
        // speed.
        var surface = ScriptableObject.CreateInstance<World.Surface>(); surface.effects.speedMultiplier = .5f;
        var car = P(0).controller; float speed = car.speed;
        HarmonyLib.AccessTools.Field(typeof(SphereCarController), "_surface").SetValue(car, surface);
        HarmonyLib.AccessTools.Method(typeof(SphereCarController), "ApplyModifiers").Invoke(car, null);
        Assert.Equal(speed, car.speed);
        Finish();
        // The suppression ends once Finish has cleaned up the match.
        Assert.False(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(0));
    }

    [Fact]
    public void RolesAreDealtOnceAndTheStuntmansFlipEarnsTheBoostAndADash()
    {
        RaceWith(8);
        Assert.True(Chaos.Rules.RolesEnabled);
        // With two players, each one gets a different role.
        Assert.Equal(2, Chaos.Rules.roles.Values.Distinct().Count());
        // Forces the role and republishes the snapshot, so the stunt logic reads the new role.
        Chaos.Rules.roles[0] = Role.Stuntman; Chaos.Snapshot();
        var car = P(0).controller; float speed = car.speed;
        EngineLoop.Run(10);
        Assert.True(car.OnGround);
        // A jump without any rotation must not change the speed.
        Drive(0, new Vector3(0, 5, 0)); EngineLoop.Run(10);
        Drive(0, Vector3.zero); EngineLoop.Run(10);
        Assert.Equal(speed, car.speed);
        Drive(0, new Vector3(0, 5, 0)); EngineLoop.Run(5);
        car.boostPhase = 1;
        // Thirty-six steps of 10° about the forward axis add up to one full roll while the car is
        // in the air, with the boost phase set.
        for (int k = 1; k <= 36; k++) { car.car.rotation = Quaternion.AngleAxis(10 * k, Vector3.forward); EngineLoop.Run(1); }
        Drive(0, Vector3.zero); EngineLoop.Run(10);
        // Landing the flip triples the speed and makes the boost available.
        Assert.Equal(speed * 3, car.speed);
        Assert.True(car.IsBoostAvailable);
        // After about 4 s the speed returns to normal.
        EngineLoop.RunSeconds(4.2f);
        Assert.Equal(speed, car.speed);
        var catalog = G.Obstacles.allowedObstacleDescriptions;
        var keep = catalog.ToDictionary(d => d, d => d.maxQuantity);
        foreach (var d in catalog) if (d != Chaos.Cards[8] && d.name != "Block") d.maxQuantity = 0;
        try { G.Game.GenerateObstaclesToSelect(); }
        finally { foreach (var d in catalog) d.maxQuantity = keep[d]; }
        var offers = G.Game.networkVariables.obstaclesToSelectIndices;
        Assert.NotEmpty(offers);
        Assert.All(Enumerable.Range(0, offers.Count), k => Assert.Equal("Block", catalog[offers[k]].name));
        Finish();
        // Finish clears the dealt roles.
        Assert.Empty(Chaos.Rules.roles);
    }

    [Fact]
    public void ExplosivePeasDetonateOnTouchLaunchingCarsInTheBlastAndTheCardTextFollowsTheRules()
    {
        RaceWith(9);
        Assert.True(Chaos.Rules.ExplosivePeas && Chaos.Rules.PersistentPeas);
        // The first catalog entry is spawned as a pea owned by player 1, at z = 10.
        var pea = G.Obstacles.allowedObstacleDescriptions[0].Spawn(P(1), new Vector3(0, 0, 10), Quaternion.identity, Vector3.one, true, 0);
        pea.state = Obstacles.Obstacle.ObstacleState.PLACED_BY_PLAYER;
        // The short wait comes before any contact with the pea.
        EngineLoop.RunSeconds(.6f);
        // Player 0 stops one unit short of the pea, and touching it sets it off.
        Drive(0, new Vector3(0, 0, 9)); EngineLoop.Run(6);
        Assert.True(pea.Destroyed);
        Assert.Contains(pea.NetworkObjectId, Chaos.Peas.Spent());
        // The expected launch is (0, 9, -15) scaled by Lerp(0.35, 1, 0.6) = 0.74, which gives (0,
        // 6.66, -11.1).
        Assert.Equal(0, Vector3.Distance(new Vector3(0, 9, -15) * Mathf.Lerp(.35f, 1, 1 - 1 / 2.5f), Body(0).velocity), 3);
        // The owner, at x = 4, z = 0, stays still.
        Assert.Equal(Vector3.zero, Body(1).velocity);
        Assert.Equal(ChaosPlugin.Details[9], TextProcessor.Process(Chaos.Cards[9].description));
        Chaos.Settings.options.Single(o => o.key == "PeaDeathOnImpact").value = 1;
        Chaos.Settings.options.Single(o => o.key == "PeaAOE").value = 0;
        Chaos.Settings.options.Single(o => o.key == "PeaMatch").value = 0;
        // The card text is rebuilt from the current pea settings.
        Assert.Equal("All peas explode on impact, killing the player who hits them for the next race only.", TextProcessor.Process(Chaos.Cards[9].description));
        UnityEngine.Object.Destroy(pea.gameObject);
        Finish();
    }

    [Fact]
    public void HostRulesAreConfigLobbyRowsWithArrowsAndResetAndReachTheClients()
    {
        Assert.Equal(44, Chaos.Settings.options.Count);
        var root = new GameObject("Rules menu");
        // A minimal copy of the rules menu is built: a page holding one template row with labels
        // and buttons.
        var menu = root.AddComponent<Menus.UI.Rules.GameRulesMenu>(); menu.canvas = root.AddComponent<Canvas>();
        var page = new GameObject("Rules page"); page.transform.SetParent(root.transform);
        var values = page.AddComponent<Menus.UI.Rules.GameRulesValuesMenu>();
        var rowObject = new GameObject("Lives row"); rowObject.transform.SetParent(page.transform);
        var template = rowObject.AddComponent<Menus.UI.Rules.GameRulesOption>();
        TMPro.TMP_Text Label(string name) { var go = new GameObject(name); go.transform.SetParent(rowObject.transform); return go.AddComponent<TMPro.TextMeshProUGUI>(); }
        CustomButton Button(string name) { var go = new GameObject(name); go.transform.SetParent(rowObject.transform); return go.AddComponent<CustomButton>(); }
        template.nameLabel = Label("Name"); template.valueLabel = Label("Value");
        template.customButton = Button("Row"); template.previousButton = Button("Previous"); template.nextButton = Button("Next");
        // The page starts with only the template row, and BuildUI adds the chaos rows after it.
        values.options = new[] { new Menus.UI.Rules.GameRulesValuesMenu.GameRulesOptionList { gameRulesOptionList = new[] { template } } };
        G.Network.ConnectClient(9);
        try
        {
            Host.Receive(ChaosPlugin.Message, 9, "{\"kind\":\"hello\",\"catalog\":\"" + Host.Private<string>(Chaos, "catalog") + "\"}");
            values.BuildUI();
            var rows = values.options[0].gameRulesOptionList.OfType<ChaosLobbyOption>().ToArray();
            // There is one ChaosLobbyOption per setting, with indices 0 to 43 in order.
            Assert.Equal(Enumerable.Range(0, 44), rows.Select(r => r.index));
            var draft = rows.Single(r => Chaos.Settings.options[r.index].key == "DraftCard");
            // Two presses take DraftCard from 0 to 2. The label shows the name of card 1.
            draft.nextButton.Submit(); draft.nextButton.Submit();
            Assert.Equal(2, Chaos.Settings["DraftCard"]);
            Assert.Equal("The Chaos Gate", draft.valueLabel.text);
            // The new value is sent to the confirmed client at that setting's index.
            Assert.Equal(2, JsonUtility.FromJson<ChaosPacket>(Host.Sent(ChaosPlugin.Message, 9).Last()).values[draft.index]);
            // The change is also saved to the plugin's BepInEx config file.
            Assert.Contains("DraftCard = 2", System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "lanlevo.chaossystems.cfg")));
            var fuse = rows.Single(r => Chaos.Settings.options[r.index].key == "Fuse");
            // Two hundred presses stop at the maximum, which is 120.
            for (int k = 0; k < 200; k++) fuse.nextButton.Submit();
            Assert.Equal(120, Chaos.Settings["Fuse"]);
            // ResetRules restores the defaults (DraftCard 0, Fuse 20) and sends them to clients
            // again.
            menu.ResetRules();
            Assert.Equal(0, Chaos.Settings["DraftCard"]);
            Assert.Equal(20, Chaos.Settings["Fuse"]);
            Assert.Equal(0, JsonUtility.FromJson<ChaosPacket>(Host.Sent(ChaosPlugin.Message, 9).Last()).values[draft.index]);
        }
        finally { G.Network.DisconnectClient(9); UnityEngine.Object.Destroy(root); EngineLoop.Run(2); }
        Finish();
    }

    [Fact]
    public void HudShowsRoleStatusOnF9TheRoleAnnouncementForThreeSecondsAndQueuedNoticesWithTheirChime()
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current ?? UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
        // Pressing and then releasing F9, with a frame after each, counts as one press.
        void F9() { UnityEngine.InputSystem.InputSystem.SetPressed(keyboard.f9Key, true); EngineLoop.Run(1); UnityEngine.InputSystem.InputSystem.SetPressed(keyboard.f9Key, false); EngineLoop.Run(1); }
        bool shown = Chaos.ShowRoleStatus.Value;
        RaceWith(8);
        var stats = new GameObject("Stats").AddComponent<PlayerInGameStatsMenu>();
        stats.rootCanvas = stats.gameObject.AddComponent<Canvas>();
        stats.jumpCountLabel = new GameObject("Jumps").AddComponent<TMPro.TextMeshProUGUI>();
        try
        {
            // If the role status starts out shown, one press hides it, so the test always begins
            // with it hidden.
            if (shown) F9();
            stats.UpdateMenu(P(0));
            var hud = stats.GetComponent<ChaosHud>();
            var status = (TMPro.TMP_Text)Field(hud, "label");
            // The label is filled in even while hidden, and it starts with the player's role name.
            Assert.StartsWith(Chaos.Rules.roles[0].ToString(), status.text);
            Assert.False(status.gameObject.activeSelf);
            F9(); stats.UpdateMenu(P(0));
            Assert.True(Chaos.ShowRoleStatus.Value);
            Assert.True(status.gameObject.activeSelf);
            EngineLoop.Run(2);
            Assert.True(((GameObject)Field(hud, "intro")).activeSelf);
            Assert.Equal("YOUR ROLE: " + Chaos.Rules.roles[0].ToString().ToUpperInvariant(), ((TMPro.TMP_Text)Field(hud, "introTitle")).text);
            // The role announcement stays up for about three seconds.
            EngineLoop.RunSeconds(3.1f);
            Assert.False(((GameObject)Field(hud, "intro")).activeSelf);

            // The first line becomes the title and the text after the newline becomes the body.
            ChaosFeedback.NotifyAll("First\nwith a body");
            ChaosFeedback.NotifyLatest("shuffle", "Second");
            // A second notice with the same key replaces the one waiting in the queue, so "Second"
            // is never shown.
            ChaosFeedback.NotifyLatest("shuffle", "Third");
            var feedback = Chaos.GetComponent<ChaosFeedback>();
            var title = (TMPro.TMP_Text)Field(feedback, "title");
            Assert.Equal("First", title.text);
            Assert.Equal("with a body", ((TMPro.TMP_Text)Field(feedback, "label")).text);
            Assert.NotNull(Field(feedback, "clip"));
            // The chime clip has to be the one loaded into the feedback audio source.
            Assert.Same(Field(feedback, "clip"), ((AudioSource)Field(feedback, "source")).clip);
            // Each notice stays for about four seconds, after which the queued notice appears.
            EngineLoop.RunSeconds(4.1f);
            Assert.Equal("Third", title.text);
            EngineLoop.RunSeconds(4.1f);
            // Once the queue is empty, the panel hides.
            Assert.False(((GameObject)Field(feedback, "panel")).activeSelf);
        }
        finally { UnityEngine.Object.Destroy(stats.gameObject); if (Chaos.ShowRoleStatus.Value != shown) F9(); }
        Finish();
    }

    [Fact]
    public void ChaosRulesQueueCardsForTheNextBeginAndEndKeepsWhatResetWipes()
    {
        var rules = new ChaosRules();
        // Queue takes a player and a card. Player 0 gets cards 9, 2, 3 and 5, player 1 gets 6 and
        // 7, player 2 gets 8 and 10, and player 3 gets 4.
        rules.Queue(0, 9); rules.Queue(0, 2); rules.Queue(1, 6); rules.Queue(1, 7); rules.Queue(2, 8); rules.Queue(2, 10);
        rules.Queue(0, 3); rules.Queue(0, 5); rules.Queue(3, 4);
        // Queued cards do nothing before Begin.
        Assert.False(rules.Has(0, 3));
        rules.Begin(new[] { 0, 1, 2 }, false, 7, peasMatch: false);
        // Peas are not persistent when peasMatch is false. Teams come from card 6, but not all
        // players are linked.
        Assert.True(rules.ExplosivePeas && !rules.PersistentPeas && rules.Magnetic && rules.TeamsEnabled && !rules.LinkAll && rules.RolesEnabled && rules.TofuEnabled);
        Assert.True(rules.Has(0, 3) && rules.Has(0, 5) && !rules.Has(0, 4));
        // Player 3 is not among the players in this round, so their card 4 is never applied.
        Assert.False(rules.Has(3, 4));
        // The immune player 1 is not counted as having their own card or their dealt role.
        Assert.True(rules.IsImmune(1) && !rules.Has(1, 6) && !rules.HasRole(1, rules.roles[1]));
        Assert.Equal(3, rules.roles.Values.Distinct().Count());
        // Shields are handed out only when a Medic is among the players who are not immune.
        Assert.Equal(rules.HasRole(0, Role.Medic) || rules.HasRole(2, Role.Medic), rules.shields.Values.Any(x => x));
        var roles = rules.roles.ToDictionary(x => x.Key, x => x.Value);
        rules.End();
        Assert.False(rules.RoundActive || rules.Has(0, 3) || rules.TofuEnabled || rules.IsImmune(1));
        // A Begin with no new queue keeps the earlier roles. The new player 4 gets a role nobody
        // else has.
        rules.Begin(new[] { 0, 1, 2, 4 }, false, 8);
        Assert.False(rules.ExplosivePeas || rules.Magnetic || rules.TeamsEnabled || rules.TofuEnabled || rules.Has(0, 3));
        Assert.All(roles, x => Assert.Equal(x.Value, rules.roles[x.Key]));
        Assert.DoesNotContain(rules.roles[4], roles.Values);
        // With true as the second argument, the roles are dealt again. Player 2, who has left,
        // drops out, and each remaining player gets a different role from before.
        rules.Begin(new[] { 0, 1 }, true, 9);
        Assert.DoesNotContain(2, rules.roles.Keys);
        Assert.All(new[] { 0, 1 }, id => Assert.NotEqual(roles[id], rules.roles[id]));
        rules.Queue(0, 9); rules.Begin(new[] { 0, 1 }, false, 1, peasMatch: true);
        // With peasMatch true, explosive peas carry into later Begins, until
        // ConfigurePeasLifetime(false) is called.
        rules.Begin(new[] { 0, 1 }, false, 2, peasMatch: true);
        Assert.True(rules.ExplosivePeas);
        rules.ConfigurePeasLifetime(false); rules.Begin(new[] { 0, 1 }, false, 3, peasMatch: false);
        Assert.False(rules.ExplosivePeas);
        // Reset also clears roles that were queued or dealt, and any pending immunity.
        rules.Queue(0, 7); rules.Reset();
        Assert.False(rules.RolesEnabled || rules.PendingRoles);
        Assert.Empty(rules.roles);
        rules.Begin(new[] { 0 }, false, 1);
        Assert.False(rules.IsImmune(0));
        Assert.True(ChaosRules.CompleteModifier(10, true, true, true));
        Assert.False(ChaosRules.CompleteModifier(11, true, true, true) || ChaosRules.CompleteModifier(1, true, true, true) || ChaosRules.CompleteModifier(5, false, true, true));
        // Slot 0 maps to catalog index 4. Slot 1 holds 12, slot 2 does not exist, and a null list
        // is given; each of these returns -1.
        Assert.Equal(4, ChaosRules.DraftCatalogIndex(0, new[] { 4, 12 }, 10));
        Assert.Equal(-1, ChaosRules.DraftCatalogIndex(1, new[] { 4, 12 }, 10));
        Assert.Equal(-1, ChaosRules.DraftCatalogIndex(2, new[] { 4, 12 }, 10));
        Assert.Equal(-1, ChaosRules.DraftCatalogIndex(0, null, 10));
    }

    [Fact]
    public void ChaosRulesPotatoAbilitiesEnergyAndShieldsKeepTheirLimits()
    {
        var rules = new ChaosRules();
        // A claim made before any round has begun is refused.
        Assert.False(rules.Claim(0, 50, 20));
        rules.Queue(3, 7); rules.Begin(new[] { 0, 1, 2, 3 }, false, 1);
        // Player 3 is immune from card 7. A zero fuse or a NaN time is also refused.
        Assert.False(rules.Claim(3, 50, 20) || rules.Claim(0, 50, 0) || rules.Claim(0, double.NaN, 20));
        Assert.True(rules.Claim(0, 50, 20));
        Assert.False(rules.Claim(1, 50, 20));
        // The fuse ends at the claim time plus the fuse length: 50 + 20 = 70.
        Assert.Equal(70, rules.FuseEnd);
        // A pass 0.5 s after the claim, a pass to the current holder, and a pass to an immune
        // player are all refused.
        Assert.False(rules.Pass(1, 50.5, 1) || rules.Pass(0, 52, 1) || rules.Pass(3, 52, 1));
        Assert.True(rules.Pass(1, 51.2, 1));
        // A pass 0.3 s after the last handoff is refused, and so is one at the moment the fuse
        // ends.
        Assert.False(rules.Pass(2, 51.5, 1));
        Assert.False(rules.Pass(2, 70, 1));
        // Removing the carrier drops the potato, and after that no pass works.
        rules.Remove(1);
        Assert.Equal(-1, rules.Carrier);
        Assert.False(rules.Pass(2, 60, 1));
        // With an 8 s cooldown and a limit of 2, uses at 10 and 18 succeed, 17 is too early, and
        // 40 exceeds the limit.
        Assert.True(rules.Ability(0, "role", 10, 8, 2));
        Assert.False(rules.Ability(0, "role", 17, 8, 2));
        Assert.True(rules.Ability(0, "role", 18, 8, 2));
        Assert.False(rules.Ability(0, "role", 40, 8, 2));
        // With zero cooldown and zero limit the ability can be used again and again. Negative
        // values are refused.
        Assert.True(rules.Ability(0, "card", 40, 0, 0) && rules.Ability(0, "card", 40, 0, 0));
        Assert.False(rules.Ability(0, "x", 1, -1, 0) || rules.Ability(0, "x", 1, 1, -1));
        // After spending 60, only 40 energy is left, so 41 fails. Negative amounts and unknown
        // players also fail.
        Assert.True(rules.Spend(0, 60));
        Assert.False(rules.Spend(0, 41) || rules.Spend(0, -1) || rules.Spend(9, 1));
        rules.Recharge(0, 500);
        // Recharging stops at 100.
        Assert.Equal(100, rules.energy[0]);
        rules.shields[2] = true;
        // A shield breaks once, and a player who has no shield reports false.
        Assert.True(rules.BreakShield(2));
        Assert.False(rules.BreakShield(2) || rules.BreakShield(0));
    }

    [Fact]
    public void ChaosRulesTetherPairsDriversOrLinksTheRingToItsNeighbours()
    {
        var rules = new ChaosRules();
        rules.Queue(0, 6); rules.Begin(new[] { 1, 2, 3, 4, 5 }, false, 3);
        // Five linked players form two pairs and one player left alone.
        Assert.Equal(new[] { 2, 2, 1 }, rules.teams.Values.GroupBy(x => x).Select(g => g.Count()).OrderByDescending(x => x));
        var alone = rules.teams.GroupBy(x => x.Value).Single(g => g.Count() == 1).Single().Key;
        Assert.All(new[] { 1, 2, 3, 4, 5 }.Where(x => x != alone), x => Assert.False(rules.CanTether(alone, x)));
        var pair = rules.teams.GroupBy(x => x.Value).First(g => g.Count() == 2).Select(x => x.Key).ToArray();
        Assert.True(rules.CanTether(pair[0], pair[1]));
        // Pausing a team's link stops that pair from tethering.
        rules.pausedLinks.Add(rules.teams[pair[0]]);
        Assert.False(rules.CanTether(pair[0], pair[1]));
        // With allLinked set, the ids are linked in a ring in sorted order: 2, 5, 9, 14, then back
        // to 2.
        rules.Queue(0, 6); rules.Begin(new[] { 9, 2, 14, 5 }, false, 3, allLinked: true);
        Assert.True(rules.LinkAll);
        Assert.True(rules.CanTether(2, 5) && rules.CanTether(5, 9) && rules.CanTether(9, 14) && rules.CanTether(14, 2));
        // Players that are not next to each other in the ring, and a player with itself, never
        // tether.
        Assert.False(rules.CanTether(2, 9) || rules.CanTether(5, 14) || rules.CanTether(2, 2));
        // Breaking pair 0 cuts the 2–5 link.
        rules.BreakPair(0);
        Assert.False(rules.CanTether(2, 5));
        // Player 5 is immune, which leaves the two-player ring without a tether.
        rules.Queue(0, 6); rules.Queue(5, 7); rules.Begin(new[] { 2, 5 }, false, 3, allLinked: true);
        Assert.False(rules.CanTether(2, 5));
    }

    [Fact]
    public void GateRulesCountOnlyARealPassThroughTheApertureAndTheStateFiresOnce()
    {
        // The arguments are the previous position, the current position, the gate size 4 × 4 ×
        // 0.1, and three further values. Going from z = -3 to z = 1 through the middle counts as
        // entering.
        Assert.True(ChaosGateRules.Entered(0, 0, -3, 0, 0, 1, 4, 4, .1, .5, .5, .5));
        // A move that starts at z = 0 does not count.
        Assert.False(ChaosGateRules.Entered(0, 0, 0, 0, 0, 3, 4, 4, .1, .5, .5, .5));
        Assert.False(ChaosGateRules.Entered(3, 0, -3, 3, 0, 3, 4, 4, .1, .5, .5, .5));
        // At x = 3 the pass misses, but at x = 2.4 it still counts, so the opening reaches a
        // little past the half-width of 2.
        Assert.True(ChaosGateRules.Entered(2.4, 0, -3, 2.4, 0, 3, 4, 4, .1, .5, .5, .5));
        // A move that stops before the gate plane, a NaN coordinate, or a gate of zero height
        // never counts.
        Assert.False(ChaosGateRules.Entered(0, 0, -3, 0, 0, -1, 4, 4, .1, .5, .5, .5));
        Assert.False(ChaosGateRules.Entered(0, 0, double.NaN, 0, 0, 1, 4, 4, .1, .5, .5, .5));
        Assert.False(ChaosGateRules.Entered(0, 0, -3, 0, 0, 1, 4, 0, .1, .5, .5, .5));
        // The normal axis is the gate's thinnest dimension. When two dimensions are equal, the
        // earlier axis wins.
        Assert.Equal(0, ChaosGateRules.NormalAxis(1, 1, 2));
        Assert.Equal(1, ChaosGateRules.NormalAxis(3, 1, 2));
        Assert.Equal(2, ChaosGateRules.NormalAxis(4, 4, .1f));
        // The tenth argument is the axis. Going from -0.2 to 0.3 crosses the plane, while going
        // from 0.2 to 0.3 does not.
        Assert.True(ChaosGateRules.Crossed(0, 0, -.2, 0, 0, .3, 4, 4, .1, 2, .5));
        Assert.False(ChaosGateRules.Crossed(0, 0, .2, 0, 0, .3, 4, 4, .1, 2, .5));
        Assert.False(ChaosGateRules.Crossed(3, 0, -.2, 3, 0, .3, 4, 4, .1, 2, .5));
        Assert.True(ChaosGateRules.Crossed(2.4, 0, -.2, 2.4, 0, .3, 4, 4, .1, 2, .5));
        // Axis 3 is refused.
        Assert.False(ChaosGateRules.Crossed(0, 0, -.2, 0, 0, .3, 4, 4, .1, 3, .5));
        var state = new ChaosGateState();
        Assert.True(state.TryActivate(5));
        Assert.False(state.TryActivate(5));
        Assert.Equal(new ulong[] { 5 }, state.Spent());
        // Synchronize replaces the spent set rather than adding to it, and passing null empties
        // it.
        state.Synchronize(new ulong[] { 6, 7 });
        Assert.False(state.Contains(5));
        Assert.False(state.TryActivate(7));
        state.Synchronize(null);
        Assert.Empty(state.Spent());
        state.TryActivate(1); state.Clear();
        // Clear makes the same gate available again.
        Assert.True(state.TryActivate(1));
    }

    [Fact]
    public void LinkCycleCompletesOnlyWhenEveryParticipantAcknowledgesItsOwnEpochAndSerial()
    {
        var cycle = new ChaosLinkCycle(3, 9, 0, 1, new[] { 1, 2, 4 }, 10);
        Assert.Equal(2, cycle.B);
        // An acknowledgement with the wrong epoch, the wrong serial, or a non-member player is
        // refused.
        Assert.False(cycle.Acknowledge(2, 9, 1) || cycle.Acknowledge(3, 8, 1) || cycle.Acknowledge(3, 9, 7));
        Assert.True(cycle.Acknowledge(3, 9, 1));
        // A repeated acknowledgement is refused and does not count twice.
        Assert.False(cycle.Acknowledge(3, 9, 1));
        Assert.True(cycle.Acknowledge(3, 9, 2));
        Assert.False(cycle.Complete);
        Assert.True(cycle.Acknowledge(3, 9, 4));
        // The cycle is complete only once all three members have acknowledged.
        Assert.True(cycle.Complete);
        var alone = new ChaosLinkCycle(3, 1, 0, 1, new[] { 1 }, 10);
        // With a single member, B is -1 and the cycle never completes.
        Assert.Equal(-1, alone.B);
        alone.Acknowledge(3, 1, 1);
        Assert.False(alone.Complete);
        // The pair form of the constructor takes its two members directly and completes in either
        // order.
        var pair = new ChaosLinkCycle(3, 2, 0, 5, 6, 10);
        Assert.True(pair.Acknowledge(3, 2, 6) && pair.Acknowledge(3, 2, 5) && pair.Complete);
        Assert.True(ChaosLinkCycle.ShouldRespawn(1, 2, true, true));
        // Respawn needs every condition: both counts above zero and both flags true.
        Assert.False(ChaosLinkCycle.ShouldRespawn(0, 2, true, true) || ChaosLinkCycle.ShouldRespawn(1, 0, true, true) ||
            ChaosLinkCycle.ShouldRespawn(1, 2, false, true) || ChaosLinkCycle.ShouldRespawn(1, 2, true, false));
    }

    [Fact]
    public void ChaosMathMeasuresContactsClosingSpeedAndTheCappedSidePush()
    {
        ChaosMath.Point P3(double x, double y, double z) => new ChaosMath.Point(x, y, z);
        // A point one unit above the middle of a segment is 1 away. A point 2 past its end is 4,
        // and a segment with no length acts as a single point.
        Assert.Equal(1, ChaosMath.SegmentDistanceSquared(P3(5, 1, 0), P3(0, 0, 0), P3(10, 0, 0)), 9);
        Assert.Equal(4, ChaosMath.SegmentDistanceSquared(P3(12, 0, 0), P3(0, 0, 0), P3(10, 0, 0)), 9);
        Assert.Equal(2, ChaosMath.SegmentDistanceSquared(P3(1, 1, 0), P3(0, 0, 0), P3(0, 0, 0)), 9);
        // Segments that cross are 0 apart. Parallel ones one unit apart are 1, and collinear ones
        // with a gap of 2 are 4.
        Assert.Equal(0, ChaosMath.SegmentsDistanceSquared(P3(-1, 0, 0), P3(1, 0, 0), P3(0, -1, 0), P3(0, 1, 0)), 9);
        Assert.Equal(1, ChaosMath.SegmentsDistanceSquared(P3(0, 0, 0), P3(4, 0, 0), P3(0, 1, 0), P3(4, 1, 0)), 9);
        Assert.Equal(4, ChaosMath.SegmentsDistanceSquared(P3(0, 0, 0), P3(1, 0, 0), P3(3, 0, 0), P3(5, 0, 0)), 9);
        // Segments that have shrunk to a point still work: (0, 3, 0) to the x axis gives 9, and
        // two points gives 3² + 4² = 25.
        Assert.Equal(9, ChaosMath.SegmentsDistanceSquared(P3(0, 3, 0), P3(0, 3, 0), P3(-1, 0, 0), P3(1, 0, 0)), 9);
        Assert.Equal(25, ChaosMath.SegmentsDistanceSquared(P3(0, 0, 0), P3(0, 0, 0), P3(3, 4, 0), P3(3, 4, 0)), 9);
        // The velocity (-5, 3, 0) taken along the direction (2, 0, 0) gives -5. A zero direction
        // gives 0.
        Assert.Equal(-5, ChaosMath.ClosingSpeed(P3(2, 0, 0), P3(-5, 3, 0)), 9);
        Assert.Equal(0, ChaosMath.ClosingSpeed(P3(0, 0, 0), P3(5, 0, 0)));
        // The test expects 2 here, -5 when the third argument is negative, and 0 when the first
        // argument is 20.
        Assert.Equal(2, ChaosMath.LateralDelta(8, 1, 1, 100, .05, 10), 9);
        Assert.Equal(-5, ChaosMath.LateralDelta(8, 1, -1, 100, .05, 10), 9);
        Assert.Equal(0, ChaosMath.LateralDelta(20, 1, 1, 100, .05, 10), 9);
    }

    [Fact]
    public void PacketsFromAClientActOnlyForItsOwnCarInItsSessionAndRoundWithSaneValues()
    {
        G.State(S.Lobby);
        G.Network.ConnectClient(11);
        // The remote player index 2 belongs to client 11, and that client only acts for its own
        // car.
        var remote = G.AddPlayer(2, 11);
        try
        {
            Host.Receive(ChaosPlugin.Message, 11, "{\"kind\":\"hello\",\"catalog\":\"" + Host.Private<string>(Chaos, "catalog") + "\"}");
            G.State(S.SelectObstacle); G.State(S.Racing);
            var session = Host.Private<string>(Chaos, "session");
            // Builds a frame for the current session and epoch. Each argument can be changed on
            // its own to test one kind of rejection.
            void Frame(int player, Vector3 position, float radius = .5f, string sessionId = null, int epochShift = 0) =>
                Host.Receive(ChaosPlugin.Message, 11, JsonUtility.ToJson(new ChaosPacket { kind = "frame", player = player, position = position, rotation = Quaternion.identity, radius = radius, session = sessionId ?? session, epoch = Chaos.Rules.Epoch + epochShift }));
            Frame(2, new Vector3(8, 0, 1)); EngineLoop.Run(1);
            Assert.Equal(new Vector3(8, 0, 1), Chaos.World.Get(2).position);
            // A stale session, an old epoch, a radius of 20, a jump to z = 40 and a coordinate of
            // 1e7 are all ignored, and the stored position stays at (8, 0, 1).
            Frame(2, new Vector3(8, 0, 2), sessionId: "old"); Frame(2, new Vector3(8, 0, 3), epochShift: -1);
            Frame(2, new Vector3(8, 0, 4), radius: 20); Frame(2, new Vector3(8, 0, 40));
            Frame(2, new Vector3(8, 0, 1e7f));
            Assert.Equal(new Vector3(8, 0, 1), Chaos.World.Get(2).position);
            // Client 11 cannot move player 0, who belongs to the host.
            Frame(0, new Vector3(0, 0, 5)); EngineLoop.Run(1);
            Assert.NotEqual(new Vector3(0, 0, 5), Chaos.World.Get(0).position);
            var mark = Host.Log.ToString();
            // Truncated JSON is logged as rejected instead of throwing.
            Host.Receive(ChaosPlugin.Message, 11, "{\"kind\":");
            Assert.Contains(Log(mark), l => l.Contains("Rejected chaos packet"));
            // An 18,001-character note makes an otherwise valid frame be dropped.
            Host.Receive(ChaosPlugin.Message, 11, "{\"kind\":\"frame\",\"player\":2,\"session\":\"" + session + "\",\"note\":\"" + new string('x', 18001) + "\"}");
            Assert.Equal(new Vector3(8, 0, 1), Chaos.World.Get(2).position);
            // Finite rejects NaN, infinity, and a coordinate as large as 1e6.
            Assert.False(ChaosPlugin.Finite(new Vector3(float.NaN, 0, 0)) || ChaosPlugin.Finite(new Vector3(0, float.PositiveInfinity, 0)) || ChaosPlugin.Finite(new Vector3(0, 0, 1e6f)));
            var stunts = new StuntmanRules();
            // Grant and Apply return these amounts, in this order, for player 0.
            Assert.Equal(2, stunts.Grant(0, 2));
            Assert.Equal(0, stunts.Grant(0, 2));
            Assert.Equal(2, stunts.Apply(0, 2));
            Assert.Equal(3, stunts.Grant(0, 5));
            Assert.Equal(0, stunts.Grant(0, 4));
            Assert.Equal(8, stunts.Apply(0, 20));
        }
        finally
        {
            // The remote player is removed before its objects are destroyed and the client is
            // disconnected.
            G.PlayerManager.RemovePlayer(11, 2); UnityEngine.Object.Destroy(remote.controller.gameObject); UnityEngine.Object.Destroy(remote.gameObject);
            G.Network.DisconnectClient(11); EngineLoop.Run(2);
        }
        Finish();
    }

    [Fact]
    public void MembersTheWorkshopAndChaosCardsUseReachTheChaosState()
    {
        RaceWith(3);
        EngineLoop.Run(10);
        Assert.NotNull(Chaos.World.Get(0));
        // Portal travel through the workshop hooks removes the player's stored world record.
        LanleVo.RaceWorkshop.WorkshopCompatibility.PortalTravel(0);
        Assert.Null(Chaos.World.Get(0));
        Assert.True(Chaos.Rules.Ability(0, "role", ChaosPlugin.Now, 0, 1));
        // A charge count of zero blocks the ability, and Refill removes the entry, which allows it
        // again.
        Chaos.charges[0] = 0;
        Assert.False(Chaos.Rules.Ability(0, "role", ChaosPlugin.Now, 0, 1));
        LanleVo.RaceWorkshop.WorkshopCompatibility.Refill(0);
        Assert.True(Chaos.Rules.Ability(0, "role", ChaosPlugin.Now, 0, 1));
        Assert.False(Chaos.charges.ContainsKey(0));
        LanleVo.RaceWorkshop.WorkshopCompatibility.GateFeedback(0, "Workshop notice\nbody");
        Assert.Equal("Workshop notice", ((TMPro.TMP_Text)Field(Chaos.GetComponent<ChaosFeedback>(), "title")).text);
        // This forced event value makes the gate report Clean Driving and mark both players as
        // clean drivers.
        Chaos.Settings.options.Single(o => o.key == "GateTestEvent").value = 2 + 27;
        var events = (ChaosGateEvents)Field(Chaos.World, "gateEvents");
        Assert.StartsWith("Clean Driving", events.Activate(1, Vector3.zero));
        var clean = (System.Collections.Generic.Dictionary<int, float>)Field(events, "cleanDrivers");
        Assert.Equal(new[] { 0, 1 }, clean.Keys.OrderBy(x => x));
        // Player 0's death, reported by the workshop dispensers, removes them from the clean
        // drivers.
        LanleVo.RaceWorkshop.WorkshopPlugin.Instance.Dispensers.PlayerDied(0, 2);
        Assert.Equal(new[] { 1 }, clean.Keys);
        Assert.Equal(4, Chaos.CardIndex(ChaosPlugin.CardId(4)));
        // A non-chaos card id gives -1.
        Assert.Equal(-1, Chaos.CardIndex(GameHost.PickupId));
        // The ChaosWorld.Remember method has a Harmony prefix.
        Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(ChaosWorld), "Remember")).Prefixes);
        Finish();
    }

    [Fact]
    public void RoleAbilitiesCamouflageStealShieldAndBreakFragileCars()
    {
        RaceWith(8);
        // The roles are forced, the shields cleared, and the snapshot republished, so the horns
        // below use these roles.
        Chaos.Rules.roles[0] = Role.Camouflager; Chaos.Rules.roles[1] = Role.Thief; Chaos.Rules.shields[0] = Chaos.Rules.shields[1] = false; Chaos.Snapshot();
        Drive(0, Vector3.zero, new Vector3(0, 0, 20)); EngineLoop.Run(10);
        P(0).controller.SetHonk(true); P(1).controller.SetHonk(true); EngineLoop.Run(6);
        P(0).controller.SetHonk(false); P(1).controller.SetHonk(false);
        // The Camouflager's horn keeps them invisible until a later time.
        Assert.True(Chaos.invisible[0] > Time.unscaledTime);
        // The Thief takes 40 % of the 20 speed: 8 for player 1, leaving 12 for player 0.
        Assert.Equal(8, Body(1).velocity.z, 3);
        Assert.Equal(12, Body(0).velocity.z, 3);
        Chaos.Rules.roles[1] = Role.Medic; Chaos.Rules.shields[1] = true;
        // The Medic's shield absorbs the first kill, and the shield is then used up.
        Chaos.Kill(1); EngineLoop.Run(2);
        Assert.Equal(3, P(1).lifeCount.Value);
        Assert.False(Chaos.Rules.shields[1]);
        // After a short wait, a second kill costs a life.
        EngineLoop.RunSeconds(.6f);
        Chaos.Kill(1); EngineLoop.Run(2);
        Assert.Equal(2, P(1).lifeCount.Value);
        Chaos.Rules.roles[0] = Role.Fragile; Chaos.Rules.roles[1] = Role.Camouflager;
        // The Camouflager rams the resting Fragile car from one unit away at 15, and both cars
        // lose a life.
        Drive(0, Vector3.zero); Drive(1, new Vector3(1, 0, 0), new Vector3(-15, 0, 0)); EngineLoop.Run(10);
        Assert.Equal(2, P(0).lifeCount.Value);
        Assert.Equal(1, P(1).lifeCount.Value);
        Finish();
    }
}
