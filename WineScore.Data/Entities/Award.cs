/*
 * Records an award given to one sample: its type, an optional medal band, a note, the date and who
 * granted it.
 */
namespace WineScore.Data.Entities;

public enum AwardType
{
    Medal    = 0,
    Champion = 1,
}

public class Award
{
    public int       Id             { get; set; }

    public int       SampleId       { get; set; }
    public Sample    Sample         { get; set; } = null!;

    public AwardType Type           { get; set; }

    /// <summary>
    /// This foreign key is nullable, so an award can exist without any medal band.
    /// </summary>
    public int?      MedalSettingId { get; set; }
    public MedalSetting? MedalSetting { get; set; }

    public string?   Note           { get; set; }

    public DateTime  Date           { get; set; }

    public string    AwardedBy      { get; set; } = string.Empty;
}
