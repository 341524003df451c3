namespace WineScore.App.Services;

/// <summary>
/// Omezení free edice: max. 100 vzorků ve výstupech.
/// </summary>
public static class SampleLimiter
{
    public const int FreeSampleLimit = 100;

    public static string FreeEditionNoticeText
        => $"Běží zkušební (free) verze s omezením na {FreeSampleLimit} vzorků. " +
           "Zobrazená i uložená data v této sestavě jsou touto hranicí omezena.";

    /// <summary>
    /// Vrátí položky beze změny pro plnou verzi, jinak maximálně <see cref="FreeSampleLimit"/>
    /// (nejdřív seřazených podle <paramref name="orderBy"/>) a info, jestli se něco oříslo.
    /// </summary>
    public static (IReadOnlyList<T> Items, bool Limited) Apply<T, TKey>(
        IReadOnlyList<T> items,
        Func<T, TKey> orderBy,
        bool isPaidEdition)
    {
        // At or under the limit, the list is returned in its original order; for example, exactly
        // 100 items come back unchanged with false.
        if (isPaidEdition || items.Count <= FreeSampleLimit)
            return (items, false);

        // Over the limit, the items are sorted first and then cut. For example, 120 items become
        // the first 100 by key, flagged true.
        return (items.OrderBy(orderBy).Take(FreeSampleLimit).ToList(), true);
    }
}
