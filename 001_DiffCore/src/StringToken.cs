/*
 * A token is a span of a source string, given by its start Index and character Length, with no
 * copy of the text.
 */
using System.Diagnostics;
using Lidgren.Core;

namespace DiffCore;

[DebuggerDisplay("Index: {Index} Length: {Length}")]
public struct StringToken
{
    public int Index;
    public int Length;
}
