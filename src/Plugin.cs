/*
 * Load binds the General, Layout and Debug settings into static config entries that HealthBarHud
 * and BarPolicy read every frame. It then injects HealthBarHud into the IL2CPP domain and adds it
 * as a component. It also resets FocusTracker, points EnemyNames at the config folder and logs a
 * one-line summary of the main settings. Every entry stays null until Load runs, which is why the
 * HUD null-checks some of them. Registration has to come before AddComponent, because an IL2CPP
 * component type must be known to the runtime before an instance can be created.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.GTFOEnemyHealthBar
{
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// This is set at the start of Load. The HUD logs through it with ?. so it never needs it
        /// to be set.
        /// </summary>
        internal static Plugin? Instance;

        /// <summary>
        /// Update returns early when Enabled is null, before it reads the other entries such as
        /// ToggleKey and MaxDistance directly.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool>? Enabled;
        internal static BepInEx.Configuration.ConfigEntry<KeyCode>? ToggleKey;
        internal static BepInEx.Configuration.ConfigEntry<float>? MaxDistance;
        internal static BepInEx.Configuration.ConfigEntry<string>? Anchor;
        internal static BepInEx.Configuration.ConfigEntry<float>? ScreenAnchorFraction;
        internal static BepInEx.Configuration.ConfigEntry<float>? HeadOffsetMetres;
        internal static BepInEx.Configuration.ConfigEntry<float>? VerticalOffset;
        internal static BepInEx.Configuration.ConfigEntry<float>? MinScreenFraction;
        internal static BepInEx.Configuration.ConfigEntry<float>? MaxScreenFraction;
        internal static BepInEx.Configuration.ConfigEntry<float>? BarWidth;
        internal static BepInEx.Configuration.ConfigEntry<float>? BarHeight;
        internal static BepInEx.Configuration.ConfigEntry<float>? Opacity;
        internal static BepInEx.Configuration.ConfigEntry<bool>? ShowName;
        internal static BepInEx.Configuration.ConfigEntry<bool>? ShowNumbers;
        internal static BepInEx.Configuration.ConfigEntry<float>? NumberSize;
        internal static BepInEx.Configuration.ConfigEntry<bool>? Diagnostics;

        public override void Load()
        {
            // Instance is assigned first, so log calls made during setup already have a target.
            Instance = this;

            Enabled = Config.Bind("General", "Enabled", true,
                "Show a health bar above the enemy the crosshair is focused on.");
            ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F8,
                "Toggle the bar; None disables the key.");
            MaxDistance = Config.Bind("General", "MaxDistance", 60f,
                "Focused enemies further than this (metres) show no bar. Clamped to 5-300.");

            // This is free text. HealthBarHud asks BarPolicy.IsHeadMode, and any value it rejects
            // behaves as Screen mode.
            Anchor = Config.Bind("Layout", "Anchor", "Head",
                "Head anchors the bar above the enemy head and follows the target; Screen pins it to the centre of the configured upper band.");
            HeadOffsetMetres = Config.Bind("Layout", "HeadOffsetMetres", 0.12f,
                "Extra metres above the enemy's model top, on top of the built-in clearance. Clamped to 0-2.");
            ScreenAnchorFraction = Config.Bind("Layout", "ScreenAnchorFraction", 0.3f,
                "Screen mode: vertical position as a fraction of screen height from the top. Clamped to 0.05-0.95.");
            VerticalOffset = Config.Bind("Layout", "VerticalOffset", -8f,
                "Pixel nudge applied to the anchored position; negative moves up. Clamped to -400-400.");
            // OnGUI passes both band fractions to BarPolicy.AnchorY, which limits the vertical
            // position in both Head and Screen mode.
            MinScreenFraction = Config.Bind("Layout", "MinScreenFraction", 0.1f,
                "Top edge of the allowed band, as a fraction of screen height.");
            MaxScreenFraction = Config.Bind("Layout", "MaxScreenFraction", 0.46f,
                "Lower edge of the allowed band, as a fraction of screen height. Keeps the bar clear of the reticle and the centre of view.");

            BarWidth = Config.Bind("Layout", "BarWidth", 200f,
                "Bar length in pixels at 1080p; scales with resolution. Clamped to 90-420.");
            BarHeight = Config.Bind("Layout", "BarHeight", 5f,
                "Bar thickness in pixels at 1080p; scales with resolution. Clamped to 2-16.");
            Opacity = Config.Bind("Layout", "Opacity", 0.55f,
                "Overall bar opacity, 0.15-1. Default keeps it readable but see-through.");
            ShowName = Config.Bind("Layout", "ShowName", true,
                "Show the enemy name next to the bar. Names come from the same table KillFeed uses.");
            ShowNumbers = Config.Bind("Layout", "ShowNumbers", true,
                "Show the remaining / maximum health numbers next to the name.");
            NumberSize = Config.Bind("Layout", "NumberSize", 12f,
                "Label size in pixels at 1080p. Clamped to 8-22.");
            // The config key is LogDiagnostics, while the field is named Diagnostics. When it is
            // false, focus changes are still tracked but not logged.
            Diagnostics = Config.Bind("Debug", "LogDiagnostics", false,
                "Log focus resolution reasons to the BepInEx console for troubleshooting.");

            // The type must be registered with Il2CppInterop before AddComponent can create an
            // instance of it.
            ClassInjector.RegisterTypeInIl2Cpp<HealthBarHud>();
            AddComponent<HealthBarHud>();
            // FocusTracker is reset before the component's first Update runs.
            FocusTracker.Reset();
            // EnemyNames reports through these callbacks, so its messages appear in this plugin's
            // BepInEx log.
            EnemyNames.Initialize(Paths.ConfigPath, m => Log.LogInfo(m), m => Log.LogWarning(m));

            Log.LogInfo(PluginInfo.Name + " " + PluginInfo.Version +
                        " loaded; crosshair-focused enemy health only; read-only (no damage, no network); " +
                        "anchor=" + Anchor.Value + "; opacity=" + Opacity.Value.ToString("0.##") + "; " +
                        "band=" + MinScreenFraction.Value.ToString("0.##") + "-" + MaxScreenFraction.Value.ToString("0.##") + "; " +
                        "name=" + ShowName.Value + "; numbers=" + ShowNumbers.Value + "; " +
                        "toggle=" + ToggleKey.Value + ".");
        }
    }
}
