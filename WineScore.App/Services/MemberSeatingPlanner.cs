using WineScore.Data.Entities;

namespace WineScore.App.Services;

/// <summary>
/// Seats degustators on committees of their preferred wine type (white-wine committees take
/// degustators preferring white wine first, red-wine ones those preferring red), spreading them
/// evenly across committees of the same wine type so table sizes stay within 1 of each other.
/// Degustators with no preference are split between the two wine types so both end up with
/// similar table sizes. When a committee's preferred pool runs out, it is filled from the other
/// pool.
/// Pure algorithm fed plain entities; the caller resolves the result back onto tracked entities
/// and saves it.
/// </summary>
public static class MemberSeatingPlanner
{
    public static List<(Degustator Member, Committee To)> Plan(
        IReadOnlyList<Degustator> remainingPool,
        IReadOnlyList<Committee> whiteCommittees,
        IReadOnlyList<Committee> redCommittees,
        Random random)
    {
        var result = new List<(Degustator Member, Committee To)>();
        // No committees or nobody to seat yields an empty plan.
        if (whiteCommittees.Count + redCommittees.Count == 0 || remainingPool.Count == 0)
        {
            return result;
        }

        var whiteOnly = remainingPool
            .Where(d => d.Preference == TasterPreference.White)
            .OrderBy(_ => random.Next()).ToList();
        var redOnly = remainingPool
            .Where(d => d.Preference == TasterPreference.Red)
            .OrderBy(_ => random.Next()).ToList();
        var none = remainingPool
            .Where(d => d.Preference == TasterPreference.None)
            .OrderBy(_ => random.Next()).ToList();

        // Split the preference-less degustators so that both wine types end up with
        // similar table sizes.
        var noneForWhite = SplitNoneForWhite(whiteOnly.Count, redOnly.Count, none.Count, whiteCommittees.Count, redCommittees.Count);

        // The second shuffle mixes preference-less members in with the preferring ones, so a
        // committee short of its target gets a random mix rather than only one group.
        var whitePreferring = whiteOnly
            .Concat(none.Take(noneForWhite))
            .OrderBy(_ => random.Next())
            .ToList();
        var redPreferring = redOnly
            .Concat(none.Skip(noneForWhite))
            .OrderBy(_ => random.Next())
            .ToList();

        // No committees of a wine type means its preferring degustators are seated on the
        // other wine type's committees rather than left unseated.
        if (whiteCommittees.Count == 0)
        {
            redPreferring.AddRange(whitePreferring);
            whitePreferring.Clear();
        }

        if (redCommittees.Count == 0)
        {
            whitePreferring.AddRange(redPreferring);
            redPreferring.Clear();
        }

        var whiteTargets = ComputeTargets(whiteCommittees, whitePreferring.Count, random);
        var redTargets = ComputeTargets(redCommittees, redPreferring.Count, random);

        // Committees are visited in random order so, when pools run short, the shortfall does not
        // always hit the same committee.
        foreach (var committee in whiteCommittees.OrderBy(_ => random.Next()))
        {
            FillFrom(result, committee, whiteTargets[committee], whitePreferring, redPreferring);
        }

        foreach (var committee in redCommittees.OrderBy(_ => random.Next()))
        {
            // White committees fill first, so red committees can only fall back on
            // white-preferring members left over after that.
            FillFrom(result, committee, redTargets[committee], redPreferring, whitePreferring);
        }

        return result;
    }

    /// <summary>
    /// How many of the preference-less degustators are seated on white-wine committees: the
    /// number that makes (whiteCount + x) / whiteTables equal (redCount + noneCount - x) / redTables,
    /// rounded and clamped to 0..noneCount.
    /// </summary>
    internal static int SplitNoneForWhite(int whiteCount, int redCount, int noneCount, int whiteTables, int redTables)
    {
        if (noneCount == 0 || whiteTables == 0)
        {
            return 0;
        }

        if (redTables == 0)
        {
            return noneCount;
        }

        // Solving (w + x) / W = (r + n - x) / R gives x = (W(r + n) - Rw) / (W + R). Example: w =
        // 2, r = 4, n = 6, W = 2, R = 1 gives (20 - 2) / 3 = 6.
        var result = (int)Math.Round(
            (whiteTables * (double)(redCount + noneCount) - redTables * (double)whiteCount) / (redTables + whiteTables),
            MidpointRounding.AwayFromZero);
        return Math.Clamp(result, 0, noneCount);
    }

    private static void FillFrom(
        List<(Degustator Member, Committee To)> result,
        Committee committee,
        int need,
        List<Degustator> primary,
        List<Degustator> fallback)
    {
        var taken = TakeInto(result, committee, primary, need);
        TakeInto(result, committee, fallback, need - taken);
    }

    private static int TakeInto(
        List<(Degustator Member, Committee To)> result, Committee committee, List<Degustator> pool, int count)
    {
        // Negative counts are treated as zero and the take never exceeds the pool, so a caller may
        // pass need minus taken freely.
        var take = Math.Min(Math.Max(count, 0), pool.Count);
        for (var i = 0; i < take; i++)
        {
            result.Add((pool[0], committee));
            pool.RemoveAt(0);
        }

        return take;
    }

    private static Dictionary<Committee, int> ComputeTargets(
        IReadOnlyList<Committee> committees,
        int poolSize,
        Random random)
    {
        if (committees.Count == 0)
        {
            return new Dictionary<Committee, int>();
        }

        // Example: 11 members on 3 committees gives base 3 with 2 random committees getting 4, so
        // sizes differ by at most 1 and sum to the pool.
        var baseCount = poolSize / committees.Count;
        var extra = poolSize % committees.Count;

        var extraCommittees = committees
            .OrderBy(_ => random.Next())
            .Take(extra)
            .ToHashSet();

        return committees.ToDictionary(c => c, c => baseCount + (extraCommittees.Contains(c) ? 1 : 0));
    }
}
