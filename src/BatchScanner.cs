using System.Text;

namespace DalneRen.Core;

/// <summary>Aggregate result of a batch scan: one match string per input item.</summary>
public sealed class BatchResult
{
    /// <summary>Matched terms per input item (empty string = no match).</summary>
    public string[] MatchesPerItem { get; init; } = Array.Empty<string>();

    /// <summary>Number of API calls made.</summary>
    public int ApiCalls { get; init; }

    /// <summary>Total characters scanned.</summary>
    public int TotalChars { get; init; }

    /// <summary>Number of items with at least one match.</summary>
    public int FlaggedCount => MatchesPerItem.Count(m => m.Length > 0);
}

/// <summary>
/// Scans many short texts with the fewest possible API calls by joining
/// batches of them with newlines and splitting matches back out by their
/// offset in the joined text.
/// </summary>
public static class BatchScanner
{
    /// <summary>Normalizes all newline forms to \n so an echoed result keeps the length of its source.</summary>
    public static string NormalizeNewlines(string s) =>
        s.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\v', '\n');

    /// <summary>
    /// Scans every item, packing up to settings.BatchChars of text per API
    /// call.
    /// </summary>
    public static BatchResult ScanItems(
        IReadOnlyList<string> items,
        MetisApiClient client,
        MetisSettings settings)
    {
        // Every slot starts as "" so items without matches report an empty string rather than
        // null.
        var perItem = new string[items.Count];
        Array.Fill(perItem, "");
        int apiCalls = 0;
        int totalChars = items.Sum(i => i.Length);
        int first = 0;
        while (first < items.Count)
        {
            // greedily take items while the joined text stays under BatchChars
            var joined = new StringBuilder();
            // Indexed by absolute item position; only slots first..last are meaningful for this
            // batch.
            var starts = new int[items.Count]; // offsets of each item inside the joined text
            int last = first - 1;
            for (int k = first; k < items.Count; k++)
            {
                // The first item of a batch is always taken, even if it alone exceeds BatchChars,
                // so the loop always advances. Example: BatchChars 15000, joined 14990, next item
                // 12 chars: 14990+12+1 > 15000, so it starts the next batch.
                if (k > first && joined.Length + items[k].Length + 1 > settings.BatchChars) break;
                starts[k] = joined.Length;
                // The '\n' separator is why each item costs its length plus 1, and why callers
                // normalize newlines so offsets stay aligned.
                joined.Append(items[k]).Append('\n');
                last = k;
            }
            var res = client.ScanText(joined.ToString());
            apiCalls++;
            foreach (var d in res.Details)
            {
                // Prefers the text as it appeared, falling back to the dictionary term.
                string term = string.IsNullOrEmpty(d.MatchedText) ? d.Term : d.MatchedText;
                if (term.Length == 0) continue;
                // a term that crosses the joined boundary belongs to the item
                // it starts in.
                for (int k = first; k <= last; k++)
                {
                    // A start on the separator itself falls in no item and is dropped.
                    if (d.StartIndex >= starts[k] &&
                        d.StartIndex < starts[k] + items[k].Length)
                    {
                        // Wrapping both sides in ", " makes the duplicate test whole-term and
                        // case-insensitive: "ass" does not match inside "bass, x".
                        if ((", " + perItem[k] + ", ").Contains(", " + term + ", ",
                            StringComparison.OrdinalIgnoreCase)) break;
                        perItem[k] = perItem[k].Length == 0 ? term : perItem[k] + ", " + term;
                        break;
                    }
                }
            }
            // Resumes right after the last item placed in this batch.
            first = last + 1;
        }
        return new BatchResult
        {
            MatchesPerItem = perItem,
            ApiCalls = apiCalls,
            TotalChars = totalChars,
        };
    }

    /// <summary>Truncates a string to a display snippet (newlines folded to spaces).</summary>
    public static string Snippet(string s, int maxLen = 60)
    {
        s = s.Replace('\n', ' ');
        // The cut is by UTF-16 code units and can split a surrogate pair.
        return s.Length <= maxLen ? s : s[..maxLen] + "...";
    }
}
