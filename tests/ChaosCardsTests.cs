/*
 * Exercises the chaos card plugin against one shared hosted game, driving it through lobby, card
 * selection, placement, racing, round over and match over with the Draft, NextRound and EndMatch
 * helpers and pumping EngineLoop frames after each step. Plugin state that is not public is read
 * and written through reflection (Host.Private and Set). Because the host, plugin, tiles and
 * config entries are shared by all tests, the tests that change them undo it with EndMatch,
 * ResetTrack or finally blocks. The pure helper types (clock, shuffle, weights, patches, policies)
 * are tested directly without the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Game;
using LanleVo.ChaosCards;
using Menus.UI.Rules;
using Obstacles;
using Player;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.InputSystem;
using World;
using Xunit;

namespace Tests;

public class ChaosCardsTests
{
    public ChaosCardsTests()
    {
        // Evaluates Host.Game for its side effect only, so the shared host exists before the
        // constructor touches its players.
        _ = Host.Game;
        // The host's cars carry CarEffects (GameHost.AddPlayer); a test that swapped in its own may have left the field empty.
        foreach (var p in Game.Players) if (p && p.controller && !p.controller.effects) p.controller.effects = p.controller.GetComponent<Effects.CarEffects>();
    }
    /// <summary>
    /// Message channel name under which Host.Receive injects client packets and Host.Sent reads the
    /// host's replies for one client id.
    /// </summary>
    const string Channel = "lanlevo.chaoscards.v2";
    static GameHost Game => Host.Game;
    static ChaosPlugin Chaos => ChaosPlugin.Instance;
    static GameManager.GameState State => Game.Game.networkVariables.state.Value;
    /// <summary>
    /// Card kinds 0 to 4 map through ChaosPlugin.Ids to the engines, stats, gravity, surfaces and
    /// all-surfaces cards, in the order the first test checks their names; Single throws when the
    /// id is missing or registered twice.
    /// </summary>
    static ObstacleDescription Card(int kind) => Game.Obstacles.allowedObstacleDescriptions.Single(d => d && d.id.ToString() == ChaosPlugin.Ids[kind]);
    /// <summary>
    /// Current handling profiles keyed by player index, read straight from the plugin's private
    /// field.
    /// </summary>
    static Dictionary<int, Profile> Profiles => Host.Private<Dictionary<int, Profile>>(Chaos, "profiles");
    /// <summary>
    /// Reads the private surfaces array of the SurfaceManager singleton; ResetTrack writes entries
    /// 0 and 3 of it back onto the tiles.
    /// </summary>
    static Surface[] Surfaces => (Surface[])typeof(SurfaceManager).GetField("surfaces", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(SurfaceManager.instance);
    /// <summary>
    /// ToArray takes a snapshot of the tile surface names in tile order, so later shuffles cannot
    /// change an array a test already holds.
    /// </summary>
    static string[] TileSurfaces => Game.Tiles.Select(t => t.SurfaceInfo.surface.name).ToArray();
    static void Set(string field, object value) => typeof(ChaosPlugin).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Chaos, value);

    /// <summary>Starts a match; player i takes the chaos card kinds[i] from draft slot i, then placement begins.</summary>
    static void Draft(params int[] kinds)
    {
        // Forcing Lobby first gives StartGame a known starting state; three frames let the match
        // reach SelectObstacle.
        Game.State(GameManager.GameState.Lobby);
        Game.Game.StartGame(); EngineLoop.Run(3);
        Assert.Equal(GameManager.GameState.SelectObstacle, State);
        for (int i = 0; i < kinds.Length; i++)
        {
            // Slot i of the draft is pointed at the card's index in the allowed list and player i
            // picks slot i; for example Draft(0, 1) gives player 0 the engines card and player 1
            // the stats card.
            Game.Game.networkVariables.obstaclesToSelectIndices[i] = Array.IndexOf(Game.Obstacles.allowedObstacleDescriptions, Card(kinds[i]));
            Game.Players[i].selectedObstacleIndex.Value = i; Game.Players[i].selectedObstacle.Value = true;
        }
        // The first engines test expects every player to count as placed at this point, since
        // these cards need no object on the track.
        Game.State(GameManager.GameState.PlaceObstacles);
    }
    /// <summary>The round ends (RoundOver), then the match is cleaned up back to the lobby with nothing selected.</summary>
    static void EndMatch()
    {
        // A test that already ended its round is not sent a second round end before the match is
        // closed.
        if (State != GameManager.GameState.RoundOver) { Game.Game.EndRoundClientRpc(); EngineLoop.Run(3); }
        Game.State(GameManager.GameState.MatchOver);
        // CleanUpGame, then ResetPlayers, then three frames, so the plugin's match-end restore has
        // run before the test checks stats or tiles.
        Game.Game.CleanUpGame(); Game.Game.ResetPlayers(); EngineLoop.Run(3);
    }
    /// <summary>
    /// Runs one full race and ends it; the between-rounds surface shuffle and the chaos notice are
    /// expected right after this.
    /// </summary>
    static void NextRound() { Game.State(GameManager.GameState.Starting); Game.State(GameManager.GameState.Racing); Game.Game.EndRoundClientRpc(); EngineLoop.Run(3); }
    static float[] Stats(PlayerData p) => new[] { p.controller.speed, p.controller.reverseSpeed, p.controller.maxSpeed, p.controller.rotationSpeed };
    static float[] Expected(Profile p) => new[] { 30f * p.acceleration, 15f * p.reverse, 40f * p.topSpeed, 120f * p.steering };
    /// <summary>Places the card's terrain obstacle at the point, as the placement phase ends.</summary>
    static Obstacle PlaceTerrain(ObstacleDescription card, Vector3 point)
    {
        // Spawns the card's obstacle for player 0 at the point with no rotation and unit scale,
        // then PlaceObstacle records it as that player's placement.
        var obstacle = card.Spawn(Game.Players[0], point, Quaternion.identity, Vector3.one, true, 0);
        Game.Players[0].PlaceObstacle(obstacle, true, false);
        return obstacle;
    }
    /// <summary>
    /// Writes Surfaces[0] into tiles 0 and 1 and Surfaces[3] into tiles 2 to 5; the terrain test
    /// calls it because EndMatch leaves the ordinary Ice card's tiles in place.
    /// </summary>
    static void ResetTrack() { for (int i = 0; i < 6; i++) Game.Tiles[i].SurfaceInfo.surface = Surfaces[i < 2 ? 0 : 3]; }

    [Fact]
    public void FiveCardsFollowTheNativeCardsWithTextIconsAndRarity()
    {
        var all = Game.Obstacles.allowedObstacleDescriptions;
        var cards = Enumerable.Range(0, 5).Select(Card).ToArray();
        int first = Array.IndexOf(all, cards[0]);
        // The five chaos cards must sit directly after at least six native cards in the allowed
        // list, in kind order.
        Assert.True(first >= 6);
        Assert.Equal(Enumerable.Range(first, 5), cards.Select(c => Array.IndexOf(all, c)));
        Assert.Equal(new[] { "CHAOS ENGINES", "CHAOS STATS", "CHAOS GRAVITY", "CHAOS SURFACES", "ALL CHAOS SURFACES" }, cards.Select(c => c.displayName.GetLocalizedString()));
        Assert.StartsWith("Choose a track section", TextProcessor.Process(cards[3].description));
        Assert.All(cards, c => Assert.Equal(128, c.thumbnail.width));
        // Only the fifth card, the all-surfaces one, is rare.
        Assert.Equal(new[] { false, false, false, false, true }, cards.Select(c => c.rarity == ObstacleDescription.ObstacleRarity.Rare));
        Assert.NotNull(cards[3].prefab.GetComponent<ObstacleSurfaceSwap>());
    }

    [Fact]
    public void ChaosEnginesRerollEachPlayersHandlingEveryTenSecondsForOneRace()
    {
        Draft(0, 0);
        Assert.All(Game.Players, p => Assert.True(p.placedObstacle.Value));
        // Both players hold the engines card; profiles are rolled and applied as the race starts.
        Game.State(GameManager.GameState.Racing);
        var first = Profiles[0];
        Assert.Equal(Expected(first), Stats(Game.Players[0]));
        Assert.Equal(Expected(Profiles[1]), Stats(Game.Players[1]));
        // One frame that advances ten seconds crosses the reroll interval, so player 0 gets a new
        // profile object and new stats.
        EngineLoop.Run(1, 10f);
        Assert.NotSame(first, Profiles[0]);
        Assert.Equal(Expected(Profiles[0]), Stats(Game.Players[0]));
        Game.Game.EndRoundClientRpc(); EngineLoop.Run(3);
        // Ending the round puts base handling back, and the next race keeps it, because the
        // engines card lasts one race.
        Assert.Equal(new[] { 30f, 15f, 40f, 120f }, Stats(Game.Players[0]));
        NextRound();
        Assert.Equal(new[] { 30f, 15f, 40f, 120f }, Stats(Game.Players[0]));
        EndMatch();
    }

    [Fact]
    public void ChaosStatsHandsEachPlayerTheOthersHandlingForTheRestOfTheMatch()
    {
        Draft(0, 1);
        // Seeding the plugin's private random with 7 and rolling a second Random(7) for players 0
        // then 1 predicts the profiles the plugin rolls, as long as it draws in that same order
        // with nothing before.
        Set("random", new System.Random(7));
        var expected = new System.Random(7);
        Profile rolled0 = Profile.Roll(0, expected), rolled1 = Profile.Roll(1, expected);
        Game.State(GameManager.GameState.Racing);
        Assert.Equal(1, Profiles[0].sourcePlayer);
        // Player 0 drives player 1's rolled handling and the reverse; Close absorbs float rounding
        // in the scaled stats.
        Assert.Equal(Expected(rolled1), Stats(Game.Players[0]), new Close());
        Assert.Equal(Expected(rolled0), Stats(Game.Players[1]), new Close());
        Game.Game.EndRoundClientRpc(); EngineLoop.Run(3);
        // A second race in the same match keeps the swap active, so the stats card lasts until the
        // match ends.
        Game.State(GameManager.GameState.Starting); Game.State(GameManager.GameState.Racing);
        Assert.True(Host.Private<bool>(Chaos, "activeSwap"));
        Assert.Equal(0, Profiles[1].sourcePlayer);
        EndMatch();
        // EndMatch clears the match rules, so the swap is not carried into the next match.
        Assert.False(Host.Private<ChaosMatchRules>(Chaos, "matchRules").StatSwapSelected);
    }

    [Fact]
    public void ChaosGravityScalesGravityExceptAtAnImmuneCar()
    {
        // Immunity is queued for player 0 before the draft so that car is exempt from the gravity
        // change.
        LanleVo.ChaosSystems.ChaosPlugin.Instance.Rules.QueueImmunity(0);
        Draft(2, 2);
        Game.State(GameManager.GameState.Racing);
        float factor = Chaos.GravityFactor;
        Assert.NotEqual(1f, factor);
        Assert.Equal(Physics.gravity * factor, GravityShapesManager.GetGravityAtPoint(new Vector3(50, 0, 50)));
        Assert.Equal(Physics.gravity * factor, GravityShapesManager.GetGravityAtPoint(Game.Players[1].controller.sphereRigidbody.position, out _));
        // A point half a unit from the immune car gets plain gravity, while open track and the
        // other car get the scaled value.
        Assert.Equal(Physics.gravity, GravityShapesManager.GetGravityAtPoint(Game.Players[0].controller.sphereRigidbody.position + new Vector3(.5f, 0, 0)));
        EngineLoop.Run(1, 10f);
        Assert.NotEqual(factor, Chaos.GravityFactor);
        EndMatch();
        // After the match ends, gravity anywhere is plain again.
        Assert.Equal(Physics.gravity, GravityShapesManager.GetGravityAtPoint(new Vector3(50, 0, 50)));
    }

    [Fact]
    public void ChaosSurfacesCapturesThePlacedSectionAndReshufflesItBetweenRounds()
    {
        Draft(3, 3);
        // Placing the surfaces card on tile 3 captures its section without changing any tile
        // during placement.
        var obstacle = Game.Place(Game.Players[0], Game.Tiles[3].transform.position);
        Assert.Equal(new[] { "Tarmac", "Tarmac", "Grass", "Grass", "Grass", "Grass" }, TileSurfaces);
        NextRound();
        var feedback = LanleVo.ChaosSystems.ChaosPlugin.Instance.GetComponent<LanleVo.ChaosSystems.ChaosFeedback>();
        Assert.True(Host.Private<GameObject>(feedback, "panel").activeSelf);
        Assert.Equal("CHAOS UPDATE", Host.Private<TMP_Text>(feedback, "title").text);
        var shuffled = TileSurfaces;
        Assert.Equal(new[] { "Tarmac", "Tarmac" }, shuffled.Take(2));
        // On this track the captured section is tiles 2 to 4: the shuffle gives them non-grass
        // surfaces, leaves tile 5 as grass and never touches the tarmac tiles.
        Assert.All(shuffled.Skip(2).Take(3), s => Assert.NotEqual("Grass", s));
        Assert.Equal("Grass", shuffled[5]);
        EndMatch();
        Assert.Equal(new[] { "Tarmac", "Tarmac", "Grass", "Grass", "Grass", "Grass" }, TileSurfaces);
        // Unity destroys objects at the end of a frame, so one frame is run to remove the placed
        // card before the next test.
        UnityEngine.Object.Destroy(obstacle.gameObject); EngineLoop.Run(1);
    }

    [Fact]
    public void AllChaosSurfacesReshufflesEveryNonTarmacTileAsOnePatch()
    {
        Draft(4, 4);
        NextRound();
        var shuffled = TileSurfaces;
        Assert.Equal(new[] { "Tarmac", "Tarmac" }, shuffled.Take(2));
        // Every non-tarmac tile is reshuffled as one patch, so tiles 2 to 5 share a single surface
        // that is not grass.
        Assert.Single(shuffled.Skip(2).Distinct());
        Assert.NotEqual("Grass", shuffled[2]);
        EndMatch();
        Assert.Equal(new[] { "Tarmac", "Tarmac", "Grass", "Grass", "Grass", "Grass" }, TileSurfaces);
    }

    [Fact]
    public void OrdinaryTerrainCardStopsChaosOnItsSectionUnlessPermanent()
    {
        Draft(3, 3);
        var chaos = PlaceTerrain(Card(3), Game.Tiles[3].transform.position);
        // Ordinary card at index 4 of the allowed list, placed two units past tile 4's centre,
        // turns tiles 4 and 5 to Ice.
        var ice = PlaceTerrain(Game.Obstacles.allowedObstacleDescriptions[4], Game.Tiles[4].transform.position + new Vector3(0, 0, 2));
        Assert.Equal(new[] { "Grass", "Grass", "Ice", "Ice" }, TileSurfaces.Skip(2));
        NextRound();
        Assert.NotEqual("Grass", TileSurfaces[3]);
        // Tile 3 is reshuffled but tile 4 keeps its Ice, because an ordinary terrain card holds
        // its section against chaos.
        Assert.Equal("Ice", TileSurfaces[4]);
        // With permanent chaos on, the next shuffle overrides the ordinary card's tiles too.
        Chaos.SetPermanentChaos(true);
        NextRound();
        Assert.NotEqual("Ice", TileSurfaces[4]);
        Chaos.SetPermanentChaos(false);
        EndMatch();
        // The match-end restore leaves the Ice that the ordinary card laid, so ResetTrack puts the
        // baseline back by hand.
        Assert.Equal("Ice", TileSurfaces[4]);
        ResetTrack();
        UnityEngine.Object.Destroy(chaos.gameObject); UnityEngine.Object.Destroy(ice.gameObject); EngineLoop.Run(1);
    }

    [Fact]
    public void LobbyRowsChangeSyncAndResetWithTheRules()
    {
        // Builds a minimal rules menu by hand: a canvas, a scroll rect whose content is the page,
        // and rows with name and value labels and three buttons each.
        var root = new GameObject("Rules menu");
        var menu = root.AddComponent<GameRulesMenu>(); menu.canvas = root.AddComponent<Canvas>();
        var page = new GameObject("Rules page", typeof(RectTransform)); page.transform.SetParent(root.transform, false);
        var values = page.AddComponent<GameRulesValuesMenu>();
        var scroll = root.AddComponent<UnityEngine.UI.ScrollRect>(); scroll.content = (RectTransform)page.transform;
        GameRulesOption Row(Type type, string name)
        {
            var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(page.transform, false);
            var row = (GameRulesOption)go.AddComponent(type); row.scrollRect = scroll;
            row.nameLabel = go.AddComponent<TextMeshProUGUI>(); row.nameLabel.text = name;
            row.valueLabel = new GameObject("Value").AddComponent<TextMeshProUGUI>(); row.valueLabel.transform.SetParent(go.transform, false);
            row.customButton = go.AddComponent<CustomButton>(); row.previousButton = go.AddComponent<CustomButton>(); row.nextButton = go.AddComponent<CustomButton>();
            return row;
        }
        var lives = Row(typeof(GameRulesOption), "Lives");
        // The tank row is given the same display name as Lives; after BuildUI the test expects
        // that name cleared.
        var tank = Row(typeof(LanleVo.TankCards.TankLobbyOption), "Tank cannon cooldown");
        tank.optionDisplayName = new UnityEngine.Localization.LocalizedString("Rules", "Lives");
        values.options = new[] { new GameRulesValuesMenu.GameRulesOptionList { gameRulesOptionList = new[] { lives, tank } } };
        Game.Network.ConnectClient(31);
        // Client 31 completes the handshake with the host's own catalog so the plugin sends it
        // state packets on every rule change.
        Host.Receive(Channel, 31, "{\"kind\":\"hello\",\"catalog\":\"" + Host.Private<string>(Chaos, "catalog") + "\"}");
        try
        {
            // Two frames after BuildUI let the plugin add its rows to the page.
            values.BuildUI(); EngineLoop.Run(2);
            var rows = root.GetComponentsInChildren<GameRulesOption>(true);
            var toggle = rows.OfType<ChaosLobbyOption>().Single();
            var sizes = rows.OfType<ChaosPatchLobbyOption>().ToArray();
            Assert.Equal(2, sizes.Length);
            var max = sizes.Single(r => Host.Private<bool>(r, "maximum"));
            var min = sizes.Single(r => !Host.Private<bool>(r, "maximum"));
            Assert.Null(tank.optionDisplayName);
            var chaosRows = new GameRulesOption[] { max, min, toggle };
            // Sorted by sibling index, the chaos rows come as maximum patch size, minimum patch
            // size, then the permanent toggle, each at its own position.
            Assert.Equal(chaosRows, rows.Where(r => r is ChaosLobbyOption || r is ChaosPatchLobbyOption).OrderBy(r => r.transform.GetSiblingIndex()));
            Assert.Equal(3, chaosRows.Select(r => ((RectTransform)r.transform).anchoredPosition).Distinct().Count());
            Assert.Equal("Chaos: permanent surface randomisation", toggle.nameLabel.text);
            // From the defaults off, 8 and 12, these presses give on, a maximum of 13 and a
            // minimum of 7, which the last packet to client 31 must carry.
            toggle.nextButton.Submit(); max.nextButton.Submit(); min.previousButton.Submit();
            Assert.Equal("On", toggle.valueLabel.text);
            Assert.Equal("13 tiles", max.valueLabel.text);
            var state = JsonUtility.FromJson<ChaosPacket>(Host.Sent(Channel, 31).Last());
            Assert.Equal((true, 7, 13), (state.permanentSurfaces, state.patchMin, state.patchMax));
            // Resetting the rules sends another packet with the defaults back: off, 8 and 12.
            menu.ResetRules();
            state = JsonUtility.FromJson<ChaosPacket>(Host.Sent(Channel, 31).Last());
            Assert.Equal((false, 8, 12), (state.permanentSurfaces, state.patchMin, state.patchMax));
        }
        finally
        {
            Game.Network.DisconnectClient(31);
            UnityEngine.Object.Destroy(root); EngineLoop.Run(1);
        }
    }

    [Fact]
    public void F8CyclesTheForcedDraftAndF9TheInfoPanel()
    {
        var keyboard = Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
        // Each key is held for one frame and released for one frame, so the plugin sees one press
        // per call.
        void Press(bool f8) { InputSystem.SetPressed(f8 ? keyboard.f8Key : keyboard.f9Key, true); EngineLoop.Run(1); InputSystem.SetPressed(f8 ? keyboard.f8Key : keyboard.f9Key, false); EngineLoop.Run(1); }
        try
        {
            // Two F8 presses from Off select the forced swap draft, so slot 0 of the generated
            // draft must be the stats card.
            Press(true); Press(true);
            Game.Game.GenerateObstaclesToSelect();
            Assert.Equal(Array.IndexOf(Game.Obstacles.allowedObstacleDescriptions, Card(1)), Game.Game.networkVariables.obstaclesToSelectIndices[0]);
            Press(false);
            // Both the forced draft and the info panel flag are written to the plugin's BepInEx
            // config file, along with the default surface settings.
            var file = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "lanlevo.chaoscards.cfg"));
            Assert.Contains("ForceDraft = Swap", file);
            Assert.Contains("ShowInfoPanel = true", file);
            foreach (var key in new[] { "TarmacAssetName", "ShuffleTiming = BetweenRounds", "PermanentRandomisation = false", "PatchMinimumTiles = 8", "PatchMaximumTiles = 12" }) Assert.Contains(key, file);
        }
        finally
        {
            // The five extra F8 presses, after the two earlier ones, bring the forced draft back
            // to Off, and a second F9 turns the panel off again.
            for (int i = 0; i < 5; i++) Press(true);
            Press(false);
        }
        Assert.Equal("Off", Host.Private<BepInEx.Configuration.ConfigEntry<string>>(Chaos, "forced").Value);
    }

    [Fact]
    public void InfoBoxAndChaosUpdateNoticeShowTheShuffle()
    {
        var hud = Host.Private<BepInEx.Configuration.ConfigEntry<bool>>(Chaos, "showHud");
        hud.Value = true;
        try
        {
            Draft(2, 2);
            // Clears the recorded GUI text so the last drawn entry comes from the race start.
            GUI.Drawn.Clear();
            Game.State(GameManager.GameState.Racing);
            // Formats the factor to two places, so a factor of 1.4 appears as "×1.40" in both the
            // notice and the info box.
            string factor = Chaos.GravityFactor.ToString("0.00");
            var feedback = LanleVo.ChaosSystems.ChaosPlugin.Instance.GetComponent<LanleVo.ChaosSystems.ChaosFeedback>();
            Assert.True(Host.Private<GameObject>(feedback, "panel").activeSelf);
            Assert.Equal("CHAOS UPDATE", Host.Private<TMP_Text>(feedback, "title").text);
            Assert.StartsWith("Gravity ×" + factor, Host.Private<TMP_Text>(feedback, "label").text);
            Assert.StartsWith("CHAOS SHUFFLE\nCHAOS SHUFFLED! Gravity ×" + factor, GUI.Drawn.Last());
            // The info box ends with the countdown to the next ten-second chaos tick.
            Assert.EndsWith("Next chaos in 10s", GUI.Drawn.Last());
        }
        finally { hud.Value = false; EndMatch(); }
    }

    [Fact]
    public void HandshakeWelcomesMatchingClientsDeniesOthersAndGatesTheStart()
    {
        Game.State(GameManager.GameState.Lobby);
        Game.Network.ConnectClient(41);
        try
        {
            // A connected client that has not sent a matching hello blocks the start, so the game
            // stays in the lobby.
            Game.Game.StartGame(); EngineLoop.Run(1);
            Assert.Equal(GameManager.GameState.Lobby, State);
            Assert.False(Chaos.CanStart());
            Assert.Equal("Every player needs matching Chaos Cards before starting", Host.Private<string>(Chaos, "status"));
            // A hello with another catalog gets a denied reply; the matching catalog then gets a
            // welcome carrying it and a state packet with the host's session.
            Host.Receive(Channel, 41, "{\"kind\":\"hello\",\"catalog\":\"other\"}");
            Assert.Equal("denied", JsonUtility.FromJson<ChaosPacket>(Host.Sent(Channel, 41).Last()).kind);
            string catalog = Host.Private<string>(Chaos, "catalog");
            Host.Receive(Channel, 41, "{\"kind\":\"hello\",\"catalog\":\"" + catalog + "\"}");
            var replies = Host.Sent(Channel, 41).TakeLast(2).Select(JsonUtility.FromJson<ChaosPacket>).ToArray();
            Assert.Equal(new[] { "welcome", "state" }, replies.Select(r => r.kind));
            Assert.Equal(catalog, replies[0].catalog);
            Assert.Equal(Host.Private<string>(Chaos, "session"), replies[1].session);
            Assert.True(Chaos.CanStart());
        }
        finally { Game.Network.DisconnectClient(41); }
    }

    [Fact]
    public void HostDropsMessagesThatAreNotAWellFormedHello()
    {
        Game.Network.ConnectClient(42);
        try
        {
            string catalog = Host.Private<string>(Chaos, "catalog");
            // Three bad messages: a non-hello kind, a hello with a 30000-character announcement,
            // and truncated JSON. None gets a reply, each leaves a log entry, and the client still
            // blocks the start.
            Host.Receive(Channel, 42, "{\"kind\":\"state\",\"catalog\":\"" + catalog + "\"}");
            Host.Receive(Channel, 42, "{\"kind\":\"hello\",\"catalog\":\"" + catalog + "\",\"announcement\":\"" + new string('x', 30000) + "\"}");
            Host.Receive(Channel, 42, "{\"kind\":\"hello\",");
            Assert.Empty(Host.Sent(Channel, 42));
            Assert.Contains("Rejected Chaos message", Host.Log.ToString());
            Assert.False(Chaos.CanStart());
        }
        finally { Game.Network.DisconnectClient(42); }
    }

    [Fact]
    public void ClientSnapshotIsRejectedWholeWhenOutOfRangeAndOtherwiseReachesTheCars()
    {
        Game.State(GameManager.GameState.Racing);
        // ApplySnapshot is private, so it is called by reflection as a client would apply a host
        // state packet.
        var apply = typeof(ChaosPlugin).GetMethod("ApplySnapshot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        void Apply(float gravity, params Profile[] profiles) => apply.Invoke(Chaos, new object[] { new ChaosPacket { kind = "state", racing = true, stats = true, gravity = true, gravityFactor = gravity, patchMin = 8, patchMax = 12, profiles = profiles } });
        var good = new Profile { player = 0, sourcePlayer = 0, acceleration = 2.2f, reverse = .65f, topSpeed = 1.5f, steering = .55f };
        // Each of these five packets holds one bad part: gravity 1.95, which is not one of the six
        // gravity choices, an invalid profile, a NaN stat, a second profile for player 0, or a
        // null entry. The whole packet is dropped, so no profile and no gravity change gets
        // through.
        Apply(1.95f, good);
        Apply(1f, new Profile { player = 0, acceleration = 2.3f });
        Apply(1f, new Profile { player = 0, steering = float.NaN });
        Apply(1f, good, new Profile { player = 0 });
        Apply(1f, good, null);
        Assert.Empty(Profiles);
        Assert.Equal(1f, Chaos.GravityFactor);
        // A valid packet reaches only the cars it names: player 0 gets the profile, player 1 keeps
        // base handling.
        Apply(.2f, good);
        Assert.Equal(Expected(good), Stats(Game.Players[0]));
        Assert.Equal(new[] { 30f, 15f, 40f, 120f }, Stats(Game.Players[1]));
        Assert.Equal(.2f, Chaos.GravityFactor);
        EndMatch();
        Assert.Equal(new[] { 30f, 15f, 40f, 120f }, Stats(Game.Players[0]));
    }

    [Fact]
    public void InRaceTimingShufflesOnEachTickAndTheTarmacNameProtectsItsTiles()
    {
        var timing = Host.Private<BepInEx.Configuration.ConfigEntry<string>>(Chaos, "surfaceTiming");
        var tarmac = Host.Private<BepInEx.Configuration.ConfigEntry<string>>(Chaos, "tarmacName");
        // In-race timing with "grass" as the protected name: grass tiles stay put and the tarmac
        // tiles are shuffled as one patch instead.
        timing.Value = "InRace"; tarmac.Value = "grass";
        try
        {
            Draft(4, 4);
            Game.State(GameManager.GameState.Racing);
            var first = TileSurfaces;
            Assert.NotEqual("Tarmac", first[0]);
            Assert.Equal(first[0], first[1]);
            Assert.Equal(new[] { "Grass", "Grass", "Grass", "Grass" }, first.Skip(2));
            // A ten-second tick reshuffles during the race, and ending the round leaves the tiles
            // as they were at that moment.
            EngineLoop.Run(1, 10f);
            Assert.NotEqual(first[0], TileSurfaces[0]);
            var atEnd = TileSurfaces;
            Game.Game.EndRoundClientRpc(); EngineLoop.Run(3);
            Assert.Equal(atEnd, TileSurfaces);
        }
        finally { timing.Value = "BetweenRounds"; tarmac.Value = ""; EndMatch(); }
        Assert.Equal(new[] { "Tarmac", "Tarmac", "Grass", "Grass", "Grass", "Grass" }, TileSurfaces);
    }

    [Fact]
    public void ClockProfileAndShuffleRules()
    {
        var clock = new ChaosClock();
        // The clock never fires before Begin.
        Assert.False(clock.Tick(100));
        clock.Begin(3);
        // Begin(3) with a ten-second interval makes the first tick due at 13; a late tick at 35
        // fires once and schedules the next at 45, not 23, so missed intervals are not replayed.
        Assert.False(clock.Tick(12.9));
        Assert.True(clock.Tick(35));
        Assert.Equal(45, clock.Next);
        Assert.False(clock.Tick(44));
        clock.End();
        // After End the clock stays silent for any time.
        Assert.False(clock.Tick(1000));

        var random = new System.Random(3);
        for (int i = 0; i < 200; i++) Assert.True(Profile.Roll(i, random).Valid());
        // These four values are accepted as valid profile bounds, while reverse 0.64 and an
        // infinite top speed are rejected.
        Assert.True(new Profile { acceleration = .45f, reverse = 1.7f, topSpeed = .55f, steering = 1.8f }.Valid());
        Assert.False(new Profile { reverse = .64f }.Valid());
        Assert.False(new Profile { topSpeed = float.PositiveInfinity }.Valid());

        for (int count = 1; count <= 5; count++)
            for (int seed = 0; seed < 20; seed++)
            {
                // The result is a permutation of 0 to count-1, and for more than one item no index
                // stays in place.
                var steps = ChaosShuffle.Permutation(count, new System.Random(seed));
                Assert.Equal(Enumerable.Range(0, count), steps.OrderBy(x => x));
                if (count > 1) Assert.All(Enumerable.Range(0, count), i => Assert.NotEqual(i, steps[i]));
            }
        float[] choices = { .2f, .45f, .75f, 1f, 1.4f, 1.9f };
        float previous = 1f;
        // Each new gravity is one of the six choices and differs from the previous one; a previous
        // value outside the choices, such as 5, still gives a choice.
        for (int i = 0; i < 100; i++) { float next = ChaosShuffle.Gravity(random, previous); Assert.Contains(next, choices); Assert.NotEqual(previous, next); previous = next; }
        Assert.Contains(ChaosShuffle.Gravity(random, 5f), choices);
    }

    [Fact]
    public void SurfaceWeightsAndPatchRules()
    {
        // The name, second and third strings together choose the weight: magma or lava 1, ice or
        // icy 2, and 4 otherwise in these cases.
        Assert.Equal(new[] { 1, 1, 2, 2, 4 }, new[] { ChaosSurfaceWeights.Weight("Magma", "", null), ChaosSurfaceWeights.Weight("Road", "LAVA", null), ChaosSurfaceWeights.Weight("Ice", null, null), ChaosSurfaceWeights.Weight("Road", "", "Icy"), ChaosSurfaceWeights.Weight("Sand", "", null) });
        int[] weights = { 1, 2, -3, 4 };
        // Pick walks running totals of the weights, and a negative weight adds nothing: index 0
        // covers 0, index 1 covers 1 and 2, index 3 covers 3 to 6. A target of 7 or more, a
        // negative target or null weights give -1.
        Assert.Equal(new[] { 0, 1, 1, 3, 3, -1, -1 }, new[] { 0, 1, 2, 3, 6, 7, -1 }.Select(t => ChaosSurfaceWeights.Pick(weights, t)));
        Assert.Equal(-1, ChaosSurfaceWeights.Pick(null, 0));

        // Builds a 4 by 1 by 4 box with its low corner at x, y, z.
        ChaosPatchRules.Box Box(double x, double z, double y = 0) => new ChaosPatchRules.Box(x, y, z, x + 4, y + 1, z + 4);
        Assert.True(ChaosPatchRules.Adjacent(Box(0, 0), Box(0, 4)));
        // Faces that touch, or have a gap of 0.1 with overlap along the other axis, count as
        // adjacent; a gap of 0.2, a corner-only contact, a vertical offset of 2 or the same box do
        // not.
        Assert.True(ChaosPatchRules.Adjacent(Box(0, 0), Box(4.1, 1)));
        Assert.False(ChaosPatchRules.Adjacent(Box(0, 0), Box(0, 4.2)));
        Assert.False(ChaosPatchRules.Adjacent(Box(0, 0), Box(4, 4)));
        Assert.False(ChaosPatchRules.Adjacent(Box(0, 0), Box(0, 4, 2)));
        Assert.False(ChaosPatchRules.Adjacent(Box(0, 0), Box(0, 0)));

        // A neighbour list where tiles 0 to 5 form a chain and tile 6 has no neighbours.
        int[][] chain = { new[] { 1 }, new[] { 0, 2 }, new[] { 1, 3 }, new[] { 2, 4 }, new[] { 3, 5 }, new[] { 4 }, new int[0] };
        var groups = ChaosPatchRules.Groups(chain, 2, 2, new System.Random(1));
        Assert.Equal(Enumerable.Range(0, 7), groups.SelectMany(g => g).OrderBy(x => x));
        Assert.All(groups.Where(g => g.Length == 2), g => Assert.Equal(1, Math.Abs(g[0] - g[1])));
        Assert.Contains(groups, g => g.SequenceEqual(new[] { 6 }));
        // With patches of exactly two, every tile is used, pairs are chain neighbours and the lone
        // tile 6 forms its own group, giving three pairs and one single.
        Assert.Equal(4, groups.Count);
        Assert.Single(ChaosPatchRules.Groups(chain.Take(6).ToArray(), 6, 64, new System.Random(1)));
        // A minimum of 0, a minimum above the maximum or a maximum above 64 throws.
        foreach (var (min, max) in new[] { (0, 4), (5, 4), (1, 65) })
            Assert.Throws<ArgumentOutOfRangeException>(() => ChaosPatchRules.Groups(chain, min, max, new System.Random(1)));
    }

    [Fact]
    public void SectionPolicyMatchRulesPlacementAndFingerprint()
    {
        var policy = new ChaosSurfacePolicy<int>();
        policy.OrdinaryCard(1);
        // An ordinary card blocks chaos on its section unless chaos is permanent; a chaos card on
        // that section lifts the block, and ResetMatch clears all blocks.
        Assert.Equal(new[] { true, false, true }, new[] { policy.Allows(0, false), policy.Allows(1, false), policy.Allows(1, true) });
        policy.ChaosCard(1);
        Assert.True(policy.Allows(1, false));
        policy.OrdinaryCard(2); policy.ResetMatch();
        Assert.True(policy.Allows(2, false));

        var match = new ChaosMatchRules();
        // The stat swap survives the end and start of races and is cleared only by ResetMatch.
        match.SelectStatSwap(); match.EndRace(); match.BeginRace();
        Assert.True(match.StatSwapSelected);
        match.ResetMatch();
        Assert.False(match.StatSwapSelected);

        // Kinds 0, 1, 2 and 4 finish placement without an object when all three flags are true;
        // kind 3 needs a placed object, and unknown kinds 5 and -1 never do. Any false flag makes
        // kind 0 fail.
        Assert.Equal(new[] { true, true, true, false, true, false, false }, new[] { 0, 1, 2, 3, 4, 5, -1 }.Select(k => ChaosPlacement.CompleteWithoutObject(k, true, true, true)));
        Assert.False(ChaosPlacement.CompleteWithoutObject(0, false, true, true) || ChaosPlacement.CompleteWithoutObject(0, true, false, true) || ChaosPlacement.CompleteWithoutObject(0, true, true, false));

        // With no ids the old fingerprint is kept, with both null the result is empty, and
        // otherwise the supplied function's result is used.
        Assert.Equal("old", ChaosCompatibility.CatalogFingerprint("old", new string[0], ids => "new"));
        Assert.Equal("", ChaosCompatibility.CatalogFingerprint(null, null, ids => "new"));
        Assert.Equal("a|b", ChaosCompatibility.CatalogFingerprint("old", new[] { "a", "b" }, ids => string.Join("|", ids)));
    }

    /// <summary>
    /// Float equality with a tolerance of 0.001; GetHashCode returns 0 for every value so any two
    /// values it counts as equal also hash the same.
    /// </summary>
    sealed class Close : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-3f;
        public int GetHashCode(float value) => 0;
    }
}
