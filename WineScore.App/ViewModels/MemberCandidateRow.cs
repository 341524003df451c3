/*
 * Wraps a taster entity for a selection list, adding a localized preference label and two
 * assignment slots (committee and table colour) that raise change notifications for data binding.
 * Changing the committee also announces the derived table label, and clearing the committee also
 * clears the colour.
 */
using System.ComponentModel;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

/// <summary>Adapter over <see cref="Degustator"/> with selection-specific members: assigned committee and table colour.</summary>
public sealed class MemberCandidateRow : INotifyPropertyChanged
{
    private Committee? _assignedCommittee;
    private TableColorCategory? _assignedTableColor;

    public MemberCandidateRow(Degustator degustator)
    {
        Degustator = degustator;
    }

    public Degustator Degustator { get; }

    public string Name => Degustator.Name;

    /// <summary>
    /// Any preference other than White or Red falls through to the no-preference label.
    /// </summary>
    public string PreferenceLabel => Degustator.Preference switch
    {
        TasterPreference.White => "Bílá",
        TasterPreference.Red => "Červená",
        _ => "Bez preference",
    };

    public Committee? AssignedCommittee
    {
        get => _assignedCommittee;
        set
        {
            // This is a reference comparison, so a different Committee instance with the same data
            // still counts as a change and notifies.
            if (ReferenceEquals(_assignedCommittee, value))
            {
                return;
            }

            _assignedCommittee = value;
            if (value is null)
            {
                // This goes through the property setter, so the colour's own notification fires
                // before the committee's.
                AssignedTableColor = null;
            }

            OnPropertyChanged(nameof(AssignedCommittee));
            // The label has no setter and is derived from the committee, so its change is raised
            // here; for example, committee number 3 gives "3" and no committee gives an empty
            // string.
            OnPropertyChanged(nameof(AssignedTableLabel));
        }
    }

    public string AssignedTableLabel => AssignedCommittee?.CommitteeNumber.ToString() ?? string.Empty;

    public TableColorCategory? AssignedTableColor
    {
        get => _assignedTableColor;
        set
        {
            if (_assignedTableColor == value)
            {
                return;
            }

            _assignedTableColor = value;
            OnPropertyChanged(nameof(AssignedTableColor));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
