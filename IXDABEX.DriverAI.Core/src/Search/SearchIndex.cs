using System.Globalization;
using System.Text;

namespace IXDABEX.DriverAI.Core.Search;

public sealed record SearchEntry(SearchKind Kind, string Title, string Subtitle, string Route,
                                 IReadOnlyList<string> Keywords, string? Parameter = null);

public sealed record SearchHit(SearchEntry Entry, int Score);

/// <summary>Global search over functions, devices, drivers, repairs, settings and help.</summary>
public sealed class SearchIndex
{
    private readonly object _gate = new();
    private readonly List<SearchEntry> _entries = [];

    /// <summary>Lower case without accents or ¿?, with '-' read as a space.</summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark || ch is '¿' or '?') continue;
            sb.Append(ch == '-' ? ' ' : ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC).Trim();
    }

    public void Add(SearchEntry entry) { lock (_gate) _entries.Add(entry); }

    public void ReplaceKind(SearchKind kind, IEnumerable<SearchEntry> entries)
    {
        var list = entries.ToList();
        lock (_gate) { _entries.RemoveAll(e => e.Kind == kind); _entries.AddRange(list); }
    }

    /// <summary>Every word of the query must appear; title matches rank above keyword matches.</summary>
    public IReadOnlyList<SearchHit> Search(string query, int max)
    {
        var words = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];
        List<SearchEntry> snapshot;
        lock (_gate) snapshot = _entries.ToList();

        var hits = new List<SearchHit>();
        foreach (var e in snapshot)
        {
            var title = Normalize(e.Title);
            var rest = Normalize(string.Join(' ', e.Keywords.Append(e.Subtitle)));
            var score = 0;
            foreach (var w in words)
            {
                if (title.StartsWith(w, StringComparison.Ordinal)) score += 3;
                else if (title.Contains(w, StringComparison.Ordinal)) score += 2;
                else if (rest.Contains(w, StringComparison.Ordinal)) score += 1;
                else { score = 0; break; }
            }
            if (score > 0) hits.Add(new SearchHit(e, score));
        }
        return hits.OrderByDescending(h => h.Score).ThenBy(h => h.Entry.Title, StringComparer.CurrentCulture).Take(max).ToList();
    }
}
