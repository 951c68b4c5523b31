namespace SupremeAscendance.Core.Rules;

/// <summary>
/// The numbers the rules are played with. Each read of <see cref="Default"/> builds a new record;
/// use a with-expression to change single settings.
/// </summary>
public sealed record RulesConfig(
    int DefenseBonus,
    int BoundaryPenaltyPerLevel,
    int LayerAttackPenalty,
    int MaxDicePerClash,
    int DieSides,
    int TurnOrderBonus,
    int MinReinforcement,
    int ReinforcementDivisor,
    double GroupBonusScale,
    int StalemateTurnLimit)
{
    /// <summary>
    /// Six-sided dice, up to three a side. Ties already go to the defender, so there is no flat
    /// defense bonus; attacking across a layer costs one pip.
    /// </summary>
    public static RulesConfig Default => new(
        DefenseBonus: 0,
        BoundaryPenaltyPerLevel: 0,
        LayerAttackPenalty: 1,
        MaxDicePerClash: 3,
        DieSides: 6,
        TurnOrderBonus: 1,
        MinReinforcement: 3,
        ReinforcementDivisor: 3,
        GroupBonusScale: 1.0,
        StalemateTurnLimit: 60);
}

/// <summary>The alliance a player fights for; players of one alliance never attack each other.</summary>
public readonly record struct AllianceId(int Value);
