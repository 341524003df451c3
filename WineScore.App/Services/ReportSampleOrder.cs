/*
 * Extension methods give samples and overview rows one report order: grape-variety abbreviation
 * compared ordinally, then the sequence number parsed from the competition number.
 */
using WineScore.App.ViewModels;
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.App.Services;

/// <summary>
/// Jednotné řazení vzorků pro všechny sestavy: odrůda → číslo vzorku.
/// </summary>
public static class ReportSampleOrder
{
    public static IOrderedEnumerable<Sample> InReportOrder(this IEnumerable<Sample> samples)
        => samples.OrderBy(s => s.GrapeVariety?.Abbreviation, StringComparer.Ordinal)
            .ThenBy(s => SampleDisplayOrder.ParseSequenceNumber(s.CompetitionNumber));

    /// <summary>
    /// A null competition number ranks as 0 without calling the parser.
    /// </summary>
    public static IOrderedEnumerable<ScoreOverviewRow> InReportOrder(this IEnumerable<ScoreOverviewRow> rows)
        => rows.OrderBy(r => r.GrapeVarietyAbbreviation, StringComparer.Ordinal)
            .ThenBy(r => r.CompetitionNumber == null ? 0 : SampleDisplayOrder.ParseSequenceNumber(r.CompetitionNumber));
}
