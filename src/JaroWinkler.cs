/*
 * Exposes a string similarity score and simple substring and regex search helpers as SQL Server
 * CLR functions. SimilarityScore calls GetCommonCharacters twice, once in each direction with the
 * same window, then compares the two matched sequences position by position to count
 * transpositions. The search helpers turn null inputs into empty strings before calling the
 * matching String or Regex method.
 */
using System;
using System.Data.Sql;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Text;
using System.Text.RegularExpressions;

public class JaroWinkler
{
	 const double defaultMismatchScore = 0.0;
	 const double defaultMatchScore = 1.0;

    [SqlFunction]
    public static SqlDouble SimilarityScore(string source, string target)
    {
        if (source != null && target != null)
        {
            if (source == target)
            {
                return defaultMatchScore;
            }
            // For lengths 4 and 6 this gives 4/2+1 = 3, so source index i searches target indices
            // from max(0, i-3) up to, but not including, min(i+3, target length).
            int halfLength = Math.Min(source.Length, target.Length) / 2 + 1;
            StringBuilder scRes1 = GetCommonCharacters(source, target, halfLength);
            int n = scRes1.Length;
            if (n == 0)
            {
                return defaultMismatchScore;
            }
            StringBuilder scRes2 = GetCommonCharacters(target, source, halfLength);
            // When the two directions find different numbers of common characters, the matches
            // cannot be paired, so the score is the mismatch value.
            if (n != scRes2.Length)
            {
                return defaultMismatchScore;
            }
            int transpositions = 0;
            for (int i = 0; i < n; i++)
            {
                if (scRes1[i] != scRes2[i])
                {
                    transpositions++;
                }
            }
            // Each swapped pair shows up as two mismatched positions, so the count is halved with
            // integer division; "ab" against "ba" gives 2, then 1.
            transpositions /= 2;
            // Worked: "martha" and "marhta" match all 6 characters with 1 transposition, giving
            // 6/18 + 6/18 + 5/18, about 0.944.
            double simScore = (n / (3.0 * source.Length)) + (n / (3.0 * target.Length)) + (n - transpositions) / (3.0 * n);
            return simScore;
        }
        return defaultMismatchScore;
    }

    private static StringBuilder GetCommonCharacters(string source, string target, int distanceSep)
    {
        if (source != null && target != null)
        {
            StringBuilder returnCommons = new StringBuilder(20);
            // Matched characters in this copy are overwritten with '#', so no target character is
            // matched twice.
            StringBuilder copy = new StringBuilder(target);
            int sourceLen = source.Length;
            int targetLen = target.Length;
            for (int i = 0; i < sourceLen; i++)
            {
                char ch = source[i];
                bool found = false;
                // The search stops at the first unused match, so the leftmost one in the window is
                // taken.
                for (int j = Math.Max(0, i - distanceSep);
                j < Math.Min(i + distanceSep, targetLen) && !found; j++)
                {
                    if (copy[j] == ch)
                    {
                        found = true;
                        returnCommons.Append(ch);
                        copy[j] = '#';
                    }
                }
            }
            return returnCommons;
        }
        return null;
    }

    [SqlFunction]
    public static SqlInt32 FirstIndexOf(string text, string searchWord)
    {
        if (searchWord == null || searchWord.GetType() == typeof(DBNull))
            searchWord = "";

        if (text == null || text.GetType() == typeof(DBNull))
            text = "";

        // An empty searchWord, including one that came from null, makes IndexOf return 0.
        return text.IndexOf(searchWord);
    }

    [SqlFunction]
    public static SqlInt32 FirstIndexOfPattern(string text, string pattern)
    {
        if (pattern == null || pattern.GetType() == typeof(DBNull))
            pattern = "";

        if (text == null || text.GetType() == typeof(DBNull))
            text = "";

        Regex rg = new Regex(pattern);
        // When nothing matches, -1 is returned, the same value IndexOf gives when nothing is
        // found.
        if (!rg.IsMatch(text))
            return -1;
        return rg.Match(text).Index;
    }

    [SqlFunction]
    public static SqlInt32 LastIndexOf(string text, string searchWord)
    {
        if (searchWord == null || searchWord.GetType() == typeof(DBNull))
            searchWord = "";

        if (text == null || text.GetType() == typeof(DBNull))
            text = "";

        return text.LastIndexOf(searchWord);
    }

    [SqlFunction]
    public static SqlBoolean Contains(string text, string searchWord)
    {
        if (searchWord == null || searchWord.GetType() == typeof(DBNull))
            searchWord = "";

        if (text == null || text.GetType() == typeof(DBNull))
            text = "";

        return text.Contains(searchWord);
    }
}
