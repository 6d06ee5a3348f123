/*
 * Drives the Workshop plugin inside one shared game host and checks its behaviour from the
 * outside. Packets are serialized with JsonUtility and pushed in through Host.Receive, and
 * whatever the plugin sends back is read through Host.Sent, so each network test works like a
 * remote client. Integration tests move the game from Lobby through Starting and Racing and back
 * to the lobby. Because the host, the plugin and its option values are shared by every test, each
 * test restores the options it changes, disconnects its clients and destroys what it spawned in a
 * finally block. The last tests call the plain rule types directly, with no engine loop.
 */
using System;
using System.Linq;
using Example;
using Game;
using Game.Scores;
using LanleVo.RaceWorkshop;
using Obstacles;
using Player;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Every fact uses the same static host and plugin instance, so a test that skipped its cleanup
/// would leave players, clients or option values behind for the next test.
/// </summary>
public class WorkshopTests
{
    /// <summary>
    /// Reading Host.Game in the constructor makes sure the shared host exists before any static
    /// helper below touches it.
    /// </summary>
    public WorkshopTests() { _ = Host.Game; }
    /// <summary>
    /// Shorthand for WorkshopPlugin.Instance, the plugin object that all the assertions inspect.
    /// </summary>
    static WorkshopPlugin P => WorkshopPlugin.Instance;
    static GameHost Game => Host.Game;
    /// <summary>
    /// Every phase change in these tests goes through this helper, so it always passes the same
    /// fixed second argument to Game.State.
    /// </summary>
    static void State(GameManager.GameState state) => Game.State(state, 3);
    /// <summary>
    /// Reads the plugin's private "hash" field by name. A hello packet is accepted only when it
    /// carries this value, and the first test expects it to be 64 characters long.
    /// </summary>
    static string Hash => Host.Private<string>(P, "hash");
    /// <summary>
    /// Reads the plugin's private "session" field. The welcome answer and every relayed packet must
    /// carry it, and requests with any other session are dropped.
    /// </summary>
    static string Session => Host.Private<string>(P, "session");
    /// <summary>
    /// Serializes the packet to JSON and delivers it on the Workshop channel as if the given client
    /// had sent it, so the plugin runs its normal receive path.
    /// </summary>
    static void From(ulong client, WorkshopPacket packet) => Host.Receive(WorkshopPlugin.Channel, client, JsonUtility.ToJson(packet));
    /// <summary>
    /// Returns every message sent to the client so far, not only the new ones. Tests therefore
    /// record the Length first and Skip that many to isolate the answer to one request.
    /// </summary>
    static WorkshopPacket[] SentTo(ulong client) => Host.Sent(WorkshopPlugin.Channel, client).Select(JsonUtility.FromJson<WorkshopPacket>).ToArray();
    /// <summary>
    /// Looks an option up by its key. First throws when the key is missing, so a renamed option
    /// fails the test instead of passing unnoticed.
    /// </summary>
    static WorkshopOption Option(string key) => P.Settings.options.First(o => o.key == key);
    /// <summary>A remote client that completed the Workshop handshake, with one player of its own.</summary>
    static PlayerData Join(ulong client, int index)
    {
        // The client has to be connected before it can send anything.
        Game.Network.ConnectClient(client);
        // The handshake uses the matching hash, so the plugin accepts this client as a peer before
        // it gets a player.
        From(client, new WorkshopPacket { kind = "hello", hash = Hash });
        // The player is added only after the handshake, so it belongs to a client the plugin
        // already trusts.
        return Game.AddPlayer(index, client);
    }
    /// <summary>
    /// Undoes a join in the reverse order: the player leaves the player manager first, then the
    /// client disconnects.
    /// </summary>
    static void Leave(ulong client, PlayerData player)
    {
        // Removing the player through the player manager is what lets module rules drop that
        // player's per-player data, as the test on leaving players checks.
        Game.PlayerManager.RemovePlayer(client, player.LocalIndex);
        Game.Network.DisconnectClient(client);
        // The if test uses Unity's object truth check, which is false for a destroyed object, so
        // cleanup after a half-failed test does not touch a dead object.
        if (player) UnityEngine.Object.Destroy(player.controller.gameObject);
        if (player) UnityEngine.Object.Destroy(player.gameObject);
        // Unity's Object.Destroy only takes effect at the end of the frame, so one loop step runs
        // to actually remove the objects before the next test starts.
        EngineLoop.Run(1);
    }
    /// <summary>
    /// Finds the scoreboard row by owner client id and local index together, because one client can
    /// own several local players.
    /// </summary>
    static PlayerScore Row(PlayerData player) => Game.Game.networkVariables.scores.Value.values.First(s => s.playerId == player.OwnerClientId && s.localPlayerIndex == player.LocalIndex);
    /// <summary>The game's in-race stats panel, as the race scene has it.</summary>
    static UI.PlayerInGameStatsMenu StatsMenu()
    {
        // Builds only what PlayerInGameStatsMenu needs here: a RectTransform root with a Canvas,
        // assigned as the root canvas.
        var root = new GameObject("Stats menu", typeof(RectTransform), typeof(Canvas));
        var menu = root.AddComponent<UI.PlayerInGameStatsMenu>();
        menu.rootCanvas = root.GetComponent<Canvas>();
        // A jump count label is created because UpdateMenu writes to it. The Workshop HUD line the
        // tests look for is added next to it under the same root.
        menu.jumpCountLabel = new GameObject("Jumps", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        menu.jumpCountLabel.transform.SetParent(root.transform, false);
        return menu;
    }
    /// <summary>Back to the lobby: the round closes, the match resets.</summary>
    static void Lobby() { State(GameManager.GameState.RoundOver); Game.Game.CleanUpGame(); EngineLoop.Run(3); }

    [Fact]
    public void HandshakeWelcomesTheMatchingCatalogDeniesOthersAndGatesTheStart()
    {
        // The test starts from Lobby, the phase in which the start gate is checked.
        State(GameManager.GameState.Lobby);
        // The client is connected but has not sent a hello yet, so it counts as an unconfirmed
        // client and starting must be blocked.
        Game.Network.ConnectClient(41);
        try
        {
            // While any connected client has not confirmed its catalog, CanStart is false.
            // StartGame then leaves the state at Lobby and writes the waiting message to the log.
            Assert.False(P.CanStart());
            Game.Game.StartGame();
            Assert.Equal(GameManager.GameState.Lobby, Game.Game.networkVariables.state.Value);
            Assert.Contains("Waiting for every client's Workshop compatibility handshake", Host.Log.ToString());
            // A hello with a different hash is answered with "denied", and the client still blocks
            // the start.
            From(41, new WorkshopPacket { kind = "hello", hash = "other catalog" });
            Assert.Equal("denied", SentTo(41).Last().kind);
            Assert.False(P.CanStart());
            // The count is recorded so that only the reply to the matching hello is examined.
            int before = SentTo(41).Length;
            From(41, new WorkshopPacket { kind = "hello", hash = Hash });
            var answer = SentTo(41).Skip(before).ToArray();
            // A matching hello is answered with "welcome" followed at once by "state". The welcome
            // carries the current session and all setting values, and afterwards CanStart turns
            // true.
            Assert.Equal(new[] { "welcome", "state" }, answer.Take(2).Select(a => a.kind));
            Assert.Equal(Session, answer[0].session);
            Assert.Equal(P.Settings.Values(), answer[0].values);
            Assert.Equal(64, Hash.Length);
            Assert.True(P.CanStart());
        }
        finally { Game.Network.DisconnectClient(41); }
    }

    [Fact]
    public void RequestsAreCheckedForSessionPeerOwnerEpochAndPhysicsBeforeTheyAreRelayed()
    {
        // This test checks every validation a "frame" request passes before the host stores it in
        // World and relays it as "car".
        State(GameManager.GameState.Lobby);
        Game.Network.ConnectClient(42);
        // The remote client gets local player index 5 and is not yet a Workshop peer.
        var player = Game.AddPlayer(5, 42);
        try
        {
            // Frames are checked only while racing, so the test moves through Starting into
            // Racing.
            State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
            Vector3 at = player.controller.sphereRigidbody.position, mine = Game.Players[0].controller.sphereRigidbody.position;
            // Builds a valid frame: current session and epoch, player 5, that player's current
            // travel version, and a position one unit above the car. Its velocity of (200, 0, 0)
            // lets the test see what the host does with an excessive speed.
            WorkshopPacket Frame() => new() { kind = "frame", session = Session, epoch = P.Rules.epoch, player = 5, travel = P.Portals.Version(5), position = at + Vector3.up, velocity = new Vector3(200, 0, 0), rotation = Quaternion.identity };
            From(42, Frame());
            Assert.Null(P.World.Get(5));                                         // not a peer yet
            From(42, new WorkshopPacket { kind = "hello", hash = Hash });
            // Each entry spoils exactly one field of an otherwise valid frame: wrong session, the
            // previous epoch, another client's car, a NaN position, a position 16 units away, a
            // huge velocity, a non-unit quaternion (0,0,0,3), or a travel version one ahead. None
            // of them may store a pose.
            var bad = new Action<WorkshopPacket>[]
            {
                f => f.session = "other", f => f.epoch = P.Rules.epoch - 1,
                f => { f.player = 0; f.travel = P.Portals.Version(0); f.position = mine + Vector3.up * 2; },   // someone else's car
                f => f.position = new Vector3(float.NaN, 0, 0), f => f.position = at + Vector3.forward * 16,
                f => f.velocity = Vector3.one * 1e7f, f => f.rotation = new Quaternion(0, 0, 0, 3), f => f.travel = P.Portals.Version(5) + 1,
            };
            foreach (var spoil in bad) { var f = Frame(); spoil(f); From(42, f); }
            Assert.Null(P.World.Get(5));
            // The forged frame for player 0 must not move the host's own car in World.
            Assert.NotEqual(mine + Vector3.up * 2, P.World.Get(0)?.position);
            int before = SentTo(42).Length;
            // Once every spoiled frame has been rejected, the unchanged valid frame is accepted
            // and stored at its position.
            From(42, Frame());
            Assert.Equal(at + Vector3.up, P.World.Get(5).position);
            // Exactly one "car" relay comes back. Its velocity is (160, 0, 0) instead of the 200
            // that was sent, and it is stamped with the current session and epoch.
            var car = SentTo(42).Skip(before).Single(s => s.kind == "car");
            Assert.Equal(new Vector3(160, 0, 0), car.velocity);
            Assert.Equal(Session, car.session);
            Assert.Equal(P.Rules.epoch, car.epoch);

            // "flightflap" is not relayed because no flight modifier was queued for this race.
            From(42, new WorkshopPacket { kind = "flightflap", session = Session, epoch = P.Rules.epoch, player = 5 });
            Assert.DoesNotContain(SentTo(42), s => s.kind == "flightflap");   // no flight this race
            // A "statdeath" with number 5000 leaves deaths at 0. The same request with id 2 and
            // number 2, sent twice, counts only once, so a repeated id is ignored.
            From(42, new WorkshopPacket { kind = "statdeath", session = Session, epoch = P.Rules.epoch, player = 5, id = 1, number = 5000, objectId = ulong.MaxValue });
            Assert.Equal(0, P.Rules.Stats(5).deaths);
            From(42, new WorkshopPacket { kind = "statdeath", session = Session, epoch = P.Rules.epoch, player = 5, id = 2, number = 2, objectId = ulong.MaxValue });
            From(42, new WorkshopPacket { kind = "statdeath", session = Session, epoch = P.Rules.epoch, player = 5, id = 2, number = 2, objectId = ulong.MaxValue });
            Assert.Equal(1, P.Rules.Stats(5).deaths);

            before = SentTo(42).Length;
            // P.State() pushes a fresh "state" to peers. While racing it reports active, the
            // current epoch and the current values.
            P.State();
            var state = SentTo(42).Skip(before).Single(s => s.kind == "state");
            Assert.True(state.active);
            Assert.Equal(P.Rules.epoch, state.epoch);
            Assert.Equal(P.Settings.Values(), state.values);
        }
        finally { Lobby(); Leave(42, player); }
    }

    [Fact]
    public void RoundEndWritesTheBonusIntoTheScoresOnceAndKeepsHighlightsAndTheMatchHistory()
    {
        State(GameManager.GameState.Lobby);
        // HighlightReward is raised to 2, but the awarded bonus stays 1 because of the highlight
        // cap. The old value is put back in finally.
        var reward = Option("HighlightReward"); int saved = reward.value; reward.value = 2;
        // Client 43 completes the handshake so it receives the history parts that are broadcast
        // after the round.
        Game.Network.ConnectClient(43); From(43, new WorkshopPacket { kind = "hello", hash = Hash });
        var fast = Game.Players[0];
        // Uses the existing keyboard or adds a virtual one, so F5 can be pressed in a headless
        // run.
        var keyboard = UnityEngine.InputSystem.Keyboard.current ?? UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
        try
        {
            Game.Game.StartGame();
            State(GameManager.GameState.Starting);
            // By Starting the rules are active and a vertigo angle has been rolled from 90, 180 or
            // 270.
            Assert.True(P.Rules.active);
            Assert.Contains(P.Rules.vertigoAngle, new[] { 90, 180, 270 });
            State(GameManager.GameState.Racing);
            // UpdateMenu on the race HUD is what starts the Workshop overlay, so the top speed is
            // only recorded after this call.
            StatsMenu().UpdateMenu(fast);                                         // the race HUD starts the overlay
            // The car drives at 20 units per second for 0.3 s, which produces a "Top speed"
            // highlight, and is then stopped.
            fast.controller.sphereRigidbody.velocity = new Vector3(20, 0, 0);
            EngineLoop.RunSeconds(.3f);
            fast.controller.sphereRigidbody.velocity = Vector3.zero;
            // Ending the round turns the rules inactive and writes the highlight bonus into the
            // scores as one CustomScore chunk. The chunk is force-displayed and tagged with the
            // rules' round number, and player 1 earned no such chunk.
            Game.Game.EndRoundClientRpc();
            EngineLoop.Run(2);
            Assert.False(P.Rules.active);
            Assert.StartsWith("Top speed: ", P.World.Highlights.Split('\n').First(l => l.StartsWith("Top")));
            Assert.Equal(1, P.World.ActualBonus(0));                              // capped at HighlightCap 1
            var bonus = Row(fast).chunks.Where(c => c.type == ScoreChunkType.CustomScore).ToList();
            Assert.Single(bonus);
            Assert.True(bonus[0].score == 1 && bonus[0].scoreForceDisplay && bonus[0].roundIndex == P.Rules.round);
            Assert.DoesNotContain(Row(Game.Players[1]).chunks, c => c.type == ScoreChunkType.CustomScore);
            // A second score update must not add another bonus chunk, so the bonus is written once
            // per round.
            Game.Game.UpdateAllScores();
            Assert.Single(Row(fast).chunks, c => c.type == ScoreChunkType.CustomScore);

            // After the finalize window the report holds "ROUND 0", a "HIGHLIGHTS" heading
            // followed by the highlights, and the match totals.
            EngineLoop.RunSeconds(.5f);                                           // the finalize window closes
            Assert.Contains("ROUND 0\nHIGHLIGHTS\n" + P.World.Highlights, P.World.Report);
            Assert.Contains("MATCH TOTALS", P.World.Report);
            // The report is sent to peers in "historypart" packets. Feeding them to a fresh
            // transfer must rebuild exactly the host's report: id is the revision, other the part
            // index, card the part count and text the piece.
            var parts = SentTo(43).Where(s => s.kind == "historypart").ToArray();
            Assert.NotEmpty(parts);
            var transfer = new WorkshopHistoryTransfer(); string report = null;
            foreach (var part in parts) if (transfer.Accept(part.id, part.other, part.card, part.text, out var whole)) report = whole;
            Assert.Equal(P.World.Report, report);

            State(GameManager.GameState.MatchOver);
            // At MatchOver, F5 opens the overlay. It captures input and its statistics text shows
            // the full report.
            InputSystem_Press(keyboard.f5Key);
            Assert.True(WorkshopOverlay.CapturesInput);
            var overlay = P.GetComponent<WorkshopOverlay>();
            Assert.Equal(P.World.Report, Host.Private<TMPro.TMP_Text>(overlay, "statistics").text);
            // A second F5 gives the input back, and the highlights text still holds the round's
            // highlights.
            InputSystem_Press(keyboard.f5Key);
            Assert.False(WorkshopOverlay.CapturesInput);
            Assert.Equal(P.World.Highlights, Host.Private<TMPro.TMP_Text>(overlay, "highlights").text);
        }
        finally { reward.value = saved; Lobby(); Game.Network.DisconnectClient(43); }
    }
    /// <summary>
    /// Presses the key and releases it, with one loop step after each, so the input system sees a
    /// separate press and release.
    /// </summary>
    static void InputSystem_Press(UnityEngine.InputSystem.ButtonControl key) { UnityEngine.InputSystem.InputSystem.SetPressed(key, true); EngineLoop.Run(1); UnityEngine.InputSystem.InputSystem.SetPressed(key, false); EngineLoop.Run(1); }

    [Fact]
    public void StopLightPenaltyTakesAPointFromTheOffenderAndGivesItToTheOwnerOnRedOnly()
    {
        // Player 1 owns the light and player 0 crosses it; the light is placed three units ahead
        // of player 0.
        State(GameManager.GameState.Lobby);
        PlayerData offender = Game.Players[0], owner = Game.Players[1];
        Game.Game.StartGame();
        // The Spawn call's last two arguments are true and 0, as in every Spawn call in this test
        // file.
        var light = P.Cards[12].Spawn(owner, offender.controller.sphereRigidbody.position + Vector3.forward * 3, Quaternion.identity, Vector3.one, true, 0);
        try
        {
            // Marked as placed by a player, so the light counts as owned by player 1 for the
            // penalty.
            light.state = Obstacle.ObstacleState.PLACED_BY_PLAYER;
            State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
            // Calls P.Request directly with a "trafficviolation" from player 0 for this light, as
            // the host itself would handle it.
            void Cross() => P.Request(new WorkshopPacket { kind = "trafficviolation", player = 0, objectId = light.NetworkObjectId });
            // Sums every CustomScore chunk in the player's scoreboard row, so the result is the
            // net penalty or reward in points.
            int Custom(PlayerData p) => Game.Game.networkVariables.scores.Value.values.Where(s => s.playerId == p.OwnerClientId && s.localPlayerIndex == p.LocalIndex)
                .SelectMany(s => s.chunks).Where(c => c.type == ScoreChunkType.CustomScore).Sum(c => c.score);
            // At clock 1.5 the light is green, and crossing costs nothing.
            P.World.Clock(1.5f); Cross();                                          // green phase
            Assert.Equal(0, Custom(offender));
            // At clock 4.5 the light is red: the offender loses one point and the owner gains one,
            // and the notice names the offender. The second crossing falls inside the cooldown and
            // changes nothing.
            P.World.Clock(4.5f); Cross(); Cross();                                 // red, then inside the 2.5 s cooldown
            Assert.Equal(-1, Custom(offender));
            Assert.Equal(1, Custom(owner));
            Assert.Equal("Stop Light: " + offender.DisplayNameRaw + " crossed on red, +1 point", Host.Private<TMPro.TMP_Text>(P.GetComponent<WorkshopOverlay>(), "notice").text);
            // Moved 20 units aside and waiting 2.6 s, past the cooldown: a crossing on red is now
            // ignored because the car is too far from the light.
            offender.controller.sphereRigidbody.position += Vector3.right * 20;    // too far from the light
            EngineLoop.RunSeconds(2.6f); P.World.Clock(4.5f); Cross();
            Assert.Equal(-1, Custom(offender));
            // The car is moved back so later tests find it in its place.
            offender.controller.sphereRigidbody.position -= Vector3.right * 20;
        }
        finally { Lobby(); UnityEngine.Object.Destroy(light.gameObject); EngineLoop.Run(1); }
    }

    [Fact]
    public void HudLineShowsTheCarriedCargoAndTheEarnedBonusAndTheCargoWeighsTheCarDown()
    {
        // This test needs only the local driver and a stats menu that can show the Workshop line.
        State(GameManager.GameState.Lobby);
        var driver = Game.Players[0];
        var menu = StatsMenu();
        try
        {
            State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
            // A carried cargo record worth 3 points, owned by player 0, is enough for the HUD to
            // show it. The same 3 becomes the weight used below.
            P.Rules.cargo[90] = new CargoRecord { id = 90, kind = 2, points = 3, state = CargoState.Carried, owner = 0 };
            // Emitting the "bonus" packet sets the earned round bonus to 2 and shows its text as
            // the overlay notice.
            P.Emit(new WorkshopPacket { kind = "bonus", player = 0, number = 2, card = 0, other = 2, text = "Clean stunt bonus" });
            menu.UpdateMenu(driver);
            // The Workshop line is found by its object name among the menu's children, inactive
            // ones included. It shows the cargo line, then a line break, then the bonus.
            var line = menu.GetComponentsInChildren<TMPro.TMP_Text>(true).Single(t => t.name == "Workshop cargo and stunt bonus");
            Assert.Equal("CARGO +3 → delivery 0m / weight 3\nEarned round bonus: +2", line.text);
            Assert.True(line.gameObject.activeSelf);
            Assert.Equal("Clean stunt bonus", Host.Private<TMPro.TMP_Text>(P.GetComponent<WorkshopOverlay>(), "notice").text);

            var car = driver.controller; float speed = car.speed, max = car.maxSpeed;
            // Calling ApplyModifiers through reflection makes the car recompute its speeds. Each
            // speed is scaled by 1 − value × weight / 100; for example, with CargoAccel 5 and
            // weight 3 that is 1 − 15 / 100 = 0.85.
            HarmonyLib.AccessTools.Method(typeof(SphereCarController), "ApplyModifiers").Invoke(car, null);
            Assert.Equal(speed * (1 - Option("CargoAccel").value * 3 / 100f), car.speed, 3);
            Assert.Equal(max * (1 - Option("CargoSpeed").value * 3 / 100f), car.maxSpeed, 3);
            // With no cargo left, ApplyModifiers returns the car to its unchanged speed, and the
            // HUD keeps only the bonus line.
            P.Rules.cargo.Clear();
            HarmonyLib.AccessTools.Method(typeof(SphereCarController), "ApplyModifiers").Invoke(car, null);
            Assert.Equal(speed, car.speed);
            menu.UpdateMenu(driver);
            Assert.Equal("Earned round bonus: +2", line.text);
        }
        finally { Lobby(); UnityEngine.Object.Destroy(menu.gameObject); EngineLoop.Run(1); }
    }

    [Fact]
    public void DraftCardSettingForcesThatCardIntoTheLastSlotWithoutAModifier()
    {
        State(GameManager.GameState.Lobby);
        // The current DraftCard value is saved and put back in finally, because the shared option
        // would otherwise leak into later tests.
        var draft = Option("DraftCard"); int saved = draft.value;
        try
        {
            draft.value = 13;                                                     // 1-based: card 12, the Stop Light
            Game.Game.StartGame();
            var offers = Game.Game.networkVariables.obstaclesToSelectIndices;
            // The last offered slot holds the index of card 12, and its modifier index there is 0.
            Assert.Equal(ObstacleManager.GetIndexFromDescription(P.Cards[12], false), offers[offers.Count - 1]);
            Assert.Equal(0, Game.Game.networkVariables.obstaclesModifiersIndices[offers.Count - 1]);
        }
        finally { draft.value = saved; Game.Game.CleanUpGame(); EngineLoop.Run(2); }
    }

    /// <summary>
    /// Spawns a Turret placed by the owner at the given point and sets its network affix value,
    /// which decides whether the plugin treats it as a temporary hazard.
    /// </summary>
    static Obstacle Hazard(PlayerData owner, Vector3 at, int affix)
    {
        var turret = Game.Obstacles.allowedObstacleDescriptions.First(d => d.name == "Turret");
        var obstacle = turret.Spawn(owner, at, Quaternion.identity, Vector3.one, true, 0);
        obstacle.state = Obstacle.ObstacleState.PLACED_BY_PLAYER;
        obstacle.affixIndex.Value = affix;
        return obstacle;
    }

    [Fact]
    public void TemporaryHazardsDoNotRespawnAndTheirKillsCreditNobody()
    {
        State(GameManager.GameState.Lobby);
        PlayerData victim = Game.Players[0], owner = Game.Players[1];
        Game.Game.StartGame();
        // Two turrets with the same owner: one with affix -918099, the other with affix 0.
        var temporary = Hazard(owner, new Vector3(0, 0, 30), -918099);
        var owned = Hazard(owner, new Vector3(0, 0, 40), 0);
        try
        {
            // After Destroy and Respawn, only the turret with affix 0 comes back; the one with
            // -918099 stays destroyed.
            temporary.Destroy(); owned.Destroy();
            temporary.Respawn(); owned.Respawn();
            Assert.True(temporary.Destroyed);
            Assert.False(owned.Destroyed);
            State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
            // A death to the -918099 turret still counts for the victim but gives its owner no
            // kill. A death to the affix 0 turret credits one kill, and round end writes exactly
            // one Kill chunk for the owner.
            victim.Die(temporary);
            Assert.Equal(1, P.Rules.Stats(0).deaths);
            Assert.Equal(0, P.Rules.Stats(1).kills);
            victim.Die(owned);
            Assert.Equal(2, P.Rules.Stats(0).deaths);
            Assert.Equal(1, P.Rules.Stats(1).kills);
            Game.Game.EndRoundClientRpc();
            Assert.Single(Row(owner).chunks, c => c.type == ScoreChunkType.Kill);
        }
        finally { Lobby(); Game.Game.ResetPlayers(); UnityEngine.Object.Destroy(temporary.gameObject); UnityEngine.Object.Destroy(owned.gameObject); EngineLoop.Run(1); }
    }

    [Fact]
    public void ImpactSensorReportsADashHitAndTheHostCountsDashesHitsAndImpacts()
    {
        State(GameManager.GameState.Lobby);
        PlayerData me = Game.Players[0], other = Game.Players[1];
        Vector3 home = other.controller.sphereRigidbody.position;
        try
        {
            // Every car's sphere body carries a WorkshopImpactSensor pointing back to its own
            // player.
            Assert.All(Game.Players, p => Assert.Same(p, p.controller.sphereRigidbody.GetComponent<WorkshopImpactSensor>().player));   // each car's body spawned with it
            var sensor = me.controller.sphereRigidbody.GetComponent<WorkshopImpactSensor>();
            State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
            // The cars need to run for 0.1 s so the host holds their frames, which the dash hit is
            // judged against.
            EngineLoop.RunSeconds(.1f);                                           // the host has the cars' frames
            // The other car is placed two units to the right of this one so the dash can count as
            // a hit on it.
            other.controller.sphereRigidbody.position = me.controller.sphereRigidbody.position + Vector3.right * 2;
            // Each dash adds one to the dasher's dash count.
            me.controller.PerformDash();
            Assert.Equal(1, P.Rules.Stats(0).dashes);
            // ContactPoint is a struct, so it is boxed before the reflection call. Setting the
            // property on an unboxed value would change only a copy.
            object boxed = new ContactPoint(); typeof(ContactPoint).GetProperty("normal").SetValue(boxed, Vector3.forward);
            // Builds a Collision through a non-public constructor with the other car's collider, a
            // relative velocity of (0, 0, −8) and one contact whose normal is forward.
            var hit = (Collision)Activator.CreateInstance(typeof(Collision), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null,
                new object[] { other.controller.sphereCollider, new Vector3(0, 0, -8), new[] { (ContactPoint)boxed } }, null);
            // Calls the sensor's collision handler directly. The hardest impact becomes 8, the
            // length of the relative velocity, and the hit is counted as a dash hit for player 0
            // and a received hit for player 1.
            HarmonyLib.AccessTools.Method(typeof(WorkshopImpactSensor), "OnCollisionEnter").Invoke(sensor, new object[] { hit });
            Assert.Equal(8, P.Rules.Stats(0).hardestImpact, 3);
            Assert.Equal(1, P.Rules.Stats(0).dashHits);
            Assert.Equal(1, P.Rules.Stats(1).hitsReceived);
        }
        finally
        {
            // Puts the other car back and clears the boost phase before the usual lobby reset.
            other.controller.sphereRigidbody.position = home; me.controller.boostPhase = 0; me.controller.AllowBoost(); Lobby();
        }
    }

    [Fact]
    public void ALeavingPlayerIsClearedFromTheModulesRules()
    {
        State(GameManager.GameState.Lobby);
        Game.Network.ConnectClient(44);
        var player = Game.AddPlayer(6, 44);
        // Finds the tank cards module and reads its private rules object, then that object's
        // "spentAmmo" dictionary, which is keyed by player index.
        var tank = CyvoLio.Expanded.ExpandedModules.Find("lanlevo.tankcards");
        var spent = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(Host.Private<object>(tank, "rules").GetType(), "spentAmmo").GetValue(Host.Private<object>(tank, "rules"));
        // Entries are seeded for the leaving player 6 and for player 0, who stays.
        spent[6] = 2; spent[0] = 1;
        try
        {
            // After the removal only index 6 is gone from the dictionary, so a leaving player's
            // data is cleared without touching others.
            Game.PlayerManager.RemovePlayer(44, 6);
            Assert.False(spent.Contains(6));
            Assert.True(spent.Contains(0));
        }
        finally { spent.Remove(0); Game.Network.DisconnectClient(44); UnityEngine.Object.Destroy(player.controller.gameObject); UnityEngine.Object.Destroy(player.gameObject); EngineLoop.Run(1); }
    }

    [Fact]
    public void AChaosGateWarpRaisesTheCoreTeleportSoTheWorkshopForgetsTheDriversLastFrame()
    {
        State(GameManager.GameState.Lobby);
        var driver = Game.Players[0]; var pose = driver.controller.sphereRigidbody.position;
        var chaos = (LanleVo.ChaosSystems.ChaosPlugin)CyvoLio.Expanded.ExpandedModules.Find("lanlevo.chaossystems");
        // Records the id passed to the core PlayerTeleported event so the test can see who was
        // reported as teleported.
        int told = -1; Action<int> listen = id => told = id;
        CyvoLio.ExtendedCore.CorePlugin.Instance.PlayerTeleported += listen;
        try
        {
            State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
            // After 0.1 s of racing the host has a frame for player 0.
            EngineLoop.RunSeconds(.1f);
            Assert.NotNull(P.World.Get(0));
            // A "gatewarp" chaos event raises PlayerTeleported with id 0, and the Workshop then
            // drops player 0's stored frame.
            chaos.World.Event(new LanleVo.ChaosSystems.ChaosPacket { kind = "gatewarp", player = 0, position = pose + Vector3.forward * 30, rotation = Quaternion.identity });
            Assert.Equal(0, told);
            Assert.Null(P.World.Get(0));
        }
        finally { CyvoLio.ExtendedCore.CorePlugin.Instance.PlayerTeleported -= listen; driver.controller.sphereRigidbody.position = pose; Lobby(); }
    }

    [Fact]
    public void HostRulesAreConfigEntriesThatTheLobbyRowsStepSaveSendAndReset()
    {
        State(GameManager.GameState.Lobby);
        // All 76 host rules are config entries in the "Host Rules" section.
        Assert.Equal(76, P.Settings.options.Count);
        Assert.All(P.Settings.options, o => Assert.Equal("Host Rules", o.config.Definition.Section));
        // Builds a minimal rules menu: a tab system with one "Rules" tab, a values page with one
        // "Lives" option row, and its row, previous and next buttons.
        var root = new GameObject("Rules menu", typeof(RectTransform));
        var menu = root.AddComponent<Menus.UI.Rules.GameRulesMenu>(); menu.canvas = root.AddComponent<Canvas>();
        var tabs = new GameObject("Tabs", typeof(RectTransform)).AddComponent<UI.TabsSystem.TabsManager>(); tabs.transform.SetParent(root.transform, false);
        var header = new GameObject("Rules tab", typeof(RectTransform), typeof(UnityEngine.UI.LayoutElement)); header.transform.SetParent(tabs.transform, false);
        var headerLabel = new GameObject("Label", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>(); headerLabel.transform.SetParent(header.transform, false);
        var page = new GameObject("Rules page", typeof(RectTransform)); page.transform.SetParent(root.transform, false);
        var values = page.AddComponent<Menus.UI.Rules.GameRulesValuesMenu>(); menu.rulesValues = values;
        tabs.tabs = new[] { new UI.TabsSystem.Tabs.Tab { headerName = "Rules", root = page, containerLayout = header.GetComponent<UnityEngine.UI.LayoutElement>(), headerLabel = headerLabel } };
        menu.rulesTabs = tabs;
        var lives = new GameObject("Lives", typeof(RectTransform)).AddComponent<Menus.UI.Rules.GameRulesOption>(); lives.transform.SetParent(page.transform, false);
        lives.nameLabel = lives.gameObject.AddComponent<TMPro.TextMeshProUGUI>(); lives.nameLabel.text = "Lives";
        lives.valueLabel = new GameObject("Value").AddComponent<TMPro.TextMeshProUGUI>(); lives.valueLabel.transform.SetParent(lives.transform, false);
        UI.CustomButton Button(string name) { var b = new GameObject(name, typeof(RectTransform)).AddComponent<UI.CustomButton>(); b.transform.SetParent(lives.transform, false); return b; }
        lives.customButton = Button("Row"); lives.previousButton = Button("Previous"); lives.nextButton = Button("Next");
        values.options = new[] { new Menus.UI.Rules.GameRulesValuesMenu.GameRulesOptionList { gameRulesOptionList = new[] { lives } } };
        var keyboard = UnityEngine.InputSystem.Keyboard.current ?? UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
        // StuntCap is the option the test steps. Its index in the options list is also its slot in
        // the values array sent to clients.
        var cap = Option("StuntCap"); int index = P.Settings.options.IndexOf(cap);
        // Client 45 completes the handshake so it receives the "state" packets sent when settings
        // change.
        Game.Network.ConnectClient(45); From(45, new WorkshopPacket { kind = "hello", hash = Hash });
        try
        {
            // BuildUI adds a second tab named "Mods", with a root named "LanleVo Mod Settings" and
            // one WorkshopLobbyOption row per option, 76 in all. The original page still lists
            // only the lives row.
            values.BuildUI(); EngineLoop.Run(2);
            Assert.Equal(2, tabs.tabs.Length);
            var mods = tabs.tabs[1].root;
            Assert.Equal("LanleVo Mod Settings", mods.name);
            Assert.Equal("Mods", tabs.tabs[1].headerLabel.text);
            Assert.Equal(new[] { lives }, values.options.SelectMany(l => l.gameRulesOptionList));
            var rows = mods.GetComponentsInChildren<WorkshopLobbyOption>(true);
            Assert.Equal(76, rows.Length);
            var row = rows.Single(r => r.index == index);
            tabs.Select(1); EngineLoop.Run(1);                                    // the player opens the Mods tab
            var browser = mods.GetComponent<WorkshopSettingsBrowser>();
            // The category banner shows the current section label between angle brackets. The
            // label carries its row count in parentheses, and only that many rows are shown.
            var banner = mods.GetComponentsInChildren<TMPro.TMP_Text>(true).Single(t => t.name == "Mods category (Q/E, LT/RT)");
            string first = banner.text;
            Assert.Contains("<    " + browser.SectionLabel + "    >", first);
            int shown = mods.GetComponentsInChildren<Menus.UI.Rules.GameRulesOption>().Length;
            Assert.Equal(int.Parse(browser.SectionLabel.Split('(', ')')[1]), shown);              // only the section's rows are shown
            Assert.True(shown < 139);
            // Presses E at most once per section, stopping as soon as the StuntCap row becomes
            // visible, so the loop cannot run forever.
            for (int i = 0; i < WorkshopSettingsSections.Names.Length && !row.gameObject.activeInHierarchy; i++) InputSystem_Press(keyboard.eKey);
            Assert.True(row.gameObject.activeInHierarchy);                        // E pages to the stunts' section
            Assert.NotEqual(first, banner.text);
            Assert.Contains("<    " + browser.SectionLabel + "    >", banner.text);

            var modMenu = mods.GetComponent<Menus.UI.Rules.GameRulesValuesMenu>();
            // Selecting the row in the Mods values menu fills the help panel with the row's name
            // in bold and a "Stunt" title.
            modMenu.SelectOption(0, Array.IndexOf(modMenu.options[0].gameRulesOptionList, row), false);
            var help = mods.GetComponent<WorkshopSettingsHelpPanel>();
            string details = Host.Private<TMPro.TMP_Text>(help, "titleText").text + "\n" + Host.Private<TMPro.TMP_Text>(help, "descriptionText").text;
            Assert.Contains("<b>" + row.nameLabel.text + "</b>", details);                        // the details follow the selection
            Assert.Contains("Stunt", Host.Private<TMPro.TMP_Text>(help, "titleText").text);
            // Pressing next raises StuntCap by one from its default. The new value is written to
            // the config entry and the config file, sent to client 45 in a state packet, and shown
            // in the row's value label.
            row.nextButton.Submit();
            Assert.Equal(cap.defaultValue + 1, cap.value);
            Assert.Equal(cap.value, cap.config.Value);
            Assert.Contains("StuntCap = " + cap.value, System.IO.File.ReadAllText(P.Config.ConfigFilePath));
            Assert.Equal(cap.value, SentTo(45).Last(p => p.kind == "state").values[index]);
            Assert.Equal(cap.value.ToString(), row.valueLabel.text);
            // ResetRules puts the option back to its default and sends that to client 45. The row
            // label catches up after one more frame.
            menu.ResetRules();
            Assert.Equal(cap.defaultValue, cap.value);
            Assert.Equal(cap.defaultValue, SentTo(45).Last(p => p.kind == "state").values[index]);
            EngineLoop.Run(1);
            Assert.Equal(cap.defaultValue.ToString(), row.valueLabel.text);                    // the row reads the default again
        }
        finally { cap.value = cap.config.Value = cap.defaultValue; Game.Network.DisconnectClient(45); UnityEngine.Object.Destroy(root); EngineLoop.Run(1); }
    }

    [Fact]
    public void RarityWeightsApplyToTheDraftRollOnlyAndAreRestoredAfter()
    {
        var keys = new[] { "Rarity1", "Rarity2", "Rarity3", "Rarity4", "Rarity5", "RarityUnique" };
        var saved = keys.Select(k => Option(k).value).ToArray();
        // Reads the game's static rarity weight table and keeps a copy, so the test can check
        // afterwards that the table itself was left unchanged.
        var table = (int[])HarmonyLib.AccessTools.Field(typeof(ObstacleDescription), "obstacleRarityWeightTable").GetValue(null);
        var native = table.ToArray();
        try
        {
            foreach (var k in keys) Option(k).value = 0;
            // With every weight at 0 except Rarity3 at 500, each of the three drawn cards has Rare
            // rarity.
            Option("Rarity3").value = 500;                                        // only Rare cards can be drawn
            var offers = Game.Obstacles.GetRandomObstaclesDescriptions(3);
            Assert.Equal(3, offers.Length);
            Assert.All(offers, d => Assert.Equal(ObstacleDescription.ObstacleRarity.Rare, d.rarity));
            Assert.Equal(native, table);
        }
        finally { for (int i = 0; i < keys.Length; i++) Option(keys[i]).value = saved[i]; }
    }

    [Fact]
    public void PadProgressRingFillsWhileACarHoldsStillOnThePitPad()
    {
        State(GameManager.GameState.Lobby);
        var driver = Game.Players[0];
        Game.Game.StartGame();
        // The pad spawns right under the driver, so the car sits still on it from the start of the
        // race.
        var pad = P.Cards[3].Spawn(driver, driver.controller.sphereRigidbody.position, Quaternion.identity, Vector3.one, true, 0);
        try
        {
            pad.state = Obstacle.ObstacleState.PLACED_BY_PLAYER;
            // The progress ring belongs to the pad's WorkshopObject; its private caption and bar
            // list are read by name.
            var ring = pad.GetComponent<WorkshopObject>().progress;
            var caption = Host.Private<TMPro.TMP_Text>(ring, "caption");
            State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
            EngineLoop.RunSeconds(1f);                                            // half of the 2 s hold
            Assert.StartsWith("HOLD STILL · ", caption.text);
            // Takes the percentage from a caption such as "HOLD STILL · 50%". After one of two
            // seconds it must lie between 30 and 70.
            int percent = int.Parse(caption.text.Split("· ")[1].TrimEnd('%'));
            Assert.InRange(percent, 30, 70);
            var bars = Host.Private<System.Collections.Generic.List<GameObject>>(ring, "bars");
            Assert.Equal(48, bars.Count);
            // The ring has 48 bars, and between 48 × 30 / 100 = 14 and 48 × 71 / 100 = 34 of them
            // are lit, in integer division.
            Assert.InRange(bars.Count(b => b.activeSelf), 48 * 30 / 100, 48 * 71 / 100);
            // After 1.2 more seconds the hold is done: the caption reads "COMPLETE" and all 48
            // bars are lit. RoundOver then clears the caption.
            EngineLoop.RunSeconds(1.2f);
            Assert.Equal("COMPLETE", caption.text);
            Assert.All(bars, b => Assert.True(b.activeSelf));
            State(GameManager.GameState.RoundOver);
            Assert.Equal("", caption.text);
        }
        finally { Lobby(); UnityEngine.Object.Destroy(pad.gameObject); EngineLoop.Run(1); }
    }

    [Fact]
    public void VertigoRollsThePlayersCameraWhileRenderingAndRestoresItAfter()
    {
        State(GameManager.GameState.Lobby);
        // Uses the first player camera and saves its world-to-camera matrix as the baseline.
        var view = CameraUtils.CameraManager.instance.playerCamera1;
        var natural = view.worldToCameraMatrix;
        try
        {
            Camera.onPreRender(view);
            Assert.Equal(natural, view.worldToCameraMatrix);                      // no vertigo queued
            // Queueing modifier 15 turns vertigo on once the race starts.
            P.Rules.QueueModifier(15);
            State(GameManager.GameState.Starting); State(GameManager.GameState.Racing);
            Assert.True(P.Rules.vertigo);
            Camera.onPreRender(view);
            // The expected view is a roll by the rolled vertigo angle around Z, applied in front
            // of the natural matrix. The 16 elements are compared to four decimal places.
            var rolled = Matrix4x4.Rotate(Quaternion.Euler(0, 0, P.Rules.vertigoAngle)) * natural;
            for (int i = 0; i < 16; i++) Assert.Equal(rolled[i], view.worldToCameraMatrix[i], 4);
            Camera.onPreRender(view);                                             // twice in a frame does not stack
            for (int i = 0; i < 16; i++) Assert.Equal(rolled[i], view.worldToCameraMatrix[i], 4);
            // Post-render returns the matrix exactly to its natural value, and RoundOver turns
            // vertigo off.
            Camera.onPostRender(view);
            Assert.Equal(natural, view.worldToCameraMatrix);
            State(GameManager.GameState.RoundOver);
            Assert.False(P.Rules.vertigo);
        }
        finally { Lobby(); }
    }

    [Fact]
    public void CargoRecordsMoveOnlyAlongTheirStatesAndTimes()
    {
        // A depot cargo record with destination 9. The calls below pass a time, and some a player
        // or force as well.
        var cargo = new CargoRecord { id = 1, destination = 9, state = CargoState.Depot };
        // A negative player or a NaN time fails, while player 0 at time 10 claims it.
        Assert.False(cargo.Claim(-1, 10));
        Assert.False(cargo.Claim(0, double.NaN));
        Assert.True(cargo.Claim(0, 10));
        Assert.False(cargo.Claim(1, 12));                                         // already carried
        Assert.False(cargo.Deliver(0, 9, 10.5));                                  // inside the pickup second
        Assert.False(cargo.Impact(20, 10.5, 4, 10, 3));
        Assert.False(cargo.Impact(3, 11, 4, 10, 3));                              // below the drop threshold
        // A force of 5 meets the threshold of 4 and drops the cargo: the owner becomes -1. The
        // drop at time 11 with a last argument of 3 blocks claims until 14.
        Assert.True(cargo.Impact(5, 11, 4, 10, 3));
        Assert.Equal((CargoState.Dropped, -1), (cargo.state, cargo.owner));
        Assert.False(cargo.Claim(1, 13));                                         // locked out until 14
        Assert.True(cargo.Claim(1, 14));
        Assert.True(cargo.Impact(8, 15.2, 4, 10, 3));
        Assert.Equal(CargoState.Dropped, cargo.state);                            // 8 only drops sturdy cargo
        var fragile = new CargoRecord { fragile = true, state = CargoState.Carried };
        Assert.True(fragile.Impact(7, 20, 4, 10, 3));                             // 70% of 10 destroys fragile cargo
        Assert.Equal(CargoState.Destroyed, fragile.state);
        // Delivery needs both the owner (2) and the destination (9), and a destination of 0 never
        // delivers.
        var carried = new CargoRecord { destination = 9, state = CargoState.Carried, owner = 2 };
        Assert.False(carried.Deliver(3, 9, 50));
        Assert.False(carried.Deliver(2, 8, 50));
        Assert.True(carried.Deliver(2, 9, 50));
        Assert.False(new CargoRecord { destination = 0, state = CargoState.Carried, owner = 2 }.Deliver(2, 0, 50));
        // A depot record cannot be dropped.
        Assert.False(new CargoRecord { state = CargoState.Depot }.Drop(1, 3));
    }

    [Fact]
    public void WorkshopRulesPromoteQueuedModifiersCapBonusesAndLimitUses()
    {
        // Fresh rules with no round begun.
        var rules = new WorkshopRules();
        Assert.False(rules.Ready(0, "pad", 1, 2));                               // no round yet
        // Modifiers 16, 15 and 19 are queued before the round and only take effect at Begin. After
        // Begin(4), player 3 may fly, player 0 may not, and rocketAll lets player 7 use a rocket.
        rules.QueueModifier(16, 3); rules.QueueModifier(16); rules.QueueModifier(15); rules.QueueModifier(19);
        Assert.False(rules.CanFly(3));
        rules.Begin(4);
        Assert.True(rules.active && rules.vertigo && rules.rocketAll && rules.CanFly(3) && rules.CanRocket(7));
        Assert.False(rules.CanFly(0));
        // The first Begin sets epoch 1 and round 4.
        Assert.Equal((1, 4), (rules.epoch, rules.round));
        // Ready uses a cooldown per player and key: player 0 at 10 is ready, at 11 it is within
        // the 2 s, and at 12 it is ready again. Player 1 has its own timer, and a NaN time is
        // refused.
        Assert.True(rules.Ready(0, "pad", 10, 2));
        Assert.False(rules.Ready(0, "pad", 11, 2));
        Assert.True(rules.Ready(1, "pad", 11, 2));
        Assert.False(rules.Ready(0, "pad", double.NaN, 2));
        Assert.True(rules.Ready(0, "pad", 12, 2));
        // The third argument caps the total delivery bonus. Player 1 with cap 3 gets 3 of 5, then
        // 0, while both deliveries are still counted.
        Assert.Equal(5, rules.DeliveryBonus(0, 5, 0));                            // cap 0: no limit
        Assert.Equal(3, rules.DeliveryBonus(1, 5, 3));
        Assert.Equal(0, rules.DeliveryBonus(1, 5, 3));
        Assert.Equal(2, rules.Stats(1).deliveries);
        // Only clean stunts long enough in the air count, and each route counts once. The second
        // stunt is over the cap of 1, so it adds no points but still raises the count and the
        // longest jump.
        Assert.False(rules.AddStunt(0, "a", .7, 20, true, 5));                   // too short in the air
        Assert.False(rules.AddStunt(0, "a", 2, 20, false, 5));                   // not clean
        Assert.True(rules.AddStunt(0, "a", 2, 20, true, 1));
        Assert.False(rules.AddStunt(0, "a", 2, 20, true, 5));                    // the same route again
        Assert.False(rules.AddStunt(0, "b", 2, 30, true, 1));                    // over the cap, still counted
        Assert.Equal((2, 1, 30.0), (rules.Stats(0).stunts, rules.Stats(0).stuntPoints, rules.Stats(0).longestJump));
        // Player 0's pending bonus is 6: the 5 from the uncapped delivery plus 1 stunt point.
        Assert.Equal(6, rules.PendingBonus(0));
        // CommitScore succeeds once per round.
        Assert.True(rules.CommitScore());
        Assert.False(rules.CommitScore());
        // End turns off active and the modifiers but keeps the results. The next Begin clears the
        // bonus and leaves no modifiers from the previous race.
        rules.End();
        Assert.False(rules.active || rules.vertigo || rules.CanFly(3) || rules.CanRocket(7));
        Assert.Equal(6, rules.PendingBonus(0));                                   // results stay readable
        rules.Begin(5);
        Assert.False(rules.vertigo || rules.rocketAll);                           // modifiers last one race
        Assert.Equal(0, rules.PendingBonus(0));
    }

    [Fact]
    public void HistoryPartsAreReassembledOnlyWhenCompleteAndNewer()
    {
        // Two full chunks plus "end" split into three parts.
        string report = new string('x', WorkshopHistoryTransfer.ChunkSize * 2) + "end";
        var parts = WorkshopHistoryTransfer.Split(report);
        Assert.Equal(3, parts.Length);
        var transfer = new WorkshopHistoryTransfer();
        // An index of 3 is out of range for 3 parts, and a piece one character longer than
        // ChunkSize is refused.
        Assert.False(transfer.Accept(2, 3, 3, parts[0], out _));                  // index out of range
        Assert.False(transfer.Accept(2, 0, 3, new string('y', WorkshopHistoryTransfer.ChunkSize + 1), out _));
        Assert.False(transfer.Accept(2, 2, 3, parts[2], out _));
        Assert.False(transfer.Accept(2, 2, 3, parts[2], out _));                  // duplicate part
        // Once revision 2 is in progress, a part of revision 1 is ignored.
        Assert.False(transfer.Accept(1, 0, 3, parts[0], out _));                  // an older revision
        Assert.False(transfer.Accept(2, 0, 3, parts[0], out _));
        // The third distinct part of revision 2 completes the set, and the parts are joined in
        // index order.
        Assert.True(transfer.Accept(2, 1, 3, parts[1], out var whole));
        Assert.Equal(report, whole);
        // Revision 2 cannot be applied again, but the single-part revision 3 is accepted at once.
        Assert.False(transfer.Accept(2, 0, 1, "again", out _));                   // already applied
        Assert.True(transfer.Accept(3, 0, 1, "next", out whole));
        Assert.Equal("next", whole);
    }

    [Fact]
    public void SettingsApplyClampsAndIgnoresWrongLengthsAndStepsFollowTheKey()
    {
        // Saves the current values so finally can put them back with Apply.
        var values = P.Settings.Values();
        try
        {
            var sent = values.ToArray();
            int burn = P.Settings.options.FindIndex(o => o.key == "RocketBurn");
            // RocketBurn is clamped into its range: 30 becomes 25 and 1 becomes 4.
            sent[burn] = 30;
            P.Settings.Apply(sent);
            Assert.Equal(25, P.Settings["RocketBurn"]);
            sent[burn] = 1;
            P.Settings.Apply(sent);
            Assert.Equal(4, P.Settings["RocketBurn"]);
            // An array of the wrong length or null is ignored, and RocketBurn stays 4.
            P.Settings.Apply(sent.Take(10).ToArray());
            P.Settings.Apply(null);
            Assert.Equal(4, P.Settings["RocketBurn"]);
            // The step size depends on the key. NukeRadius moves by 10 (50 to 40), FlightFlapPower
            // reaches 100 from 90, StuntCap moves by 1, and StuntCap stays at its minimum of 0.
            Assert.Equal(40, WorkshopSettingSteps.Change("NukeRadius", 50, -1, 10, 100));
            Assert.Equal(100, WorkshopSettingSteps.Change("FlightFlapPower", 90, 1, 0, 100));
            Assert.Equal(3, WorkshopSettingSteps.Change("StuntCap", 2, 1, 0, 20));
            Assert.Equal(0, WorkshopSettingSteps.Change("StuntCap", 0, -1, 0, 20));
        }
        finally { P.Settings.Apply(values); }
    }

    [Fact]
    public void PadCycleNeedsAnUnbrokenStillHoldThenCoolsDown()
    {
        // The arguments are time, on the pad, holding still, hold seconds and cooldown seconds.
        var pad = new WorkshopPadCycle();
        // A NaN time does nothing, and the first valid call at 10 starts the hold.
        Assert.False(pad.Advance(double.NaN, true, true, 2, 3));
        Assert.False(pad.Advance(10, true, true, 2, 3));
        // At 11, one of two seconds gives progress 0.5.
        Assert.False(pad.Advance(11, true, true, 2, 3));
        Assert.Equal((1, .5), (pad.Stage, pad.Progress));
        Assert.False(pad.Advance(11.5, true, false, 2, 3));                       // moving breaks the hold
        Assert.Equal((4, 0.0), (pad.Stage, pad.Progress));
        // The hold restarts at 12 and completes at 14 (12 + 2); the cooldown of 3 then lasts until
        // 17.
        Assert.False(pad.Advance(12, true, true, 2, 3));
        Assert.True(pad.Advance(14, true, true, 2, 3));
        Assert.Equal(3, pad.Stage);
        Assert.False(pad.Advance(15, true, true, 2, 3));                          // cooling down
        Assert.Equal(2, pad.Stage);
        // At 17.5 the cooldown is over and a new hold begins.
        Assert.False(pad.Advance(17.5, true, true, 2, 3));                        // cooled: a new hold starts
        Assert.Equal(1, pad.Stage);
        Assert.False(pad.Advance(5, true, true, 2, 3));                           // a clock that went back clears the timing
        Assert.Equal((1, 0.0), (pad.Stage, pad.Progress));
        // With zero hold and zero cooldown the pad fires when the car arrives and again only after
        // it has left and come back.
        var instant = new WorkshopPadCycle();
        Assert.True(instant.Advance(1, true, false, 0, 0));
        Assert.False(instant.Advance(2, true, false, 0, 0));                      // once per entry
        Assert.False(instant.Advance(3, false, false, 0, 0));
        Assert.True(instant.Advance(4, true, false, 0, 0));
    }
}
