// Tests of the engine's file jobs: folder compare (E3), encodings (E4), ignore files (E5) and
// text or binary (E6). Folder layouts are flat, since the engine splits relative paths at '\'.
using DiffCore;
using Lidgren.Core;

namespace DiffCore.Tests;

/// <summary>
/// Test item that FolderCompare fills through Init; the tests read Difference, IsExcluded and
/// AutomaticLastDiff after a run.
/// </summary>
public sealed class Item : IFolderCompareItem<Item>
{
    public FolderItemDifference Difference { get; set; }
    public string RelativePath { get; private set; }
    public string Comment { get; set; }
    public Item Parent { get; private set; }
    public bool IsDirectory { get; private set; }
    public bool IsBinary { get; private set; }
    public bool IsExcluded { get; private set; }
    public int Indent { get; set; }
    public long LeftSize { get; set; }
    public long RightSize { get; set; }
    public DateTime LeftModificationDate { get; private set; }
    public DateTime RightModificationDate { get; private set; }
    public bool AutomaticLastDiff { get; set; }
    public Dictionary<string, Item> Children { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Init(FolderCompare<Item> context, int indent, string name, string relativePath, bool isExcluded, bool isDirectory, bool isBinary,
        FolderItemDifference initialDifference, Item parent, DateTime leftDate, DateTime rightDate, long leftSize, long rightSize)
    {
        (Indent, RelativePath, IsExcluded, IsDirectory, IsBinary, Difference, Parent) = (indent, relativePath, isExcluded, isDirectory, isBinary, initialDifference, parent);
        (LeftModificationDate, RightModificationDate, LeftSize, RightSize) = (leftDate, rightDate, leftSize, rightSize);
    }
}

public class FolderCompareTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary root, and
    /// Dispose deletes it recursively.
    /// </summary>
    readonly string m_root = Directory.CreateTempSubdirectory("diffcore").FullName;
    /// <summary>
    /// One cache lives for the whole test instance, so a second Compare call in the same test can
    /// reuse outcomes from the first.
    /// </summary>
    readonly Dictionary<ulong, FCachedDiff> m_cache = new();

    public void Dispose() => Directory.Delete(m_root, true);

    /// <summary>
    /// Encoding.UTF8.GetBytes writes no byte order mark, so text files start directly with their
    /// content.
    /// </summary>
    void Write(string side, string name, string text) => Write(side, name, System.Text.Encoding.UTF8.GetBytes(text));
    void Write(string side, string name, byte[] data)
    {
        // The side folder is created on first write; a side that is never written stays missing.
        Directory.CreateDirectory(Path.Combine(m_root, side));
        File.WriteAllBytes(Path.Combine(m_root, side, name), data);
    }

    // As FolderTabControl.ReloadList: ignore files, exclusions, the shared cache, MakeFlatList, Run.
    Dictionary<string, Item> Compare(params string[] excludedWildcards)
    {
        // Only a .gitignore in the left folder is read; the right side always gets an empty ignore
        // list.
        var gitLeft = new List<GitIgnoreFile>();
        var gitignore = Path.Combine(m_root, "L", ".gitignore");
        if (File.Exists(gitignore))
            gitLeft.Add(GitIgnoreFile.Create(gitignore));
        // Exclusion wildcards are matched case-insensitively.
        var excluded = excludedWildcards.Select(w => new CachedExclusionWildcard { Matcher = new WildcardMatcher(w, false) }).ToList();
        var compare = new FolderCompare<Item>(new DiffRules(), Path.Combine(m_root, "L"), Path.Combine(m_root, "R"), excluded, gitLeft, new List<GitIgnoreFile>(), m_cache);
        // The flat list is built before Run, and the test reads the same items afterwards, so Run
        // records each result on them.
        var list = compare.MakeFlatList(true, true);
        compare.Run(true, (count, percentage) => { });
        // Keyed by relative path; ToDictionary throws if two items share a path.
        return list.ToDictionary(i => i.RelativePath);
    }

    [Fact]
    public void E3_FolderCompareClassifiesEachPair()
    {
        // The five pairs cover equal content, a whitespace-only change, a real change, and a file
        // present on only one side.
        Write("L", "same.txt", "a\nb\n"); Write("R", "same.txt", "a\nb\n");
        Write("L", "ws.txt", "int  a;\n"); Write("R", "ws.txt", "int a;\n");
        Write("L", "diff.txt", "x\n"); Write("R", "diff.txt", "y\n");
        Write("L", "left.txt", "l"); Write("R", "right.txt", "r");

        var items = Compare();
        // Keys are compared in enumeration order, which here follows the order of the flat list:
        // sorted by name, with one-sided files mixed in.
        Assert.Equal(new[] { "diff.txt", "left.txt", "right.txt", "same.txt", "ws.txt" }, items.Keys);
        Assert.Equal(FolderItemDifference.Identical, items["same.txt"].Difference);
        Assert.Equal(FolderItemDifference.WhitespaceDifferent, items["ws.txt"].Difference);
        Assert.Equal(FolderItemDifference.Different, items["diff.txt"].Difference);
        Assert.Equal(FolderItemDifference.OnlyInLeft, items["left.txt"].Difference);
        Assert.Equal(FolderItemDifference.OnlyInRight, items["right.txt"].Difference);

        // Unchanged write times: the cached outcome is used without reading the files again.
        var rightDiff = Path.Combine(m_root, "R", "diff.txt");
        var written = File.GetLastWriteTimeUtc(rightDiff);
        // The right file now has the same content as the left, so reading it again could not give
        // Different; only the cached outcome can.
        File.WriteAllText(rightDiff, "x\n");
        File.SetLastWriteTimeUtc(rightDiff, written);
        Assert.Equal(FolderItemDifference.Different, Compare()["diff.txt"].Difference);
    }

    [Fact]
    public void BinaryPairsAndExcludedFiles()
    {
        // same.dat and bytes.dat each have equal sizes on both sides, while size.dat has 2 bytes
        // against 3; only the size mismatch sets AutomaticLastDiff.
        Write("L", "same.dat", new byte[] { 0, 9 }); Write("R", "same.dat", new byte[] { 0, 9 });
        Write("L", "bytes.dat", new byte[] { 0, 1, 2, 3 }); Write("R", "bytes.dat", new byte[] { 0, 1, 2, 4 });
        Write("L", "size.dat", new byte[] { 0, 1 }); Write("R", "size.dat", new byte[] { 0, 1, 2 });
        Write("L", "skip.log", "a"); Write("R", "skip.log", "b");
        Write("L", "ignored.tmp", "a"); Write("R", "ignored.tmp", "b");
        Write("L", ".gitignore", "*.tmp\n");

        // skip.log is excluded by the wildcard passed here and ignored.tmp by the left .gitignore;
        // both end up with Difference Excluded.
        var items = Compare("*.log");
        Assert.Equal(FolderItemDifference.Identical, items["same.dat"].Difference);
        Assert.Equal(FolderItemDifference.BinaryDifferent, items["bytes.dat"].Difference);
        Assert.False(items["bytes.dat"].AutomaticLastDiff);
        Assert.Equal(FolderItemDifference.BinaryDifferent, items["size.dat"].Difference);
        Assert.True(items["size.dat"].AutomaticLastDiff);
        Assert.True(items["skip.log"].IsExcluded);
        Assert.Equal(FolderItemDifference.Excluded, items["skip.log"].Difference);
        Assert.Equal(FolderItemDifference.Excluded, items["ignored.tmp"].Difference);
    }

    [Fact]
    public void CancelStopsTheWorkers()
    {
        for (int i = 0; i < 100; i++) { Write("L", i + ".txt", "a\n"); Write("R", i + ".txt", "a\n"); }
        // No exclusions, no ignore files and no shared cache, so every pair goes to the workers.
        var compare = new FolderCompare<Item>(new DiffRules(), Path.Combine(m_root, "L"), Path.Combine(m_root, "R"), new(), new(), new(), null);
        var list = compare.MakeFlatList(true, true);
        bool cancelled = false;
        // The first progress report cancels while its worker is still busy.
        compare.Run(true, (count, percentage) => { if (!cancelled) { cancelled = compare.CancelRequested = true; Thread.Sleep(50); } });
        // Gives the workers time to see CancelRequested; at least one item still Enqueued
        // afterwards shows that not every pair was compared.
        Thread.Sleep(200);
        Assert.Contains(list, i => i.Difference == FolderItemDifference.Enqueued);
    }
}

public class FileContentTests
{
    /// <summary>
    /// GetTempFileName creates an empty file, which is then overwritten with the test bytes.
    /// </summary>
    static string TempFile(byte[] data)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Each row gives file bytes as hex, the expected code page, the preamble length of the
    /// detected encoding, and the BOM state that CheckBom reports for it.
    /// </summary>
    [Theory]
    [InlineData("EFBBBF61", 65001, 3, EncodingsUtils.HasBom.BomPresent)]
    [InlineData("C3A90A", 65001, 0, EncodingsUtils.HasBom.BomMissing)]
    [InlineData("FFFE6100", 1200, 2, EncodingsUtils.HasBom.BomPresent)]
    [InlineData("61000D000A00", 1200, 0, EncodingsUtils.HasBom.BomMissing)]
    [InlineData("3C3F786D6C2076657273696F6E3D22312E302220656E636F64696E673D2249534F2D383835392D31223F3E0A3C612F3E", 28591, 0, EncodingsUtils.HasBom.NotApplicable)]
    [InlineData("636166E9", 1252, 0, EncodingsUtils.HasBom.NotApplicable)]
    [InlineData("3C3F786D6C2076657273696F6E3D22312E302220656E636F64696E673D2277696E646F77732D31323532223F3E0A3C613E636166E93C2F613E", 1252, 0, EncodingsUtils.HasBom.NotApplicable)]
    public void E4_DetectEncoding(string hex, int codePage, int preambleLength, EncodingsUtils.HasBom hasBom)
    {
        // CheckBom is given the encoding that DetectEncoding returned for the same path.
        var path = TempFile(Convert.FromHexString(hex));
        var encoding = EncodingsUtils.DetectEncoding(path);
        Assert.Equal(codePage, encoding.CodePage);
        Assert.Equal(preambleLength, encoding.GetPreamble().Length);
        Assert.Equal(hasBom, EncodingsUtils.CheckBom(path, encoding));
        File.Delete(path);
    }

    /// <summary>
    /// Rows cover a comment line, a negation, directory patterns, a pattern with an inner slash,
    /// '?', a character class, a bare name and a leading '/'.
    /// </summary>
    [Theory]
    [InlineData("a.log", true)]
    [InlineData("keep.log", false)]
    [InlineData("sub/build/x.cs", true)]
    [InlineData("docs/api/f.md", true)]
    [InlineData("sub/docs/api/f.md", false)]
    [InlineData("temp1.txt", true)]
    [InlineData("temp12.txt", false)]
    [InlineData("x.cs", false)]
    [InlineData("sub/Bin/Debug/x.dll", true)]
    [InlineData("sub/obj/x.cs", true)]
    [InlineData("top.txt", true)]
    [InlineData("sub/top.txt", false)]
    public void E5_GitIgnoreMatching(string relativePath, bool ignored)
    {
        var dir = Directory.CreateTempSubdirectory("diffcore").FullName;
        // Negation brings keep.log back after *.log, the inner slash of docs/api/ ties it to the
        // .gitignore folder so sub/docs/api stays unmatched, temp?.txt takes exactly one
        // character, and /top.txt matches only at the root.
        File.WriteAllText(Path.Combine(dir, ".gitignore"), "# comment\n*.log\n!keep.log\nbuild/\ndocs/api/\ntemp?.txt\n[Bb]in/\nobj\n/top.txt\n");
        var ignore = GitIgnoreFile.Create(Path.Combine(dir, ".gitignore"));
        // IsMatch is given a full path under the .gitignore folder; the relative paths in the rows
        // use '/'.
        Assert.Equal(ignored, ignore.IsMatch(Path.Combine(dir, relativePath)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void E6_ClassifyByExtensionAndLearn()
    {
        Assert.Equal(ExtensionClassification.Binary, KnownExtensions.Classify("a.zip", out _));
        Assert.Equal(ExtensionClassification.Text, KnownExtensions.Classify("a.cs", out _));
        // Classify reports the extension hash through its out parameter, and Learn is fed that
        // hash 16 times as binary.
        Assert.Equal(ExtensionClassification.Unknown, KnownExtensions.Classify("a.e6x", out uint hash));
        for (int i = 0; i < 16; i++)
            KnownExtensions.Learn(hash, true);
        // A different name with the extension in upper case is now Binary, so what was learned
        // applies to the extension regardless of case.
        Assert.Equal(ExtensionClassification.Binary, KnownExtensions.Classify("b.E6X", out _));
    }

    [Theory]
    [InlineData(3)]
    [InlineData(64)]
    public void SlotAllocatorStartsAllFree(int maxSlots)
    {
        // SlotAllocator is looked up by name in the assembly of BinaryDetection and built by
        // reflection with maxSlots as its constructor argument.
        var type = typeof(BinaryDetection).Assembly.GetType("DiffCore.SlotAllocator");
        var allocator = Activator.CreateInstance(type, maxSlots);
        Assert.True((bool)type.GetProperty("AnyFree").GetValue(allocator));
    }

    /// <summary>
    /// Rows give file bytes as hex and whether IsBinary should report the content as binary.
    /// </summary>
    [Theory]
    [InlineData("00010203", true)]
    [InlineData("68656C6C6F0A", false)]
    [InlineData("FFFE680069000A00", false)]
    [InlineData("680069000D000A00", false)]
    public void E6_BinaryDetectionOnContent(string hex, bool isBinary)
    {
        var path = TempFile(Convert.FromHexString(hex));
        Assert.Equal(isBinary, BinaryDetection.IsBinary(path));
        File.Delete(path);
    }
}
