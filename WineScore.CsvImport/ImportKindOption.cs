namespace WineScore.CsvImport;

/// <summary>
/// Volba typu importu v horním ComboBoxu.
/// </summary>
public sealed record ImportKindOption(ImportKind Kind, string Label)
{
    /// <summary>
    /// ComboBox shows items via ToString, so the label is what the user sees.
    /// </summary>
    public override string ToString() => Label;
}
