/*
 * Bundles a DiffCore.LineEdit and its EditIndex with LastPixel, LeftStart and RightStart. Equality
 * compares all five fields, and the debugger shows the two start values.
 */
using System;

namespace Diffinity
{
    [System.Diagnostics.DebuggerDisplay("Left: {LeftStart} Right: {RightStart}")]
    public struct VisibleEdit : IEquatable<VisibleEdit>
    {
        public DiffCore.LineEdit Edit;
        public int               EditIndex;
        public int               LastPixel;
        public double            LeftStart;
        public double            RightStart;
        public readonly bool Equals(VisibleEdit other) { return Edit == other.Edit && EditIndex == other.EditIndex && LastPixel == other.LastPixel && LeftStart == other.LeftStart && RightStart == other.RightStart; }
    }
}
