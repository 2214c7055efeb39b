// Tests of the diff engine's jobs (E1-E6), through its classes as the program calls them.
using System.Text;
using DiffCore;
using Lidgren.Core;

namespace DiffCore.Tests;

/// <summary>
/// Each test turns the resulting edit list into one string, so any change in an edit's type, order,
/// index or length fails the test as a plain string mismatch.
/// </summary>
public class LineDiffTests
{
    // As ComparisonDocument.PerformDiff: one pending edit (or one of initialType) over both texts, the rules' features.
    internal static string Diff(string[] left, string[] right, bool threaded = false, bool caseSensitive = true, bool ignoreWsLength = false, SequenceEditType initialType = SequenceEditType.Processing)
    {
        // Only Features.Default and the two comparison switches vary between tests; the tab width
        // is set on the rules before LinesDiffer receives them.
        var rules = new DiffRules { Features = DifferFeatures.Default, CaseSensitive = caseSensitive, IgnoreWhitespaceLengthChanges = ignoreWsLength };
        rules.SetSpacesPerTab(4);
        // The list starts with exactly one edit covering both whole texts, with both indices left
        // at 0; in E1 that is LeftLength 6 and RightLength 7.
        var initial = new FastList<LineEdit>(16);
        initial.Add(new LineEdit { DiffType = initialType, DisplayType = initialType, LeftLength = left.Length, RightLength = right.Length });
        var timing = new Timing("PerformDiff");
        // A new LineSimilarityCache per call keeps scores from one test out of the next.
        var differ = new LinesDiffer(timing, rules, new LineSimilarityCache(), left, right);
        var edits = differ.Perform(timing, null, threaded ? PerformDiffFlags.UseThreading : PerformDiffFlags.None, initial);
        var sb = new StringBuilder();
        // Each edit is written as "Type leftIndex+leftLength rightIndex+rightLength; " and the
        // final space is trimmed, which is why every expected string ends in ';'.
        foreach (var e in edits.ReadOnlySpan)
            sb.Append($"{e.DiffType} {e.LeftIndex}+{e.LeftLength} {e.RightIndex}+{e.RightLength}; ");
        return sb.ToString().TrimEnd();
    }

    [Fact]
    public void E1_LinesDifferGivesOrderedEdits()
    {
        string[] left = { "using System;", "class A", "{", "    int x = 1;", "    void F() { }", "}" };
        string[] right = { "using System;", "class A", "{", "    int x = 2;", "    void F() { }", "    void G() { }", "}" };
        Assert.Equal("Match 0+3 0+3; Changed 3+1 3+1; Match 4+1 4+1; OnlyInRight 5+0 5+1; Match 5+1 6+1;",
            Diff(left, right, threaded: true));
    }

    /// <summary>
    /// A removed line shows as OnlyInLeft with right length 0 at the right position where it would
    /// have been, and an added line is the mirror case.
    /// </summary>
    [Theory]
    [InlineData(new[] { "a", "b", "c" }, new[] { "a", "c" }, "Match 0+1 0+1; OnlyInLeft 1+1 1+0; Match 2+1 1+1;")]
    [InlineData(new[] { "a", "c" }, new[] { "a", "b", "c" }, "Match 0+1 0+1; OnlyInRight 1+0 1+1; Match 1+1 2+1;")]
    [InlineData(new[] { "a", "int b = 1;", "c" }, new[] { "a", "int b = 2;", "c" }, "Match 0+1 0+1; Changed 1+1 1+1; Match 2+1 2+1;")]
    // The added lines slide up over the whole one-line match above them to meet the removed lines.
    [InlineData(new[] { "a", "a", "    }", "a", "a", "}", "    }", "" }, new[] { "a", "a", "    }", "}", "a", "}", "    }", "" }, "Match 0+3 0+3; OnlyInRight 3+0 3+1; Match 3+1 4+1; OnlyInLeft 4+1 5+0; Match 5+3 5+3;")]
    public void LineDiffResultTypes(string[] left, string[] right, string expected)
    {
        Assert.Equal(expected, Diff(left, right));
    }

    // The line past the equal pair stays in the edits, on its own side.
    [Fact]
    public void ChangedEditOfUnequalLengthsKeepsTheLongerSidesLines()
    {
        // With a Changed starting edit over 1 and 2 lines, the result has a Match for "a" and an
        // OnlyInRight for "b".
        Assert.Equal("Match 0+1 0+1; OnlyInRight 1+0 1+1;", Diff(new[] { "a" }, new[] { "a", "b" }, initialType: SequenceEditType.Changed));
    }

    [Theory]
    [InlineData(true, "Match 0+2 0+2; Changed 2+1 2+1; Match 3+2 3+2;")]
    [InlineData(false, "Match 0+5 0+5;")]
    public void CaseRule(bool caseSensitive, string expected)
    {
        // When the comparison ignores case, the differing middle line counts as equal, so all five
        // lines merge into a single Match 0+5.
        Assert.Equal(expected, Diff(new[] { "x", "y", "Hello World", "z", "w" }, new[] { "x", "y", "hello world", "z", "w" }, caseSensitive: caseSensitive));
    }

    [Theory]
    [InlineData(false, "Match 0+2 0+2; Changed 2+1 2+1; Match 3+2 3+2;")]
    [InlineData(true, "Match 0+5 0+5;")]
    public void WhitespaceLengthRule(bool ignoreWsLength, string expected)
    {
        // The left line has two spaces where the right has one; ignoring whitespace length merges
        // all five lines into one Match.
        Assert.Equal(expected, Diff(new[] { "x", "y", "int  a = 1;", "z", "w" }, new[] { "x", "y", "int a = 1;", "z", "w" }, ignoreWsLength: ignoreWsLength));
    }
}

public class LineSimilarityTests
{
    /// <summary>
    /// Both orders are run, so the expected score does not depend on which side holds the comment
    /// marker.
    /// </summary>
    [Theory]
    [InlineData("// int a = 1;", "int a = 1;")]
    [InlineData("int a = 1;", "// int a = 1;")]
    public void CommentedOutCopyScoresAsCommentMatch(string left, string right)
    {
        Assert.Equal(810.0f, new LineSimilarityCache().GetSimilaritySlow(left, right, 1, 2, false));
    }
}

public class InLineDiffTests
{
    /// <summary>
    /// Each edit is shown as its type and the left and right substrings it covers, so an inserted
    /// run shows an empty text before the '|'.
    /// </summary>
    static string Describe(FastList<StringEdit> edits, string left, string right)
    {
        var sb = new StringBuilder();
        foreach (var e in edits.ReadOnlySpan)
            sb.Append($"{e.DiffType}:{left.Substring(e.LeftIndex, e.LeftLength)}|{right.Substring(e.RightIndex, e.RightLength)} ");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Compared case by case, "H"/"h" and "w"/"W" are Changed, and the match "ello " includes the
    /// space. Ignoring case leaves one Match over "Hello world", and the extra "!" is OnlyInRight
    /// in both rows.
    /// </summary>
    [Theory]
    [InlineData(false, "Changed:H|h Match:ello |ello  Changed:w|W Match:orld|orld OnlyInRight:|!")]
    [InlineData(true, "Match:Hello world|hello World OnlyInRight:|!")]
    public void E2_FastStringDifferByCharacter(bool ignoreCase, string expected)
    {
        string l = "Hello world", r = "hello World!";
        Assert.Equal(expected, Describe(FastStringDiffer.Perform(l.AsSpan(), r.AsSpan(), ignoreCase), l, r));
    }

    [Fact]
    public void CharacterSlidingMovesRunToTokenBoundary()
    {
        // As ComparisonDocument.UpdateMatchStringEdits with StringCharacterSliding on.
        string l = "foo(a, b)", r = "foo(a, x, b)";
        var edits = FastStringDiffer.Perform(l.AsSpan(), r.AsSpan(), false);
        // CharacterSlider.Run changes the same edit list in place, and Describe then reads it.
        CharacterSlider.Run(l, r, edits);
        Assert.Equal("Match:foo(a,|foo(a, OnlyInRight:| x, Match: b)| b)", Describe(edits, l, r));
    }

    [Fact]
    public void E2_StringDifferByWord()
    {
        string l = "the quick brown fox", r = "the slow brown fox";
        // Splits on single spaces, and the loop runs up to s.Length so the last word is emitted
        // too; "the quick brown fox" gives tokens (0,3), (4,5), (10,5) and (16,3).
        static StringToken[] Words(string s)
        {
            var tokens = new List<StringToken>();
            int start = 0;
            for (int i = 0; i <= s.Length; i++)
                if (i == s.Length || s[i] == ' ')
                {
                    tokens.Add(new StringToken { Index = start, Length = i - start });
                    start = i + 1;
                }
            return tokens.ToArray();
        }
        var rules = new DiffRules { Features = DifferFeatures.RemoveEmptyEdits | DifferFeatures.CreateChanged };
        var edits = new StringDiffer(DummyTiming.Instance, rules, l, Words(l), r, Words(r)).Perform(DummyTiming.Instance, null, PerformDiffFlags.None);
        var types = edits.ToArray().Select(e => $"{e.DiffType} {e.LeftIndex}+{e.LeftLength} {e.RightIndex}+{e.RightLength}");
        // Indices count tokens, not characters: Match 0+1 is "the", Changed 1+1 is "quick" against
        // "slow", and Match 2+2 is "brown fox".
        Assert.Equal("Match 0+1 0+1; Changed 1+1 1+1; Match 2+2 2+2", string.Join("; ", types));
    }
}
