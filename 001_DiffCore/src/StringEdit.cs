/*
 * Extends a sequence edit with a separate display type and mixes that type into the edit's long
 * hash after the base fields.
 */
using System.Diagnostics;
using Lidgren.Core;

namespace DiffCore;

[DebuggerDisplay("Left: idx {LeftIndex} len {LeftLength}     Right: idx {RightIndex} len {RightLength}     Type: {DiffType}     DisplayType: {DisplayType}")]
public sealed class StringEdit : SequenceEdit
{
    public SequenceEditType DisplayType;

    public override void AppendLongHash(ref Hasher hasher)
    {
        base.AppendLongHash(ref hasher);
        hasher.Add((byte)DisplayType);
    }
}
