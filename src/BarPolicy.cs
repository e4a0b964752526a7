/*
 * Turns raw config values, screen size, health numbers and timing into the numbers and text the
 * overlay draws, as static functions that keep no state. Every configured value passes through
 * Clamp, so NaN or infinity falls back to a default while out-of-range numbers stick to the
 * nearest limit. The size getters multiply the clamped setting by ResolutionScale, and AnchorX
 * reuses NumberSize as its edge margin. AlphaFor, GhostDecay and DroppedLostSeconds share the hold
 * and fade timings, while ShouldShow, ShouldDraw and Label decide whether to draw and what text to
 * show.
 */
namespace SelroTra.GTFOEnemyHealthBar;

using System;
using System.Globalization;

internal static class BarPolicy
{
    /// <summary>
    /// Defaults returned when a configured value is not a finite number; each one lies inside its
    /// Min/Max pair below.
    /// </summary>
    internal const float DefaultBarWidth = 200f;
    internal const float DefaultBarHeight = 5f;
    internal const float DefaultOpacity = 0.55f;
    internal const float DefaultNumberSize = 12f;
    internal const float DefaultHeadOffsetMetres = 0.12f;
    internal const float DefaultVerticalOffset = -8f;
    internal const float DefaultMinScreenFraction = 0.10f;
    internal const float DefaultMaxScreenFraction = 0.46f;
    internal const float DefaultScreenAnchorFraction = 0.30f;
    internal const float DefaultMaxDistance = 60f;

    /// <summary>
    /// Inclusive limits applied by Clamp; a finite value outside them snaps to the nearest bound,
    /// not to the default.
    /// </summary>
    internal const float MinBarWidth = 90f;
    internal const float MaxBarWidth = 420f;
    internal const float MinBarHeight = 2f;
    internal const float MaxBarHeight = 16f;
    internal const float MinOpacity = 0.15f;
    internal const float MaxOpacity = 1f;
    internal const float MinNumberSize = 8f;
    internal const float MaxNumberSize = 22f;
    internal const float MinHeadOffsetMetres = 0f;
    internal const float MaxHeadOffsetMetres = 2f;
    internal const float MinVerticalOffset = -400f;
    internal const float MaxVerticalOffset = 400f;
    internal const float MinRange = 5f;
    internal const float MaxRange = 300f;

    /// <summary>
    /// Timings in seconds: a lost target keeps full alpha for HoldSeconds and then fades over
    /// FadeOutSeconds, while a new target fades in over FadeInSeconds.
    /// </summary>
    internal const float HoldSeconds = 0.15f;
    internal const float FadeInSeconds = 0.10f;
    internal const float FadeOutSeconds = 0.20f;
    /// <summary>
    /// GhostDecay subtracts this much of the value per second of frame time, down to its floor.
    /// </summary>
    internal const float GhostDecayPerSecond = 2.6f;
    internal const float GhostAlpha = 0.22f;
    internal const float FillAlpha = 0.90f;
    internal const float TrackAlpha = 0.28f;
    internal const float BorderAlpha = 0.45f;
    internal const float TickAlpha = 0.35f;
    internal const int Segments = 4;
    internal const int MaxLabelNameChars = 28;

    internal static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static bool IsFinite3(float x, float y, float z)
    {
        return IsFinite(x) && IsFinite(y) && IsFinite(z);
    }

    internal static float Clamp(float value, float min, float max, float fallback)
    {
        // Non-finite input returns the fallback rather than a bound, so NaN never reaches layout
        // math; the lower bound is tested first.
        if (!IsFinite(value)) return fallback;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    internal static float FillFraction(float health, float maxHealth)
    {
        // A zero, negative or non-finite maximum gives an empty bar instead of a division. For
        // example, 30 of 120 gives 0.25, and health above the maximum caps at 1.
        if (!IsFinite(health) || !IsFinite(maxHealth) || maxHealth <= 0f) return 0f;
        if (health <= 0f) return 0f;
        float fraction = health / maxHealth;
        return fraction >= 1f ? 1f : fraction;
    }

    internal static int DisplayValue(float value)
    {
        // Rounds half away from zero, so 12.5 shows as 13. Non-positive and non-finite values show
        // 0, and anything from 9,999,999 up is capped there so the int cast cannot overflow.
        if (!IsFinite(value) || value <= 0f) return 0;
        if (value >= 9999999f) return 9999999;
        return (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    internal static string Readout(float health, float maxHealth)
    {
        // Invariant culture keeps the digits free of locale formatting and gives text such as "30
        // / 120".
        return DisplayValue(health).ToString(CultureInfo.InvariantCulture)
            + " / "
            + DisplayValue(maxHealth).ToString(CultureInfo.InvariantCulture);
    }

    // Scale relative to a 1080p reference height, held between 0.75 and 1.6.
    internal static float ResolutionScale(int screenHeight)
    {
        // For example, 2160 rows gives 2.0, which is held to 1.6, and 720 rows gives 0.667, which
        // is raised to 0.75.
        return Clamp(screenHeight / 1080f, 0.75f, 1.6f, 1f);
    }

    internal static float BarWidth(float configured, int screenHeight, int screenWidth)
    {
        // For example, a configured 200 at 1440 rows gives 200 × 1.333 ≈ 266.7 before the width
        // ceiling is applied.
        float value = Clamp(configured, MinBarWidth, MaxBarWidth, DefaultBarWidth) * ResolutionScale(screenHeight);
        // Hard ceiling: the bar never spans more than 90% of the screen width.
        float ceiling = screenWidth > 0 ? screenWidth * 0.9f : value;
        // With a zero or negative screen width the ceiling equals the value itself, so nothing is
        // capped.
        if (value > ceiling) value = ceiling;
        return value <= 0f ? DefaultBarWidth : value;
    }

    // Height follows the same reference-resolution scaling as width.
    internal static float BarHeight(float configured, int screenHeight)
    {
        return Clamp(configured, MinBarHeight, MaxBarHeight, DefaultBarHeight) * ResolutionScale(screenHeight);
    }

    internal static float NumberSize(float configured, int screenHeight)
    {
        // AnchorX also uses this as its screen-edge margin, so that margin scales with resolution
        // too.
        return Clamp(configured, MinNumberSize, MaxNumberSize, DefaultNumberSize) * ResolutionScale(screenHeight);
    }

    internal static float HeadOffsetMetres(float configured)
    {
        return Clamp(configured, MinHeadOffsetMetres, MaxHeadOffsetMetres, DefaultHeadOffsetMetres);
    }

    internal static float VerticalOffset(float configured)
    {
        return Clamp(configured, MinVerticalOffset, MaxVerticalOffset, DefaultVerticalOffset);
    }

    internal static float MaxDistance(float configured)
    {
        // ShouldShow and FocusTracker.Update both pass the range through this, so a setting of 0
        // becomes 5 m and NaN becomes 60 m.
        return Clamp(configured, MinRange, MaxRange, DefaultMaxDistance);
    }

    internal static float Opacity(float configured)
    {
        return Clamp(configured, MinOpacity, MaxOpacity, DefaultOpacity);
    }

    internal static float ScreenAnchorY(float fraction, int screenHeight)
    {
        // Fractions are held to 5–95% of the screen height; the default 0.30 at 1080 rows gives
        // 324 pixels.
        float clamped = Clamp(fraction, 0.05f, 0.95f, DefaultScreenAnchorFraction);
        return clamped * screenHeight;
    }

    internal static float AnchorY(float anchoredY, int screenHeight, float minFraction, float maxFraction)
    {
        // Builds a vertical band from two fractions of the screen height; the defaults give 108 to
        // about 497 pixels at 1080 rows.
        float min = Clamp(minFraction, 0.02f, 0.9f, DefaultMinScreenFraction) * screenHeight;
        float max = Clamp(maxFraction, 0.05f, 0.95f, DefaultMaxScreenFraction) * screenHeight;
        // Each limit is clamped on its own, so a minimum up to 0.9 can exceed a maximum down to
        // 0.05; the pair is swapped instead of leaving an empty band.
        if (max < min)
        {
            float swap = min;
            min = max;
            max = swap;
        }

        // A non-finite projected position falls to the band's lower edge.
        float value = IsFinite(anchoredY) ? anchoredY : min;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    internal static float AnchorX(float centredX, float barWidth, int screenWidth, int screenHeight)
    {
        // With no usable screen width there is nothing to fit, so the bar goes to x 0.
        if (screenWidth <= 0) return 0f;

        float margin = NumberSize(DefaultNumberSize, screenHeight);
        float halfBar = barWidth * 0.5f;
        // The centre must stay half a bar plus a margin from each side; at 1920×1080 with a
        // 200-pixel bar it stays between 112 and 1808.
        float minimumCenter = halfBar + margin;
        float maximumCenter = screenWidth - halfBar - margin;
        float value = IsFinite(centredX) ? centredX : screenWidth * 0.5f;
        // When the bar plus both margins is wider than the screen, no valid range exists, so the
        // bar is simply centred.
        if (maximumCenter < minimumCenter) return screenWidth * 0.5f;
        if (value < minimumCenter) return minimumCenter;
        if (value > maximumCenter) return maximumCenter;
        return value;
    }

    internal static float GhostDecay(float value, float floor, float deltaSeconds)
    {
        // A non-finite floor becomes 0, and a non-finite value jumps straight to the floor.
        float safeFloor = IsFinite(floor) ? floor : 0f;
        if (!IsFinite(value)) return safeFloor;
        // A zero, negative or non-finite frame time causes no decay, but a value below the floor
        // is still raised to it.
        if (!IsFinite(deltaSeconds) || deltaSeconds <= 0f)
            return value < safeFloor ? safeFloor : value;

        // For example, value 0.8, floor 0.5 and 0.1 s elapsed give 0.8 − 0.26 = 0.54.
        float decayed = value - (GhostDecayPerSecond * deltaSeconds);
        return decayed < safeFloor ? safeFloor : decayed;
    }

    internal static float AlphaFor(bool visible, float sinceShown, float sinceLost)
    {
        // While visible, alpha ramps from 0 to 1 over FadeInSeconds, so 0.05 s after showing it is
        // 0.5. A zero timer gives 0, so the first frame is fully transparent.
        if (visible)
        {
            if (!IsFinite(sinceShown) || sinceShown <= 0f) return 0f;
            float fade = sinceShown / FadeInSeconds;
            return fade >= 1f ? 1f : fade;
        }

        // Once lost, alpha stays full through the hold and then falls linearly. At 0.25 s after
        // loss, (0.25 − 0.15) / 0.2 = 0.5 remains, and from 0.35 s on it is 0.
        if (!IsFinite(sinceLost) || sinceLost < 0f) return 0f;
        if (sinceLost <= HoldSeconds) return 1f;
        float faded = (sinceLost - HoldSeconds) / FadeOutSeconds;
        return faded >= 1f ? 0f : 1f - faded;
    }

    internal static float TickFraction(int index, int count)
    {
        // Returns −1 as a no-tick marker for both ends and for fewer than two segments. With 4
        // segments, indices 1 to 3 give 0.25, 0.5 and 0.75.
        if (count < 2 || index <= 0 || index >= count) return -1f;
        return index / (float)count;
    }

    internal static bool ShouldShow(bool hasTarget, float distance, float maxDistance)
    {
        if (!hasTarget) return false;
        // Distance is compared with the clamped range plus 1 cm of slack, so a hit reported right
        // at the raycast limit still shows.
        if (!IsFinite(distance) || distance < 0f) return false;
        return distance <= MaxDistance(maxDistance) + 0.01f;
    }

    internal static string Label(string name, float health, float maxHealth, bool showName, bool showNumbers)
    {
        string trimmedName = showName ? TrimName(name) : null;
        string readout = showNumbers ? Readout(health, maxHealth) : null;
        // Each part is dropped when its switch is off. With both switches off the label is empty,
        // and with both on the parts are joined by three spaces.
        if (trimmedName == null && readout == null) return string.Empty;
        if (trimmedName == null) return readout;
        if (readout == null) return trimmedName;
        return trimmedName + "   " + readout;
    }

    internal static string TrimName(string name)
    {
        // Blank names show as Unknown. A name longer than 28 characters after trimming is cut to
        // 28 and gets an ellipsis, so it never exceeds 29 characters.
        if (string.IsNullOrWhiteSpace(name)) return "Unknown";
        string trimmed = name.Trim();
        return trimmed.Length <= MaxLabelNameChars ? trimmed : trimmed.Substring(0, MaxLabelNameChars) + "…";
    }

    /// <summary>Grace window before a vanished enemy is forgotten.</summary>
    internal static float DroppedLostSeconds => HoldSeconds + FadeOutSeconds;

    /// <summary>Draw only while something is visible and there is a target or an anchor.</summary>
    internal static bool ShouldDraw(bool haveTarget, bool hasAnchor, float alpha)
    {
        // The 0.002 cutoff skips draws that would be invisible at the tail end of a fade.
        return alpha > 0.002f && (haveTarget || hasAnchor);
    }

    /// <summary>Every anchor setting other than "Screen" anchors the bar to the enemy's head.</summary>
    internal static bool IsHeadMode(string anchor)
    {
        // A null or empty setting does not equal Screen, so it also selects head mode.
        return !string.Equals(anchor, "Screen", StringComparison.OrdinalIgnoreCase);
    }
}
