using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.Rules;

public static class Combat
{
    // Bonificación de defensa, más penalización por nivel de frontera y por atacar entre capas.
    public static int DefenderModifier(Map map, RulesConfig config, int from, int to)
    {
        var mod = config.DefenseBonus + config.BoundaryPenaltyPerLevel * BoundaryLevel(map, from, to);
        if (map.Territories[from].Position.Layer != map.Territories[to].Position.Layer)
            mod += config.LayerAttackPenalty;
        return mod;
    }

    // Grupo común más profundo; nivel = depth - (depth de ese grupo).
    public static int BoundaryLevel(Map map, int from, int to)
    {
        var pathFrom = new List<Group>();
        var pathTo = new List<Group>();
        FindPath(map.Root, from, pathFrom);
        FindPath(map.Root, to, pathTo);
        var common = 0;
        while (common < pathFrom.Count && common < pathTo.Count && pathFrom[common].Id == pathTo[common].Id)
            common++;
        // The root is depth 0, so common - 1 is the shared group's depth. With GroupingDepth 3,
        // sharing the root and one child gives common 2 and level 2.
        return Math.Max(0, map.Config.GroupingDepth - (common - 1));
    }

    // Exacta: proporción de pares de dados en que el atacante supera al dado del defensor más el modificador.
    public static double DuelWinProbability(int sides, int modifier)
    {
        var wins = 0;
        for (var a = 1; a <= sides; a++)
            for (var d = 1; d <= sides; d++)
                if (a > d + modifier) wins++;
        // Ties go to the defender, so sides 6 with modifier 0 gives 15/36. The long cast keeps
        // sides*sides from overflowing int.
        return wins / (double)((long)sides * sides);
    }

    // P(el atacante elimina a todos los defensores), perdiendo un lado una unidad por duelo.
    public static double EngagementWinProbability(int attackers, int defenders, double perDuelWin)
    {
        if (defenders <= 0) return 1;
        if (attackers <= 0) return 0;
        var m = new double[attackers + 1, defenders + 1];
        // Zero defenders left counts as a win, and m[0, d] stays 0 as a loss.
        for (var a = 1; a <= attackers; a++) m[a, 0] = 1;
        for (var a = 1; a <= attackers; a++)
            for (var d = 1; d <= defenders; d++)
                m[a, d] = perDuelWin * m[a, d - 1] + (1 - perDuelWin) * m[a - 1, d];
        return m[attackers, defenders];
    }

    private static bool FindPath(Group g, int target, List<Group> path)
    {
        path.Add(g);
        if (g.Children.Count == 0)
        {
            if (g.Members.Contains(target)) return true;
        }
        else
        {
            foreach (var child in g.Children)
                if (FindPath(child, target, path)) return true;
        }
        // Backtrack so the path holds only the root-to-leaf chain of the first leaf that contains
        // target.
        path.RemoveAt(path.Count - 1);
        return false;
    }
}
