/*
 * Drives the plugin end to end: each test starts it through the harness, optionally inside a level
 * scene, feeds scripted commands and frames, then checks the drawn GUI rectangles and labels, the
 * written config file and the log. Every settings change made with Set is followed by a fresh
 * Start, so the edited file is read again before any assertion. The level's enemy a is a Charger
 * (id 30) about 9.6 m ahead of the player, which the numeric expectations below depend on.
 */
using SelroTra.GTFOEnemyHealthBar;
using UnityEngine;

/// <summary>One test a job of ../shared/JOBS.md, through Plugin.Load and frames of the host's loop.</summary>
public sealed class JobTests : Harness
{
    [Fact]
    public void J1_Load_writes_every_setting_reads_edits_back_and_starts_the_hud()
    {
        Start();
        string cfg = File.ReadAllText(CfgPath);
        // Splitting on the marker yields one more piece than there are markers, so 16 markers
        // means 16 settings were written.
        Assert.Equal(16, cfg.Split("# Default value:").Length - 1);
        // The exact text pins the section header, the blank line, the description line and the
        // default line, all separated by "\n".
        Assert.Contains("[General]\n\n## Show a health bar above the enemy the crosshair is focused on.\n# Default value: True\nEnabled = True", cfg);
        Assert.Contains("[Debug]", cfg);
        // Loading must register exactly one HUD with the frame loop; a second Start must not leave
        // duplicates behind.
        Assert.Single(FrameLoop.Added.OfType<HealthBarHud>());
        Assert.Contains("[Info   :EnemyHealthBar] [NAMES] defaults=21;", Log);
        Assert.Contains("[Info   :EnemyHealthBar] EnemyHealthBar 1.0.0 loaded; ", Log);

        // The edits go into the config file; only the following Start reads them back into the
        // live settings.
        Set("MaxDistance", "25");
        Set("Anchor", "Screen");
        Start();
        Assert.Equal(25f, Plugin.MaxDistance.Value);
        Assert.Contains("anchor=Screen;", Log);
    }

    [Fact]
    public void J2_Focus_bar_shows_the_nearest_live_enemy_and_follows_its_health()
    {
        Start(Level);
        // Enemy b sits at 20 m, farther than the level's enemy a, so the label stays on the
        // Charger: the nearest live enemy wins.
        Run("enemy b 13 Striker_Wave 0 0 20 50 50", "frames 8");
        Assert.Equal(new[] { "Charger   120 / 120" }, Labels);
        // At full health the ink fills the whole default 200 px bar.
        Assert.Equal(200f, Rects(Ink).Single().Rect.width, 2);
        Assert.Equal(4, Rects(Shadow).Length);    // the outline and three quarter ticks

        // 90 damage leaves 30 of 120, a fill of 0.25, and 0.25 × 200 px = 50 px of ink.
        Run("damage a 90", "frames 1");
        Assert.Equal(50f, Rects(Ink).Single().Rect.width, 2);
        Assert.Equal(new[] { "Charger   30 / 120" }, Labels);

        // Thirty frames are enough for the dead target's bar to fade out completely, leaving
        // nothing drawn.
        Run("kill a", "frames 30");
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void J3_Placement_follows_the_head_or_the_screen_anchor_and_the_layout_settings()
    {
        Start(Level);
        Run("frames 8");
        // The head at 2.2 m plus 0.24 m, 10 m ahead of an eye at 1.6 m, with a 60° camera.
        Rect bar = Rects(Track).Single().Rect;
        // A 200 px bar centred on a 1920 px screen starts at (1920 − 200) / 2 = 860.
        Assert.Equal(860f, bar.x, 1);
        // The head sits 0.84 m above the eye, which projects to 0.84 × (540 / tan 30°) / 10 px
        // above the centre line. This is flipped from bottom-up screen space to top-down GUI space
        // by 1080 − y, then raised by 8 px.
        Assert.Equal(1080f - (540f + 0.84f * 540f / MathF.Tan(MathF.PI / 6f) / 10f) - 8f, bar.y, 1);

        Set("Anchor", "Screen");
        Set("BarWidth", "300");
        Set("Opacity", "1");
        Set("VerticalOffset", "0");
        Set("NumberSize", "18");
        Start(Level);
        Run("screen 2560 1440", "frames 8");
        bar = Rects(Track).Single().Rect;
        // At 1440 px height the scale is 1440 / 1080 = 4/3, so the 300 px width becomes 400 and x
        // = (2560 − 400) / 2 = 1080.
        Assert.Equal((1080f, 432f, 400f), (MathF.Round(bar.x, 2), MathF.Round(bar.y, 2), MathF.Round(bar.width, 2)));
        Assert.Equal(0.9f, Rects(Ink).Single().Color.a, 3);
        // NumberSize 18 scaled by 4/3 gives the 24 px font on every text draw.
        Assert.All(GUI.Drawn.Where(d => d.Text != null), d => Assert.Equal(24, d.FontSize));
    }

    [Fact]
    public void J4_Bar_fades_in_holds_and_fades_out_and_a_ghost_trails_lost_health()
    {
        Start(Level);
        Run("frames 2");
        // After two frames the bar is still fading in, so its alpha is low but not zero.
        Assert.InRange(Rects(Ink).Single().Color.a, 0.01f, 0.2f);
        Run("frames 6", "damage a 60", "frames 1");
        // 60 damage drops the fill to 100 px; the ghost lies between fill and full width because
        // it trails the loss.
        float ghost = Rects(Ghost).Single().Rect.width;
        Assert.InRange(ghost, 101f, 199f);
        Run("frames 1");
        Assert.True(Rects(Ghost).Single().Rect.width < ghost);

        // Turning away drops focus: the bar keeps its last position and switches to the lost-focus
        // alpha.
        Run("player 0 1.6 0  1 0 0", "frames 1");
        Assert.Equal(860f, Rects(Track).Single().Rect.x, 1);
        Assert.Equal(0.9f * 0.55f, Rects(Ink).Single().Color.a, 3);
        Run("frames 12");
        Assert.InRange(Rects(Ink).Single().Color.a, 0.05f, 0.45f);
        Run("frames 10");
        Assert.Empty(GUI.Drawn);

        // Re-acquiring the target starts without a ghost; no trailing loss carries over from the
        // earlier focus.
        Run("player 0 1.6 0  0 0 1", "frames 2");
        Assert.Empty(Rects(Ghost));
    }

    [Fact]
    public void J5_Toggle_key_hides_and_shows_and_Enabled_false_draws_nothing()
    {
        Start(Level);
        // F8 is the default toggle: it hides the bar until pressed again.
        Run("frames 8", "press F8", "frames 20");
        Assert.Empty(GUI.Drawn);
        Run("press F8", "frames 8");
        Assert.Single(Rects(Ink));

        // With ToggleKey set to None, F8 no longer hides anything.
        Set("ToggleKey", "None");
        Start(Level);
        Run("frames 8", "press F8", "frames 8");
        Assert.Single(Rects(Ink));

        Set("Enabled", "false");
        Start(Level);
        Run("frames 8");
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void J6_Names_come_from_the_bundled_table_and_the_shared_file_with_hot_reload()
    {
        // The file name is fixed; the loader looks for it in the config directory.
        string file = Path.Combine(ConfigDir, "SelroTra.KillFeed.EnemyNames.json");
        Start(Level);
        Run("frames 8");
        Assert.Equal(new[] { "Charger   120 / 120" }, Labels);

        File.WriteAllText(file, """
            { "Rules": [ { "DataBlockId": 30, "RawName": "Striker_Bullrush", "DisplayName": "Bull" },
                         { "RawName": "Striker_Wave", "DisplayName": "Waver" } ],
              "Names": [ { "IDs": [18], "Name": "Gunner" } ] }
            """);
        // 130 frames let the reload pick up the new file. Looking away and back then re-acquires
        // the target, so the label is rebuilt with the id rule's name "Bull".
        Run("frames 130", "player 0 1.6 0  1 0 0", "frames 1", "player 0 1.6 0  0 0 1", "frames 8");
        Assert.Equal(new[] { "Bull   120 / 120" }, Labels);
        Assert.Equal(("Waver", "Gunner"), (EnemyNames.Resolve(13, "Striker_Wave"), EnemyNames.Resolve(18, "Shooter_Big")));

        // A rule without a DisplayName makes the whole file invalid; the previous mappings stay in
        // force.
        File.WriteAllText(file, "{ \"Rules\": [ { \"RawName\": \"Striker_Bullrush\" } ] }");
        Run("frames 130");
        Assert.Contains("[Warning:EnemyHealthBar] [NAMES] keeping previous valid mappings", Log);
        Assert.Equal("Bull", EnemyNames.Resolve(30, "Striker_Bullrush"));

        // Turning the bundled defaults off with no rules leaves the raw name.
        File.WriteAllText(file, "{ \"UseHikariaDefaults\": false }");
        Run("frames 130");
        Assert.Equal("Striker_Bullrush", EnemyNames.Resolve(30, "Striker_Bullrush"));

        // Deleting the file brings back the bundled table.
        File.Delete(file);
        Run("frames 130");
        Assert.Equal("Charger", EnemyNames.Resolve(30, "Striker_Bullrush"));
    }

    [Fact]
    public void J7_Diagnostics_log_the_focus_reason_when_focus_changes()
    {
        Start(Level);
        Run("frames 2");
        // Without LogDiagnostics no reason lines are written, yet focus changes are still logged.
        Assert.DoesNotContain("[BAR] reason=", Log);
        Assert.Contains("[BAR] focus=acquired;enemyId=30;name=Charger;distance=9.6m;health=120;maxHealth=120", Log);

        Set("LogDiagnostics", "true");
        Start(Level);
        // A wall at 5 m between eye and enemy adds a nearer hit, so focus is lost with reason
        // "blocked".
        Run("frames 2", "wall 0 1.5 5  2 3 0.2", "frames 2");
        Assert.Contains("[BAR] reason=enemy;focused=True;hits=1;enemyHits=1;", Log);
        Assert.Contains("[BAR] reason=blocked;focused=False;hits=2;enemyHits=1;", Log);
    }
}
