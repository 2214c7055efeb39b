/*
 * Enums and small records shared by the diff engine: in-line and line diff modes, flags for a diff
 * run, a plain-value edit record, the kinds of edit, per-extension binary and text counts, and the
 * slide scoring weights.
 */
using System.Diagnostics;
using Lidgren.Core;

namespace DiffCore;

public enum InLineDiffMode
{
    Word,
    CharacterSmart,
    CharacterFull,
    None
}

public struct LearnedExtensionData
{
    public int WasBinary;
    public int WasText;
}

public enum LineDiffMode
{
    ForceRecognizeWhitespace,
    ForceIgnoreWhitespace,
    UseSetting
}

[Flags]
public enum PerformDiffFlags
{
    None = 0,
    /// <summary>
    /// Bit flags, so threading and progress tracking can be combined.
    /// </summary>
    UseThreading = 1 << 0,
    TrackProgress = 1 << 1,
}

[DebuggerDisplay("Left: idx {LeftIndex} len {LeftLength}     Right: idx {RightIndex} len {RightLength}     Type: {DiffType}")]
public struct SequenceEditStruct
{
    public SequenceEditType DiffType;
    public int LeftIndex;
    public int RightIndex;
    public int LeftLength;
    public int RightLength;
}

/// <summary>
/// Backed by a byte, which is how StringEdit feeds its display type into a hash.
/// </summary>
public enum SequenceEditType : byte
{
    Processing,
    Match,
    OnlyInLeft,
    OnlyInRight,
    Changed,
    Edited,
    Locked
}

/// <summary>
/// Fixed weights for scoring edit positions. WordSplitPenalty and SequenceSplitPenalty are the only
/// negative values, and BestScoreThreshold is far smaller than any of them.
/// </summary>
internal static class SlideScores
{
    internal const float KeepNodesTogether = 3.5f;
    internal const float KeepFirstWhitespaceToTheLeft = 10f;
    internal const float EditNextToOtherEdit = 15f;
    internal const float EditAtEndOfLine = 3.3f;
    internal const float FirstCharIsUpperCase = 3.7f;
    internal const float StartsWithLogicalOperator = 5.4f;
    internal const float FirstCharIsSpecialDelimiter = 4f;
    internal const float FirstCharIsDelimiter = 0.6f;
    internal const float LastCharIsSpecialDelimiter = 4.1f;
    internal const float LastCharIsDelimiter = 0.7f;
    internal const float CharBeforeEditIsSpecialDelimiter = 3f;
    internal const float CharBeforeEditIsDelimiter = 0.5f;
    internal const float CharBeforeEditIsDot = 1.95f;
    internal const float CharAfterEditIsSpecialDelimiter = 3.05f;
    internal const float CharAfterEditIsDelimiter = 0.505f;
    internal const float CharAfterEditIsDot = 1.9f;
    internal const float WordSplitPenalty = -4f;
    internal const float SequenceSplitPenalty = -0.01f;
    internal const float BestScoreThreshold = 0.000001f;
}
