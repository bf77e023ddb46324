/*
 * Works out win-by-two from team scores. Target is the larger of the normal goal and the runner-up
 * plus two, so a goal of 5 at 4–4 becomes 6. HasLead checks that the top score is at least two
 * clear.
 */
using System.Collections.Generic;
using System.Linq;

namespace JaldaTor.Rules;

/// <summary>
/// The score that has to be reached for a win that needs a lead of two: the score the
/// game asks for, unless the points already on offer would not leave that lead.
/// </summary>
internal static class WinByTwo
{
    private const int Lead = 2;

    public static int Target(int goal, IEnumerable<int> scores) => System.Math.Max(goal, RunnerUp(scores) + Lead);

    /// <summary>True when the leader's score leaves the lead needed, whoever is behind.</summary>
    public static bool HasLead(IEnumerable<int> scores)
    {
        var all = scores.ToList();
        return all.Count > 0 && all.Max() - RunnerUp(all) >= Lead;
    }

    /// <summary>
    /// Second-highest score, or 0 when there are fewer than two scores.
    /// </summary>
    private static int RunnerUp(IEnumerable<int> scores) => scores.OrderByDescending(s => s).Skip(1).FirstOrDefault();
}
