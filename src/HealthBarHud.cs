/*
 * Each frame, Update asks FocusTracker for the enemy under the crosshair, reads that enemy's
 * health and keeps the focus state in fields: the target, the fade timers, the trailing ghost
 * fraction and the name. OnGUI reads only those fields and uses IMGUI to draw an outline, a track,
 * the ghost, the fill, quarter ticks and a text label. Update owns the target state. OnGUI writes
 * back the last screen anchor, so that a lost target keeps its position while it fades out.
 * Turning the bar off, toggling it or any update error calls Drop, which clears both the target
 * and the anchor.
 */
using System;
using BepInEx.Logging;
using Enemies;
using GameData;
using UnityEngine;

namespace SelroTra.GTFOEnemyHealthBar
{
    // Draws the focus bar. One task, one script.
    //
    // Three pieces, kept apart on purpose:
    //   - FocusTracker  answers "which enemy are you looking at"
    //   - BarPolicy     turns that answer into values you can see and check
    //   - this file     only draws Unity IMGUI rectangles with the numbers
    // and EnemyNames is the one place any display name is allowed to come from.

    public sealed class HealthBarHud : MonoBehaviour
    {
        // Muted cool monochrome; every colour here has a job:
        //   Ink     the remaining-health fill
        //   Shadow  the outline keeping the bar readable against a bright background
        //   Track   the unfilled receptacle
        //   Ghost   the trailing fade of recently lost health, see BarPolicy.GhostDecay
        // Alpha is never drawn at 1, so the opacity option can actually see the scene through the bar.
        private static readonly Color Ink = new Color(0.94f, 0.945f, 0.93f);
        private static readonly Color Shadow = new Color(0.043f, 0.055f, 0.062f);
        private static readonly Color Track = new Color(0.086f, 0.10f, 0.11f);
        private static readonly Color Ghost = new Color(0.66f, 0.69f, 0.70f);

        private GUIStyle _labelStyle;

        // Focus state. Every value has a meaning you can check: see BarPolicy for the numbers.
        private EnemyAgent _target;
        /// <summary>
        /// Raw health values from the enemy's damage component. Both stay 0 when they cannot be
        /// read.
        /// </summary>
        private float _health;
        private float _maxHealth;
        private float _ghost;           // the trailing fraction, in 0..1
        private string _name = string.Empty;

        /// <summary>
        /// int.MinValue is the same value SafeId returns on failure, so it means "no usable id".
        /// </summary>
        private int _targetId = int.MinValue;
        /// <summary>
        /// Seconds since the current target was acquired, and seconds since focus was lost.
        /// BarPolicy.AlphaFor turns these two into the fade.
        /// </summary>
        private float _shownFor;
        private float _lostFor;
        private bool _haveTarget;
        private bool _wasFocused;

        /// <summary>
        /// 0 means no earlier frame, so the first frame's dt is 0.
        /// </summary>
        private float _lastNow;
        /// <summary>
        /// These counters cap log output over the component's lifetime. The acquisition log and
        /// LogDiagnostics share the one _diagnostics budget.
        /// </summary>
        private int _warnings;
        private int _diagnostics;

        // The off-target position to keep the bar on when nothing is focused, so a quick glance does not
        // blank it. Captured only from a real target, never invented.
        private bool _hasAnchor;
        private float _anchorX;
        private float _anchorY;

        // The bar's text, cached on what it is built from so the formatting allocation is
        // not repeated while the displayed values are unchanged.
        private string _label = string.Empty;
        /// <summary>
        /// The int.MinValue and null starting values never match real inputs, so the first
        /// EnsureLabel call always builds the text.
        /// </summary>
        private int _labelHealth = int.MinValue;
        private int _labelMaxHealth = int.MinValue;
        private string _labelName;
        private bool _labelNamed;
        private bool _labelNumbered;

        private bool _visible = true;

        // Il2CppInterop creates an injected component through this constructor.
        public HealthBarHud(IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            try
            {
                float now = Time.unscaledTime;
                // dt is clamped to 0..0.25 s, so a long hitch counts as at most a quarter second.
                // For example, now 10.00 with last 9.98 gives 0.02, and a 2 s stall gives 0.25.
                float dt = _lastNow <= 0f ? 0f : Mathf.Clamp(now - _lastNow, 0f, 0.25f);
                _lastNow = now;

                // Runs whether or not the bar is enabled or visible: the name table must go on reloading
                // while the bar is off, or a reload performed then could never take effect.
                EnemyNames.Tick(now);

                // The config entries stay null until Plugin.Load runs, so a null entry is treated
                // as disabled.
                if (Plugin.Enabled == null || !Plugin.Enabled.Value) { Drop(); return; }

                // When the toggle key is pressed, this frame does no tracking. The bar fades from
                // the dropped state, and the next frame honours the new visibility.
                if (Plugin.ToggleKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.ToggleKey.Value))
                {
                    _visible = !_visible;
                    Drop();
                    return;
                }

                if (!_visible) { Drop(); return; }

                FocusTracker.Update(Plugin.MaxDistance.Value);
                EnemyAgent target = FocusTracker.Target;
                // A target only counts as focused if BarPolicy also accepts its distance against
                // the same MaxDistance that FocusTracker was given.
                bool focused = target != null && BarPolicy.ShouldShow(true, FocusTracker.Distance, Plugin.MaxDistance.Value);

                LogDiagnostics(focused);

                if (!focused)
                {
                    _target = null;
                    // On the first lost frame, _haveTarget is cleared and the lost timer restarts
                    // at 0. After that it grows by dt until it passes the cap. _hasAnchor is left
                    // set so OnGUI can keep the last position.
                    if (_haveTarget) { _haveTarget = false; _lostFor = 0f; }
                    else if (_lostFor < BarPolicy.DroppedLostSeconds) _lostFor += dt;
                    return;
                }

                int id = SafeId(target);
                // A new bar starts when no target was held, or when both ids are valid and differ.
                // If either id read failed, the enemy is treated as the same one and keeps its
                // state.
                if (!_haveTarget || (id != int.MinValue && _targetId != int.MinValue && id != _targetId))
                {
                    // A different enemy is a different bar, it does not inherit the previous one's emptiness.
                    _shownFor = 0f;
                    _hasAnchor = false;
                    _name = EnemyNames.Resolve(SafeDataId(target), FocusTracker.RawNameOf(target));

                    // Health is read here to seed the ghost at the current fill, so a new target
                    // shows no trailing ghost. It is read again below on every frame.
                    ReadHealth(target, out _health, out _maxHealth);
                    _ghost = BarPolicy.FillFraction(_health, _maxHealth);

                    // Logged for the first newly acquired targets so focus can be judged from the
                    // BepInEx console rather than argued from code.
                    if (_diagnostics++ < 12)
                        Plugin.Instance?.Log.LogInfo("[BAR] focus=acquired;enemyId=" + SafeDataId(target) +
                                                     ";name=" + _name + ";distance=" + FocusTracker.Distance.ToString("0.0") +
                                                     "m;health=" + BarPolicy.DisplayValue(_health) + ";maxHealth=" + BarPolicy.DisplayValue(_maxHealth));
                }

                // The id is stored even when it is int.MinValue, and that value suppresses the
                // change test on the next frame.
                _targetId = id;
                _target = target;
                _haveTarget = true;
                _lostFor = 0f;
                _shownFor += dt;

                ReadHealth(target, out _health, out _maxHealth);
                float fill = BarPolicy.FillFraction(_health, _maxHealth);
                // The larger of the old ghost and the current fill is passed in, so a rise in
                // health pulls the ghost up to the fill instead of leaving it behind.
                _ghost = BarPolicy.GhostDecay(Mathf.Max(_ghost, fill), fill, dt);
            }
            catch (Exception ex)
            {
                // After an exception the state is dropped, so OnGUI never draws from half-updated
                // fields.
                Drop();
                Warn("update", ex.Message);
            }
        }

        private void OnGUI()
        {
            // IMGUI calls OnGUI several times per frame for layout and input events. Drawing only
            // on Repaint draws the bar once.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;

            float alpha = BarPolicy.AlphaFor(_haveTarget, _shownFor, _lostFor);
            // With no target, the bar is still drawn from the saved anchor while the lost-time
            // fade keeps alpha above what ShouldDraw accepts.
            if (!BarPolicy.ShouldDraw(_haveTarget, _hasAnchor, alpha)) return;

            int width = Screen.width;
            int height = Screen.height;
            if (width <= 0 || height <= 0) return;

            Color savedColor = GUI.color;
            try
            {
                EnsureStyle();

                float barWidth = BarPolicy.BarWidth(Plugin.BarWidth.Value, height, width);
                float barHeight = BarPolicy.BarHeight(Plugin.BarHeight.Value, height);
                float opacity = BarPolicy.Opacity(Plugin.Opacity.Value) * alpha;
                float offset = BarPolicy.VerticalOffset(Plugin.VerticalOffset.Value);

                float centreX;
                float topY;
                // If no position can be found, nothing is drawn this frame.
                if (!TryResolveAnchor(width, height, offset, out centreX, out topY)) return;

                topY = BarPolicy.AnchorY(topY, height, Plugin.MinScreenFraction.Value, Plugin.MaxScreenFraction.Value);
                centreX = BarPolicy.AnchorX(centreX, barWidth, width, height);

                // The anchor is saved after clamping, so a lost target fades at exactly the
                // position last drawn.
                if (_haveTarget) { _anchorX = centreX; _anchorY = topY; _hasAnchor = true; }

                Rect bar = new Rect(centreX - barWidth * 0.5f, topY, barWidth, barHeight);

                float fill = BarPolicy.FillFraction(_health, _maxHealth);
                // The ghost is clamped into [fill, 1], so it can only extend the bar to the right
                // of the fill.
                float ghost = Mathf.Clamp(_ghost, fill, 1f);

                // Outline: a slightly larger dark rectangle behind the bar, scaled with the bar height so
                // the bar stays legible against a bright background.
                float ring = Mathf.Max(1f, Mathf.Round(barHeight * 0.36f));
                // For barHeight 5, ring = round(1.8) = 2, so the outline is 4 px wider and taller
                // than the bar. The same ring sets the tick width.
                Fill(new Rect(bar.x - ring, bar.y - ring, bar.width + ring * 2f, bar.height + ring * 2f), new Color(Shadow.r, Shadow.g, Shadow.b, BarPolicy.BorderAlpha * opacity));
                Fill(bar, new Color(Track.r, Track.g, Track.b, BarPolicy.TrackAlpha * opacity));

                if (ghost > fill)
                    Fill(new Rect(bar.x, bar.y, bar.width * ghost, bar.height), new Color(Ghost.r, Ghost.g, Ghost.b, BarPolicy.GhostAlpha * opacity));

                if (fill > 0f)
                    Fill(new Rect(bar.x, bar.y, bar.width * fill, bar.height), new Color(Ink.r, Ink.g, Ink.b, BarPolicy.FillAlpha * opacity));

                // Quarter ticks in the shadow colour, drawn last over the fill so they stay visible
                // through it. Interior only.
                for (int index = 1; index < BarPolicy.Segments; index++)
                {
                    // A negative fraction from TickFraction skips that tick.
                    float frac = BarPolicy.TickFraction(index, BarPolicy.Segments);
                    if (frac < 0f) continue;
                    Fill(new Rect(bar.x + bar.width * frac, bar.y, ring, bar.height), new Color(Shadow.r, Shadow.g, Shadow.b, BarPolicy.TickAlpha * opacity));
                }

                DrawLabel(bar, width, height, opacity);
            }
            catch (Exception ex)
            {
                Warn("draw", ex.Message);
            }
            finally
            {
                // GUI.color is global IMGUI state that Fill and DrawLabel change, so it is
                // restored even after an exception.
                GUI.color = savedColor;
            }
        }

        // Above the enemy's head by default, following the target. If the target is gone but an anchor was
        // captured, the last position holds so a quick glance away does not blank the bar.
        private bool TryResolveAnchor(int width, int height, float offset, out float centreX, out float topY)
        {
            centreX = 0f;
            topY = 0f;

            if (_haveTarget && _target != null)
            {
                // Any Anchor text that IsHeadMode rejects gets the fixed screen position at half
                // the screen width.
                if (!BarPolicy.IsHeadMode(Plugin.Anchor.Value))
                {
                    centreX = width * 0.5f;
                    topY = BarPolicy.ScreenAnchorY(Plugin.ScreenAnchorFraction.Value, height) + offset;
                    return true;
                }

                try
                {
                    Camera camera = CameraManager.GetCurrentCamera();
                    if (camera == null) return false;

                    Vector3 head;
                    if (!FocusTracker.TryGetHeadWorld(_target, BarPolicy.HeadOffsetMetres(Plugin.HeadOffsetMetres.Value), out head))
                        return false;

                    // WorldToScreenPoint measures y from the bottom, while GUI rectangles measure
                    // from the top. A z of 0.1 or less means the point is not in front of the
                    // camera.
                    Vector3 screen = camera.WorldToScreenPoint(head);
                    if (screen.z <= 0.1f) return false;     // the head is behind the player

                    centreX = screen.x;
                    // For example, height 1080, screen.y 700 and offset -8 give topY = 1080 - 700
                    // - 8 = 372.
                    topY = height - screen.y + offset;
                    return true;
                }
                catch { return false; }
            }

            // This is the held position, used only while an anchor captured from a real target
            // exists.
            if (!_hasAnchor) return false;
            centreX = _anchorX;
            topY = _anchorY;
            return true;
        }

        // The enemy name and the remaining / maximum numbers, above the bar. The label is built in
        // BarPolicy and cached here on what it is built from, so this allocates only when something changed.
        private void DrawLabel(Rect bar, int screenWidth, int screenHeight, float opacity)
        {
            // A missing config entry means show the name or numbers.
            bool showName = Plugin.ShowName == null || Plugin.ShowName.Value;
            bool showNumbers = Plugin.ShowNumbers == null || Plugin.ShowNumbers.Value;

            EnsureLabel(showName, showNumbers);
            if (_label.Length == 0) return;

            float scale = BarPolicy.ResolutionScale(screenHeight);
            _labelStyle.fontSize = Mathf.RoundToInt(BarPolicy.NumberSize(Plugin.NumberSize.Value, screenHeight));

            float line = _labelStyle.fontSize + 8f * scale;
            float outline = 1f * scale;
            float pad = 96f * scale;

            Rect label = new Rect(bar.x - pad, bar.y - line, bar.width + pad * 2f, line);
            // The label is wider than the bar by pad on each side. It is clamped inside the screen
            // with a margin. The Mathf.Max keeps the upper bound at or above the lower one when
            // the label is wider than the screen.
            label.x = Mathf.Clamp(label.x, outline + 5f * scale, Mathf.Max(outline + 5f * scale, screenWidth - label.width - outline - 5f * scale));
            label.y = Mathf.Max(label.y, 4f * scale);

            // The text is drawn twice: first in the shadow colour, offset by one scaled pixel,
            // then in ink on top, which gives a drop shadow.
            GUI.color = new Color(Shadow.r, Shadow.g, Shadow.b, 0.78f * opacity);
            GUI.Label(new Rect(label.x + outline, label.y + outline, label.width, label.height), _label, _labelStyle);
            GUI.color = new Color(Ink.r, Ink.g, Ink.b, 0.94f * opacity);
            GUI.Label(label, _label, _labelStyle);
        }

        private void EnsureLabel(bool showName, bool showNumbers)
        {
            // The cache is keyed on the rounded display values, so fractional health changes that
            // round the same do not rebuild the string. The name is compared by reference and only
            // changes when a new target is acquired.
            int health = BarPolicy.DisplayValue(_health);
            int maxHealth = BarPolicy.DisplayValue(_maxHealth);
            if (health == _labelHealth && maxHealth == _labelMaxHealth &&
                showName == _labelNamed && showNumbers == _labelNumbered && ReferenceEquals(_labelName, _name))
                return;

            _labelHealth = health;
            _labelMaxHealth = maxHealth;
            _labelNamed = showName;
            _labelNumbered = showNumbers;
            _labelName = _name;
            _label = BarPolicy.Label(_name, _health, _maxHealth, showName, showNumbers);
        }

        private static void Fill(Rect rect, Color color)
        {
            // Zero-width parts are skipped, for example the fill at 0 health. The white texture
            // takes its colour from GUI.color.
            if (rect.width <= 0f || rect.height <= 0f) return;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
        }

        private void EnsureStyle()
        {
            // The style is built lazily because Unity only allows GUI.skin to be read inside
            // OnGUI.
            if (_labelStyle != null) return;
            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Overflow,
                richText = false,
            };
        }

        private static void ReadHealth(EnemyAgent enemy, out float health, out float maxHealth)
        {
            health = 0f;
            maxHealth = 0f;
            try
            {
                Dam_EnemyDamageBase damage = enemy.Damage;
                if (damage == null) return;
                // If Damage is null or throws, both values stay 0, and FillFraction then gets 0
                // over 0.
                health = damage.Health;
                maxHealth = damage.HealthMax;
            }
            catch { /* the bar then shows an empty track rather than failing */ }
        }

        // Enemy data id, for the name lookup.
        private static uint SafeDataId(EnemyAgent enemy)
        {
            // 0 is returned as the data id when it cannot be read, and it goes to
            // EnemyNames.Resolve like any other id.
            try { return enemy.EnemyDataID; }
            catch { return 0u; }
        }

        // GetInstanceID can throw on a destroyed Unity object.
        private static int SafeId(EnemyAgent enemy)
        {
            try { return enemy.GetInstanceID(); }
            catch { return int.MinValue; }
        }

        private void Drop()
        {
            _target = null;
            _haveTarget = false;
            _hasAnchor = false;
            _shownFor = 0f;
            // The lost timer is set to BarPolicy.DroppedLostSeconds instead of 0. With the anchor
            // also cleared, OnGUI has no saved position to fall back on.
            _lostFor = BarPolicy.DroppedLostSeconds;
        }

        private void LogDiagnostics(bool focused)
        {
            // This logs only when focus changes. _wasFocused is updated before the Diagnostics
            // check, so turning logging on does not report an old change.
            if (focused == _wasFocused) return;
            _wasFocused = focused;
            if (Plugin.Diagnostics == null || !Plugin.Diagnostics.Value) return;
            if (_diagnostics++ < 16)
                Plugin.Instance?.Log.LogInfo("[BAR] reason=" + FocusTracker.Reason + ";focused=" + focused +
                                             ";hits=" + FocusTracker.HitsSeen + ";enemyHits=" + FocusTracker.EnemyHits +
                                             ";mask=0x" + FocusTracker.MaskValue.ToString("X8") + ";distance=" + FocusTracker.Distance.ToString("0.0") + "m");
        }

        private void Warn(string stage, string detail)
        {
            // At most five warnings are logged over the component's lifetime.
            if (_warnings++ < 5) Plugin.Instance?.Log.LogWarning("[BAR] " + stage + ": " + detail);
        }
    }
}
