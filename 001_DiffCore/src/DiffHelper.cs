/*
 * Small line helpers shared by the differs.
 */
using System;

namespace DiffCore;

public static class DiffHelper
{
    /// <summary>
    /// Columns of leading whitespace, a tab advancing to the next multiple of spacesPerTab; "\t  x"
    /// with 4 spaces per tab gives 6.
    /// </summary>
    public static int GetIndentationAmount(ReadOnlySpan<char> line, int spacesPerTab)
    {
        int amount = 0;
        foreach (char c in line)
        {
            if (c == '\t')
                amount = spacesPerTab > 0 ? (amount / spacesPerTab + 1) * spacesPerTab : amount;
            else if (c == ' ')
                amount++;
            else
                break;
        }
        return amount;
    }
}
