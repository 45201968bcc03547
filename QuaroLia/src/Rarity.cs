/// <summary>
/// Rarity tiers, from Starter at zero up to Epic.
/// </summary>
public enum Rarity
{
    Starter,
    Common,
    Rare,
    Epic
}
