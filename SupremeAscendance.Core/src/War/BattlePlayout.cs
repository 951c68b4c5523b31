using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.War;

/// <summary>The winner of a battle that must actually be played out.</summary>
public static class BattlePlayout
{
    /// <summary>
    /// Drives a full game on a board generated from the battle's seed. Every
    /// seat in allegiance 0 is played by the human's strategy and every other
    /// seat by the AI's. The human wins when allegiance 0 wins; any other
    /// outcome goes to the AI.
    /// </summary>
    public static Faction Run(BattleSetup setup, RulesConfig rules, MapConfig board, Func<IStrategy> humanSide, Func<IStrategy> aiSide, int turnCap = 20000)
    {
        // The battle's seed overrides the board config's seed, and game setup uses the same seed.
        var map = new MapGenerator().Generate(board with { Seed = setup.Seed });
        var st = GameSetup.Create(map, setup.Players, setup.Seed, rules, setup.Alliances);
        var e = new GameEngine();
        // Each seat gets its own fresh strategy from its alliance's factory, indexed by
        // CurrentPlayer.
        var sides = setup.Alliances.Select(a => a == 0 ? humanSide() : aiSide()).ToArray();

        var turns = 0;
        while (!st.IsOver)
        {
            // Stops a game that never ends; at most turnCap turns run before this throws.
            if (++turns > turnCap) throw new InvalidOperationException($"battle did not finish within {turnCap} turns");
            st = TurnDriver.PlayTurn(e, st, sides[st.CurrentPlayer]).State;
        }
        // A null winner goes to the AI too.
        return st.Winner is { Value: 0 } ? Faction.Human : Faction.Ai;
    }
}
