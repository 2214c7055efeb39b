/*
 * The settings one diff runs under: case and whitespace handling, delimiters, in-line and line
 * modes, feature flags and the folder compare method. The program fills it from its settings
 * (UpdateDiffRules) and the differs only read it.
 */
namespace DiffCore;

public sealed class DiffRules
{
    public bool CaseSensitive { get; set; } = true;
    public bool IgnoreWhitespaceLengthChanges { get; set; }
    public bool IgnoreAddedBlankLines { get; set; }
    public string Delimiters { get; set; } = ",.|;:!#\"()[]*{}/\\<>=+-";
    public InLineDiffMode StringDiffMode { get; set; } = InLineDiffMode.Word;
    public LineDiffMode LineDiffMode { get; set; } = LineDiffMode.UseSetting;
    public DifferFeatures Features { get; set; } = DifferFeatures.Default;
    public bool UseThreading { get; set; }
    public bool TmpDevFlipFeature { get; set; }
    public bool DebugDiffing { get; set; }
    public bool LinesLCSDistanceHint { get; set; }
    public bool StringCharacterSliding { get; set; } = true;
    public int MaxLineByLineChangeComparisons { get; set; } = 3;
    public FolderDiffMethod FolderDiffMethod { get; set; }

    /// <summary>
    /// Tab width in columns, used to score indentation.
    /// </summary>
    public int SpacesPerTab { get; private set; } = 4;

    public void SetSpacesPerTab(int spacesPerTab)
    {
        SpacesPerTab = spacesPerTab;
    }

    public void CopyTo(DiffRules target)
    {
        target.CaseSensitive = CaseSensitive;
        target.IgnoreWhitespaceLengthChanges = IgnoreWhitespaceLengthChanges;
        target.IgnoreAddedBlankLines = IgnoreAddedBlankLines;
        target.Delimiters = Delimiters;
        target.StringDiffMode = StringDiffMode;
        target.LineDiffMode = LineDiffMode;
        target.Features = Features;
        target.UseThreading = UseThreading;
        target.TmpDevFlipFeature = TmpDevFlipFeature;
        target.DebugDiffing = DebugDiffing;
        target.LinesLCSDistanceHint = LinesLCSDistanceHint;
        target.StringCharacterSliding = StringCharacterSliding;
        target.MaxLineByLineChangeComparisons = MaxLineByLineChangeComparisons;
        target.FolderDiffMethod = FolderDiffMethod;
        target.SpacesPerTab = SpacesPerTab;
    }
}
