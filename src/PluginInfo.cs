/*
 * Constant GUID, display name and version passed to the BepInPlugin attribute.
 */
namespace SelroTra.GTFOEnemyHealthBar
{
    internal static class PluginInfo
    {
        internal const string Guid = "SelroTra.GTFOEnemyHealthBar";
        internal const string Name = "EnemyHealthBar";
        internal const string Version = "1.0.0";
    }
}
