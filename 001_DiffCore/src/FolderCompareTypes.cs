/*
 * Shared types for comparing folders. They cover per-file facts for one side, the possible
 * outcomes for an item, a cached outcome tied to a hash of write times, a progress and cancel
 * callback, and the contract for a node in the compared tree.
 */
using System.ComponentModel;

namespace DiffCore;

public struct ExtendedFileInfo
{
    public bool IsLeft;
    public bool IsDirectory;
    public string RelativePath;
    public bool IsIgnored;
    public long FileSize;
    public DateTime LastWriteTimeUtc;
}

public enum ExtensionClassification
{
    Unknown,
    Binary,
    Text
}

public struct FCachedDiff
{
    public uint LastWritesHash;
    public FolderItemDifference Difference;
}

public enum FolderDiffMethod
{
    /// <summary>
    /// The Description attributes carry a readable text for each method.
    /// </summary>
    [Description("Full content comparison")]
    FullContent,
    [Description("Binary comparison")]
    AsBinary,
    [Description("Size and Modification date only")]
    SizeAndDate
}

public enum FolderItemDifference
{
    Enqueued,
    Processing,
    OnlyInLeft,
    OnlyInRight,
    Identical,
    WhitespaceDifferent,
    Different,
    BinaryDifferent,
    Exception,
    Mixed,
    Excluded
}

[Flags]
public enum FolderItemDifferenceFlags
{
    /// <summary>
    /// Each flag sits at the bit of the matching FolderItemDifference value, so a difference d maps
    /// to 1 &lt;&lt; (int)d; Identical, value 4, is 1 &lt;&lt; 4. All sets the eleven bits.
    /// </summary>
    None = 0,
    Enqueued = 1 << 0,
    Processing = 1 << 1,
    OnlyInLeft = 1 << 2,
    OnlyInRight = 1 << 3,
    Identical = 1 << 4,
    WhitespaceDifferent = 1 << 5,
    Different = 1 << 6,
    BinaryDifferent = 1 << 7,
    Exception = 1 << 8,
    Mixed = 1 << 9,
    Excluded = 1 << 10,
    All = Enqueued | Processing | OnlyInLeft | OnlyInRight | Identical | WhitespaceDifferent | Different | BinaryDifferent | Exception | Mixed | Excluded
}

public interface IDiffProgress
{
    bool IsCancelled { get; set; }
    void SetProgress(int percentComplete, string text);
}

/// <summary>
/// The item type names itself as T, so Parent and Children are typed as the concrete item, and Init
/// fills every property in one call.
/// </summary>
public interface IFolderCompareItem<T> where T : class, IFolderCompareItem<T>, new()
{
    FolderItemDifference Difference { get; set; }
    string RelativePath { get; }
    string Comment { get; set; }
    T Parent { get; }
    bool IsDirectory { get; }
    bool IsBinary { get; }
    int Indent { get; set; }
    long LeftSize { get; set; }
    long RightSize { get; set; }
    public DateTime LeftModificationDate { get; }
    public DateTime RightModificationDate { get; }
    /// <summary>
    /// Set when the difference was decided without reading the files (binary files of unequal sizes).
    /// </summary>
    bool AutomaticLastDiff { get; set; }

    void Init(FolderCompare<T> context, int indent, string name, string relativePath, bool isExcluded, bool isDirectory, bool isBinary, FolderItemDifference initialDifference,
        T parent, DateTime leftDate, DateTime rightDate, long leftSize, long rightSize);

    Dictionary<string, T> Children { get; }
}
