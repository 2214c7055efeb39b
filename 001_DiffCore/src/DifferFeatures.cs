/*
 * Each feature is its own bit, starting at 1 << 1, so features combine with bitwise operators.
 * Default sets all seven, and Default & ~CreateChanged keeps the rest.
 */
namespace DiffCore;

/// <summary>
/// The Diff feature flags allows fine tuning the Diff algorithm
/// </summary>
[Flags]
public enum DifferFeatures
{
    None = 0,
    RemoveEmptyEdits = 1 << 1,
    RemoveStupidBlankLines = 1 << 2,
    CreateChanged = 1 << 3,
    UseNodeSliding = 1 << 4,
    FixLineSplitters = 1 << 5,
    UsePercentageDistancePenalty = 1 << 6,
    PostCreateChangedEdits = 1 << 7,
    Default = RemoveEmptyEdits | RemoveStupidBlankLines | CreateChanged | UseNodeSliding | FixLineSplitters | UsePercentageDistancePenalty | PostCreateChangedEdits
}
