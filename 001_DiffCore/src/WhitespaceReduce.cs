/*
 * Whitespace-aware string helpers for comparing lines. They collapse whitespace runs and test a
 * prefix or suffix while skipping whitespace. They also compare two strings with whitespace
 * ignored entirely, ignored except where it splits a word, or ignored with a budget of mismatched
 * characters. All comparisons are ordinal and case-sensitive.
 */
using System.Text;
using Lidgren.Core;

namespace DiffCore;

public static class WhitespaceReduce
{
    /// <summary>
    /// Returns the input span itself when nothing needs changing. A pooled StringBuilder is taken
    /// only once leading whitespace or a second consecutive whitespace character is found, and the
    /// text seen so far is then copied in. Examples: "a  b" gives "a b", "a\t\tb" keeps its first
    /// tab as "a\tb", and " x" gives "x", while "a\tb" and an all-whitespace input come back
    /// unchanged.
    /// </summary>
    public static ReadOnlySpan<char> Perform(ReadOnlySpan<char> str)
    {
        StringBuilder? result = null;
        // Starting as true makes leading whitespace count as a repeat, so it is dropped.
        bool hadWhitespace = true;
        for (int i = 0; i < str.Length; i++)
        {
            char c = str[i];
            bool isWhitespace = char.IsWhiteSpace(c);
            if (!isWhitespace)
            {
                hadWhitespace = false;
                if (result != null)
                    result.Append(c);
            }
            else if (hadWhitespace)
            {
                if (result == null)
                {
                    result = Pool<StringBuilder>.Instance.Acquire();
                    result.EnsureCapacity(str.Length);
                    for (int x = 0; x < i; x++)
                        result.Append(str[x]);
                }
            }
            else
            {
                if (result != null)
                {
                    if (isWhitespace)
                        result.Append(' ');
                    else
                        result.Append(c);
                }
                hadWhitespace = true;
            }
        }

        if (result != null && result.Length == 0)
            Pool<StringBuilder>.Instance.Release(result);
        if (result == null || result.Length == 0)
            return str;

        // Drops one trailing space left by a final whitespace run.
        if (result[result.Length - 1] == ' ')
            result.Length--;

        var resultStr = result.ToString();
        result.Clear();
        Pool<StringBuilder>.Instance.Release(result);
        return resultStr;
    }

    /// <summary>
    /// Skips leading whitespace in one only; two is matched literally against the characters that
    /// follow. A whitespace-only one matches only a whitespace-only two, and a whitespace-only two
    /// matches anything. Example: "  foo()" starts with "foo".
    /// </summary>
    public static bool StartsWithDisregardingWhitespace(ReadOnlySpan<char> one, ReadOnlySpan<char> two)
    {
        if (one.IsWhiteSpace())
            return two.IsWhiteSpace();

        if (two.IsWhiteSpace())
            return true;

        if (one.Length < two.Length)
            return false;

        int index1 = 0;
        while (index1 < one.Length && char.IsWhiteSpace(one[index1]))
            index1++;
        if (one.Length - index1 < two.Length)
            return false;

        for (int index = 0; index < two.Length; index++)
        {
            if (one[index1 + index] != two[index])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Walks both strings backwards, skipping whitespace in each and comparing the other
    /// characters; it reports true as soon as one is used up.
    /// </summary>
    public static bool EndsWithDisregardingWhitespace(string one, string two)
    {
        if (string.IsNullOrWhiteSpace(one))
            return string.IsNullOrWhiteSpace(two);

        if (string.IsNullOrWhiteSpace(two))
            return true;

        int index1 = one.Length - 1;
        int index2 = two.Length - 1;
        while (index2 >= 0)
        {
            char c2 = two[index2--];
            if (char.IsWhiteSpace(c2))
                continue;

            while (char.IsWhiteSpace(one[index1]))
            {
                index1--;
                if (index1 < 0)
                    return true;
            }

            if (one[index1] != c2)
                return false;

            index1--;
            if (index1 < 0)
                break;
        }

        return true;
    }

    /// <summary>
    /// Ignores every whitespace character, so "a b" equals "ab"; both strings must run out
    /// together.
    /// </summary>
    public static bool EqualsDisregardingWhitespace(string one, int idx1, string two, int idx2)
    {
        while (true)
        {
            while (idx1 < one.Length && char.IsWhiteSpace(one[idx1]))
                idx1++;

            while (idx2 < two.Length && char.IsWhiteSpace(two[idx2]))
                idx2++;

            if (idx1 >= one.Length)
                return idx2 >= two.Length;

            if (idx2 >= two.Length)
                return false;

            if (one[idx1] != two[idx2])
                return false;

            idx1++;
            idx2++;
        }
    }

    /// <summary>
    /// Works like EqualsDisregardingWhitespace, but up to allowedDiffChars positions may hold
    /// different characters. The non-whitespace counts must still agree, so with 1 allowed "abc"
    /// matches "abd" but not "ab".
    /// </summary>
    public static bool SimpleDiffDisregardingWhitespace(string one, int idx1, string two, int idx2, int allowedDiffChars)
    {
        while (true)
        {
            while (idx1 < one.Length && char.IsWhiteSpace(one[idx1]))
                idx1++;

            while (idx2 < two.Length && char.IsWhiteSpace(two[idx2]))
                idx2++;

            if (idx1 >= one.Length)
                return idx2 >= two.Length;

            if (idx2 >= two.Length)
                return false;

            if (one[idx1] != two[idx2])
            {
                allowedDiffChars--;
                if (allowedDiffChars < 0)
                    return false;
            }

            idx1++;
            idx2++;
        }
    }


    /// <summary>
    /// Whitespace may be added, removed or resized between tokens, but not inside one. After each
    /// matched character, both strings must agree on whether the next character continues the run,
    /// meaning it repeats that character or both are letters or digits. Example: "a+b" equals "a  +
    /// b" and "a  b" equals "a b", but "ab" does not equal "a b". Leading and trailing whitespace
    /// is ignored.
    /// </summary>
    public static bool EqualsDisregardingWhitespaceLengthChanges(string one, string two)
    {
        int idx1 = 0, idx2 = 0;
        while (true)
        {
            while (idx1 < one.Length && char.IsWhiteSpace(one[idx1]))
                idx1++;

            while (idx2 < two.Length && char.IsWhiteSpace(two[idx2]))
                idx2++;

            if (idx1 == one.Length)
                return idx2 == two.Length;

            if (idx2 == two.Length)
                return idx1 == one.Length;

            bool oneContinues;
            do
            {
                char l = one[idx1++];
                char r = two[idx2++];
                if (l != r)
                    return false;

                if (idx1 == one.Length || idx2 == two.Length)
                    break;
                var isLetterOrDigit = char.IsLetterOrDigit(l);
                var nextCharOne = one[idx1];
                oneContinues = nextCharOne == l || (isLetterOrDigit && char.IsLetterOrDigit(nextCharOne));
                var nextCharTwo = two[idx2];
                var twoContinues = nextCharTwo == l || (isLetterOrDigit && char.IsLetterOrDigit(nextCharTwo));
                if (oneContinues != twoContinues)
                    return false;
            } while (oneContinues);
        }
    }

    /// <summary>
    /// Whitespace runs must line up on both sides but may differ in length, and leading and
    /// trailing whitespace is ignored, so "a b" equals "a   b" but "a+b" does not equal "a + b".
    /// </summary>
    public static bool OldEqualsDisregardingWhitespaceLengthChanges(string one, string two)
    {
        int idx1 = 0, idx2 = 0;
        while (idx1 < one.Length && char.IsWhiteSpace(one[idx1]))
            idx1++;

        while (idx2 < two.Length && char.IsWhiteSpace(two[idx2]))
            idx2++;

        while (true)
        {
            if (idx1 >= one.Length)
            {
                for (int i = idx2; i < two.Length; i++)
                {
                    if (!char.IsWhiteSpace(two[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            if (idx2 >= two.Length)
            {
                for (int i = idx1; i < one.Length; i++)
                {
                    if (!char.IsWhiteSpace(one[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            char l = one[idx1];
            char r = two[idx2];

            if (char.IsWhiteSpace(l))
            {
                while (idx1 < one.Length && char.IsWhiteSpace(one[idx1]))
                    idx1++;
                if (!char.IsWhiteSpace(r))
                    return false;
                while (idx2 < two.Length && char.IsWhiteSpace(two[idx2]))
                    idx2++;
                continue;
            }

            if (l != r)
                return false;

            idx1++;
            idx2++;
        }
    }

    /// <summary>
    /// Returns true for a zero length; the range must lie inside str.
    /// </summary>
    public static bool IsWhitespace(string str, int index, int length)
    {
        for (int i = 0; i < length; i++)
        {
            if (!char.IsWhiteSpace(str[index + i]))
                return false;
        }

        return true;
    }
}
