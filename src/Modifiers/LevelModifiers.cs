namespace IncreaseHardMod.Modifiers;

/// <summary>
/// Modifier set for a single level, as chosen by the host. Serialized to an
/// object array for synchronization before gameplay begins.
/// </summary>
public sealed class LevelModifiers
{
    public ModifierType Active;
    public int ExtraSouls;
    /// <summary>An additional cut to scrap values, in percent.</summary>
    public int MoneyLossPercent;

    public bool Has(ModifierType m) => (Active & m) != 0;
    public static LevelModifiers Empty => new();
    /// <summary>
    /// Stats alone make a level special even with no active flags.
    /// </summary>
    public bool IsSpecial => Active != 0 || Stats.Length != 0;

    /// <summary>Player max-health multiplier for this level; 100 is unmodified.</summary>
    public int PlayerHpPercent = 100;

    /// <summary>
    /// Field order is the wire format; Deserialize reads the same positions.
    /// </summary>
    public object[] Serialize() => new object[]
        { (int)Active, ExtraSouls, PlayerHpPercent, MoneyLossPercent, Stats };

    public static LevelModifiers Deserialize(object[] data)
    {
        var modifiers = new LevelModifiers();
        // Fewer than four fields yields the default set, 100 percent health.
        if (data == null || data.Length < 4)
            return modifiers;
        modifiers.Active = (ModifierType)(int)data[0];
        modifiers.ExtraSouls = (int)data[1];
        modifiers.PlayerHpPercent = (int)data[2];
        modifiers.MoneyLossPercent = (int)data[3];
        // Per-monster stats trail the payload and are absent on old wires.
        if (data.Length >= 5 && data[4] is int[] ints)
            modifiers.Stats = ints;
        return modifiers;
    }

    public int[] Stats = System.Array.Empty<int>();

    public override string ToString()
        => !IsSpecial
            ? "Normal level (no modifiers)"
            : $"Active=[{Active}], Stats=[{string.Join(",", Stats)}], ExtraSouls={ExtraSouls}, " +
              $"PlayerHpPercent={PlayerHpPercent}, MoneyLossPercent={MoneyLossPercent}";
}
