using WineScore.Data.Entities;

namespace WineScore.Data.Domain;

public static class MedalSuggestion
{
    // Returns the configured medal band covering the given points, or null if none matches.
    public static MedalSetting? Suggest(decimal points, IEnumerable<MedalSetting> medalSettings)
        => medalSettings.FirstOrDefault(m => points >= m.PointsFrom && points <= m.PointsTo);
}
