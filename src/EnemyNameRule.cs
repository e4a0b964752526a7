/*
 * Carries one name rule; a DataBlockId of zero means the rule matches by raw name alone.
 */
namespace SelroTra.GTFOEnemyHealthBar;

public sealed class EnemyNameRule
{
    public uint DataBlockId { get; set; }
    public string RawName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
