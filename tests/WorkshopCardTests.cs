/*
 * Integration tests that run the workshop plugin's cards through the shared game host. Each test
 * places or drafts a card, switches the game into a race, and moves cars by setting their sphere
 * rigidbody positions. It then steps the engine loop and checks plugin state, read through public
 * members or through private fields by name. Each test instance records the obstacles it spawns,
 * the host options it overrides and every player's life count, and Dispose restores them after
 * returning to the lobby, so tests can share one game in any order. The final tests check the pure
 * rule classes for portals, duplication, flippers, barriers, bridges and geometry with plain
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoLio.ExtendedCore;
using Example;
using Game;
using LanleVo.RaceWorkshop;
using Obstacles;
using Player;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The workshop's 23 cards, each placed or selected as the game does and run to its effect.</summary>
public class WorkshopCardTests : IDisposable
{
    /// <summary>
    /// Reads through to the shared host on every access, so all tests in the class act on one game,
    /// one set of players and one plugin instance.
    /// </summary>
    static GameHost Game => Host.Game;
    static WorkshopPlugin P => WorkshopPlugin.Instance;
    /// <summary>
    /// Every obstacle a test creates or finds is added here so Dispose can destroy it; the relocate
    /// and duplicate tools destroy themselves, and the alive check in Dispose skips those.
    /// </summary>
    readonly List<Obstacle> spawned = new();
    /// <summary>
    /// Holds each changed host option's value from before its first change in this test; later
    /// changes to the same key, such as Select making two in one test, do not overwrite it.
    /// </summary>
    readonly Dictionary<string, int> settings = new();
    /// <summary>
    /// Life counts from before the test, put back by Dispose because several tests set every player
    /// to 3 lives.
    /// </summary>
    readonly int[] lives;
    /// <summary>
    /// Parks each car 4 m apart along x by player index (player 0 at the origin, player 1 at x=4),
    /// clears the dead and finished flags, then snapshots the life counts.
    /// </summary>
    public WorkshopCardTests() { _ = Host.Game; foreach (var p in Game.Players) { Drive(p, new Vector3(p.playerIndex.Value * 4, 0, 0)); p.isDead.Value = p.finishedRace.Value = false; } lives = Game.Players.Select(p => p.lifeCount.Value).ToArray(); }
    /// <summary>
    /// Single throws unless exactly one option has the key; the old value is recorded only the
    /// first time the key is touched.
    /// </summary>
    void Setting(string key, int value) { var o = P.Settings.options.Single(x => x.key == key); if (!settings.ContainsKey(key)) settings[key] = o.value; o.value = value; }
    /// <summary>
    /// Returns to the lobby before cleaning up and runs three frames so the cleanup takes effect.
    /// It then destroys leftovers, restores options and lives, and re-parks the cars with zero
    /// velocity so no motion carries into the next test.
    /// </summary>
    public void Dispose()
    {
        Game.State(GameManager.GameState.Lobby);
        Game.Game.CleanUpGame(); EngineLoop.Run(3);
        // Unity's bool conversion is false for destroyed objects, so obstacles already consumed
        // during the test are skipped.
        foreach (var o in spawned) if (o) UnityEngine.Object.Destroy(o.gameObject);
        foreach (var pair in settings) P.Settings.options.Single(x => x.key == pair.Key).value = pair.Value;
        for (int i = 0; i < lives.Length; i++) Game.Players[i].lifeCount.Value = lives[i];
        foreach (var p in Game.Players) { Drive(p, new Vector3(p.playerIndex.Value * 4, 0, 0)); p.controller.sphereRigidbody.velocity = Vector3.zero; p.isDead.Value = false; p.finishedRace.Value = false; }
        EngineLoop.Run(2);
    }
    static PlayerData Player(int i) => Game.Players[i];
    /// <summary>
    /// Teleports the car by moving its sphere rigidbody and leaves its velocity as it was; several
    /// tests set the velocity on purpose right before or after.
    /// </summary>
    static void Drive(PlayerData p, Vector3 at) => p.controller.sphereRigidbody.position = at;
    /// <summary>Spawns a card's obstacle for the player and places it, as the placement phase does.</summary>
    Obstacle Place(int card, Vector3 at, int player = 0)
    {
        // Place passes true where InHand passes false, then calls OnPlace(true) as the placement
        // phase does; the two frames let the card register its object before the caller inspects
        // it.
        var o = CoreCards.Find(WorkshopCardIdentity.Id(card)).Description.Spawn(Player(player), at, Quaternion.identity, Vector3.one, true, 0);
        spawned.Add(o);
        o.OnPlace(true);
        EngineLoop.Run(2);
        return o;
    }
    /// <summary>Moves an obstacle in hand: its placement target and itself.</summary>
    static void Hold(Obstacle o, Vector3 at) { o.positionEase.target.position = at; o.transform.position = at; }
    /// <summary>
    /// Tests call this after placing or drafting; cargo, roadworks, vertigo and flight are checked
    /// only after it has run.
    /// </summary>
    static void Race() { Game.State(GameManager.GameState.Starting); Game.State(GameManager.GameState.Racing, 10); }

    [Fact]
    public void DashRecoveryPadRefillsTheDashOfTheDriverCrossingIt()
    {
        // For this pad the card index and the workshop object's kind match, as they do for the
        // portal entry of kind 10 further down.
        var pad = Place(2, new Vector3(0, 0, 20));
        Assert.Equal(2, pad.GetComponent<WorkshopObject>().kind);
        Race();
        // Setting boostPhase to 1 spends the dash; the pad must reset it to 0 and make the boost
        // available again.
        var car = Player(0).controller; car.boostPhase = 1;
        // Approaching at z=18 and then jumping to z=21 passes over the pad at z=20 between two
        // positions rather than resting on it.
        Drive(Player(0), new Vector3(0, 0, 18)); EngineLoop.Run(6);
        Drive(Player(0), new Vector3(0, 0, 21)); EngineLoop.Run(12);
        Assert.Equal(0, car.boostPhase);
        Assert.True(car.IsBoostAvailable);
    }

    [Fact]
    public void PickupIsPlacedInTwoStepsAndItsCargoIsClaimedCarriedAndDeliveredForABonus()
    {
        Game.State(GameManager.GameState.PlaceObstacles);
        var owner = Player(0);
        var tool = InHand(0, new Vector3(0, 0, 20));
        // While the tool is held, it is the owner's current obstacle.
        Assert.Same(tool, owner.currentObstacle);
        // The first drop leaves a pickup of kind 0 where the tool was and keeps the tool in hand
        // as kind 1 for the second step.
        tool.OnPlace(false); EngineLoop.Run(3);
        var pickup = P.World.objects.Single(o => o && o.kind == 0 && o.obstacle != tool).obstacle; spawned.Add(pickup);
        Assert.Equal(1, tool.GetComponent<WorkshopObject>().kind);
        Assert.Equal(Obstacle.ObstacleState.PLACING_BY_PLAYER, tool.state);
        // A second drop only 4 m from the pickup at z=20 links nothing and leaves the tool in
        // hand. At z=60, 40 m away, the drop links the pickup to the tool and the tool becomes
        // placed.
        Hold(tool, new Vector3(0, 0, 24)); tool.OnPlace(false); EngineLoop.Run(3);
        Assert.Equal(0UL, P.Depots.Destination(pickup.NetworkObjectId));
        Hold(tool, new Vector3(0, 0, 60)); tool.OnPlace(false); EngineLoop.Run(3);
        Assert.Equal(tool.NetworkObjectId, P.Depots.Destination(pickup.NetworkObjectId));
        Assert.Equal(Obstacle.ObstacleState.PLACED_BY_PLAYER, tool.state);
        Assert.True(owner.placedObstacle.Value);

        Race();
        // The pickup's cargo exists only once the race has started, and it begins at its depot.
        var cargo = P.Rules.cargo.Values.Single();
        Assert.Equal(CargoState.Depot, cargo.state);
        // Moving from z=17 to z=21 crosses the pickup at z=20 and claims it; the delivery at z=60
        // is reached the same way, from 58 to 61, one second later.
        Drive(owner, new Vector3(0, 0, 17)); EngineLoop.Run(6);
        Drive(owner, new Vector3(0, 0, 21)); EngineLoop.Run(12);
        Assert.Equal(CargoState.Carried, cargo.state);
        Assert.Same(cargo, P.Rules.Carrying(0));
        EngineLoop.RunSeconds(1);
        Drive(owner, new Vector3(0, 0, 58)); EngineLoop.Run(12);
        Drive(owner, new Vector3(0, 0, 61)); EngineLoop.Run(12);
        Assert.Equal(CargoState.Delivered, cargo.state);
        Assert.Equal(cargo.points, P.Rules.Stats(0).cargoPoints);
        Assert.True(P.Rules.PendingBonus(0) >= cargo.points);
    }

    [Fact]
    public void DeliveryIsHiddenAndItsMailboxTakesTheCargoAndFlashes()
    {
        var card = CoreCards.Find(WorkshopCardIdentity.Id(1)).Description;
        // The delivery card is listed among the hidden descriptions and absent from the allowed
        // ones; draft slots index the allowed list (see Select), so it can never be drafted.
        Assert.Contains(card, Game.Obstacles.hiddenObstacleDescriptions);
        Assert.DoesNotContain(card, Game.Obstacles.allowedObstacleDescriptions);
        // Both ends are placed directly, the pickup at z=20 and the delivery at z=60, without the
        // two-step tool; the cargo still takes the delivery as its destination.
        Place(0, new Vector3(0, 0, 20));
        var delivery = Place(1, new Vector3(0, 0, 60)).GetComponent<WorkshopObject>();
        var mailbox = delivery.GetComponentInChildren<WorkshopMailbox>();
        Assert.True(mailbox);
        Race();
        var cargo = P.Rules.cargo.Values.Single();
        Assert.Equal(delivery.obstacle.NetworkObjectId, cargo.destination);
        Drive(Player(0), new Vector3(0, 0, 21)); EngineLoop.Run(12);
        Assert.Equal(CargoState.Carried, cargo.state);
        EngineLoop.RunSeconds(1);
        // Inside the mailbox's side, farther than the pad's 2 m from its centre.
        Drive(Player(0), new Vector3(1.5f, 0, 61.4f)); EngineLoop.Run(12);
        Assert.Equal(CargoState.Delivered, cargo.state);
        // flashUntil, read by reflection, lies in the future only while the mailbox is flashing
        // after taking the cargo.
        Assert.True(Host.Private<float>(mailbox, "flashUntil") > Time.unscaledTime);
    }

    /// <summary>
    /// Finds the card's behaviour, which may sit on a child of the obstacle rather than on the
    /// obstacle itself.
    /// </summary>
    static T Part<T>(Obstacle o) where T : Component => o.GetComponentInChildren<T>();

    [Fact]
    public void ReloaderPitStopRefillsAfterAStoppedHold()
    {
        Place(3, new Vector3(0, 0, 20));
        // Reaches into the tank cards module by its id and takes its private rules object, then
        // that object's spentAmmo map keyed by player index; the reloader removes the entry of the
        // car it refills.
        var spent = Host.Private<Dictionary<int, int>>(Host.Private<object>(CyvoLio.Expanded.ExpandedModules.Find("lanlevo.tankcards"), "rules"), "spentAmmo");
        Race();
        // Marks three rounds spent for player 0 once the race is running.
        spent[0] = 3;
        // The car parks on the pad at z=20. After 1 s the entry is still there, and after 2.5 s in
        // total it is gone, so the refill needs a hold that ends somewhere between those two
        // times.
        Drive(Player(0), new Vector3(0, 0, 20)); EngineLoop.RunSeconds(1);
        Assert.True(spent.ContainsKey(0));
        EngineLoop.RunSeconds(1.5f);
        Assert.False(spent.ContainsKey(0));
    }

    [Fact]
    public void OneWayLetsCarsThroughForwardAndPushesBackwardCrossersOut()
    {
        Place(4, new Vector3(0, 0, 20));
        var car = Player(0).controller;
        // Crossing forward (+z) from 17 to 23 through the barrier at z=20 leaves the car where it
        // was put.
        Drive(Player(0), new Vector3(0, 1, 17)); EngineLoop.Run(2);
        Drive(Player(0), new Vector3(0, 1, 23)); EngineLoop.Run(2);
        Assert.Equal(23, car.sphereRigidbody.position.z, 3);
        car.sphereRigidbody.velocity = new Vector3(0, 0, -10);
        // With -10 z velocity the car comes out on the forward side at 20 + sphere radius + 0.41,
        // with its z velocity zeroed; a radius of 0.5 would put it at z=20.91.
        Drive(Player(0), new Vector3(0, 1, 17)); EngineLoop.Run(1);
        Assert.Equal(20 + car.SphereRadius + .41f, car.sphereRigidbody.position.z, 3);
        Assert.Equal(0, car.sphereRigidbody.velocity.z, 3);
    }

    [Fact]
    public void DrawbridgeLeavesRiseAndFallWithRaceTime()
    {
        var bridge = Part<WorkshopDrawbridge>(Place(5, new Vector3(0, 0, 20)));
        Race();
        // From the checks below, the leaves stay flat through BridgeOn and then tilt to -90
        // degrees about x over BridgeMove.
        float on = P.Settings["BridgeOn"], move = P.Settings["BridgeMove"];
        // Runs one frame so the hinge follows the set clock, then reads its local x angle; Unity
        // reports angles in 0–360, so -45 reads as 315 and -90 as 270.
        float Left() { EngineLoop.Run(1); return Host.Private<Transform>(bridge, "leftHinge").localRotation.eulerAngles.x; }
        P.World.Clock(on / 2f); Assert.Equal(0, Left(), 2.0);
        P.World.Clock(on + move / 2f); Assert.Equal(360 - 45, Left(), 2.0);
        P.World.Clock(on + move + .1f); Assert.Equal(270, Left(), 2.0);
    }

    [Fact]
    public void StuntHoopCountsAJumpThroughItWithACleanLanding()
    {
        var hoop = Place(8, new Vector3(0, 0, 30));
        Race();
        // The car approaches on the ground and passes through the hoop at z=30 at height 3. It
        // stays airborne 0.8 s past the hoop and lands at z=36, and the hoop is then recorded as a
        // route with at least one stunt point.
        Drive(Player(0), new Vector3(0, 0, 22)); EngineLoop.Run(8);
        Drive(Player(0), new Vector3(0, 3, 28)); EngineLoop.Run(8);
        Drive(Player(0), new Vector3(0, 3, 32)); EngineLoop.Run(8);
        Drive(Player(0), new Vector3(0, 3, 34)); EngineLoop.RunSeconds(.8f);
        Drive(Player(0), new Vector3(0, 0, 36)); EngineLoop.Run(8);
        Assert.Contains("hoop:" + hoop.NetworkObjectId, P.Rules.Stats(0).routes);
        Assert.True(P.Rules.Stats(0).stuntPoints >= 1);
    }

    [Fact]
    public void FlipperLaunchesTheCarThatDrivesOntoIt()
    {
        Place(9, new Vector3(0, 0, 20));
        Race();
        var body = Player(0).controller.sphereRigidbody;
        // Rolling in from z=14 and then zeroing the velocity means any speed measured after
        // reaching z=20 comes from the flipper.
        Drive(Player(0), new Vector3(0, .8f, 14)); EngineLoop.Run(3);
        body.velocity = Vector3.zero;
        Drive(Player(0), new Vector3(0, .8f, 20)); EngineLoop.Run(3);
        float strength = P.Settings["FlipperStrength"];
        // 0.7071 is both the sine and the cosine of 45 degrees, so the launch splits
        // FlipperStrength evenly between up and forward; a strength of 10 would give about 7.07 on
        // each axis.
        Assert.Equal(strength * .7071f, body.velocity.y, 1);
        Assert.Equal(strength * .7071f, body.velocity.z, 1);
        // Right after the launch, the flipper's cycle, looked up by the obstacle's network id, is
        // still in its rising phase.
        Assert.Equal(FlipperPhase.Rising, P.Flippers.Cycle(Part<WorkshopObject>(spawned[0]).obstacle.NetworkObjectId).Phase(P.World.Elapsed));
    }

    [Fact]
    public void StopLightPenalisesACrossingOnRedAndCreditsItsOwner()
    {
        // Player 1 owns both lights, at z=20 and z=60, so fines taken from player 0 are credited
        // to player 1.
        var light = Place(12, new Vector3(0, 0, 20), player: 1); Place(12, new Vector3(0, 0, 60), player: 1);
        Race();
        // Sums the CustomScore chunks of the score entries whose client id and local index match
        // the player; changes from the baselines below show the fines and credits.
        int Custom(PlayerData p) => Game.Game.networkVariables.scores.Value.values.Where(s => s.playerId == p.OwnerClientId && s.localPlayerIndex == p.LocalIndex)
            .SelectMany(s => s.chunks).Where(c => c.type == global::Game.Scores.ScoreChunkType.CustomScore).Sum(c => c.score);
        int before0 = Custom(Player(0)), before1 = Custom(Player(1));
        // At race time 0 the light is green, so crossing from 18 to 22 costs nothing.
        Drive(Player(0), new Vector3(0, .5f, 18)); EngineLoop.Run(2);
        Drive(Player(0), new Vector3(0, .5f, 22)); EngineLoop.Run(2);
        Assert.Equal(before0, Custom(Player(0)));
        // At 4 s on the default timing the light is red. Driving back from 22 to 18 crosses it,
        // costing player 0 one point, which goes to player 1 with a "+1 point" notice.
        P.World.Clock(4); Drive(Player(0), new Vector3(0, .5f, 18)); EngineLoop.Run(2);
        Assert.Equal(before0 - 1, Custom(Player(0)));
        Assert.Equal(before1 + 1, Custom(Player(1)));
        Assert.Contains("+1 point", Host.Private<TMPro.TMP_Text>(P.GetComponent<WorkshopOverlay>(), "notice").text);
        Setting("TrafficSeconds", 6);                                      // six-second phases: green until 6 s
        // Under the new timing, crossing the second light at 3.5 s is free; crossing back at 6.5 s
        // costs a second point.
        P.World.Clock(3.5f); Drive(Player(0), new Vector3(0, .5f, 58)); EngineLoop.Run(2);
        Drive(Player(0), new Vector3(0, .5f, 62)); EngineLoop.Run(2);
        Assert.Equal(before0 - 1, Custom(Player(0)));
        P.World.Clock(6.5f); Drive(Player(0), new Vector3(0, .5f, 58)); EngineLoop.Run(2);
        Assert.Equal(before0 - 2, Custom(Player(0)));
    }

    /// <summary>Spawns a card's obstacle into the player's hand during placement, as the draft does.</summary>
    Obstacle InHand(int card, Vector3 at, int player = 0)
    {
        // Passing false leaves the obstacle held; 0.3 s of engine time passes before it is
        // returned.
        var o = CoreCards.Find(WorkshopCardIdentity.Id(card)).Description.Spawn(Player(player), at, Quaternion.identity, Vector3.one, false, 0);
        spawned.Add(o); EngineLoop.RunSeconds(.3f); return o;
    }
    Obstacle Block(Vector3 at, int player = 0)
    {
        // Spawns a stock allowed obstacle, already placed, for the group tools to move or copy.
        var o = Game.Obstacles.allowedObstacleDescriptions[3].Spawn(Player(player), at, Quaternion.identity, Vector3.one, true, 0);
        spawned.Add(o); return o;
    }

    [Fact]
    public void RelocateMovesTheSelectedGroupToWhereTheToolIsDropped()
    {
        Game.State(GameManager.GameState.PlaceObstacles);
        var near = Block(new Vector3(0, 0, 21), player: 1); var far = Block(new Vector3(0, 0, 35));
        // The cast throws unless the card's obstacle is an ObstacleDelete, as it is for both group
        // tools here.
        var tool = (ObstacleDelete)InHand(6, new Vector3(0, 0, 20));
        // The first drop at z=20 selects a group. The block 1 m away is reserved even though
        // player 1 owns it, and the block 15 m away is not.
        tool.OnPlace(false); EngineLoop.Run(3);
        Assert.True(P.Relocate.Reserved(near));
        Assert.False(P.Relocate.Reserved(far));
        // Dropping at x=10 shifts the group by the tool's move of +10 on x, taking the block from
        // (0,0,21) to (10,0,21). The tool is then destroyed, and the move counts as player 0's
        // placement.
        Hold(tool, new Vector3(10, 0, 20)); tool.OnPlace(false); EngineLoop.Run(3);
        Assert.Equal(new Vector3(10, 0, 21), near.transform.position);
        Assert.Equal((0, Player(0)), (near.playerInfosIndex.Value, near.playerInfos));   // the mover owns what it moved
        Assert.Equal(new Vector3(0, 0, 35), far.transform.position);
        Assert.False(tool);
        Assert.True(Player(0).placedObstacle.Value);
    }

    [Fact]
    public void DuplicateCopiesTheSelectedGroupWhereTheToolIsDropped()
    {
        Game.State(GameManager.GameState.PlaceObstacles);
        var original = Block(new Vector3(0, 0, 21));
        var tool = (ObstacleDelete)InHand(11, new Vector3(0, 0, 20));
        tool.OnPlace(false); EngineLoop.Run(3);
        // These are the same two drops as relocate, but the original stays put and a copy appears
        // at the shifted spot (10,0,21), owned by player 0.
        Hold(tool, new Vector3(10, 0, 20)); tool.OnPlace(false); EngineLoop.Run(3);
        Assert.Equal(new Vector3(0, 0, 21), original.transform.position);
        // The copy is found among all obstacles by description and exact position, then tracked so
        // Dispose removes it.
        var copy = UnityEngine.Object.FindObjectsOfType<Obstacle>().Single(o => o != original && o.description == original.description && o.transform.position == new Vector3(10, 0, 21));
        spawned.Add(copy);
        Assert.Equal(0, copy.playerInfosIndex.Value);
        Assert.False(tool);
    }

    [Fact]
    public void PortalIsPlacedInTwoStepsAndWarpsTheCarToItsExit()
    {
        Game.State(GameManager.GameState.PlaceObstacles);
        var tool = InHand(10, new Vector3(0, 0, 20));
        // The first drop makes the entry portal, of kind 10, at z=20 and keeps the tool in hand as
        // the exit.
        tool.OnPlace(false); EngineLoop.Run(3);
        var entry = P.World.objects.Single(o => o && o.kind == 10 && o.obstacle != tool).obstacle; spawned.Add(entry);
        // A drop 3 m from the entry is under the 6 m that Spaced requires further down, so no pair
        // forms; at z=40 the tool becomes exit b.
        Hold(tool, new Vector3(0, 0, 23)); tool.OnPlace(false); EngineLoop.Run(3);
        Assert.Null(P.Portals.Pair(entry.NetworkObjectId));
        Hold(tool, new Vector3(0, 0, 40)); tool.OnPlace(false); EngineLoop.Run(3);
        Assert.Equal(tool.NetworkObjectId, P.Portals.Pair(entry.NetworkObjectId).b);
        Assert.EndsWith(" ENTRY", P.Portals.Label(entry.NetworkObjectId));

        Race();
        var body = Player(0).controller.sphereRigidbody;
        Drive(Player(0), new Vector3(0, 0, 15)); EngineLoop.Run(3);
        body.velocity = new Vector3(0, 0, 12);
        // The car enters at 12 m/s along z and comes out 2 to 3.5 m from the exit at z=40 with the
        // same velocity; player 0's portal version counts the trip.
        Drive(Player(0), new Vector3(0, 0, 20)); EngineLoop.Run(3);
        Assert.InRange(Vector3.Distance(body.position, new Vector3(0, 0, 40)), 2f, 3.5f);
        Assert.Equal(new Vector3(0, 0, 12), body.velocity);
        Assert.Equal(1, P.Portals.Version(0));
    }

    [Fact]
    public void RotationDoorIsSpunByTheCarPushingAnArm()
    {
        var door = Part<WorkshopRevolvingDoor>(Place(13, new Vector3(0, 0, 20)));
        Race();
        var body = Player(0).controller.sphereRigidbody;
        // Placed 2 m off the door's centre line and pushed forward at 10 m/s, the car strikes an
        // arm, which gives the door positive spin and angle.
        Drive(Player(0), new Vector3(2, .5f, 20)); body.velocity = new Vector3(0, 0, 10);
        EngineLoop.Run(3);
        Assert.True(Host.Private<float>(door, "spin") > 0);
        Assert.True(Host.Private<float>(door, "angle") > 0);
    }

    [Fact]
    public void UfoBeamPullsACarBelowItUpwardWhileItIsOn()
    {
        var ufo = Place(20, new Vector3(0, 0, 20));
        Race();
        var body = Player(0).controller.sphereRigidbody;
        Drive(Player(0), new Vector3(0, .5f, 20)); body.velocity = Vector3.zero;
        float interval = P.Settings["UfoInterval"];
        // Each UFO's beam starts at interval + (id mod 7) × interval / 7, staggering UFOs by id.
        // With an interval of 7 and id 10 this gives 7 + 3 = 10 s, so the car is still at rest at
        // 9.5 s and rising at 10.05 s.
        P.World.Clock(interval + (ufo.NetworkObjectId % 7UL) * interval / 7f - .5f); EngineLoop.Run(2);
        Assert.Equal(Vector3.zero, body.velocity);
        P.World.Clock(interval + (ufo.NetworkObjectId % 7UL) * interval / 7f + .05f); EngineLoop.Run(2);
        Assert.True(body.velocity.y > 0);
    }

    /// <summary>Forces the card into the draft with the DraftCard host setting, and the player picks and places it.</summary>
    void Select(int card, int player = 0)
    {
        // DraftCard takes the card index plus one; Dispose restores it to its value from before
        // the test.
        Setting("DraftCard", card + 1);
        // Returning to the lobby and starting a new game deals a fresh draft, in which the forced
        // card fills the last slot.
        Game.State(GameManager.GameState.Lobby);
        Game.Game.StartGame(); EngineLoop.Run(3);
        var slots = Game.Game.networkVariables.obstaclesToSelectIndices;
        Assert.Same(P.Cards[card], Game.Obstacles.allowedObstacleDescriptions[slots[slots.Count - 1]]);
        // The player takes the last slot. Game.Place must return null for these cards, and the
        // tests then check pending rule flags instead of placed objects.
        Player(player).selectedObstacleIndex.Value = slots.Count - 1; Player(player).selectedObstacle.Value = true;
        Game.State(GameManager.GameState.PlaceObstacles);
        Assert.Null(Game.Place(Player(player)));
    }
    /// <summary>The car in the air: no floor under it (its own sphere is left out of its ground check, as the engine's cast does).</summary>
    static void Airborne(PlayerData p, Vector3 at) { Drive(p, at); p.controller.sphereRigidbody.velocity = Vector3.zero; EngineLoop.Run(1); Assert.False(p.controller.OnGround); }

    [Fact]
    public void RandomSpawnsMarkedRoadworksOnTheCourseNextRace()
    {
        Select(7);
        Assert.True(P.Rules.pendingRoadworks);
        // A one-second interval and warning with pool 0 should give a warning after 1.1 s and a
        // hazard with the temporary affix after 2.2 s.
        Setting("SpawnInterval", 1); Setting("SpawnWarning", 1); Setting("SpawnPool", 0);
        Race();
        Assert.True(P.Rules.roadworks);
        EngineLoop.RunSeconds(1.1f);
        Assert.NotEmpty(Host.Private<System.Collections.IDictionary>(P.World, "warnings"));
        EngineLoop.RunSeconds(1.1f);
        var hazards = UnityEngine.Object.FindObjectsOfType<Obstacle>().Where(o => o.affixIndex.Value == WorkshopObject.Temporary).ToList();
        spawned.AddRange(hazards);
        Assert.NotEmpty(hazards);
        Assert.All(hazards, h => Assert.InRange(h.transform.position.z, -20f, 122.1f));          // on the level's tiles, start area to the straight's end
    }

    [Fact]
    public void NukeIgnitesOnContactAndItsBlastKillsTheCarsInRange()
    {
        var nuke = Place(14, new Vector3(0, 0, 20));
        Race();
        // Every player gets three lives, so a kill shows as a drop from 3 to 2.
        foreach (var p in Game.Players) p.lifeCount.Value = 3;
        // Player 1 is parked 180 m down the course, out of the blast's reach.
        Drive(Player(1), new Vector3(0, 0, 200));
        // Touching the nuke ignites it without costing a life; the blast follows within 1.7 s.
        Drive(Player(0), Part<WorkshopObject>(nuke).Area.position + Vector3.up); EngineLoop.Run(3);
        Assert.True(Host.Private<bool>(Part<WorkshopNuke>(nuke), "ignited"));
        Assert.Equal(3, Player(0).lifeCount.Value);
        EngineLoop.RunSeconds(1.7f);
        Assert.Equal(2, Player(0).lifeCount.Value);
        Assert.Equal(3, Player(1).lifeCount.Value);
        Assert.True(Host.Private<bool>(Part<WorkshopNuke>(nuke), "spent"));
    }

    [Fact]
    public void VertigoIsSelectedAndTurnsTheNextRaceSideways()
    {
        Select(15);
        Assert.True(P.Rules.pendingVertigo);
        Race();
        Assert.True(P.Rules.vertigo);
        // The turn is always a quarter, half or three-quarter turn, never 0.
        Assert.Contains(P.Rules.vertigoAngle, new[] { 90, 180, 270 });
    }

    [Fact]
    public void EnergyDrinkGivesItsPickerFlapsGlideWingsAndAnAirDashAndTheDrinksEveryone()
    {
        // Card 16 gives flight to its picker only; card 17, picked later by player 1, gives it to
        // everyone.
        Select(16);
        Race();
        Assert.True(P.Rules.CanFly(0)); Assert.False(P.Rules.CanFly(1));
        var flyer = Player(0).controller; var other = Player(1).controller;
        // Both cars hang 10 m up, and only the flyer gets the glider visual.
        Airborne(Player(0), new Vector3(0, 10, 20)); Airborne(Player(1), new Vector3(8, 10, 20));
        Assert.True(flyer.transform.Find("Energy Drink glider - visual only"));
        Assert.False(other.transform.Find("Energy Drink glider - visual only"));
        // Without flight, a mid-air jump adds no vertical speed.
        other.Jump();
        Assert.Equal(0, other.sphereRigidbody.velocity.y);
        int flaps = P.Settings["FlightFlaps"];
        // Each of the FlightFlaps flaps lifts the flyer faster than a normal jump; the flap after
        // those adds nothing.
        for (int i = 0; i < flaps; i++) { flyer.sphereRigidbody.velocity = Vector3.zero; flyer.Jump(); Assert.True(flyer.sphereRigidbody.velocity.y > flyer.jumpForce); }
        flyer.sphereRigidbody.velocity = Vector3.zero; flyer.Jump();
        Assert.Equal(0, flyer.sphereRigidbody.velocity.y);
        // From rest, the air dash gives exactly 2.25 m/s upward.
        flyer.sphereRigidbody.velocity = Vector3.zero; flyer.PerformDash();
        Assert.Equal(2.25f, flyer.sphereRigidbody.velocity.y, 3);
        // At 20 m/s forward, the wings give lift within one frame.
        flyer.sphereRigidbody.velocity = new Vector3(0, 0, 20); EngineLoop.Run(1);
        Assert.True(flyer.sphereRigidbody.velocity.y > 0);

        Select(17, player: 1);
        Race();
        Assert.True(P.Rules.CanFly(0)); Assert.True(P.Rules.CanFly(1));
    }

    [Fact]
    public void RocketBoosterFiresOnTheHornOfItsPickerAndTheBoostersOnEveryones()
    {
        // Card 18 fires the rocket on its picker's horn only; card 19, picked by player 1, fires
        // it for everyone.
        Select(18);
        Race();
        var rocket = Player(0).controller; var other = Player(1).controller;
        rocket.sphereRigidbody.velocity = other.sphereRigidbody.velocity = Vector3.zero;
        // One frame of horn takes the picker past 5 m/s along z while the other car stays at rest.
        rocket.SetHonk(true); other.SetHonk(true); EngineLoop.Run(1);
        Assert.True(rocket.sphereRigidbody.velocity.z > 5);
        Assert.Equal(Vector3.zero, other.sphereRigidbody.velocity);
        rocket.SetHonk(false); other.SetHonk(false);

        Select(19, player: 1);
        Race();
        other.sphereRigidbody.velocity = Vector3.zero;
        other.SetHonk(true); EngineLoop.Run(1); other.SetHonk(false);
        Assert.True(other.sphereRigidbody.velocity.z > 5);
    }

    [Fact]
    public void WeaponDispenserHandsItsWeaponToTheCarThatTouchesItAndTheHornDropsIt()
    {
        var station = Place(21, new Vector3(0, 0, 20));
        Race(); EngineLoop.Run(6);
        // Touching the station's area hands player 0 its weapon, stored in the dispensers' private
        // weapons map keyed by player index.
        Drive(Player(0), Part<WorkshopObject>(station).Area.position); EngineLoop.Run(6);
        var weapons = Host.Private<System.Collections.IDictionary>(P.Dispensers, "weapons");
        Assert.True(weapons.Contains(0));
        var before = UnityEngine.Object.FindObjectsOfType<Obstacle>().ToList();
        // Honking at z=40 drops the weapon as exactly one new obstacle within 6 m of the car.
        Drive(Player(0), new Vector3(0, 0, 40));
        Player(0).controller.SetHonk(true); EngineLoop.Run(3); Player(0).controller.SetHonk(false);
        var dropped = UnityEngine.Object.FindObjectsOfType<Obstacle>().Except(before).ToList();
        spawned.AddRange(dropped);
        Assert.Single(dropped);
        Assert.True(Vector3.Distance(dropped[0].transform.position, new Vector3(0, 0, 40)) < 6);
    }

    [Fact]
    public void ModifierDispenserGrantsItsModifierForThisRace()
    {
        var station = Place(22, new Vector3(0, 0, 20));
        Race(); EngineLoop.Run(6);
        Drive(Player(0), Part<WorkshopObject>(station).Area.position); EngineLoop.Run(6);
        // This is the modifier drawn for player 0. The switch checks the matching effect,
        // mirroring cards 16, 17, 18, 19 and 15 for kinds 0 to 4 and roadworks (card 7) for any
        // other kind.
        int kind = Host.Private<Dictionary<int, int>>(P.Dispensers, "modifiers")[0];
        bool granted = kind switch
        {
            0 => P.Rules.CanFly(0) && !P.Rules.CanFly(1),
            1 => P.Rules.CanFly(1),
            2 => P.Rules.CanRocket(0) && !P.Rules.CanRocket(1),
            3 => P.Rules.CanRocket(1),
            4 => P.Rules.vertigo,
            _ => P.Rules.roadworks,
        };
        Assert.True(granted, "modifier " + kind);
    }

    /// <summary>
    /// Shorthand for building a WorkshopMath point.
    /// </summary>
    static WorkshopMath.Point Pt(double x, double y, double z) => new(x, y, z);

    [Fact]
    public void PortalRulesNeedSpacingABandCrossingACooldownWithAClearedExitAndFreshTokens()
    {
        // Spaced holds from exactly 6 m apart; 5.99 m fails, and so does a NaN coordinate.
        Assert.False(WorkshopPortalRules.Spaced(Pt(0, 0, 0), Pt(0, 0, 5.99)));
        Assert.True(WorkshopPortalRules.Spaced(Pt(0, 0, 0), Pt(0, 0, 6)));
        Assert.False(WorkshopPortalRules.Spaced(Pt(double.NaN, 0, 0), Pt(0, 0, 6)));
        // With a last argument of 1, Crosses accepts the segment through the origin along x. It
        // rejects the same segment moved 3 along z, raised to y=3, or given 0 as the last
        // argument.
        Assert.True(WorkshopPortalRules.Crosses(Pt(-5, 1, 0), Pt(5, 1, 0), 1));
        Assert.False(WorkshopPortalRules.Crosses(Pt(-5, 1, 3), Pt(5, 1, 3), 1));
        Assert.False(WorkshopPortalRules.Crosses(Pt(-5, 3, 0), Pt(5, 3, 0), 1));
        Assert.True(WorkshopPortalRules.Crosses(Pt(0, 5, -3), Pt(0, 0, 3), 1));
        Assert.False(WorkshopPortalRules.Crosses(Pt(0, 5, -1), Pt(0, 2, 1), 1));
        Assert.False(WorkshopPortalRules.Crosses(Pt(-5, 1, 0), Pt(5, 1, 0), 0));
        // For 0.5, the ClearExit boundary lies between x=2.59 and x=2.61.
        Assert.False(WorkshopPortalRules.ClearExit(Pt(2.59, 0, 0), .5));
        Assert.True(WorkshopPortalRules.ClearExit(Pt(2.61, 0, 0), .5));
        var locks = new WorkshopPortalLocks();
        Assert.True(locks.Ready(0, 10, false));
        // Player 0 travels at t=10 with 2 and exit 7. The player is ready again at t=12 only when
        // the bool is true, and 11 in the third place is out of range.
        locks.Travel(0, 10, 2, 7);
        Assert.Equal(7UL, locks.Exit(0));
        Assert.False(locks.Ready(0, 11, true));
        Assert.False(locks.Ready(0, 12, false));
        Assert.True(locks.Ready(0, 12, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => locks.Travel(0, 10, 11, 7));
        var tokens = new WorkshopPortalTokens();
        // A token is accepted only if it is greater than the last one accepted under the same
        // first argument. 0 is refused even under a fresh one, and 2 after 3 is refused as stale.
        Assert.True(tokens.Accept(0, 1)); Assert.False(tokens.Accept(0, 1)); Assert.False(tokens.Accept(1, 0));
        Assert.True(tokens.Accept(0, 3)); Assert.False(tokens.Accept(0, 2));
    }

    [Fact]
    public void DuplicateRulesTakePairsWholeOrNotAtAllWithinTheLimit()
    {
        // The partner links 1↔2 and 5↔6 are mutual, while 7 names 8 and 8 names 9; ids 6 and 9 are
        // ineligible.
        var partners = new Dictionary<ulong, ulong> { [1] = 2, [2] = 1, [5] = 6, [6] = 5, [7] = 8, [8] = 9 };
        ulong Partner(ulong id) => partners.TryGetValue(id, out var o) ? o : 0;
        bool Eligible(ulong id) => id != 6 && id != 9;
        // With a limit of 3, Select takes the pair 1–2 whole and then 3, stopping before 4.
        Assert.Equal(new ulong[] { 1, 2, 3 }, WorkshopDuplicateRules.Select(new ulong[] { 1, 2, 3, 4 }, Eligible, Partner, 3));
        // With a limit of 2, 3 fills one place and the pair 1–2 would make three, so the pair is
        // dropped whole rather than split.
        Assert.Equal(new ulong[] { 3 }, WorkshopDuplicateRules.Select(new ulong[] { 3, 1, 2 }, Eligible, Partner, 2));
        // 5 is left out because its partner 6 is ineligible, and 7 and 8 because their link is not
        // mutual and reaches the ineligible 9; only 3 remains.
        Assert.Equal(new ulong[] { 3 }, WorkshopDuplicateRules.Select(new ulong[] { 5, 7, 8, 3 }, Eligible, Partner, 5));
        // A limit of 0 or a null id list gives an empty selection.
        Assert.Empty(WorkshopDuplicateRules.Select(new ulong[] { 3 }, Eligible, Partner, 0));
        Assert.Empty(WorkshopDuplicateRules.Select(null, Eligible, Partner, 3));
    }

    [Fact]
    public void FlipperCycleRisesHoldsReturnsAndRestsAndCountsEachEntryOnce()
    {
        var cycle = new WorkshopFlipperCycle(1, 10, 1, 2);
        // The angle goes up to 85 and back down; at 10.09, mid-rise, and at 12.18, mid-return, it
        // is half of that, 42.5. A NaN time reads as raised, and 0 in the first place, 11 in the
        // third or 0.5 in the fourth is rejected.
        Assert.Equal(FlipperPhase.Rising, cycle.Phase(10.05));
        Assert.Equal(42.5, cycle.Angle(10.09), 6);
        Assert.Equal(FlipperPhase.Raised, cycle.Phase(10.5)); Assert.Equal(85, cycle.Angle(10.5));
        Assert.Equal(FlipperPhase.Returning, cycle.Phase(12.18)); Assert.Equal(42.5, cycle.Angle(12.18), 6);
        Assert.Equal(FlipperPhase.Resting, cycle.Phase(13.2)); Assert.Equal(0, cycle.Angle(13.2));
        Assert.Equal(FlipperPhase.Raised, cycle.Phase(double.NaN));
        Assert.Throws<ArgumentOutOfRangeException>(() => new WorkshopFlipperCycle(0, 10, 1, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => new WorkshopFlipperCycle(1, 10, 11, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => new WorkshopFlipperCycle(1, 10, 1, .5));
        // Contains accepts height 0.81 and rejects 1.3 for 0.5; Crosses accepts a pass along z
        // from -6 to 6 at that height.
        Assert.True(WorkshopFlipperRules.Contains(Pt(0, .81, 0), .5));
        Assert.False(WorkshopFlipperRules.Contains(Pt(0, 1.3, 0), .5));
        Assert.True(WorkshopFlipperRules.Crosses(Pt(0, .81, -6), Pt(0, .81, 6), .5));
        var entries = new WorkshopFlipperEntries();
        // Observe reports an entry once. Repeating the same inside reading gives false, an outside
        // reading resets it, and the next entry is reported again.
        Assert.True(entries.Observe(1, 0, true, true));
        Assert.False(entries.Observe(1, 0, true, true));
        Assert.False(entries.Observe(1, 0, false, false));
        Assert.True(entries.Observe(1, 0, true, true));
    }

    [Fact]
    public void BarrierBlocksOnlyBackwardCrossingsThroughItAndTheBridgeFollowsItsCycle()
    {
        // Only the first case, with the third and sixth arguments going from 2 to -1, is blocked.
        // Stopping at 0.95, going the other way, starting at 0.8, shifting the first pair of
        // arguments to 3.1, raising height to 4, a NaN or a negative last argument all pass.
        Assert.True(WorkshopBarrierRules.BlockedCrossing(0, 1, 2, 0, 1, -1, .5));
        Assert.False(WorkshopBarrierRules.BlockedCrossing(0, 1, 2, 0, 1, .95, .5));
        Assert.False(WorkshopBarrierRules.BlockedCrossing(0, 1, -1, 0, 1, 2, .5));
        Assert.False(WorkshopBarrierRules.BlockedCrossing(0, 1, .8, 0, 1, -1, .5));
        Assert.False(WorkshopBarrierRules.BlockedCrossing(3.1, 1, 2, 3.1, 1, -1, .5));
        Assert.False(WorkshopBarrierRules.BlockedCrossing(0, 4, 2, 0, 4, -1, .5));
        Assert.False(WorkshopBarrierRules.BlockedCrossing(double.NaN, 1, 2, 0, 1, -1, .5));
        Assert.False(WorkshopBarrierRules.BlockedCrossing(0, 1, 2, 0, 1, -1, -1));
        // The asserts fit 4 s flat, a 2 s rise to 90, 3 s held and a 2 s fall, repeating every 11
        // s. t=16 is then 5 s into the second cycle, halfway up at 45; negative time, zero move
        // time and NaN give 0.
        double Angle(double t) => WorkshopBridgeRules.Angle(t, 4, 3, 2);
        Assert.Equal(0, Angle(3.9)); Assert.Equal(45, Angle(5)); Assert.Equal(90, Angle(6.5));
        Assert.Equal(90, Angle(9)); Assert.Equal(45, Angle(10)); Assert.Equal(0, Angle(11)); Assert.Equal(45, Angle(16));
        Assert.Equal(0, Angle(-5)); Assert.Equal(0, WorkshopBridgeRules.Angle(5, 4, 3, 0)); Assert.Equal(0, WorkshopBridgeRules.Angle(double.NaN, 4, 3, 2));
    }

    [Fact]
    public void WorkshopMathMeasuresSegmentsClosingSpeedsSideChangesAndLandings()
    {
        // (0,1,0) lies 1 above the segment's middle, giving 1; (3,0,0) is 2 past the end at x=1,
        // giving 4; a zero-length segment measures to its only point, 1²+1² = 2.
        Assert.Equal(1, WorkshopMath.SegmentDistanceSquared(Pt(0, 1, 0), Pt(-1, 0, 0), Pt(1, 0, 0)), 9);
        Assert.Equal(4, WorkshopMath.SegmentDistanceSquared(Pt(3, 0, 0), Pt(-1, 0, 0), Pt(1, 0, 0)), 9);
        Assert.Equal(2, WorkshopMath.SegmentDistanceSquared(Pt(1, 1, 0), Pt(0, 0, 0), Pt(0, 0, 0)), 9);
        // Perpendicular segments 1 apart give 1, parallel ones 2 apart give 4, and collinear ones
        // with a gap of 1 give 1.
        Assert.Equal(1, WorkshopMath.SegmentsDistanceSquared(Pt(-1, 0, 0), Pt(1, 0, 0), Pt(0, 1, -1), Pt(0, 1, 1)), 9);
        Assert.Equal(4, WorkshopMath.SegmentsDistanceSquared(Pt(0, 0, 0), Pt(1, 0, 0), Pt(0, 2, 0), Pt(1, 2, 0)), 9);
        Assert.Equal(1, WorkshopMath.SegmentsDistanceSquared(Pt(0, 0, 0), Pt(1, 0, 0), Pt(2, 0, 0), Pt(3, 0, 0)), 9);
        // This is the second vector's component along the first: (3,4,0) along +x is 3, and a zero
        // first vector gives 0.
        Assert.Equal(3, WorkshopMath.ClosingSpeed(Pt(2, 0, 0), Pt(3, 4, 0)), 9);
        Assert.Equal(0, WorkshopMath.ClosingSpeed(Pt(0, 0, 0), Pt(3, 4, 0)));
        Assert.Equal(1, WorkshopMath.LateralDelta(9, 1, 1, 5, 1, 10), 9);
        Assert.Equal(-3, WorkshopMath.LateralDelta(12, -1, 1, 5, 1, 10), 9);
        // A landing needs the first flag false, the second true and the third at least 0.5; NaN
        // fails.
        Assert.True(WorkshopMath.IsLandingContact(false, true, .5));
        Assert.False(WorkshopMath.IsLandingContact(false, true, .49));
        Assert.False(WorkshopMath.IsLandingContact(true, true, 1));
        Assert.False(WorkshopMath.IsLandingContact(false, true, double.NaN));
    }

    [Fact]
    public void CargoOfACarrierWhoDiesIsDroppedForOthersAndLostWithoutFloor()
    {
        // The pickup at z=20 and the delivery at z=60 are placed directly so that the race has
        // exactly one cargo.
        Place(0, new Vector3(0, 0, 20)); Place(1, new Vector3(0, 0, 60));
        Race();
        foreach (var p in Game.Players) p.lifeCount.Value = 3;
        var cargo = P.Rules.cargo.Values.Single();
        Drive(Player(0), new Vector3(0, 0, 21)); EngineLoop.Run(12);
        Assert.Equal(CargoState.Carried, cargo.state);
        Drive(Player(0), new Vector3(0, 0, 30)); EngineLoop.Run(6);
        // The carrier dies at z=30, and the cargo is dropped where it died.
        Player(0).playerNetworking.Die(null); EngineLoop.Run(6);
        Assert.Equal(CargoState.Dropped, cargo.state);
        Assert.Equal(30, cargo.z, 1);
        // Player 1, parked on the cargo, cannot claim it at once, but does after CargoLockout
        // seconds.
        Drive(Player(1), new Vector3(0, 0, 30)); EngineLoop.Run(12);
        Assert.Equal(CargoState.Dropped, cargo.state);
        EngineLoop.RunSeconds(P.Settings["CargoLockout"]);
        Assert.Equal(CargoState.Carried, cargo.state);
        Assert.Equal(1, cargo.owner);
        // A carrier dying 30 m up, far down the course with no floor below, destroys the cargo
        // instead of dropping it.
        Drive(Player(1), new Vector3(0, 30, 200)); EngineLoop.Run(6);
        Player(1).playerNetworking.Die(null); EngineLoop.Run(6);
        Assert.Equal(CargoState.Destroyed, cargo.state);
    }
}
