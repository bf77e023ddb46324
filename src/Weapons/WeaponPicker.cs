/*
 * Picks one name per call from the pool passed in, in one of three orders: uniform, weighted
 * against names that came up often, or in cycles without repeats. Each instance keeps its counts,
 * the names used in the current cycle and its last pick across calls and across pools, and the
 * random source is injected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaTor.Weapons;

internal class WeaponPicker(Func<double> random)
{
    private const double WeightPerRepeat = 0.25;

    private readonly Dictionary<string, int> _counts = [];
    private readonly HashSet<string> _usedThisCycle = [];
    private string _last;

    public string Pick(ICollection<string> pool, PickOrder order) => Pick(pool, order, new HashSet<string>(), true);

    public string Pick(ICollection<string> pool, PickOrder order, ISet<string> nonLethal, bool allowNonLethal)
    {
        var candidates = pool.Where(w => allowNonLethal || !nonLethal.Contains(w)).ToList();
        if (candidates.Count == 0) return null;

        var pick = order switch
        {
            PickOrder.WeightedRandom => Weighted(candidates),
            PickOrder.CycleRandom => Uniform(LeftInCycle(candidates, nonLethal)),
            _ => Uniform(candidates)
        };

        _counts[pick] = Count(pick) + 1;
        _usedThisCycle.Add(pick);
        _last = pick;
        return pick;
    }

    private List<string> LeftInCycle(List<string> candidates, ISet<string> nonLethal)
    {
        var left = candidates.Where(w => !_usedThisCycle.Contains(w)).ToList();
        if (left.Count == 0)
        {
            // When the cycle is finished, only the current candidates are cleared, and the last
            // pick sits out so the new cycle does not open with a repeat.
            _usedThisCycle.ExceptWith(candidates);
            left = candidates.Count > 1 ? candidates.Where(w => w != _last).ToList() : candidates;
        }
        // If names from the nonLethal set are at least half of what is left, only those are
        // offered: 2 of 4 left gives a choice between those 2, while 1 of 3 keeps all 3.
        var nonLethalLeft = left.Where(nonLethal.Contains).ToList();
        return nonLethalLeft.Count > 0 && 2 * nonLethalLeft.Count >= left.Count ? nonLethalLeft : left;
    }

    private string Weighted(List<string> candidates)
    {
        var fewest = candidates.Min(Count);
        // Each pick above the lowest count divides a weight by 4, so counts 0, 1, 2 weigh 1, 0.25,
        // 0.0625; a draw of 0.9 gives a roll of 1.18, which passes the first and lands on the
        // second.
        var weights = candidates.Select(w => Math.Pow(WeightPerRepeat, Count(w) - fewest)).ToList();
        var roll = random() * weights.Sum();
        for (var i = 0; i < candidates.Count; i++)
        {
            roll -= weights[i];
            if (roll < 0) return candidates[i];
        }
        return candidates[^1];
    }

    private string Uniform(List<string> candidates) => candidates[Math.Min((int)(random() * candidates.Count), candidates.Count - 1)];

    private int Count(string weapon) => _counts.TryGetValue(weapon, out var count) ? count : 0;
}
