/*
 * Tests the tank card module against the shared booted game. Integration tests queue tank or
 * weapon cards, run the countdown and race, drive horn, dash and key input, and read the plugin's
 * private rules, aims, catalog and audio through Host.Private. A second group checks the pure
 * rule, geometry, clearance and draft-readiness helpers without the game. Integration tests finish
 * through EndMatch, which puts both local players back at spawn with boost available, so each test
 * starts from the same positions. Remote-client tests connect a fake client, pass the hello
 * handshake on the tank channel and exchange JsonUtility-serialized packets.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CameraUtils;
using CyvoLio.Expanded;
using Example;
using Game;
using Game.Levels;
using LanleVo.RaceWorkshop;
using LanleVo.TankCards;
using Menus;
using Menus.UI.Rules;
using Obstacles;
using Player;
using Sounds.SplitScreenAudio;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;
using State = Game.GameManager.GameState;

namespace Tests;

public class TankTests
{
    /// <summary>
    /// Touching Host.Game ensures the boot, and with it the tank plugin, has run.
    /// </summary>
    public TankTests() { _ = Host.Game; }
    /// <summary>
    /// Both Send and From use this channel name, so every packet in these tests goes through the
    /// tank module's own channel.
    /// </summary>
    const string Channel = "lanlevo.tankcards.foundation.v1";
    static TankPlugin Tank => TankPlugin.Instance;
    static GameHost Game => Host.Game;
    static TankRules Rules => Host.Private<TankRules>(Tank, "rules");
    static PlayerData P(int i) => Game.Players[i];
    static void Frames(int n = 3) => EngineLoop.Run(n);
    /// <summary>
    /// A keyboard device is added when none exists, so key presses also work in a run without real
    /// input devices.
    /// </summary>
    static Keyboard Keys => Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
    /// <summary>
    /// The key is held for exactly one frame and then released, so per-frame handlers see one
    /// press.
    /// </summary>
    static void Press(ButtonControl key) { InputSystem.SetPressed(key, true); Frames(1); InputSystem.SetPressed(key, false); }
    /// <summary>
    /// Count counts every occurrence of the text in the captured log, restarting the search one
    /// character after each hit; tests compare it before and after an action.
    /// </summary>
    static int Count(string text) { var log = Host.Log.ToString(); int n = 0; for (int i = log.IndexOf(text); i >= 0; i = log.IndexOf(text, i + 1)) n++; return n; }

    /// <summary>The countdown and the race, after the host queued the cards.</summary>
    static void Race() { Game.State(State.Starting); Game.State(State.Racing); }
    /// <summary>The round ends, the match is cleaned up and the players are back at their spawns, alive.</summary>
    static void EndMatch()
    {
        // The end-round RPC is sent only while racing, so an ended or never-started round is not
        // ended twice.
        if (Game.Game.networkVariables.state.Value == State.Racing) Game.Game.EndRoundClientRpc();
        Game.State(State.MatchOver);
        Game.Game.CleanUpGame();
        Game.Game.ResetPlayers();
        // Players 0 and 1 go to x = 0 and x = 4 facing +z, with boost reset and allowed; the dash
        // and horn tests rely on these spots.
        for (int i = 0; i < 2; i++) { var car = P(i).controller; car.Teleport(new Vector3(i * 4, 0, 0), Quaternion.identity, Vector3.forward, Vector3.zero, Vector3.zero); car.boostPhase = 0; car.AllowBoost(); }
        // A few frames let cleanup and teleports take effect before the next assertion or test.
        Frames();
    }

    [Fact]
    public void CardsAreForcedIntoTheDraftGrantedAtPlacementAndStartWithTheRace()
    {
        // Both tank cards and every weapon card must be in the allowed catalog.
        var catalog = Game.Obstacles.allowedObstacleDescriptions;
        foreach (var id in new[] { TankPlugin.PersonalId, TankPlugin.WarfareId }.Concat(WeaponSuite.CardIds))
            Assert.Contains(catalog, d => d && d.id == id);
        var forced = Host.Private<ConfigEntry<string>>(Tank, "forcedDraft");
        Game.State(State.Lobby);
        // Starting from "Off", one F10 press cycles the forced draft to "Personal".
        forced.Value = "Off";
        try
        {
            Press(Keys.f10Key);
            Assert.Equal("Personal", forced.Value);
            // With the draft forced, StartGame puts the personal tank card into offer slot 0.
            Game.Game.StartGame();
            Frames();
            var offers = Game.Game.networkVariables.obstaclesToSelectIndices;
            Assert.Equal(ObstacleManager.GetIndexFromDescription(Tank.personalCard, false), offers[0]);
            // Offer slot 1 becomes the catalog index of weapon card 3, so player 1 draws a weapon.
            offers[1] = Array.FindIndex(Game.Obstacles.allowedObstacleDescriptions, d => d && d.id == WeaponSuite.CardIds[3]);
            // Player i picks offer slot i: player 0 the tank, player 1 the weapon.
            for (int i = 0; i < 2; i++) { P(i).selectedObstacleIndex.Value = i; P(i).selectedObstacle.Value = true; }
            // Entering PlaceObstacles marks both picks as placed, but neither spawns an object, so
            // Place for player 0 returns null.
            Game.State(State.PlaceObstacles);
            Assert.True(P(0).placedObstacle.Value && P(1).placedObstacle.Value);
            Assert.Null(Game.Place(P(0)));
            // Before the race, the tank rules list player 0 as pending and the suite snapshot
            // lists key 1; nothing is granted yet.
            Assert.Equal(new[] { 0, 1 }, Rules.PendingPlayers().Concat(Tank.Suite.Rules.Snapshot().pendingKeys).ToArray());
            // During the countdown the tank round is not active yet.
            Game.State(State.Starting);
            Assert.False(Tank.ActiveRound);
            // Once racing, player 0 is a Personal tank with permanent mines, and player 1 has no
            // tank mode but holds weapon 3.
            Game.State(State.Racing);
            Assert.Equal(TankMode.Personal, Rules.Mode(0));
            Assert.True(Rules.PermanentMines(0));
            Assert.Equal(TankMode.None, Rules.Mode(1));
            Assert.True(Tank.Suite.Rules.Has(1, 3));
            Assert.Contains("THE TANK", TextProcessor.Process(Tank.personalCard.displayName));
            // Ending the round deactivates the tank round but keeps the epoch; only a new
            // countdown advances it.
            int epoch = Rules.Epoch;
            Game.Game.EndRoundClientRpc(); Game.State(State.RoundOver);
            Assert.False(Tank.ActiveRound);
            Assert.Equal(epoch, Rules.Epoch);
        }
        finally { forced.Value = "Off"; EndMatch(); }
        // After the match cleanup, no tank card waits to be granted.
        Assert.False(Tank.ActiveRound);
        Assert.Empty(Rules.PendingPlayers());
    }

    [Fact]
    public void HornFiresACameraAimedShellThatTheHostFliesBlastsAndScores()
    {
        var (shooter, target) = (P(0), P(1));
        // Player 1's camera is turned to face +x so the shell is aimed sideways; its previous
        // rotation is restored in finally.
        var camera = CameraManager.instance.playerCamera1.transform; var facing = camera.rotation;
        camera.rotation = Quaternion.LookRotation(Vector3.right);
        // The hidden description with this fixed id provides the native mine prefab for the
        // shell's blast; its prefab is saved to restore later.
        var mine = Game.Obstacles.hiddenObstacleDescriptions.First(d => d.id == "c68ee67e-4213-4716-8133-1d69dbb29eb1");
        var prefab = mine.prefab;
        try
        {
            // Passing false queues the Personal mode, as the TankRules test shows.
            Tank.QueueCard(shooter, false);
            Race();
            // Ten frames let the stored aim and the placeholder turret's pivot follow the camera.
            Frames(10);
            Assert.True(Vector3.Distance(Vector3.right, Host.Private<System.Collections.Generic.Dictionary<int, Vector3>>(Tank, "aims")[0]) < 1e-3f);
            var turret = shooter.controller.car.Find("Tank Foundation Placeholder");
            Assert.True(turret);
            Assert.True(Vector3.Distance(Vector3.right, turret.Find("Prototype Aim Pivot").forward) < 1e-3f);
            int lives = target.lifeCount.Value;
            // One honk press and release fires a single shell.
            shooter.controller.SetHonk(true); shooter.controller.SetHonk(false);
            // Within half a second the shell hits the target, which loses one life, while the
            // shooter stays at 3 lives.
            EngineLoop.RunSeconds(.5f);
            Assert.Equal(lives - 1, target.lifeCount.Value);
            Assert.Equal(3, shooter.lifeCount.Value);
            Assert.Equal(1, Rules.ShotsUsed(0));
            // Without the native mine the shell falls back to the sphere blast.
            mine.prefab = null;
            // The impact-source log count is taken before the second shot to show that the sphere
            // blast path does not log it.
            int sources = Count("Tank shell impact source");
            // The target is put back on the +x line of fire.
            target.controller.Teleport(new Vector3(6, 0, 0), Quaternion.identity, Vector3.forward, Vector3.zero, Vector3.zero);
            // With the 0.5 s already waited, three more seconds make 3.5 s since the first shot,
            // past the 3 second default cooldown.
            EngineLoop.RunSeconds(3f);
            shooter.controller.SetHonk(true); shooter.controller.SetHonk(false);
            EngineLoop.RunSeconds(.5f);
            Assert.Equal(lives - 2, target.lifeCount.Value);
            Assert.Equal(3, shooter.lifeCount.Value);
            Assert.Equal(sources, Count("Tank shell impact source"));
            mine.prefab = prefab;
            // Kills counts the Kill chunks in the shooter's score, which are read before and after
            // the round ends.
            int Kills() => Game.Game.GetPlayerScore(shooter).chunks.Count(c => c.type == global::Game.Scores.ScoreChunkType.Kill);
            int kills = Kills();
            // Ending the round adds exactly one kill chunk for the shooter.
            Game.Game.EndRoundClientRpc();
            Assert.Equal(kills + 1, Kills());
        }
        finally { mine.prefab = prefab; camera.rotation = facing; EndMatch(); }
    }

    [Fact]
    public void DashDropsMinesThatKillAndOutlastTheRaceButNoneOnTheStartTile()
    {
        var (tank, other) = (P(0), P(1));
        // The level definition is kept so the start line added below can be removed in finally.
        var definition = Game.Level.levelDefinition;
        try
        {
            // The tank gets Personal (permanent mines) and the other player gets true, whose dash
            // mines last only for the round.
            Tank.QueueCard(tank, false); Tank.QueueCard(other, true);
            Race();
            // Each dash drops exactly one mine; Single fails if either affix appears zero or
            // several times.
            tank.controller.PerformDash(); other.controller.PerformDash();
            Frames(2);
            var mine = Object.FindObjectsOfType<Obstacle>().Single(o => o.affixIndex.Value == NativeAssets.PermanentMineAffix);
            var roundOnly = Object.FindObjectsOfType<Obstacle>().Single(o => o.affixIndex.Value == NativeAssets.FiredMineAffix);
            Assert.True(mine.GetComponent<FiredTankMine>());
            // The permanent mine lands behind the tank, at z below -2, and the round-only mine
            // lands near the other player, at x above 3.
            Assert.True(mine.transform.position.z < -2f && roundOnly.transform.position.x > 3f);
            int lives = other.lifeCount.Value;
            // Teleporting the other player onto the permanent mine costs one life within 0.2 s.
            other.controller.Teleport(mine.transform.position, Quaternion.identity, Vector3.forward, Vector3.zero, Vector3.zero);
            EngineLoop.RunSeconds(.2f);
            Assert.Equal(lives - 1, other.lifeCount.Value);

            definition.startLine = new GameObject("Start line");
            definition.startLine.transform.SetParent(definition.tiles.Last().transform, false);      // the start area, where the tank is
            // Even with boost reset and allowed, no boost is available while the tank stands on
            // the start tile.
            tank.controller.boostPhase = 0; tank.controller.AllowBoost();
            Assert.False(tank.controller.IsBoostAvailable);
            // The dash there spends nothing and drops no mine: boostPhase stays 0 and only the
            // first permanent mine exists.
            tank.controller.PerformDash();
            Frames(2);
            Assert.Equal(0, tank.controller.boostPhase);
            Assert.Single(Object.FindObjectsOfType<Obstacle>(), o => o.affixIndex.Value == NativeAssets.PermanentMineAffix);
            // Ending the round destroys the round-only mine but keeps the permanent one.
            Game.Game.EndRoundClientRpc();
            Frames();
            Assert.True(!mine.Destroyed && roundOnly.Destroyed);
        }
        finally { Object.Destroy(definition.startLine); definition.startLine = null; EndMatch(); }
        // Cleaning up the match removes the permanent mine as well.
        Assert.DoesNotContain(Object.FindObjectsOfType<Obstacle>(), o => o.affixIndex.Value == NativeAssets.PermanentMineAffix);
    }

    [Fact]
    public void HornDropsEveryQueuedWeaponAndTheRoofLaserBurstKillsAhead()
    {
        var (owner, other) = (P(0), P(1));
        try
        {
            // All four weapons, indices 0 to 3, are queued for player 0.
            for (int w = 0; w < 4; w++) Tank.Suite.Rules.Queue(0, w);
            Race();
            // The other player stands 8 units ahead of the owner, in the roof laser's path.
            other.controller.Teleport(new Vector3(0, 0, 8), Quaternion.identity, Vector3.forward, Vector3.zero, Vector3.zero);
            int lives = other.lifeCount.Value;
            // A single honk drops every queued weapon at once.
            owner.controller.SetHonk(true); owner.controller.SetHonk(false);
            Frames(3);
            // Drops are keyed by description id; ToDictionary throws on a repeated id, so each
            // weapon spawned once.
            var drops = Object.FindObjectsOfType<Obstacle>().Where(o => o.playerInfosIndex.Value == 0 && o.description).ToDictionary(o => (string)o.description.id);
            var axe = drops[WeaponSuite.AssetIds[0]];
            // The axe protects its owner and sits behind it at least the clearance distance
            // measured from the axe and the car's sphere radius.
            Assert.True(axe.GetComponent<AxeDropSafety>().Protects(owner));
            Assert.True(axe.transform.position.z <= -AxeClearance.Distance(AxeDropSafety.Measure(axe), owner.controller.SphereRadius) + 1e-3f);
            // Weapon 1 drops a mine with the round-only fired affix, and weapon 2's drop is scaled
            // to 0.25, checked to three decimals.
            Assert.Equal(NativeAssets.FiredMineAffix, drops[WeaponSuite.AssetIds[1]].affixIndex.Value);
            Assert.Equal(.25f, drops[WeaponSuite.AssetIds[2]].transform.localScale.x, 3);
            // The roof laser fires at once and takes one life from the player ahead.
            Assert.True(drops[WeaponSuite.AssetIds[3]].GetComponent<MountedLaser>().Firing);
            Assert.Equal(lives - 1, other.lifeCount.Value);
            // Each weapon counts one use, and a second honk spends nothing more.
            Assert.All(Enumerable.Range(0, 4), w => Assert.Equal(1, Tank.Suite.Rules.Used(0, w)));
            owner.controller.SetHonk(true); owner.controller.SetHonk(false);
            Assert.All(Enumerable.Range(0, 4), w => Assert.Equal(1, Tank.Suite.Rules.Used(0, w)));
        }
        finally { EndMatch(); }
        // After the match no temporary weapon or fired mine remains.
        Assert.DoesNotContain(Object.FindObjectsOfType<Obstacle>(), o => WeaponSuite.IsTemporary(o) || NativeAssets.IsFired(o));
    }

    /// <summary>
    /// Builds a minimal PCM WAV file in memory. The header holds the RIFF size of 36 plus the data
    /// bytes, a 16-byte fmt chunk, format 1, one channel, 8000 Hz, a byte rate of 16000, a block
    /// align of 2 and 16 bits. The data chunk follows with samples times 2 bytes. For 4000 samples
    /// that is 0.5 seconds.
    /// </summary>
    static byte[] Wave(int samples)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8.ToArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(samples * 2);
        // The ramp repeats every 100 samples and peaks at 99 * 300 = 29700, which stays inside the
        // short range.
        for (int i = 0; i < samples; i++) w.Write((short)(i % 100 * 300));
        return stream.ToArray();
    }

    [Fact]
    public void CannonSoundIsReplaceableAndStaysSilentWhenAbsent()
    {
        // The plugin's private cannon audio is driven directly with a folder chosen by the test.
        var audio = Host.Private<CannonAudio>(Tank, "cannonAudio");
        var folder = Directory.CreateTempSubdirectory("tank-audio").FullName;
        // A split-screen audio manager is created, and it is destroyed in finally.
        var manager = new GameObject("Audio").AddComponent<SplitScreenAudioManager>();
        try
        {
            // Loading from an empty folder logs one load failure.
            int failures = Count("Cannon sound could not load");
            audio.Load(folder);
            Assert.Equal(failures + 1, Count("Cannon sound could not load"));
            // A valid 4000-sample file loads and reports 0.50 seconds.
            File.WriteAllBytes(Path.Combine(folder, "cannon.wav"), Wave(4000));
            audio.Load(folder);
            Assert.Contains("Loaded replaceable cannon.wav (0.50 seconds)", Host.Log.ToString());
            // Keeping only 30 bytes cuts the file inside its 44-byte header, so this load fails
            // and logs again.
            File.WriteAllBytes(Path.Combine(folder, "cannon.wav"), Wave(4000).Take(30).ToArray());
            audio.Load(folder);
            Assert.Equal(failures + 2, Count("Cannon sound could not load"));
            // Play still creates a named one-shot audio object after the failed reload.
            audio.Play(Vector3.zero);
            Assert.True(GameObject.Find("One shot audio Tank cannon"));
            // After Dispose, two plays log the playback warning only once.
            audio.Dispose();
            int warnings = Count("Cannon playback failed");
            audio.Play(Vector3.zero); audio.Play(Vector3.zero);
            Assert.Equal(warnings + 1, Count("Cannon playback failed"));
        }
        finally { audio.Dispose(); Object.Destroy(manager.gameObject); Directory.Delete(folder, true); Frames(1); }
    }

    [Fact]
    public void LobbyGetsSixteenHostOnlyRowsThatResetToTheConfigDefaults()
    {
        var root = new GameObject("Rules menu");
        // A minimal rules menu is built: one page holding one native row with name and value
        // labels and three buttons, which is enough for BuildUI.
        var menu = root.AddComponent<GameRulesMenu>(); menu.canvas = root.AddComponent<Canvas>();
        var page = new GameObject("Rules page"); page.transform.SetParent(root.transform, false);
        var values = page.AddComponent<GameRulesValuesMenu>();
        var row = new GameObject("Lives row"); row.transform.SetParent(page.transform, false);
        var native = row.AddComponent<GameRulesOption>();
        native.nameLabel = row.AddComponent<TextMeshProUGUI>();
        var value = new GameObject("Value"); value.transform.SetParent(row.transform, false);
        native.valueLabel = value.AddComponent<TextMeshProUGUI>();
        native.customButton = row.AddComponent<CustomButton>(); native.previousButton = row.AddComponent<CustomButton>(); native.nextButton = row.AddComponent<CustomButton>();
        values.options = new[] { new GameRulesValuesMenu.GameRulesOptionList { gameRulesOptionList = new[] { native } } };
        try
        {
            // BuildUI adds 16 tank rows with kinds 0 to 15 to the first option list.
            values.BuildUI();
            var rows = values.options[0].gameRulesOptionList.OfType<TankLobbyOption>().ToArray();
            Assert.Equal(Enumerable.Range(0, 16), rows.Select(r => r.kind));
            Assert.Equal("Tank cannon cooldown", rows[0].nameLabel.text);
            Assert.Equal("Mine Drop ammo per race", rows[6].SettingTitle);
            // Cooldown and Mine Drop ammo step up, row 13 steps back and row 15 steps up, one
            // press each.
            rows[0].nextButton.Submit(); rows[6].nextButton.Submit(); rows[13].previousButton.Submit(); rows[15].nextButton.Submit();
            // The cooldown moves from 3 to 4 seconds, Mine Drop ammo to 1, laser friendly fire
            // turns off and the beam width reads 125.
            Assert.Equal(4f, Tank.CannonCooldown);
            Assert.Equal("4 seconds", rows[0].valueLabel.text);
            Assert.Equal("1 shots", rows[6].valueLabel.text);
            Assert.False(Tank.Suite.Rules.LaserFriendlyFire);
            Assert.Equal(125, Tank.Suite.Rules.LaserWidthPercent);
            // Each change is written to the module's config file; the other keys and sections must
            // also be present in it.
            var file = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "lanlevo.tankcards.cfg"));
            foreach (var entry in new[] { "CannonCooldownSeconds = 4", "[Mine Drop]", "AmmoPerRace = 1", "FriendlyFire = false", "BeamWidthPercent = 125", "[Preview]", "EnablePrototypeWeapons", "UseNativeAssets", "TurretYawCorrectionDegrees", "ForceDraft", "SizePercent", "DurationSeconds", "RequiresHeist" })
                Assert.Contains(entry, file);
            // Only the four changed rows differ from their defaults before the reset.
            Assert.All(rows.Where(r => r.kind is 0 or 6 or 13 or 15), r => Assert.NotEqual(0, r.CompareToDefaultValue(default)));
            // ResetRules returns every tank row to its config default, including the 3 second
            // cooldown and a weapon 1 limit of 0.
            menu.ResetRules();
            Assert.All(rows, r => Assert.Equal(0, r.CompareToDefaultValue(default)));
            Assert.Equal(3f, Tank.CannonCooldown);
            Assert.Equal(0, Tank.Suite.Rules.limit[1]);
            // Building the UI again must not add the rows twice, so there are still 16.
            values.BuildUI();
            Assert.Equal(16, values.options[0].gameRulesOptionList.OfType<TankLobbyOption>().Count());
        }
        finally { menu.ResetRules(); Object.Destroy(root); Frames(1); }
    }

    [Fact]
    public void DebugBoxAndStatsPanelShowTheTankItsWeaponsAndCheckpoints()
    {
        var player = P(0);
        var root = new GameObject("Stats menu");
        // The stats menu needs a root canvas and a jump count label to update.
        var stats = root.AddComponent<PlayerInGameStatsMenu>(); stats.rootCanvas = root.AddComponent<Canvas>();
        stats.jumpCountLabel = root.AddComponent<TextMeshProUGUI>();
        var definition = Game.Level.levelDefinition;
        // Two checkpoints are added under the level, with indices 0 and 1.
        for (int i = 0; i < 2; i++) definition.checkpoints.Add(new GameObject("Checkpoint " + i) { transform = { parent = Game.Level.transform } }.AddComponent<CheckPoint>());
        definition.checkpoints[1].index = 1;
        try
        {
            // Player 0 gets the Personal tank and weapon 1, Mine Drop.
            Tank.QueueCard(player, false); Tank.Suite.Rules.Queue(0, 1);
            Race();
            // F7 turns on the debug box; the drawn texts are cleared and one frame runs, so only
            // that frame's text is checked.
            Press(Keys.f7Key);
            GUI.Drawn.Clear(); Frames(1);
            Assert.Contains(GUI.Drawn, t => t != null && t.StartsWith("TANK CARDS 0.4.11") && t.Contains("Local player 0: Personal | Horn: 0.0s"));
            // A second F7 turns the box off again.
            Press(Keys.f7Key);
            GUI.Drawn.Clear(); Frames(1);
            Assert.DoesNotContain(GUI.Drawn, t => t != null && t.StartsWith("TANK CARDS"));

            // The checkpoint with index 5 is not in the level, so only index 0 counts: "1/2", with
            // the first marked OK and the second pending.
            player.passedCheckPoints.Add(5); player.passedCheckPoints.Add(0);
            stats.UpdateMenu(player);
            // Only labels active in the hierarchy are read, so hidden rows do not count.
            var texts = root.GetComponentsInChildren<TMP_Text>(true).Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToList();
            Assert.Contains("Horn · Cannon · Shells ∞ · Ready", texts);
            Assert.Contains("Dash · Mine drop · Uses a dash", texts);
            Assert.Contains("Horn · Mine Drop\nAmmo ∞ · Ready", texts);
            Assert.Contains("CHECKPOINTS 1/2", texts);
            Assert.Contains("<color=#66E6A3>[1 OK]</color>  <color=#FFCD70>[2 --]</color>", texts);
        }
        finally { player.passedCheckPoints.Clear(); definition.checkpoints.ForEach(c => Object.Destroy(c.gameObject)); definition.checkpoints.Clear(); Object.Destroy(root); EndMatch(); }
    }

    [Fact]
    public void SelectionScreenWaitsForCompleteDraftDataAndDraftFailuresAreReported()
    {
        var menu = new GameObject("In-game menu").AddComponent<InGameMenu>();
        // _shouldGenerateObstacles is the menu's private flag for a selection screen still waiting
        // to be built.
        var pending = HarmonyLib.AccessTools.Field(typeof(InGameMenu), "_shouldGenerateObstacles");
        var variables = Game.Game.networkVariables;
        var catalog = Game.Obstacles.allowedObstacleDescriptions;
        try
        {
            // Empty offer and modifier lists mean the draft data is incomplete.
            variables.obstaclesToSelectIndices.Clear(); variables.obstaclesModifiersIndices.Clear();
            Game.State(State.SelectObstacle);
            // While the data is incomplete, the menu stays pending for 2.2 s, builds no elements
            // and logs the expected count of 4 against 0 received.
            pending.SetValue(menu, true);
            EngineLoop.RunSeconds(2.2f);
            Assert.True((bool)pending.GetValue(menu));
            Assert.Empty(Host.Private<Array>(menu, "_obstaclesUiElements"));
            Assert.Contains("Waiting for complete draft data: expected=4 cards=0 affixes=0", Host.Log.ToString());
            // After a real draft, one frame builds 4 selection elements and clears the pending
            // flag.
            Game.Game.GenerateObstaclesToSelect();
            Frames(1);
            Assert.Equal(4, Host.Private<Array>(menu, "_obstaclesUiElements").Length);
            Assert.False((bool)pending.GetValue(menu));
            // Leaving for the lobby clears a pending flag as well.
            pending.SetValue(menu, true);
            Game.State(State.Lobby);
            Assert.False((bool)pending.GetValue(menu));

            // A null catalog makes draft generation fail. The exception is swallowed here, and the
            // failure must still be logged.
            Game.Obstacles.allowedObstacleDescriptions = null;
            try { Game.Game.GenerateObstaclesToSelect(); } catch (Exception) { }
            Game.Obstacles.allowedObstacleDescriptions = catalog;
            Assert.Contains("Object selection failed in draft generation; see LogOutput.log", Host.Log.ToString());
        }
        finally { Game.Obstacles.allowedObstacleDescriptions = catalog; Object.Destroy(menu.gameObject); Game.State(State.Lobby); }
    }

    /// <summary>
    /// Packets go out as JsonUtility JSON through the same path a remote client's message takes.
    /// </summary>
    static void Send(ulong client, Packet packet) => Host.Receive(Channel, client, JsonUtility.ToJson(packet));
    /// <summary>
    /// From returns every packet sent to the client on the tank channel, oldest first.
    /// </summary>
    static Packet[] From(ulong client) => Host.Sent(Channel, client).Select(JsonUtility.FromJson<Packet>).ToArray();

    [Fact]
    public void ClientsMustMatchTheCatalogBeforeTheStartAndOnlyValidRequestsCount()
    {
        Game.State(State.Lobby);
        Game.Network.ConnectClient(11);
        // Client 11 owns player index 2.
        var remote = Game.AddPlayer(2, 11);
        try
        {
            // An unverified client blocks the start, so StartGame leaves the lobby state
            // unchanged.
            Assert.False(Tank.CanStartGame());
            Game.Game.StartGame();
            Assert.Equal(State.Lobby, Game.Game.networkVariables.state.Value);
            // A hello with a different catalog fingerprint is denied.
            Send(11, new Packet { kind = "hello", catalog = "other" });
            Assert.Equal("denied", From(11).Last().kind);
            var catalog = Host.Private<string>(Tank, "catalog");
            // A matching hello gets a welcome followed by a snapshot, so the welcome is the
            // second-to-last packet; it carries the catalog and the 3 second cooldown.
            Send(11, new Packet { kind = "hello", catalog = catalog });
            var welcome = From(11)[^2];
            Assert.Equal(("welcome", catalog, 3f), (welcome.kind, welcome.catalog, welcome.cooldown));
            Assert.Equal("snapshot", From(11).Last().kind);
            Assert.True(Tank.CanStartGame());

            // The Personal card is placed in offer slot 0 and picked by the remote player.
            var tankIndex = Array.FindIndex(Game.Obstacles.allowedObstacleDescriptions, d => d && d.id == TankPlugin.PersonalId);
            Game.Game.networkVariables.obstaclesToSelectIndices[0] = tankIndex;
            remote.selectedObstacleIndex.Value = 0; remote.selectedObstacle.Value = true;
            // A valid card request sent in the lobby is ignored.
            var request = new Packet { kind = "cardrequest", player = 2, note = TankPlugin.PersonalId, session = welcome.session };
            Send(11, request);
            Assert.Empty(Rules.PendingPlayers());
            Game.State(State.SelectObstacle);
            // In the selection state, requests with a stale session, for a player the client does
            // not own, or for a card other than the picked one are all refused.
            Send(11, new Packet { kind = "cardrequest", player = 2, note = TankPlugin.PersonalId, session = "stale" });
            Send(11, new Packet { kind = "cardrequest", player = 0, note = TankPlugin.PersonalId, session = welcome.session });
            Send(11, new Packet { kind = "cardrequest", player = 2, note = TankPlugin.WarfareId, session = welcome.session });
            Assert.Empty(Rules.PendingPlayers());
            // The same valid request now succeeds, and the following snapshot lists player 2 as
            // pending.
            Send(11, request);
            Assert.Equal(new[] { 2 }, Rules.PendingPlayers());
            Assert.Equal(new[] { 2 }, From(11).Last(p => p.kind == "snapshot").pendingPlayers);

            int sent = Host.Sent(Channel, 11).Length;
            // Unparsable JSON is logged as rejected.
            Host.Receive(Channel, 11, "{not json");
            Assert.Contains("Tank message rejected", Host.Log.ToString());
            // A hello with a 12001-character note gets no reply, so the count of sent packets
            // stays the same.
            Send(11, new Packet { kind = "hello", catalog = catalog, note = new string('x', 12001) });
            Assert.Equal(sent, Host.Sent(Channel, 11).Length);
        }
        finally
        {
            // The remote player's object is destroyed, so RemoveAll(p => !p) drops it from the
            // player list through Unity's destroyed-object check.
            Object.Destroy(remote.controller.gameObject);
            Game.Network.DisconnectClient(11);
            Game.Players.RemoveAll(p => !p);
            remote.selectedObstacle.Value = false;
            Game.State(State.Lobby);
        }
        Assert.Empty(Rules.PendingPlayers());
    }

    [Fact]
    public void OtherModulesReachTheMembersTheyUse()
    {
        Assert.Same(Tank, ExpandedModules.Find("lanlevo.tankcards"));
        Assert.True(Tank.HandlesCard(WeaponSuite.CardIds[2]) && !Tank.HandlesCard(GameHost.PickupId));
        Assert.Equal("Roof Laser", WeaponSuite.Titles[3]);
        var player = P(0);
        try
        {
            Tank.QueueCard(player, false); Tank.Suite.Rules.Queue(0, 1);
            Race();
            Assert.True(Tank.ActiveRound);
            player.controller.SetHonk(true); player.controller.SetHonk(false);
            Assert.Equal((1, 1), (Rules.ShotsUsed(0), Tank.Suite.Rules.Used(0, 1)));
            WorkshopCompatibility.Refill(0);
            Assert.Equal((0, 0), (Rules.ShotsUsed(0), Tank.Suite.Rules.Used(0, 1)));
            WorkshopCompatibility.Leave(0);
            Assert.Equal(TankMode.None, Rules.Mode(0));
            Assert.False(Tank.Suite.Rules.Any(0));

            var laser = Object.Instantiate(Game.Obstacles.hiddenObstacleDescriptions.First(d => d.id == WeaponSuite.AssetIds[3]).prefab);
            laser.playerInfosIndex.Value = 1; laser.affixIndex.Value = WeaponSuite.TemporaryAffix;
            laser.GetComponent<Unity.Netcode.NetworkObject>().SpawnWithOwnership(0, true);
            var mount = laser.GetComponent<MountedLaser>();
            Assert.True(mount);
            Tank.BroadcastWeaponFire(1, 3, laser.NetworkObjectId);
            Assert.True(mount.Firing);
            ObstacleManager.Delete(laser);
        }
        finally { EndMatch(); }
    }

    [Fact]
    public void RemoteAimAndShotRequestsAreCheckedByTheHost()
    {
        Game.State(State.Lobby);
        Game.Network.ConnectClient(12);
        var remote = Game.AddPlayer(2, 12);
        try
        {
            // The handshake gives the session id that every later request must carry.
            Send(12, new Packet { kind = "hello", catalog = Host.Private<string>(Tank, "catalog") });
            var session = From(12).First(p => p.kind == "welcome").session;
            Tank.QueueCard(remote, false);
            Race();
            int epoch = Tank.Epoch;
            var aims = Host.Private<System.Collections.Generic.Dictionary<int, Vector3>>(Tank, "aims");
            // An upward aim is limited to 45° from forward.
            Send(12, new Packet { kind = "aimrequest", player = 2, epoch = epoch, session = session, direction = Vector3.up });
            Assert.Equal(45f, Vector3.Angle(Vector3.forward, aims[2]), 1);
            // A NaN direction, the previous epoch and a player the client does not own are all
            // ignored, and no aim is stored for player 0.
            Send(12, new Packet { kind = "aimrequest", player = 2, epoch = epoch, session = session, direction = new Vector3(float.NaN, 0, 1) });
            Send(12, new Packet { kind = "aimrequest", player = 2, epoch = epoch - 1, session = session, direction = Vector3.right });
            Send(12, new Packet { kind = "aimrequest", player = 0, epoch = epoch, session = session, direction = Vector3.right });
            Assert.Equal(45f, Vector3.Angle(Vector3.forward, aims[2]), 1);
            Assert.False(aims.ContainsKey(0));
            // Shot id 5 fires once. Repeating it after the 3.1 s wait, which is longer than the
            // cooldown, is refused, and so is id 0. This leaves one shot and one projectile
            // packet.
            var shot = new Packet { kind = "shotrequest", id = 5, player = 2, epoch = epoch, session = session, direction = Vector3.forward };
            Send(12, shot);
            EngineLoop.RunSeconds(3.1f);
            Send(12, shot);
            Send(12, new Packet { kind = "shotrequest", id = 0, player = 2, epoch = epoch, session = session, direction = Vector3.forward });
            Assert.Equal(1, Rules.ShotsUsed(2));
            Assert.Equal(1, From(12).Count(p => p.kind == "projectile"));
            // A new id, 6, is accepted and counts a second shot.
            shot.id = 6;
            Send(12, shot);
            Assert.Equal(2, Rules.ShotsUsed(2));
        }
        finally
        {
            Object.Destroy(remote.controller.gameObject);
            Game.Network.DisconnectClient(12);
            Game.Players.RemoveAll(p => !p);
            EndMatch();
        }
    }

    [Fact]
    public void TankRulesGateShotsByRoundCooldownAndAmmo()
    {
        var rules = new TankRules();
        // Nothing fires before a round begins.
        Assert.False(rules.TryFire(0, 0, 1, true, true, true, true));
        rules.Queue(1, false);
        // A negative player index throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => rules.Queue(-1, false));
        rules.BeginRound(1);
        // Beginning epoch 1 a second time throws, so each round needs a new epoch.
        Assert.Throws<ArgumentOutOfRangeException>(() => rules.BeginRound(1));
        Assert.Equal((TankMode.None, TankMode.Personal), (rules.Mode(0), rules.Mode(1)));
        // A shot stamped with epoch 2 or with a NaN time is refused.
        Assert.False(rules.TryFire(1, 2, 10, true, true, true, true));
        Assert.False(rules.TryFire(1, 1, double.NaN, true, true, true, true));
        // With the default interval, a shot at 10 blocks 12.9 but allows 13: the interval of 3 is
        // inclusive.
        Assert.True(rules.TryFire(1, 1, 10, true, true, true, true));
        Assert.False(rules.TryFire(1, 1, 12.9, true, true, true, true));
        Assert.True(rules.TryFire(1, 1, 13, true, true, true, true));
        // A limit of 3 after two shots leaves 1; the shot at 20 uses it and the shot at 30 is
        // refused.
        rules.SetAmmoLimit(3);
        Assert.Equal(1, rules.AmmoRemaining(1));
        Assert.True(rules.TryFire(1, 1, 20, true, true, true, true));
        Assert.False(rules.TryFire(1, 1, 30, true, true, true, true));
        Assert.Equal((3, 0), (rules.ShotsUsed(1), rules.AmmoRemaining(1)));
        // Neither the recorded shot nor the applied count of 1 lowers the three shots already
        // used.
        rules.RecordShots(1, 1);
        rules.ApplyAmmoCounts(new[] { 1 }, new int[0]);
        Assert.Equal(3, rules.ShotsUsed(1));
        // A snapshot from epoch 0 is older than the current epoch 1, so it changes nothing.
        rules.ApplySnapshot(0, false, true, new[] { 0 }, false, null);
        Assert.Equal((1, TankMode.Personal), (rules.Epoch, rules.Mode(1)));
        rules.ApplySnapshot(1, true, false, new[] { 1 }, false, null);
        Assert.Equal(3, rules.ShotsUsed(1));
        // A snapshot for epoch 2 replaces the state: player 1's shots drop to 0 and Mode(7) reads
        // Warfare.
        rules.ApplySnapshot(2, true, true, new[] { -4 }, false, null);
        Assert.Equal((0, TankMode.Warfare), (rules.ShotsUsed(1), rules.Mode(7)));
        // A NaN interval falls back to the default, and 60 is capped at 10.
        rules.SetShotInterval(double.NaN); Assert.Equal(TankRules.DefaultShotInterval, rules.ShotInterval);
        rules.SetShotInterval(60); Assert.Equal(10, rules.ShotInterval);
        // A shell never damages its own player or a negative index.
        Assert.False(TankRules.ShellCanDamage(2, 2) || TankRules.ShellCanDamage(-1, 2));
        Assert.True(TankRules.ShellCanDamage(1, 2));
        // After ResetSession, epoch 1 may begin again, with no permanent mines carried over.
        rules.ResetSession();
        rules.BeginRound(1);
        Assert.False(rules.PermanentMines(1));
    }

    [Fact]
    public void WeaponSuiteRulesSpendAmmoKeepCooldownsAndSyncTimers()
    {
        var rules = new WeaponSuiteRules();
        // Weapon indices run from 0 to 3, so 4 throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => rules.Queue(0, 4));
        rules.Queue(2, 1);
        // A queued weapon is not ready before Begin.
        Assert.False(rules.Ready(2, 1, 0));
        rules.Begin();
        // Weapon 1 gets a 5 second cooldown and a limit of 2; weapon 0 is not queued, so it is not
        // ready.
        rules.Configure(1, 5, 2);
        Assert.True(rules.Ready(2, 1, 0) && !rules.Ready(2, 0, 0));
        // A commit at 10 blocks 14.9, and at time 13 the remaining cooldown is 15 - 13 = 2.
        Assert.True(rules.Commit(2, 1, 10));
        Assert.False(rules.Commit(2, 1, 14.9));
        Assert.Equal(1, rules.Used(2, 1));
        Assert.Equal(2, rules.CooldownRemaining(2, 1, 13), 3);
        // After the cooldown becomes 1, time 10.5 leaves 0.5, and an earlier time such as 9
        // reports the full 1.
        rules.Configure(1, 1, 2);
        Assert.Equal(.5, rules.CooldownRemaining(2, 1, 10.5), 3);
        Assert.Equal(1, rules.CooldownRemaining(2, 1, 9), 3);
        var copy = new WeaponSuiteRules();
        // The snapshot taken at 10.5 goes through JSON and is applied at local time 100, so the
        // 0.5 remaining moves with it; one of the two uses is left.
        copy.Apply(JsonUtility.FromJson<SuiteState>(JsonUtility.ToJson(rules.Snapshot(10.5))), 100);
        Assert.Equal(.5, copy.CooldownRemaining(2, 1, 100), 3);
        Assert.Equal(1, copy.Remaining(2, 1));
        // The commit at 20 spends the last use, so the weapon is neither left nor ready.
        Assert.True(rules.Commit(2, 1, 20));
        Assert.Equal((0, false), (rules.Remaining(2, 1), rules.Ready(2, 1, 100)));
        // After a snapshot with a timer of 50 and a negative key is applied, the copy holds
        // nothing for player 2.
        var bad = rules.Snapshot(20); bad.timerRemaining[0] = 50; bad.activeKeys[0] = -1;
        copy.Apply(bad, 100);
        Assert.False(copy.Any(2));
        // Player int.MaxValue makes Used throw OverflowException.
        Assert.Throws<OverflowException>(() => rules.Used(int.MaxValue, 0));
        Assert.Equal(0, rules.LaserReflections(3, 0));
        Assert.Equal(1, rules.LaserReflections(0, 2));
        // A NaN duration falls back to 0.75 and a width of 9000 is capped at 500.
        rules.ConfigureLaser(float.NaN, false, false, 9000);
        Assert.Equal((.75f, 500, 1), (rules.LaserDuration, rules.LaserWidthPercent, rules.LaserReflections(0, 0)));
        // As with shells, the laser does not damage its own player.
        Assert.True(rules.LaserCanDamage(1, 2) && !rules.LaserCanDamage(2, 2));
        rules.End();
        Assert.False(rules.Any(2));
    }

    [Fact]
    public void AimGeometryFindsTheBarrelAndRefusesRoundShapes()
    {
        // A near-zero pair gives the 45° diagonal (0.7071, 0.7071), and (3, 4) normalizes to (0.6,
        // 0.8).
        var diagonal = AimGeometry.BoundsDirection(0, .001f);
        Assert.Equal((.7071068f, .7071068f), (diagonal.x, diagonal.z));
        var toward = AimGeometry.BoundsDirection(3, 4);
        Assert.Equal((.6f, .8f), (toward.x, toward.z));
        AimGeometry.Point P3(float x, float y, float z) => new AimGeometry.Point(x, y, z);
        // The first 64 points are the bare ring. With no barrel, the fit fails and the hint comes
        // back unchanged, with x = 1.
        var ring = Turret().Take(64).ToList();
        Assert.False(AimGeometry.BarrelAxis(ring, P3(1, 0, 0), out var kept));
        Assert.Equal(1, kept.x);
        var barrel = Turret();
        // On the full turret, the mouth is at the ring edge (x > 0.99) and the tip lies on the
        // raised barrel (x > 3, y > 0.4).
        Assert.True(AimGeometry.VertexDirection(barrel, out var mouth, out var tip));
        Assert.True(mouth.x > .99f && tip.x > 3f && tip.y > .4f);
        // An off-axis hint still yields the +x barrel axis.
        Assert.True(AimGeometry.BarrelAxis(barrel, P3(.9f, 0, .43f), out var axis));
        Assert.True(axis.x > .99f);
        // Five points are too few to find a direction.
        Assert.False(AimGeometry.VertexDirection(ring.Take(5).ToList(), out _, out _));
    }

    [Fact]
    public void AxeClearanceAndDraftReadinessRules()
    {
        // Size 7 with radius 1.5 gives 9.5. Size 0 and an infinite size both give 7, and a NaN
        // radius still gives a finite 12.
        Assert.Equal(9.5f, AxeClearance.Distance(7, 1.5f));
        Assert.Equal(7f, AxeClearance.Distance(0, 1));
        Assert.Equal(12f, AxeClearance.Distance(10, float.NaN));
        Assert.Equal(7f, AxeClearance.Distance(float.PositiveInfinity, 1));
        // Clearance is exclusive at 5.5 for size 4 and radius 1: 5.51 clears, as does the value
        // returned by Distance.
        Assert.False(AxeClearance.Cleared(5.5f, 4, 1));
        Assert.True(AxeClearance.Cleared(5.51f, 4, 1));
        Assert.True(AxeClearance.Cleared(AxeClearance.Distance(4, 1), 4, 1));

        // Ready needs the counts to match and every offer index to be below the catalog size;
        // empty data is never ready.
        Assert.True(DraftReadiness.Ready(3, 3, 3, new[] { 0, 1, 2 }, 3));
        Assert.False(DraftReadiness.Ready(3, 3, 2, new[] { 0, 1, 2 }, 3));
        Assert.False(DraftReadiness.Ready(3, 3, 3, new[] { 0, 1, 3 }, 3));
        Assert.False(DraftReadiness.Ready(0, 0, 0, new int[0], 3));
        // CatalogIndex returns the offer's catalog index only for an existing slot holding an
        // index below the size; otherwise it returns -1.
        Assert.Equal((2, -1, -1, -1), (DraftReadiness.CatalogIndex(1, new[] { 5, 2 }, 3), DraftReadiness.CatalogIndex(0, new[] { 5, 2 }, 3), DraftReadiness.CatalogIndex(2, new[] { 5, 2 }, 3), DraftReadiness.CatalogIndex(0, null, 3)));
        Assert.False(DraftReadiness.CompleteModifier(true, false, true, true));
        // An empty ID list keeps the previous fingerprint, null inputs give "", and a non-empty
        // list is fingerprinted anew.
        Assert.Equal("kept", DraftReadiness.CatalogFingerprint("kept", new string[0], ids => "new"));
        Assert.Equal("", DraftReadiness.CatalogFingerprint(null, null, ids => "new"));
        Assert.Equal("a|b", DraftReadiness.CatalogFingerprint("kept", new[] { "a", "b" }, ids => string.Join("|", ids)));
    }

    /// <summary>A round turret (64 points on a unit circle) with a barrel along +x.</summary>
    static System.Collections.Generic.List<AimGeometry.Point> Turret() =>
        Enumerable.Range(0, 64).Select(i => new AimGeometry.Point(MathF.Cos(i * MathF.PI / 32), 0, MathF.Sin(i * MathF.PI / 32)))
            .Concat(Enumerable.Range(0, 8).SelectMany(i => new[] { new AimGeometry.Point(1.5f + i * .25f, .5f, .05f), new AimGeometry.Point(1.5f + i * .25f, .5f, -.05f) })).ToList();

    [Fact]
    public void NativeTurretAccessoryMountsOnTheTankAndPointsItsBarrelAlongTheAim()
    {
        var player = P(0); var car = player.controller;
        // The car's existing CarEffects is reused, or one is added; added records whether it must
        // be removed afterwards.
        var effects = car.effects ? car.effects : car.gameObject.AddComponent<Effects.CarEffects>();
        var (before, added) = (effects.accessoryHolder, !car.effects);
        car.effects = effects; effects.car = car;
        // A new accessory holder under the car body is where the native accessory is expected to
        // appear.
        var holder = new GameObject("Accessory holder"); holder.transform.SetParent(car.car, false);
        effects.accessoryHolder = holder.transform;
        var worn = new GameObject("Worn skin").AddComponent<CarSkin>(); worn.transform.SetParent(holder.transform, false);
        // The worn skin has one body part, and it is set as the current skin through the private
        // field, so the test can see it hidden during the race.
        var body = new GameObject("Body part"); body.transform.SetParent(worn.transform, false); worn.parts.Add(body.AddComponent<MeshRenderer>());
        var current = HarmonyLib.AccessTools.Field(typeof(Effects.CarEffects), "_currentSkin");
        var skinBefore = current.GetValue(effects); current.SetValue(effects, worn);
        // The accessory prefab's CarSkin uses the Turret mesh, barrel along +x, as its roof
        // accessory.
        var prefab = EngineLoop.Prefab("Tank accessory");
        var skin = prefab.AddComponent<CarSkin>();
        var roof = new GameObject("Turret"); roof.transform.SetParent(prefab.transform, false);
        var mesh = new Mesh { vertices = Turret().Select(p => new Vector3(p.x, p.y, p.z)).ToArray() }; mesh.RecalculateBounds();
        roof.AddComponent<MeshFilter>().sharedMesh = mesh;
        skin.roofAccessory = roof;
        // The accessory is registered as unlockable content under the turret id the tank looks up.
        var content = new GameObject("Unlockables").AddComponent<Game.UnlockableContent.UnlockableContentManager>();
        var accessory = ScriptableObject.CreateInstance<Game.UnlockableContent.CarAccessoryDescription>();
        accessory.id = NativeAssets.TurretId; accessory.reference = prefab;
        content.contents.Add(accessory);
        try
        {
            Frames(2);
            Tank.QueueCard(player, false);
            Race();
            // The native accessory replaces the placeholder turret, and the aim method is logged.
            Assert.True(holder.transform.Find("Tank Card Native Accessory"));
            Assert.False(car.car.Find("Tank Foundation Placeholder"));
            Assert.Contains("Native turret aim estimate: mesh=Turret method=barrel axis fit / halfway calibration", Host.Log.ToString());
            var pivot = holder.GetComponentsInChildren<Transform>().Single(t => t.name == "Tank Card Camera Aim Pivot");
            // The pivot's local +x, the barrel, points along the car's forward within 1°.
            Assert.True(Vector3.Angle(car.car.forward, pivot.TransformDirection(Vector3.right)) < 1f);
            // The worn skin's body is hidden during the race and shown again, with the accessory
            // removed, once the match ends.
            Assert.False(body.activeSelf);
            EndMatch();
            Assert.True(body.activeSelf);
            Assert.False(holder.transform.Find("Tank Card Native Accessory"));
        }
        finally
        {
            // Another EndMatch and the restored effects state leave the car as the earlier tests
            // found it.
            EndMatch();
            Object.Destroy(prefab); Object.Destroy(content.gameObject); Object.Destroy(holder);
            current.SetValue(effects, skinBefore); effects.accessoryHolder = before;
            if (added) { Object.Destroy(effects); car.effects = null; }
            Frames(1);
        }
    }
}
