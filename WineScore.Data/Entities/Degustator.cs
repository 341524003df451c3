/*
 * Describes a taster with a name, an experience level, an optional municipality and a white or red
 * preference. Three flags are kept only in memory.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace WineScore.Data.Entities;

public enum TasterPreference
{
    None,
    White,
    Red,
}

public class Degustator
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Because of NotMapped, these three values are never stored and keep their defaults after
    /// loading unless code sets them.
    /// </summary>
    [NotMapped]
    public bool IsAssignedInCurrentExhibition { get; set; }

    [NotMapped]
    public bool IsRegisteredInCurrentExhibition { get; set; }

    [NotMapped]
    public int RegistrationOrder { get; set; }

    public int ExperienceLevel { get; set; } = 3;
    public int? MunicipalityId { get; set; }
    public Municipality? Municipality { get; set; }
    public TasterPreference Preference { get; set; } = TasterPreference.None;
}
