namespace Allelin;

/// Subsequence matching for the palette: every query character must appear in order, and matches
/// that land on word starts and run together score higher.
internal static class Fuzzy
{
    public static (int score, int[] hits)? Match(string query, string text)
    {
        if (query.Length == 0)
        {
            return (0, []);
        }

        string lower = text.ToLowerInvariant();

        // Positions index both strings; a lowering that changes the length would misalign them.
        if (lower.Length != text.Length)
        {
            return null;
        }

        int[]? best = null;
        int bestScore = int.MinValue;

        foreach (int[]? hits in new[] { Walk(false), Walk(true) })
        {
            if (hits is null)
            {
                continue;
            }

            int score = Score(hits);

            if (score > bestScore)
            {
                best = hits;
                bestScore = score;
            }
        }

        return best is null ? null : (bestScore, best);

        bool IsStart(int i) =>
            i == 0
            || Breaks.Contains(lower[i - 1])
            || (char.IsUpper(text[i]) && char.IsLower(text[i - 1]))
            || (char.IsDigit(text[i]) && !char.IsDigit(text[i - 1]));

        // Whether the rest of the query, from `from` on, still fits in the text from `start` on.
        bool Fits(int from, int start)
        {
            int at = start;

            for (int q = from; q < query.Length; q++)
            {
                while (at < lower.Length && lower[at] != query[q])
                {
                    at++;
                }

                if (at == lower.Length)
                {
                    return false;
                }

                at++;
            }

            return true;
        }

        int[]? Walk(bool preferStarts)
        {
            int[] hits = new int[query.Length];
            int from = 0;

            for (int q = 0; q < query.Length; q++)
            {
                char c = query[q];
                int at = from;

                while (at < lower.Length && lower[at] != c)
                {
                    at++;
                }

                if (at == lower.Length)
                {
                    return null;
                }

                // Move a hit in mid-word to a later word start, unless it continues the previous
                // hit, and only where the rest of the query still fits after it.
                if (preferStarts && !IsStart(at) && (q == 0 || hits[q - 1] != at - 1))
                {
                    for (int later = at + 1; later < lower.Length; later++)
                    {
                        if (lower[later] == c && IsStart(later) && Fits(q + 1, later + 1))
                        {
                            at = later;
                            break;
                        }
                    }
                }

                hits[q] = at;
                from = at + 1;
            }

            return hits;
        }

        int Score(int[] hits)
        {
            int score = 0;
            int previous = -1;

            foreach (int hit in hits)
            {
                score++;

                if (IsStart(hit))
                {
                    score += 8;
                }

                if (previous >= 0 && hit == previous + 1)
                {
                    score += 5;
                }
                else if (previous >= 0)
                {
                    score -= Math.Min(hit - previous - 1, 3);
                }

                previous = hit;
            }

            score -= Math.Min(hits.Length != 0 ? hits[0] : 0, 6) / 2;

            string joined = lower.Replace(" ", "", StringComparison.Ordinal);

            if (joined.StartsWith(query, StringComparison.Ordinal))
            {
                score += 12;
            }

            if (joined == query)
            {
                score += 20;
            }

            return score;
        }
    }

    static readonly HashSet<char> Breaks =
        [' ', '▸', '-', '_', '(', '/', '.', '·', '“', '"', ',', '&', '\''];
}
