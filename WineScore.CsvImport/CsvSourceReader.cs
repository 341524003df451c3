using System.Text;

namespace WineScore.CsvImport;

/// <summary>
/// Načte soubor CSV do <see cref="SourceTable"/>: první řádek je záhlaví, oddělovač je středník
/// nebo čárka podle toho, kterého je v záhlaví víc.
/// </summary>
public static class CsvSourceReader
{
    /// <summary>
    /// Načte soubor CSV.
    /// </summary>
    /// <param name="path">Cesta k souboru.</param>
    /// <returns>Záhlaví a datové řádky; řádek může mít méně buněk než záhlaví.</returns>
    public static SourceTable Read(string path)
    {
        string text;
        try
        {
            // UTF-8, with or without a BOM, when the bytes are valid UTF-8.
            text = File.ReadAllText(path, new UTF8Encoding(false, throwOnInvalidBytes: true));
        }
        catch (DecoderFallbackException)
        {
            // Else Windows-1250, in which Czech spreadsheet programs save "CSV (oddělený středníkem)".
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = File.ReadAllText(path, Encoding.GetEncoding(1250));
        }
        string headerLine = text.Split('\n', 2)[0];
        // A semicolon wins a tie, which is how spreadsheet programs with a decimal comma write CSV.
        char separator = headerLine.Count(c => c == ';') >= headerLine.Count(c => c == ',') ? ';' : ',';

        List<string[]> rows = [];
        List<string> row = [];
        StringBuilder field = new();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // Inside quotes a doubled quote is one quote character, and separators and line
                // breaks are part of the value.
                if (c != '"')
                {
                    field.Append(c);
                }
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    quoted = false;
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == separator)
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                row.Add(field.ToString());
                field.Clear();
                rows.Add([.. row]);
                row.Clear();
            }
            else
            {
                field.Append(c);
            }
        }

        // The last line may end without a line break.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add([.. row]);
        }

        // Blank lines carry no data.
        rows.RemoveAll(r => r.Length == 1 && r[0].Length == 0);
        return rows.Count == 0
            ? new SourceTable([], [])
            : new SourceTable(rows[0], rows.Skip(1).ToList());
    }
}
