/*
 * Computes a player's reinforcements: owned territories divided by a configured divisor, with a
 * configured minimum, plus shares of map group bonuses. A group pays only if all its territories
 * belong to the player's alliance and the player owns one; the scaled bonus is split evenly among
 * distinct owners.
 */
using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.Rules;

internal static class Reinforcement
{
    public static int Compute(GameState state, int player)
    {
        int owned = 0;
        foreach (TerritoryState t in state.Territories)
        {
            if (t.Owner == player)
            {
                owned++;
            }
        }

        // Integer division truncates: 11 owned with divisor 3 gives 3, raised to MinReinforcement
        // if lower.
        int points = Math.Max(state.Config.MinReinforcement, owned / state.Config.ReinforcementDivisor);

        AllianceId alliance = state.Players[player].Alliance;
        int bonus = 0;
        // Parents and their nested groups are each paid, so one territory can feed several
        // bonuses.
        foreach (Group group in Groups(state.Map.Root))
        {
            bonus += GroupShare(group, state, player, alliance);
        }

        return points + bonus;
    }

    private static int GroupShare(Group group, GameState state, int player, AllianceId alliance)
    {
        var owners = new HashSet<int>();
        foreach (int territory in Members(group))
        {
            int owner = state.Territories[territory].Owner;
            if (state.Players[owner].Alliance != alliance)
            {
                // One territory held outside the alliance voids the whole group.
                return 0;
            }

            owners.Add(owner);
        }

        if (!owners.Contains(player))
        {
            return 0;
        }

        int pool = (int)Math.Round(group.Bonus * state.Config.GroupBonusScale, MidpointRounding.AwayFromZero);
        // Remainders are dropped: a pool of 7 split between 2 owners gives each 3.
        return pool / owners.Count;
    }

    private static IEnumerable<Group> Groups(Group root)
    {
        yield return root;
        foreach (Group child in root.Children)
        {
            foreach (Group nested in Groups(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Only leaf groups' own lists are yielded; a group with children contributes just its
    /// descendants' members.
    /// </summary>
    internal static IEnumerable<int> Members(Group group)
    {
        if (group.Children.Count == 0)
        {
            foreach (int member in group.Members)
            {
                yield return member;
            }

            yield break;
        }

        foreach (Group child in group.Children)
        {
            foreach (int member in Members(child))
            {
                yield return member;
            }
        }
    }
}
