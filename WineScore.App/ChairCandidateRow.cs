/*
 * Represents one taster in chair selection, who can be marked as a white chair or a red chair but
 * never both. The owner supplies callbacks that say whether another chair of each colour may still
 * be picked, and these are consulted only when a flag is turned on. Any change to either flag
 * clears the committee assignment. When a change is refused, PropertyChanged is still raised so a
 * bound checkbox reads the old value back.
 */
using System.ComponentModel;
using System.Windows;
using WineScore.Data.Entities;

namespace WineScore.App;

public sealed class ChairCandidateRow : INotifyPropertyChanged
{
    /// <summary>
    /// These return false once no more chairs of that colour may be chosen.
    /// </summary>
    private readonly Func<bool> _canAddWhite;
    private readonly Func<bool> _canAddRed;
    private bool _isWhiteChair;
    private bool _isRedChair;
    private Committee? _assignedCommittee;

    public ChairCandidateRow(Degustator degustator, Func<bool> canAddWhite, Func<bool> canAddRed)
    {
        Degustator = degustator;
        _canAddWhite = canAddWhite;
        _canAddRed = canAddRed;
    }

    public Degustator Degustator { get; }
    public string Name => Degustator.Name;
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
            // Reference equality: assigning the same Committee instance again does nothing.
            if (ReferenceEquals(_assignedCommittee, value)) return;
            _assignedCommittee = value;
            // Clearing the committee also clears the colour, but setting a committee leaves the
            // colour alone, so the caller sets AssignedTableColor separately.
            if (value is null) AssignedTableColor = null;
            OnPropertyChanged(nameof(AssignedCommittee));
            OnPropertyChanged(nameof(AssignedTableLabel));
        }
    }

    public string AssignedTableLabel => AssignedCommittee?.CommitteeNumber.ToString() ?? string.Empty;

    private TableColorCategory? _assignedTableColor;

    public TableColorCategory? AssignedTableColor
    {
        get => _assignedTableColor;
        set
        {
            if (_assignedTableColor == value) return;
            _assignedTableColor = value;
            OnPropertyChanged(nameof(AssignedTableColor));
        }
    }

    public bool IsWhiteChair
    {
        get => _isWhiteChair;
        set
        {
            if (value == _isWhiteChair) return;
            if (value)
            {
                // A taster whose preference is the opposite colour needs a Yes first. Declining
                // re-raises the notification with the value unchanged, so a checkbox that already
                // toggled flips back.
                if (Degustator.Preference == TasterPreference.Red
                    && MessageBox.Show(
                        "Hodnotitel má červenou preferenci - opravdu ho chcete udělat bílým předsedou?",
                        "WineScore",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    OnPropertyChanged(nameof(IsWhiteChair));
                    return;
                }

                // The capacity check runs while IsRedChair is still set, so moving a red chair to
                // white needs a free white slot.
                if (!_canAddWhite())
                {
                    System.Windows.MessageBox.Show(
                        "Už je vybráno tolik bílých předsedů, kolik je bílých stolů.",
                        "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                    OnPropertyChanged(nameof(IsWhiteChair));
                    return;
                }
            }

            _isWhiteChair = value;
            // Setting IsRedChair to false skips its checks but still clears AssignedCommittee,
            // which keeps the two flags mutually exclusive.
            if (value) IsRedChair = false;
            // Turning a flag on or off both drop the current committee, because the assignment
            // depended on the old role.
            AssignedCommittee = null;
            OnPropertyChanged(nameof(IsWhiteChair));
        }
    }

    public bool IsRedChair
    {
        get => _isRedChair;
        set
        {
            if (value == _isRedChair) return;
            if (value)
            {
                if (Degustator.Preference == TasterPreference.White
                    && MessageBox.Show(
                        "Hodnotitel má bílou preferenci - opravdu ho chcete udělat červeným předsedou?",
                        "WineScore",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    OnPropertyChanged(nameof(IsRedChair));
                    return;
                }

                if (!_canAddRed())
                {
                    System.Windows.MessageBox.Show(
                        "Už je vybráno tolik červených předsedů, kolik je červených stolů.",
                        "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                    OnPropertyChanged(nameof(IsRedChair));
                    return;
                }
            }

            _isRedChair = value;
            // This mirrors the white setter, so turning red on switches white off.
            if (value) IsWhiteChair = false;
            AssignedCommittee = null;
            OnPropertyChanged(nameof(IsRedChair));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
