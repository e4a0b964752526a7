/*
 * Checks the rules under the end-to-end jobs: pure clamps and fallbacks of the bar policy, name
 * resolution order, shared-file validation and the focus tracker's ray and head-point logic. Each
 * case hits a boundary (zero, NaN, infinity, swapped band, oversize input) so a changed constant
 * or a dropped guard fails a named test. Tracker cases build small scenes through the harness and
 * call Update directly with a range, without drawing.
 */
using Enemies;
using SelroTra.GTFOEnemyHealthBar;
using UnityEngine;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public sealed class RuleTests : Harness
{
    [Fact]
    public void BarPolicy_clamps_settings_and_falls_back_on_non_finite_input()
    {
        // 0 is raised to the 5 m floor, NaN falls back to 60 and 1000 is cut to the 300 m ceiling.
        Assert.Equal((5f, 60f, 300f), (BarPolicy.MaxDistance(0f), BarPolicy.MaxDistance(float.NaN), BarPolicy.MaxDistance(1000f)));
        Assert.Equal((BarPolicy.DefaultOpacity, 1f), (BarPolicy.Opacity(float.PositiveInfinity), BarPolicy.Opacity(3f)));
        // The scale follows height / 1080 but is capped: 2160 would give 2 and gets 1.6; 720 would
        // give 0.67 and gets 0.75.
        Assert.Equal((1.6f, 0.75f), (BarPolicy.ResolutionScale(2160), BarPolicy.ResolutionScale(720)));
        // 420 px at scale 1 exceeds 0.9 × 300 = 270.
        Assert.Equal(270f, BarPolicy.BarWidth(420f, 1080, 300), 3);   // never over 90% of the screen width
        // 30 / 120 = 0.25; health above max clamps to 1; a zero max or NaN health gives 0.
        Assert.Equal((0.25f, 1f, 0f, 0f), (BarPolicy.FillFraction(30f, 120f), BarPolicy.FillFraction(200f, 120f),
                                           BarPolicy.FillFraction(10f, 0f), BarPolicy.FillFraction(float.NaN, 120f)));
        // A small slack above the range is allowed: 0.005 past it still shows, 0.02 past it does
        // not, and NaN never shows.
        Assert.True(BarPolicy.ShouldShow(true, 60.005f, 60f));
        Assert.False(BarPolicy.ShouldShow(true, 60.02f, 60f));
        Assert.False(BarPolicy.ShouldShow(true, float.NaN, 60f));
    }

    [Fact]
    public void BarPolicy_builds_the_label_from_the_readout_and_the_trimmed_name()
    {
        // 12.5 rounds up to 13, the name is trimmed and three spaces separate it from the readout.
        Assert.Equal("Charger   13 / 120", BarPolicy.Label(" Charger ", 12.5f, 120f, true, true));
        Assert.Equal("13 / 120", BarPolicy.Label("Charger", 12.5f, 120f, false, true));
        // A blank name becomes "Unknown"; with the readout off only the name is left.
        Assert.Equal("Unknown", BarPolicy.Label(" ", 1f, 1f, true, false));
        Assert.Equal(string.Empty, BarPolicy.Label("Charger", 1f, 1f, false, false));
        // Negative health reads 0 and a huge max is capped at seven digits.
        Assert.Equal("0 / 9999999", BarPolicy.Readout(-3f, 1e12f));
        // A 40-character name is cut to 28 characters plus an ellipsis.
        Assert.Equal(new string('x', 28) + "…", BarPolicy.TrimName(new string('x', 40)));
    }

    [Fact]
    public void BarPolicy_keeps_the_bar_inside_the_band_and_the_screen()
    {
        // The anchor is clamped into the band: 0 rises to 0.1 × 1080 = 108, and 2000 falls to 0.46
        // × 1080 = 496.8.
        Assert.Equal(108f, BarPolicy.AnchorY(0f, 1080, 0.1f, 0.46f), 3);
        Assert.Equal(496.8f, BarPolicy.AnchorY(2000f, 1080, 0.1f, 0.46f), 3);
        // A reversed band is reordered; NaN lands on the lower edge 0.2 × 1080 = 216, and 1000 is
        // cut to 0.8 × 1080 = 864.
        Assert.Equal(216f, BarPolicy.AnchorY(float.NaN, 1080, 0.8f, 0.2f), 3);   // swapped band
        Assert.Equal(864f, BarPolicy.AnchorY(1000f, 1080, 0.8f, 0.2f), 3);
        Assert.Equal(112f, BarPolicy.AnchorX(0f, 200f, 1920, 1080), 3);
        Assert.Equal(150f, BarPolicy.AnchorX(10f, 290f, 300, 1080), 3);       // wider than the screen: centred
        // A null anchor counts as head mode, and "screen" does not.
        Assert.True(BarPolicy.IsHeadMode("Head") && BarPolicy.IsHeadMode(null) && !BarPolicy.IsHeadMode("screen"));
    }

    [Fact]
    public void BarPolicy_alpha_fades_in_holds_fades_out_and_the_ghost_decays_to_its_floor()
    {
        // Fade-in is linear: halfway through, at 0.05 s, alpha is 0.5.
        Assert.Equal((0f, 0.5f, 1f), (BarPolicy.AlphaFor(true, 0f, 0f), BarPolicy.AlphaFor(true, 0.05f, 0f), BarPolicy.AlphaFor(true, 1f, 0f)));
        // After focus is lost the bar holds full alpha to 0.15 s, then fades; 0.1 s into the fade
        // alpha is 0.5, and at DroppedLostSeconds it is 0.
        Assert.Equal(1f, BarPolicy.AlphaFor(false, 0f, 0.15f));
        Assert.Equal(0.5f, BarPolicy.AlphaFor(false, 0f, 0.25f), 3);
        Assert.Equal(0f, BarPolicy.AlphaFor(false, 0f, BarPolicy.DroppedLostSeconds));
        // In 0.1 s a 0.3 gap between ghost and fill closes to 0.04.
        Assert.Equal(0.54f, BarPolicy.GhostDecay(0.8f, 0.5f, 0.1f), 3);
        Assert.Equal(0.5f, BarPolicy.GhostDecay(0.8f, 0.5f, 1f));
        // A NaN ghost, or one already below the fill, snaps to the fill even with zero elapsed
        // time.
        Assert.Equal(0.5f, BarPolicy.GhostDecay(float.NaN, 0.5f, 0.1f));
        Assert.Equal(0.5f, BarPolicy.GhostDecay(0.3f, 0.5f, 0f));
    }

    [Fact]
    public void EnemyNamePolicy_prefers_id_rules_then_raw_rules_then_defaults_then_the_raw_name()
    {
        // The raw rule is listed first, yet the id rule must still win for id 13. The id-14 rule
        // must not match "Lone" under another id. The two-line rule must not be used.
        var rules = new[]
        {
            new EnemyNameRule { RawName = "Striker_Wave", DisplayName = "Raw" },
            new EnemyNameRule { DataBlockId = 13, RawName = "Striker_Wave", DisplayName = "ById" },
            new EnemyNameRule { DataBlockId = 14, RawName = "Lone", DisplayName = "Other id" },
            new EnemyNameRule { RawName = "Unknown", DisplayName = "Two\nlines" },
        };
        var defaults = new Dictionary<uint, string> { [13] = "Striker", [30] = "Charger" };
        Assert.Equal("ById", EnemyNamePolicy.Resolve(13, "Striker_Wave", rules, defaults));
        Assert.Equal("Raw", EnemyNamePolicy.Resolve(15, "Striker_Wave", rules, defaults));
        // The id-bound rule for "Lone" does not apply to id 30, so the default table answers.
        Assert.Equal("Charger", EnemyNamePolicy.Resolve(30, "Lone", rules, defaults));
        Assert.Equal("Lone", EnemyNamePolicy.Resolve(31, "Lone", rules, defaults));
        // A blank raw name resolves to "Unknown" without the multi-line rule for "Unknown", and a
        // null default table is accepted.
        Assert.Equal("Unknown", EnemyNamePolicy.Resolve(31, " ", rules, null));
    }

    [Fact]
    public void EnemyNames_rejects_oversized_or_invalid_files_and_skips_bad_groups()
    {
        string file = Path.Combine(ConfigDir, EnemyNames.SharedFileName);
        var warnings = new List<string>();
        void Load(string json)
        {
            File.WriteAllText(file, json);
            EnemyNames.Initialize(ConfigDir, _ => { }, warnings.Add);
        }

        // Only this first file is valid. The next three are rejected for a newline in a name, 1025
        // rules, and a size over 256 KiB, each with a warning.
        Load("{ \"Rules\": [ { \"RawName\": \"Striker_Wave\", \"DisplayName\": \"Waver\" } ] }");
        Load("{ \"Rules\": [ { \"RawName\": \"Striker_Wave\", \"DisplayName\": \"Two\\nlines\" } ] }");
        Load("{ \"Rules\": [" + string.Join(",", Enumerable.Repeat("{ \"RawName\": \"a\", \"DisplayName\": \"b\" }", 1025)) + "] }");
        Load("{ \"Rules\": [] }" + new string(' ', 256 * 1024));
        Assert.Equal("Waver", EnemyNames.Resolve(13, "Striker_Wave"));
        Assert.Equal(3, warnings.Count(w => w.StartsWith("[NAMES] keeping previous valid mappings")));

        // The blank-name group is skipped and only id 19 is counted. These names replace the
        // bundled table, so id 18 falls back to its raw name.
        Load("{ \"Names\": [ { \"IDs\": [18], \"Name\": \" \" }, { \"IDs\": [0, 19], \"Name\": \"Nineteen\" } ] }");
        Assert.Equal(("Raw18", "Nineteen", 1), (EnemyNames.Resolve(18, "Raw18"), EnemyNames.Resolve(19, "Raw19"), EnemyNames.DefaultCount));
    }

    [Fact]
    public void FocusTracker_lets_a_wall_hide_an_enemy_only_beyond_five_centimetres()
    {
        // The wall's front face at 9.57 m is 3 cm before the enemy hit at 9.6 m, within the 5 cm
        // allowance, so the enemy stays focused.
        Start("player 0 1.6 0  0 0 1", "enemy a 30 Striker_Bullrush 0 0 10 120 120", "wall 0 1.5 9.58  2 3 0.02");
        FocusTracker.Update(60f);
        Assert.Equal(("enemy", 9.6f), (FocusTracker.Reason, FocusTracker.Distance));
        // Moved to 9.51 m, the face is 10 cm in front, so the wall blocks and the target is
        // cleared.
        Run("wall 0 1.5 9.51  2 3 0.02");
        FocusTracker.Update(60f);
        Assert.Equal("blocked", FocusTracker.Reason);
        Assert.Null(FocusTracker.Target);
    }

    [Fact]
    public void FocusTracker_resolves_a_head_limb_collider_to_its_enemy()
    {
        // The eye is level with the raised head collider, so the hit lands on the head slightly
        // before 10 m rather than on the body.
        Start("player 0 2.3 0  0 0 1", "enemy a 30 Striker_Bullrush 0 0 10 120 120 2.2");
        FocusTracker.Update(60f);
        Assert.Equal("enemy", FocusTracker.Reason);
        Assert.Equal(10f - MathF.Sqrt(0.03f), FocusTracker.Distance, 3);
    }

    [Fact]
    public void FocusTracker_needs_a_local_owner_and_a_live_enemy_in_range()
    {
        Start("noplayer");
        FocusTracker.Update(60f);
        Assert.Equal("no-local-player", FocusTracker.Reason);

        // At 70 m the enemy is outside a 60 m range but inside 100 m.
        Run("player 0 1.6 0  0 0 1", "enemy a 30 Striker_Bullrush 0 0 70 120 120");
        FocusTracker.Update(60f);
        Assert.Equal("no-enemy", FocusTracker.Reason);
        FocusTracker.Update(100f);
        Assert.Equal("enemy", FocusTracker.Reason);

        // Ownership is restored right after, so the later kill check is not masked by the owner
        // check.
        Player.PlayerManager.GetLocalPlayerAgent().IsLocallyOwned = false;
        FocusTracker.Update(100f);
        Assert.Equal("not-local-owner", FocusTracker.Reason);
        Player.PlayerManager.GetLocalPlayerAgent().IsLocallyOwned = true;

        // The killed enemy is still hit but reported as not alive.
        Run("kill a");
        FocusTracker.Update(100f);
        Assert.Equal("target-not-alive", FocusTracker.Reason);
    }

    [Fact]
    public void FocusTracker_head_point_falls_back_to_the_model_top_then_a_body_height()
    {
        Start("player 0 1.6 0  0 0 1", "enemy a 30 Striker_Bullrush 0 0 10 120 120");
        FocusTracker.Update(60f);
        EnemyAgent enemy = FocusTracker.Target;
        // The head point is the renderer top at 1.8 m plus a 0.12 m margin.
        Assert.True(FocusTracker.TryGetHeadWorld(enemy, 0f, out Vector3 top));
        Assert.Equal(1.8f + 0.12f, top.y, 3);

        // With the renderer disabled and time passed, the top is taken from a 1.6 m body height
        // above the transform.
        enemy.GetComponentsInChildren<Renderer>(true)[0].enabled = false;
        Run("frames 30");
        Assert.True(FocusTracker.TryGetHeadWorld(enemy, 0f, out Vector3 body));
        Assert.Equal(1.6f + 0.12f, body.y, 3);

        // Below world height zero the body-height fallback still applies, measured from the
        // transform.
        enemy.transform.position = new Vector3(0f, -3f, 10f);   // below world height zero, no renderer top
        Run("frames 30");
        Assert.True(FocusTracker.TryGetHeadWorld(enemy, 0f, out Vector3 low));
        Assert.Equal(-3f + 1.6f + 0.12f, low.y, 3);
    }
}
