/*
 * Parses delimited text into headers and rows. SplitLines splits the content into records while
 * keeping line breaks that fall inside quotes. The delimiter is detected from the first record,
 * and ParseLine then splits every record into trimmed cells. The first non-empty record becomes
 * the header, and records whose cells are all blank are skipped.
 */
using System.Text;

namespace CYSAREN.Core.Import;

public sealed class CsvParseResult
{
    public List<List<string>> Rows { get; set; } = new();

    public List<string> Headers { get; set; } = new();

    public char Delimiter { get; set; }
}

public static class CsvParser
{
    public static CsvParseResult Parse(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Empty records are dropped before the header is chosen, so leading blank lines are
        // ignored; a CRLF blank line is empty once its '\r' is trimmed.
        var lines = SplitLines(content).Where(l => l.Length > 0).ToList();

        if (lines.Count == 0)
        {
            // Empty input returns empty headers and rows, with Delimiter left as '\0'.
            return new CsvParseResult();
        }

        var delimiter = DetectDelimiter(lines[0]);
        var headers = ParseLine(lines[0], delimiter);
        var rows = new List<List<string>>();

        for (var i = 1; i < lines.Count; i++)
        {
            var cells = ParseLine(lines[i], delimiter);

            // Lines like ";;" yield only blank cells and are skipped; rows are neither padded nor
            // cut to the header's length.
            if (cells.Count == 0 || cells.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            rows.Add(cells);
        }

        return new CsvParseResult
        {
            Headers = headers,
            Rows = rows,
            Delimiter = delimiter
        };
    }

    private static char DetectDelimiter(string headerLine)
    {
        var commas = headerLine.Count(c => c == ',');
        var semicolons = headerLine.Count(c => c == ';');
        var tabs = headerLine.Count(c => c == '\t');

        // A tab needs a strict majority; a tie between commas and semicolons, including zero of
        // each, picks ';'. Example: "a,b;c" gives ';'.
        if (tabs > commas && tabs > semicolons)
        {
            return '\t';
        }

        return semicolons < commas ? ',' : ';';
    }

    private static IEnumerable<string> SplitLines(string content)
    {
        var current = new StringBuilder();
        var insideQuotes = false;

        foreach (var character in content)
        {
            if (character == '"')
            {
                // Each quote flips the state, so an escaped "" flips it twice and leaves it
                // unchanged; quotes are kept for ParseLine.
                insideQuotes = !insideQuotes;
                current.Append(character);
                continue;
            }

            if (character == '\n' && !insideQuotes)
            {
                // Strips the '\r' of CRLF endings; a lone '\r' does not end a record.
                yield return current.ToString().TrimEnd('\r');
                current.Clear();
                continue;
            }

            current.Append(character);
        }

        if (current.Length > 0)
        {
            yield return current.ToString().TrimEnd('\r');
        }
    }

    private static List<string> ParseLine(string line, char delimiter)
    {
        var cells = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes a doubled quote is a literal quote: "a""b" yields a"b.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == '"')
            {
                // A quote starts quoted text anywhere in a cell, not only at its start, and the
                // quote character itself is dropped.
                inQuotes = true;
            }
            else if (c == delimiter)
            {
                // Trim runs on the finished cell, so spaces at a cell's edges are removed even
                // when they were inside quotes.
                cells.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last cell is always added, so a line ending with the delimiter gets a trailing empty
        // cell.
        cells.Add(current.ToString().Trim());

        return cells;
    }
}
