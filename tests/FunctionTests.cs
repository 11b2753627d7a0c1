using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.SqlServer.Server;
using RegexTools;
using Xunit;

// Jobs 8-23, called with the Sql types that SQL Server passes.
public class FunctionTests
{
    private static readonly byte[] Text = Encoding.UTF8.GetBytes("hello hello hello");

    [Fact]
    public void CompressGivesDeflateData()
    {
        var output = new MemoryStream();
        // DeflateStream reads the output back, so Compress writes raw Deflate data with no header.
        new DeflateStream(new MemoryStream(CompressionTools.Compress(new SqlBytes(Text)).Value), CompressionMode.Decompress).CopyTo(output);
        Assert.Equal(Text, output.ToArray());
    }

    [Fact]
    public void DecompressGivesTheBytesBackAndNullStaysNull()
    {
        Assert.Equal(Text, CompressionTools.Decompress(new SqlBytes(CompressionTools.Compress(new SqlBytes(Text)).Value)).Value);
        // Compress keeps a Sql Null, while Decompress gives a plain null.
        Assert.True(CompressionTools.Compress(SqlBytes.Null).IsNull);
        Assert.Null(CompressionTools.Decompress(SqlBytes.Null));
    }

    [Fact]
    public void LevenshteinCountsEditsAndCanIgnoreCase()
    {
        // k becomes s, e becomes i, and g is inserted: 3 edits.
        Assert.Equal(3, Levenshtein.EditDistance("kitten", "sitting", false).Value);
        // With the flag false, case counts, so this is three substitutions.
        Assert.Equal(3, Levenshtein.EditDistance("ABC", "abc", false).Value);
        Assert.Equal(0, Levenshtein.EditDistance("ABC", "abc", true).Value);
    }

    [Fact]
    public void DamerauLevenshteinCountsASwapAsOneEdit()
    {
        // Plain Levenshtein would count two substitutions here.
        Assert.Equal(1, DamerauLevenshtein.EditDistance("ab", "ba", false).Value);
        Assert.Equal(1, DamerauLevenshtein.EditDistance("abcd", "ACBD", true).Value);
    }

    [Fact]
    public void SimilarityScoreIsJaroOfBothStrings()
    {
        // Six characters match with one transposition: (6/6 + 6/6 + 5/6) / 3 ≈ 0.944, which is
        // plain Jaro with no prefix bonus.
        Assert.Equal(0.944, JaroWinkler.SimilarityScore("MARTHA", "MARHTA").Value, 3);
        // No common characters give 0.
        Assert.Equal(0.0, JaroWinkler.SimilarityScore("abc", "xyz").Value);
    }

    [Fact]
    public void FirstIndexOfIsZeroBased()
    {
        // The first 'o' in "hello world" is at zero-based index 4.
        Assert.Equal(4, JaroWinkler.FirstIndexOf("hello world", "o").Value);
    }

    [Fact]
    public void LastIndexOfIsZeroBased()
    {
        // The last 'o' is at zero-based index 7.
        Assert.Equal(7, JaroWinkler.LastIndexOf("hello world", "o").Value);
    }

    [Fact]
    public void FirstIndexOfPatternGivesTheFirstMatchOrMinusOne()
    {
        // "2026" starts at index 6, and no match gives -1.
        Assert.Equal(6, JaroWinkler.FirstIndexOfPattern("order 2026", "[0-9]+").Value);
        Assert.Equal(-1, JaroWinkler.FirstIndexOfPattern("order", "[0-9]+").Value);
    }

    [Fact]
    public void ContainsFindsAWord()
    {
        Assert.True(JaroWinkler.Contains("hello world", "world").Value);
        Assert.False(JaroWinkler.Contains("hello world", "moon").Value);
    }

    [Fact]
    public void FirstIndexOfAndContainsTreatNullAsEmpty()
    {
        // A NULL argument acts as the empty string: nothing is found in it, and it is itself found
        // at 0.
        Assert.Equal(-1, JaroWinkler.FirstIndexOf(null, "o").Value);
        Assert.Equal(0, JaroWinkler.FirstIndexOf("hello", null).Value);
        Assert.False(JaroWinkler.Contains(null, "o").Value);
        Assert.True(JaroWinkler.Contains("hello", null).Value);
        Assert.Equal(-1, JaroWinkler.FirstIndexOfPattern(null, "[0-9]+").Value);
        Assert.Equal(0, JaroWinkler.FirstIndexOfPattern("order", null).Value);
    }

    // Reads a table-valued function's rows as SQL Server does, through its FillRowMethodName.
    private static List<object[]> Rows(string function, IEnumerable items)
    {
        // The fill-row method is private static and named by FillRowMethodName.
        var fillRow = typeof(RegexFn).GetMethod(typeof(RegexFn).GetMethod(function).GetCustomAttribute<SqlFunctionAttribute>().FillRowMethodName,
            BindingFlags.NonPublic | BindingFlags.Static);
        var rows = new List<object[]>();
        foreach (var item in items ?? Array.Empty<object>())
        {
            var values = new object[fillRow.GetParameters().Length];
            values[0] = item;
            // Out values are written back into the array after slot 0, which holds the item.
            fillRow.Invoke(null, values);
            rows.Add(values.Skip(1).ToArray());
        }
        return rows;
    }

    [Fact]
    public void RegexMatchesGivesEachMatchWithItsIndexAndLength()
    {
        // Indexes are zero-based: '1' is at 1 with length 1, and '22' is at 3 with length 2.
        Assert.Equal(new[] { new object[] { new SqlString("1"), new SqlInt32(1), new SqlInt32(1) }, new object[] { new SqlString("22"), new SqlInt32(3), new SqlInt32(2) } },
            Rows(nameof(RegexFn.RegExMatches), RegexFn.RegExMatches("a1b22", "[0-9]+", false)));
    }

    [Fact]
    public void RegexSplitGivesEachPiece()
    {
        Assert.Equal(new[] { new object[] { new SqlString("a") }, new object[] { new SqlString("b") }, new object[] { new SqlString("c") } },
            Rows(nameof(RegexFn.RegExSplit), RegexFn.RegExSplit("a,b;c", "[,;]", false)));
    }

    [Fact]
    public void RegexIsMatch()
    {
        Assert.True(RegexFn.RegExIsMatch("a1b22", "[0-9]", false).Value);
        Assert.False(RegexFn.RegExIsMatch("abc", "[0-9]", false).Value);
    }

    [Fact]
    public void RegexReplaceReplacesEachMatch()
    {
        Assert.Equal("a#b#c#", RegexFn.RegExReplace("a1b22c333", "[0-9]+", "#", false).Value);
    }

    [Fact]
    public void RegexOccursCountsMatches()
    {
        Assert.Equal(3, RegexFn.RegExOccurs("a1b22c333", "[0-9]+", false).Value);
    }

    [Fact]
    public void RegexInstrGivesTheFirstMatchIndex()
    {
        // '22' starts at 3, and no match gives -1.
        Assert.Equal(3, RegexFn.RegExInstr("a1b22c333", "[0-9]{2}", false).Value);
        Assert.Equal(-1, RegexFn.RegExInstr("abc", "[0-9]", false).Value);
    }

    [Fact]
    public void RegexSubstrGivesAMatchFromAStartOffset()
    {
        // From offset 0 the matches are 1, 22 and 333, so number 1 gives '22'. From offset 2 they
        // are 22 and 333, so number 1 gives '333'.
        Assert.Equal("22", RegexFn.RegExSubstr("a1b22c333", "[0-9]+", false, 0, 1).Value);
        Assert.Equal("333", RegexFn.RegExSubstr("a1b22c333", "[0-9]+", false, 2, 1).Value);
    }

    [Fact]
    public void RegexIgnoreCase()
    {
        // Without the flag, ^h does not match the capital H.
        Assert.False(RegexFn.RegExIsMatch("Hello", "^h", false).Value);
        Assert.True(RegexFn.RegExIsMatch("Hello", "^h", true).Value);
        Assert.Equal("#ello", RegexFn.RegExReplace("Hello", "h", "#", true).Value);
        // With case ignored, both letters match.
        Assert.Equal(2, RegexFn.RegExOccurs("Aa", "a", true).Value);
    }

    [Fact]
    public void RegexNullInputOrPatternGivesNullZeroOrNoRows()
    {
        // Each argument is NULL in turn.
        foreach (var (input, pattern) in new[] { (SqlString.Null, new SqlString("a")), (new SqlString("a"), SqlString.Null) })
        {
            Assert.True(RegexFn.RegExIsMatch(input, pattern, false).IsNull);
            Assert.True(RegexFn.RegExReplace(input, pattern, "#", false).IsNull);
            Assert.True(RegexFn.RegExSubstr(input, pattern, false, 0, 0).IsNull);
            // Occurs and Instr give 0, not NULL. Instr gives 0 here, though a plain miss gives -1.
            Assert.Equal(0, RegexFn.RegExOccurs(input, pattern, false).Value);
            Assert.Equal(0, RegexFn.RegExInstr(input, pattern, false).Value);
            Assert.Empty(Rows(nameof(RegexFn.RegExMatches), RegexFn.RegExMatches(input, pattern, false)));
            Assert.Empty(Rows(nameof(RegexFn.RegExSplit), RegexFn.RegExSplit(input, pattern, false)));
        }
    }

    [Fact]
    public void RegexSubstrPastTheLastMatchGivesNull()
    {
        // Number 3 is past the third and last match.
        Assert.True(RegexFn.RegExSubstr("a1b22c333", "[0-9]+", false, 0, 3).IsNull);
    }
}
