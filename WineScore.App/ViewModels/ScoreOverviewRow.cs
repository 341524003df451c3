/*
 * Flattens a Score and its sample's awards into read-only columns for overview grids and exports.
 * Every value is computed on read from the wrapped entities.
 */
using System.Collections.Generic;
using WineScore.Data.Domain;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

public class ScoreOverviewRow
{
    public required Score Score { get; init; }
    public required List<Award> SampleAwards { get; init; }
    public string? SuggestedMedalName { get; init; }

    /// <summary>
    /// Sample-based properties use null-conditional access, so an unloaded sample or related entity
    /// yields null instead of throwing.
    /// </summary>
    public string? CompetitionNumber => Score.Sample?.CompetitionNumber;

    /// <summary>
    /// Pořadové číslo vzorku odvozené z jeho soutěžního čísla. Neukládá se; prázdný řetězec,
    /// není-li soutěžní číslo známé.
    /// </summary>
    public string SampleSequenceNumber =>
        CompetitionNumber is null ? string.Empty : SampleDisplayOrder.ParseSequenceNumber(CompetitionNumber).ToString();
    public int? WinemakerId => Score.Sample?.WinemakerId;
    public string? WinemakerName => Score.Sample?.Winemaker?.Name;
    public string? WinemakerAddress => Score.Sample?.Winemaker?.Address;

    public string? Town => Score.Sample?.Winemaker?.Municipality?.Name;

    public string? GrapeVarietyName => Score.Sample?.GrapeVariety?.Name;
    public string? GrapeVarietyAbbreviation => Score.Sample?.GrapeVariety?.Abbreviation;
    public int? WineVintage => Score.Sample?.WineVintage;
    public string? WinePredicateName => Score.Sample?.WinePredicate?.Name;
    public decimal? SugarContent => Score.Sample?.SugarContent;
    public string? Note => Score.Sample?.Note;
    /// <summary>
    /// Non-nullable because it reads the required Score itself.
    /// </summary>
    public decimal Points => Score.Points;

    public string AwardText
    {
        get
        {
            if (SampleAwards.Count == 0) return string.Empty;
            // Champion awards read Šampion, and others show their medal setting's name, or Medaile
            // if none is loaded. For example, a champion and a medal without a setting give
            // "Šampion, Medaile".
            return string.Join(", ", SampleAwards.Select(a =>
                a.Type == AwardType.Champion ? "Šampion" : a.MedalSetting?.Name ?? "Medaile"));
        }
    }
}
