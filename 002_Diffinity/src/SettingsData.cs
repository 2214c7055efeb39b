/*
 * Holds every user preference as private instance fields behind change-notifying properties, and
 * persists them as a plain text file of "Name: value" lines. Save raises PreSave, then
 * InternalSave opens the file and PerformSave writes each scalar only when it differs from the
 * static s_defaults instance, while list settings are written as one line per entry under a
 * repeated key. Load picks the settings file beside the executable or in the roaming
 * application-data folder, builds a fresh instance, and runs each line through PerformLoad and
 * LoadSetting, which dispatches on a hash of the key. CopyFrom and Clone make independent copies,
 * NeedReDiff compares the diff-relevant subset through a hash, and UpdateDiffRules pushes that
 * subset into the engine's DiffRules. The folder-exclusion lists also feed a lazily built wildcard
 * cache, which every code path that changes those lists must reset.
 */
using DiffCore;
using Lidgren.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Diffinity
{
    /// <summary>
    /// Every setting is an instance field, so two instances never share values. The static members
    /// (TextZoomPercent, FileChangedDialogSuppressed, LastViewedPreferencesPage,
    /// DebugRenderLockedBlocks, the sort-dialog filter strings and RecentColors) are the exception:
    /// they are process-wide, PerformSave never writes them and LoadSetting never reads them.
    /// Adding a persisted setting takes four coordinated edits: the field, a block in PerformSave,
    /// a hashed case in LoadSetting and a line in CopyFrom, or it will silently fail to save, load
    /// or clone.
    /// </summary>
    public class SettingsData
    {
        /// <summary>
        /// Static and outside the save and load paths, so it starts at 100 on every run and has one
        /// value for all instances, clones included.
        /// </summary>
        public static int TextZoomPercent { get; set; } = 100;

        /// <summary>
        /// Stored by member name: PerformSave writes ToString() and LoadSetting reads with
        /// Enum.TryParse. Renaming a member therefore makes stored values unreadable, and on a
        /// failed parse TryParse writes the enum's zero value into the field.
        /// </summary>
        public enum CustomCommandsItemsLocation
        {
            Top,
            Bottom
        }

        /// <summary>
        /// m_fileChangedOnDiskSetting has no initializer, so its default is the zero member,
        /// ShowPopUp. Reordering the members would change that default and also which value
        /// PerformSave treats as "unchanged" and leaves out of the file.
        /// </summary>
        public enum FileChangedOnDiskBehaviour
        {
            ShowPopUp, AlwaysReload, NeverReload
        }

        /// <summary>
        /// GetSettingsFilePath appends this file name to both the executable folder and the
        /// application-data folder, so both locations use the same file name.
        /// </summary>
        private const string CFGNAME = "diffinity.cfg";

        /// <summary>
        /// Booleans round-trip as text: PerformSave writes bool.ToString(), which gives "True" or
        /// "False", and LoadSetting reads the text back through ParseBool. Because the default is
        /// true, this field reaches the file only when it is false.
        /// </summary>
        [SettingAttribute]
        [Category("Tabs")]
        [Description("NOTE: Don't read this setting directly, only read at startup (check TabControl == null instead)")]
        private bool m_useTabs = true;

        /// <summary>
        /// This value is written to the file, but Load assigns Location after loading from wherever
        /// it actually found the file. A stored value therefore never decides which file is read at
        /// startup, and the next save uses the value Load assigned.
        /// </summary>
        [SettingAttribute]
        [Browsable(false)]
        private SaveLocation m_location = SaveLocation.AppData;

        /// <summary>
        /// Written as a plain integer and read with int.Parse. A value that isn't an integer throws
        /// inside PerformLoad, which stops applying all later lines of the file.
        /// </summary>
        [SettingAttribute]
        [Browsable(false)]
        private int m_defaultEncoding = -1;

        /// <summary>
        /// UseThreading is one of the values hashed by GetNeedRediffHash and copied into DiffRules
        /// by UpdateDiffRules, so changing it makes NeedReDiff return true against a copy taken
        /// before the change.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        private bool m_useThreading = true;

        [SettingAttribute]
        [Category("General settings")]
        private bool m_alwaysOnTop;

        /// <summary>
        /// PerformLoad trims the value and skips a line whose value is empty, so surrounding spaces
        /// are lost on reload. Splitting happens at the first colon, so "LeftPathFromAppArgument:
        /// C:\a.txt" yields the name "LeftPathFromAppArgument" and the value "C:\a.txt", with its
        /// drive colon intact.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("Used when starting diffinity from the explorer context menu")]
        private string m_leftPathFromAppArgument = String.Empty;

        /// <summary>
        /// Same storage rules as the left path. An empty value is equal to the String.Empty
        /// default, so PerformSave writes no line for it, and reload leaves the initializer value
        /// in place.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("Used when starting diffinity from the explorer context menu")]
        private string m_rightPathFromAppArgument = String.Empty;

        /// <summary>
        /// Saved only when true, because false is the default. An instance built without a file, or
        /// the fallback instance in Load, starts with it cleared.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        private bool m_windowIsMaximized;

        /// <summary>
        /// The geometry fields that follow are saved like any other scalar: only when they differ
        /// from their initializer. Nothing in this class reads this flag to skip writing them.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        private bool m_saveWindowSizeAndPosition = true;

        /// <summary>
        /// Floats are written while CurrentCulture is invariant and read with
        /// InvariantCulture.NumberFormat. A left position of 50.5 is therefore stored as "50.5" and
        /// parsed back correctly even under a locale that writes a decimal comma.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        private float m_windowPosLeft = 50.0f;

        [SettingAttribute]
        [Category("General settings")]
        private float m_windowPosTop = 50.0f;

        /// <summary>
        /// With the 1200 by 800 defaults, a window that was never resized adds no WindowWidth or
        /// WindowHeight lines to the file. A value other than the default adds exactly one line for
        /// that dimension.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        private float m_windowWidth = 1200.0f;

        [SettingAttribute]
        [Category("General settings")]
        private float m_windowHeight = 800.0f;

        /// <summary>
        /// Static and never persisted, so any suppression lasts only until the process exits.
        /// </summary>
        public static bool FileChangedDialogSuppressed { get; set; }

        /// <summary>
        /// Static and not saved, so the remembered page resets to 0 on every start.
        /// </summary>
        public static int LastViewedPreferencesPage { get; set; }

        /// <summary>
        /// Static and not saved: set only in memory for the current run.
        /// </summary>
        public static bool DebugRenderLockedBlocks { get; set; }

        /// <summary>
        /// This setter clamps, but LoadSetting and CopyFrom write m_splitterWidth directly, so a
        /// value read from the file is not clamped. The equality check runs before clamping.
        /// Setting 0.5 stores 1.0 and raises the event. Setting 1500 stores 999, and setting 1500
        /// again compares 999 with 1500, clamps to 999 again and raises PropertyChanged a second
        /// time.
        /// </summary>
        [Category("General settings")]
        [DisplayName("Splitter width")]
        public float SplitterWidth
        {
            get { return m_splitterWidth; }
            set
            {
                if (m_splitterWidth == value)
                    return;

                // MathUtils.Clamp keeps the stored width within 1 to 999 inclusive.
                m_splitterWidth = MathUtils.Clamp(value, 1.0f, 999.0f);
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SplitterWidth"));
            }
        }

        /// <summary>
        /// Declared after its property, which makes no difference in C#. PerformSave compares it
        /// against the 60.0 default like every other float.
        /// </summary>
        [SettingAttribute]
        private float m_splitterWidth = 60.0f;

        /// <summary>
        /// Stored and parsed like the window geometry floats. Its setter, unlike SplitterWidth,
        /// applies no range.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        private float m_splitterPosition = -1.0f;

        /// <summary>
        /// The show and hide flags that follow are true by default except m_toolbarOnMenuBar, so
        /// for most of them only a user who turned the item off gets a line in the file.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        private bool m_showToolbar = true;

        [SettingAttribute]
        [Category("General settings")]
        private bool m_showStatusbar = true;

        [SettingAttribute]
        [Category("General settings")]
        private bool m_showViewPane = true;

        [SettingAttribute]
        [Category("General settings")]
        private bool m_toolbarOnMenuBar;

        /// <summary>
        /// The two whitespace flags are independent: the editor flag defaults off and the diff-pane
        /// flag defaults on, and each is saved only when it differs from its own default.
        /// </summary>
        [SettingAttribute]
        [Category("Text editor")]
        private bool m_showWhitespaceCharacters;

        [SettingAttribute]
        [Category("Text editor")]
        private bool m_showWhitespaceCharactersInDiffPane = true;

        [SettingAttribute]
        [Category("Text editor")]
        private bool m_insertSpacesInsteadOfTabs;

        [SettingAttribute]
        [Category("Text editor")]
        private bool m_fontIsBold;

        /// <summary>
        /// UpdateDiffRules copies this value into DiffRules under the name LinesLCSDistanceHint,
        /// and it is also part of the rediff hash.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        private bool m_linesSlidingDistanceHint;

        [SettingAttribute]
        [Category("General settings")]
        private bool m_toolbarTextLabels = true;

        [SettingAttribute]
        [Category("General settings")]
        private bool m_showFilesIdenticalDialog = true;

        /// <summary>
        /// This field and the diff-engine fields that follow feed both GetNeedRediffHash and
        /// UpdateDiffRules. Changing any of them makes a diff computed under the old settings
        /// stale.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("If this is checked, whitespace length changes are ignored")]
        private bool m_ignoreWhitespaceLengthChanges;

        /// <summary>
        /// Defaults to true, so the file holds "CaseSensitive: False" only for users who switched
        /// to case-insensitive comparison.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("If this is checked, comparison is case sensitive")]
        private bool m_caseSensitive = true;

        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("If this is checked, added empty lines, or lines consisting of only whitespace, are ignored")]
        private bool m_ignoreAddedBlankLines;

        /// <summary>
        /// UpdateDiffRules maps this value to the DifferFeatures.UseNodeSliding flag instead of a
        /// separate property on DiffRules.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("If this is checked, tries to slide edits to better match xml- and other types of nodes")]
        private bool m_useNodeSliding = true;

        /// <summary>
        /// An integer that is stored, loaded with int.Parse, hashed and copied into DiffRules as
        /// is. No range check exists here, so 0 or negative values pass through unchanged.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("How many lines on one side maximum to do line-by-line change comparisons")]
        private int m_maxLineByLineChangeComparisons = 3;

        /// <summary>
        /// Unlike the other sliding option, this value is copied into a plain
        /// DiffRules.StringCharacterSliding property rather than a feature flag.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("If this is checked, tries to slide string edits to avoid cutting words")]
        private bool m_stringCharacterSliding = true;

        /// <summary>
        /// UpdateDiffRules maps this value to DifferFeatures.FixLineSplitters by setting or
        /// clearing that bit.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("If a OnlyInX has Y-index between two OnlyInY, slide it to bottom")]
        private bool m_fixLineSplitters = true;

        /// <summary>
        /// This value and the POST variant below are two separate feature bits,
        /// DifferFeatures.CreateChanged and DifferFeatures.PostCreateChangedEdits. Each is set
        /// or cleared on its own.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("If this is checked, combines differences into change edits")]
        private bool m_createChangedEdits = true;

        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("If this is checked, combines differences into change edits POST sliding as well")]
        private bool m_postCreateChangedEdits = true;

        /// <summary>
        /// The default set contains ':'. It still survives a save and reload because PerformLoad
        /// splits only at the first colon: "Delimiters: ,.|;:!..." yields the name "Delimiters" and
        /// everything after that first colon as the value. Because the value is trimmed, a space
        /// placed at either end of the set would be lost.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("When tokenizing a string to ignore whitespace changes, these characters are used to delimit the string")]
        private string m_delimiters = ",.|;:!#\"()[]*{}/\\<>=+-";

        /// <summary>
        /// The display flags from here down to the thumbnail settings don't take part in
        /// GetNeedRediffHash, so changing them never makes NeedReDiff report a difference.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        private bool m_useSyntaxColors = true;

        [SettingAttribute]
        [Category("General settings")]
        private bool m_notificationAnimation = true;

        [SettingAttribute]
        [Category("General settings")]
        [Description("Scroll both files with scroll wheel")]
        private bool m_lockScrolling = true;

        [SettingAttribute]
        [Category("General settings")]
        [Description("Syntax highlight inside changed edits")]
        private bool m_syntaxHighlightChangedEdits;

        [SettingAttribute]
        [Category("General settings")]
        [Description("Syntax highlight inside onlyInLeft/Right edits")]
        private bool m_syntaxHighlightOnlyInXEdits = true;

        /// <summary>
        /// Stored verbatim like the other string settings. A value equal to the default is never
        /// written, so the file has no line for an unchanged highlighter.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("Default syntax highlighter")]
        private string m_defaultSyntaxHighlighter = string.Empty;

        [SettingAttribute]
        [Category("General settings")]
        [Description("Thumbnail scroll on left")]
        private bool m_thumbScrollLeft;

        /// <summary>
        /// An integer in the file, read with int.Parse. A non-numeric value aborts the rest of the
        /// load.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("Thumbnail scroll width")]
        private int m_thumbScrollWidth = 100;

        /// <summary>
        /// A float, saved under the invariant culture and parsed with the invariant number format
        /// like the window geometry.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        [Description("Thumbnail text bg fade amount")]
        private float m_thumbnailBackgroundFade = 0.5f;

        /// <summary>
        /// ResetColorSettings turns this on, so after a color reset the file gains
        /// "OverrideDefaultWindowColor: True" on the next save.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        [Description("Override default window color")]
        private bool m_overrideDefaultWindowColor;

        /// <summary>
        /// Not part of the rediff hash or DiffRules; it only changes when PropertyChanged reports
        /// it.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("Group Adjacent Edits")]
        private bool m_groupAdjacentEdits = true;

        [SettingAttribute]
        [Category("Text editor")]
        [Description("Show left side line numbers")]
        private bool m_showLeftLineNumbers = true;

        [SettingAttribute]
        [Category("Text editor")]
        [Description("Show right side line numbers")]
        private bool m_showRightLineNumbers = true;

        [SettingAttribute]
        [Category("Text editor")]
        [Description("Show right side line numbers to the right")]
        private bool m_showRightLineNumbersToTheRight = true;

        [SettingAttribute]
        [Category("Text editor")]
        [Description("Align font with pixels")]
        private bool m_alignFontWithPixels = true;

        /// <summary>
        /// An integer stored and loaded like the others. Nothing in this class cuts the recent-path
        /// lists down to this count.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("Max recent files")]
        private int m_recentFilesCount = 16;

        /// <summary>
        /// Feeds GetNeedRediffHash, but UpdateDiffRules doesn't copy it into DiffRules.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("No progress dialog")]
        private bool m_suppressProgressDialog;

        /// <summary>
        /// Part of GetNeedRediffHash, so changing the tab size makes NeedReDiff return true. Saved
        /// only when it is not 4.
        /// </summary>
        [SettingAttribute]
        [Category("Text editor")]
        private int m_tabSize = 4;

        /// <summary>
        /// The font family name is stored as raw text and trimmed on reload.
        /// </summary>
        [SettingAttribute]
        [Category("Text editor")]
        private string m_font = "Consolas";

        /// <summary>
        /// Only the FontSize setter clamps this value. A font size read from the file or copied by
        /// CopyFrom is stored as it is.
        /// </summary>
        [SettingAttribute]
        private float m_fontSize = 10.0f;

        /// <summary>
        /// The guard-then-clamp order matches SplitterWidth: setting 0 stores 1.0, and setting 2000
        /// stores 999. Repeating an out-of-range set raises PropertyChanged again, because the
        /// comparison uses the raw value and not the clamped one.
        /// </summary>
        [Category("Text editor")]
        [DisplayName("Font size")]
        public float FontSize
        {
            get { return m_fontSize; }
            set
            {
                if (m_fontSize == value)
                    return;

                m_fontSize = MathUtils.Clamp(value, 1.0f, 999.0f);
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FontSize"));
            }
        }

        /// <summary>
        /// The selection-highlighting flags that follow are independent booleans, each saved only
        /// when it differs from its own initializer.
        /// </summary>
        [SettingAttribute]
        [Category("Text editor")]
        [Description("Highlight the line number for the line with the caret")]
        private bool m_highlightLineWithCaret = true;

        [SettingAttribute]
        [Category("Selection highlighting")]
        [Description("Show in thumbnail")]
        private bool m_selectionHighlightingInThumbnail = true;

        [SettingAttribute]
        [Category("Selection highlighting")]
        [Description("Show in text")]
        private bool m_selectionHighlightingInText = true;

        [SettingAttribute]
        [Category("Selection highlighting")]
        [Description("Separate left/right")]
        private bool m_selectionHighlightingSeparation;

        [SettingAttribute]
        [Category("Selection highlighting")]
        [Description("Ignore case")]
        private bool m_selectionHighlightingIgnoreCase;

        [SettingAttribute]
        [Category("Selection highlighting")]
        [Description("Whole word")]
        private bool m_selectionHighlightingWholeWord;

        [SettingAttribute]
        [Category("Selection highlighting")]
        [Description("Highlight on selection changed")]
        private bool m_selectionHighlightingOnSelectionChanged;

        /// <summary>
        /// No initializer, so the default is FileChangedOnDiskBehaviour.ShowPopUp, the zero member.
        /// LoadSetting reads the value with Enum.TryParse, and a name it doesn't recognise sets the
        /// field back to that zero member.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("File changed on disk behaviour")]
        private FileChangedOnDiskBehaviour m_fileChangedOnDiskSetting;

        /// <summary>
        /// Hashed as a byte in GetNeedRediffHash and copied to DiffRules.StringDiffMode.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("How to delimit entries when doing in-line diff markers")]
        private InLineDiffMode m_stringDiffMode = InLineDiffMode.Word;

        /// <summary>
        /// Cast to byte for the rediff hash and copied to DiffRules.LineDiffMode.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        [Description("How to make match edits per line")]
        private LineDiffMode m_lineDiffMode = LineDiffMode.UseSetting;

        /// <summary>
        /// Mapped to DifferFeatures.UsePercentageDistancePenalty by UpdateDiffRules.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        private bool m_usePercentageDistancePenalty = true;

        /// <summary>
        /// Both this flag and m_debugDiffing are passed into DiffRules and hashed for NeedReDiff,
        /// so toggling either makes existing diffs stale.
        /// </summary>
        [SettingAttribute]
        [Category(" Diff engine")]
        private bool m_tmpDevFlipFeature;

        [SettingAttribute]
        [Category(" Diff engine")]
        private bool m_debugDiffing;

        [SettingAttribute]
        [Category("General settings")]
        [Description("Go to first diff on load")]
        private bool m_goToFirstDiffOnLoad = true;

        [SettingAttribute]
        [Category("Tabs")]
        [Description("Closing the last tab closes the app")]
        private bool m_closingLastTabCloseApp = true;

        /// <summary>
        /// An integer saved only when it is not 100 and loaded with int.Parse.
        /// </summary>
        [SettingAttribute]
        [Category("Tabs")]
        [Description("Max tab header width (characters)")]
        private int m_maxTabHeaderWidth = 100;

        [SettingAttribute]
        [Category("Tabs")]
        [Description("Closing the last tab closes the app")]
        private bool m_showDiffCountOnTabHeader;

        /// <summary>
        /// m_tabHeaderStyle has no initializer, so the default is the first member, LeftAndRight.
        /// The value is stored by member name.
        /// </summary>
        public enum HeaderStyle
        {
            LeftAndRight,
            LeftNewlineRight,
            PreferLeftOnly,
            PreferRightOnly
        }

        [SettingAttribute]
        [Category("Tabs")]
        private HeaderStyle m_tabHeaderStyle;

        /// <summary>
        /// The three folder-diff flags default to true, so each appears in the file only as
        /// "False".
        /// </summary>
        [SettingAttribute]
        [Category("Folder diff")]
        [Description("FolderDiff - use ignore files")]
        private bool m_folderDiffUseIgnoreFiles = true;

        [SettingAttribute]
        [Category("Folder diff")]
        [Description("FolderDiff - show overwrite prompt on copy")]
        private bool m_folderDiffShowOverwritePrompt = true;

        [SettingAttribute]
        [Category("Folder diff")]
        [Description("FolderDiff - show prompt om delete")]
        private bool m_folderDiffShowDeletePrompt = true;

        /// <summary>
        /// No initializer, so the default is the zero value of FolderDiffMethod. UpdateDiffRules
        /// copies it into DiffRules.FolderDiffMethod.
        /// </summary>
        [SettingAttribute]
        [Category("Folder diff")]
        private FolderDiffMethod m_folderDiffMethod;

        /// <summary>
        /// The setter compares references. Assigning the same list after editing it in place raises
        /// no event. The setter also leaves m_wildcardsCache alone, so call ClearCaches after
        /// replacing or editing this list, or GetExcludedWildcards keeps returning matchers for the
        /// old entries.
        /// </summary>
        [Category("Folder diff")]
        public List<string> ExcludedFolderDiffPaths
        {
            get { return m_excludedFolderDiffPaths; }
            set
            {
                if (m_excludedFolderDiffPaths == value)
                    return;

                m_excludedFolderDiffPaths = value;

                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ExcludedFolderDiffPaths"));
            }
        }

        /// <summary>
        /// Unlike the scalar settings, every entry is written on each save, one
        /// "ExcludedFolderDiffPaths: &lt;entry&gt;" line per element, and LoadSetting appends each
        /// such line in file order.
        /// </summary>
        [SettingAttribute]
        [Category("Folder diff")]
        private List<string> m_excludedFolderDiffPaths = new List<string>();

        /// <summary>
        /// Same reference-equality and cache rules as ExcludedFolderDiffPaths. These entries exist
        /// only in memory.
        /// </summary>
        public List<string> TemporaryExcludedFolderDiffPaths
        {
            get { return m_temporaryExcludedFolderDiffPaths; }
            set
            {
                if (m_temporaryExcludedFolderDiffPaths == value)
                    return;

                m_temporaryExcludedFolderDiffPaths = value;

                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TemporaryExcludedFolderDiffPaths"));
            }
        }

        /// <summary>
        /// InternalSave swaps in an empty list while it writes, so these entries never reach the
        /// file. LoadSetting still appends lines with this key if a file contains them.
        /// </summary>
        [SettingAttribute]
        private List<string> m_temporaryExcludedFolderDiffPaths = new List<string>();

        /// <summary>
        /// Null means "not built". GetExcludedWildcards fills it on first use, and the text
        /// setters, AddExcludedFolderDiffPath, ClearCaches and SetDefaults set it back to null.
        /// </summary>
        private List<CachedExclusionWildcard> m_wildcardsCache;
        /// <summary>
        /// The result is the cached list itself, not a copy, so every caller shares it until the
        /// cache is reset. Permanent entries come first, then temporary ones. For example, two
        /// permanent paths and one temporary path give three items, and only the last has
        /// IsTemporary set.
        /// </summary>
        public List<CachedExclusionWildcard> GetExcludedWildcards()
        {
            if(m_wildcardsCache == null)
            {
                m_wildcardsCache = new List<CachedExclusionWildcard>();
                CreateWildcardCacheFrom(m_excludedFolderDiffPaths, false);
                CreateWildcardCacheFrom(m_temporaryExcludedFolderDiffPaths, true);
            }
            return m_wildcardsCache;
        }
        /// <summary>
        /// Appends to m_wildcardsCache, so the cache list must already exist; GetExcludedWildcards
        /// creates it right before both calls.
        /// </summary>
        private void CreateWildcardCacheFrom(List<string> paths, bool isTemporary)
        {
            foreach (string excludedFolderDiffPath in paths)
            {
                var cached = new CachedExclusionWildcard();
                cached.IsTemporary = isTemporary;
                // StartsWith(string) compares case-sensitively. "(DIFFROOT)\bin\*" becomes a
                // relative matcher over "bin\*", while "(diffroot)\bin\*" doesn't match the prefix
                // and is kept whole as an absolute pattern.
                if (excludedFolderDiffPath.StartsWith("(DIFFROOT)\\"))
                {
                    cached.IsAbsolute = false;
                    // The prefix is removed before the matcher is built, so relative patterns hold
                    // only the part below the root.
                    cached.Matcher = new WildcardMatcher(excludedFolderDiffPath.Substring("(DIFFROOT)\\".Length), false);
                }
                else
                {
                    cached.IsAbsolute = true;
                    // Without the prefix, the whole entry goes to the matcher and is flagged
                    // absolute.
                    cached.Matcher = new WildcardMatcher(excludedFolderDiffPath, false);
                }
                m_wildcardsCache.Add(cached);
            }
        }

        /// <summary>
        /// Edits the temporary exclusions as multi-line text. The getter joins the entries with
        /// Environment.NewLine, and the setter rebuilds the list from the lines.
        /// </summary>
        public string FolderDiffTemporaryExcludedWildcardAsText
        {
            get
            {
                return String.Join(Environment.NewLine, m_temporaryExcludedFolderDiffPaths);
            }
            set
            {
                // A new list is built rather than editing the existing one in place, so a
                // reference to the old list taken earlier keeps its old contents.
                var newPaths = new List<string>(m_temporaryExcludedFolderDiffPaths.Count + 1);
                // The Tokenizer walks the text and returns one '\n'-separated piece per
                // NextSkipEmpty call.
                Tokenizer<char> tok = new Tokenizer<char>(value);
                while(true)
                {
                    // A zero-length span is what ends the loop, so the setter reads until the
                    // tokenizer returns nothing more.
                    ReadOnlySpan<char> line = tok.NextSkipEmpty('\n');
                    if(line.Length == 0)
                        break;
                    // Trimming also removes the '\r' that a "\r\n" line ending leaves behind.
                    // Lines holding only whitespace are dropped by the length check that follows.
                    ReadOnlySpan<char> trimmedLine = line.Trim();
                    if(trimmedLine.Length > 0)
                    {
                        for (int i = 0; i < trimmedLine.Length; ++i)
                        {
                            if (trimmedLine[i] == '/')
                            {
                                trimmedLine = trimmedLine.ToString().Replace('/', '\\');
                                break;
                            }
                        }

                        newPaths.Add(trimmedLine.ToString());
                    }
                }
                // Install the new list and drop the cached matchers, so the next
                // GetExcludedWildcards builds them from the new text.
                this.m_temporaryExcludedFolderDiffPaths = newPaths;
                m_wildcardsCache = null;
                // Only this property's own name is raised here, while the permanent-list setter
                // below also raises ExcludedFolderDiffPaths.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FolderDiffTemporaryExcludedWildcardAsText"));
            }
        }
        /// <summary>
        /// Text view of the permanent exclusions, using the same line splitting, trimming and slash
        /// conversion as the temporary text property.
        /// </summary>
        public string FolderDiffExcludedWildcardAsText
        {
            get
            {
                return String.Join(Environment.NewLine, m_excludedFolderDiffPaths);
            }
            set
            {
                // A fresh list replaces the field, so any earlier reference to the permanent list
                // stops reflecting the settings.
                var newPaths = new List<string>(m_excludedFolderDiffPaths.Count + 1);
                Tokenizer<char> tok = new Tokenizer<char>(value);
                while (true)
                {
                    ReadOnlySpan<char> line = tok.NextSkipEmpty('\n');
                    if (line.Length == 0)
                        break;
                    // Same trimming as the temporary setter: a "\r" from Windows line endings and
                    // blank lines never become entries.
                    ReadOnlySpan<char> trimmedLine = line.Trim();
                    if (trimmedLine.Length > 0)
                    {
                        for(int i = 0; i < trimmedLine.Length; ++i)
                        {
                            if(trimmedLine[i] == '/')
                            {
                                trimmedLine = trimmedLine.ToString().Replace('/', '\\');
                                break;
                            }
                        }

                        newPaths.Add(trimmedLine.ToString());
                    }
                }
                // Replacing the list and clearing the cache together keeps GetExcludedWildcards in
                // step with the edited text.
                this.m_excludedFolderDiffPaths = newPaths;
                m_wildcardsCache = null;
                if (PropertyChanged != null)
                {
                    // Both the list property and this text property are reported, since both views
                    // changed.
                    PropertyChanged(this, new PropertyChangedEventArgs("ExcludedFolderDiffPaths"));
                    PropertyChanged(this, new PropertyChangedEventArgs("FolderDiffExcludedWildcardAsText"));
                }
            }
        }

        /// <summary>
        /// The entry is added after de-duplication through a HashSet&lt;string&gt;, whose default
        /// comparer is ordinal and case-sensitive: "Bin" and "bin" both stay. Unlike the text
        /// setters, no slash conversion happens, so "a/b" is stored as given. The list is edited in
        /// place, so existing references see the result, and the order afterwards follows the
        /// HashSet's enumeration rather than the previous order.
        /// </summary>
        public void AddExcludedFolderDiffPath(string newPath, bool permanent)
        {
            var list = permanent ? m_excludedFolderDiffPaths : m_temporaryExcludedFolderDiffPaths;
            // Building the set also collapses duplicates that were already in the list, not only
            // the new one.
            var set = new HashSet<string>(list);
            set.Add(newPath);
            list.Clear();
            list.AddRange(set);
            // Reset the matcher cache, because one of the lists it was built from has changed.
            m_wildcardsCache = null;
            if (PropertyChanged != null)
            {
                // All three names are raised whichever list was touched, so listeners of both text
                // views refresh.
                PropertyChanged(this, new PropertyChangedEventArgs("ExcludedFolderDiffPaths"));
                PropertyChanged(this, new PropertyChangedEventArgs("FolderDiffExcludedWildcardAsText"));
                PropertyChanged(this, new PropertyChangedEventArgs("FolderDiffTemporaryExcludedWildcardAsText"));
            }
        }

        /// <summary>
        /// The sort and filter flags are plain booleans persisted like the others. Defaults:
        /// alphabetical sorting and case-insensitive sorting on, the rest off.
        /// </summary>
        [SettingAttribute]
        [Category("Sort/filter lines")]
        private bool m_sortLinesAlphabetically = true;

        [SettingAttribute]
        [Category("Sort/filter lines")]
        private bool m_sortLinesIgnoreCharacterCasing = true;

        [SettingAttribute]
        [Category("Sort/filter lines")]
        private bool m_sortLinesIgnoreWhitespace;

        [SettingAttribute]
        [Category("Sort/filter lines")]
        private bool m_sortLinesReverseSorting;

        [SettingAttribute]
        [Category("Sort/filter lines")]
        private bool m_sortLinesRemoveEmptyLines;

        [SettingAttribute]
        [Category("Sort/filter lines")]
        private bool m_sortLinesRemoveDuplicateLines;
        /// <summary>
        /// Static and not saved: both filter strings start out null on every run and are shared by
        /// all instances.
        /// </summary>
        public static string SortDlgFilterLinesContainingString { get; set; }
        public static string SortDlgFilterLinesNotContainingString { get; set; }

        /// <summary>
        /// Saved only when it differs from its default; this one defaults on while the folder-diff
        /// variant below defaults off.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("Pressing escape will close active tab, if document diff")]
        private bool m_escapeClosesDiffTab = true;

        [SettingAttribute]
        [Category("General settings")]
        [Description("Pressing escape will close active tab, if folder diff")]
        private bool m_escapeClosesFolderDiff;

        /// <summary>
        /// Defaults to Bottom. A stored name that Enum.TryParse can't read sets the field to Top,
        /// the zero member.
        /// </summary>
        [SettingAttribute]
        [Category("General settings")]
        [Description("Custom commands location in the context menu")]
        private CustomCommandsItemsLocation m_customCommandsLocation = CustomCommandsItemsLocation.Bottom;

        /// <summary>
        /// Written whole on every save, one "HighlightingCache: " line per element, and appended
        /// back line by line on load.
        /// </summary>
        [SettingAttribute]
        private List<string> m_highlightingCache = new List<string>();

        /// <summary>
        /// The 20 is only the starting capacity of the list. Nothing in this class limits how many
        /// recent paths are kept or saved.
        /// </summary>
        [SettingAttribute]
        [Browsable(false)]
        private List<string> m_recentLeftPaths = new List<string>(20);

        /// <summary>
        /// Persisted like the left list: every element on its own line, restored in file order.
        /// </summary>
        [SettingAttribute]
        [Browsable(false)]
        private List<string> m_recentRightPaths = new List<string>(20);

        /// <summary>
        /// Folder history is kept apart from file history, under its own keys.
        /// </summary>
        [SettingAttribute]
        [Browsable(false)]
        private List<string> m_recentLeftFolderPaths = new List<string>(20);

        /// <summary>
        /// Saved and restored in order, with one "RecentRightFolderPaths: " line per element.
        /// </summary>
        [SettingAttribute]
        [Browsable(false)]
        private List<string> m_recentRightFolderPaths = new List<string>(20);

        /// <summary>
        /// Each entry holds one diff pair as "left|right". RecentDiffPaths converts between these
        /// strings and tuples.
        /// </summary>
        [SettingAttribute]
        private List<string> m_recentDiffPathsInternal = new List<string>();
        /// <summary>
        /// The getter builds a new list on each call, so editing the returned list doesn't change
        /// the settings; assign it back instead. The setter rewrites the backing list in place and
        /// raises no PropertyChanged.
        /// </summary>
        [Browsable(false)]
        public List<Tuple<string, string>> RecentDiffPaths
        {
            get
            {
                var list = new List<Tuple<string, string>>(m_recentDiffPathsInternal.Count);
                foreach (string concatted in m_recentDiffPathsInternal)
                {
                    // The split happens at the first '|'. "a.txt|b.txt" gives ("a.txt", "b.txt")
                    // and "x|y|z" gives ("x", "y|z"). An entry without any '|' is left out of the
                    // result.
                    int indexOfPipe = concatted.IndexOf('|');
                    if (indexOfPipe != -1)
                    {
                        list.Add(new Tuple<string, string>(concatted.Substring(0, indexOfPipe), concatted.Substring(indexOfPipe + 1)));
                    }
                }
                return list;
            }
            set
            {
                // The backing list is cleared before the null check, so assigning null empties the
                // history.
                m_recentDiffPathsInternal.Clear();
                if (value == null)
                {
                    return;
                }
                foreach (var pair in value)
                {
                    // Each pair is joined back into the "left|right" form that the getter and the
                    // file use.
                    m_recentDiffPathsInternal.Add(pair.Item1 + "|" + pair.Item2);
                }
            }
        }

        /// <summary>
        /// Persisted whole, one line per binding.
        /// </summary>
        [SettingAttribute]
        private List<string> m_customSyntaxHighlightingBindings = new List<string>();

        /// <summary>
        /// Raises the same notification as the CustomSyntaxHighlightingBindings setter without
        /// replacing the list, for code that edits the list in place, which the setter's reference
        /// check would never report.
        /// </summary>
        public void TriggerPropertyChangedForCustomSyntaxHighlightingBindings()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("CustomSyntaxHighlightingBindings"));
        }

        /// <summary>
        /// Persisted like the bindings: every element is written, and loading appends them in file
        /// order.
        /// </summary>
        [SettingAttribute]
        private List<string> m_customCommands = new List<string>();

        /// <summary>
        /// Reports an in-place edit of the custom commands list, since only assigning a different
        /// list makes the setter raise an event.
        /// </summary>
        public void TriggerPropertyChangedForCustomCommands()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("CustomCommands"));
        }

        /// <summary>
        /// No initializer, so the default is the zero value of TagChangesOptions. The value is
        /// stored by member name like the other enums.
        /// </summary>
        [SettingAttribute]
        [Browsable(false)]
        private TagChangesOptions m_tagChangesOptions;

        /// <summary>
        /// Both tag strings start out null. Null equals the null default, so nothing is written
        /// until a tag is set; after that the tag is written verbatim and trimmed on reload.
        /// </summary>
        [SettingAttribute]
        [Browsable(false)]
        private string m_tagChangesLastStartTag;

        [SettingAttribute]
        [Browsable(false)]
        private string m_tagChangesLastEndTag;

        /// <summary>
        /// A static, process-wide list that is never saved. AddRecentColor only appends, so it
        /// grows for the life of the process.
        /// </summary>
        public static List<Color> RecentColors = new List<Color>();

        /// <summary>
        /// A linear scan with Equals keeps each color at most once. The first occurrence keeps its
        /// place, and a repeat add does nothing.
        /// </summary>
        public static void AddRecentColor(Color color)
        {
            foreach (Color existingColor in RecentColors)
            {
                if (existingColor.Equals(color))
                    return;
            }
            RecentColors.Add(color);
        }

        /// <summary>
        /// Each instance, including s_defaults, runs ParseColor on construction. A color is saved
        /// as Color.ToString(), an eight-digit "#AARRGGBB" string, which ParseColor reads back with
        /// the alpha byte included.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        private Color m_backgroundColor = ParseColor("#FFFFFF");

        [SettingAttribute]
        [Category("Colors")]
        private Color m_textColor = ParseColor("#000000");

        [SettingAttribute]
        [Category("Colors")]
        private Color m_whitespaceCharacterColor = ParseColor("#A7A7A7");

        /// <summary>
        /// For an unchanged add-line color PerformSave writes nothing, and the next run rebuilds
        /// the same value from this initializer.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        [Description("What background line color to use for edits only present in the right side text")]
        private Color m_addLineColor = ParseColor("#C6DBB7");

        [SettingAttribute]
        [Category("Colors")]
        [Description("What background line color to use for edits only present in the left side text")]
        private Color m_removeLineColor = ParseColor("#F1BCB6");

        [SettingAttribute]
        [Category("Colors")]
        private Color m_changeLineColor = ParseColor("#DCE1ED");

        [SettingAttribute]
        [Category("Colors")]
        [Description("What background line color to use for edited, undiffed, text")]
        private Color m_editedLineColor = ParseColor("#89BDE0");

        /// <summary>
        /// Defaults only from this initializer; ResetColorSettings doesn't assign this color.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        [Description("What background line color to use for forced aligned blocks")]
        private Color m_forcedLineColor = ParseColor("#FF00FF");

        [SettingAttribute]
        [Category("Colors")]
        private Color m_changeCharacterColor = ParseColor("#95C4E3");

        /// <summary>
        /// The default comes from the system colors at the moment the instance is built. An
        /// unchanged selection color equals the one s_defaults captured, so it isn't written, and
        /// the next run again picks up whatever the system reports then.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        private Color m_selectionColor = SystemColors.HighlightColor;

        [SettingAttribute]
        [Category("Colors")]
        private Color m_selectionForegroundColor = SystemColors.HighlightTextColor;

        [SettingAttribute]
        [Category("Colors")]
        private Color m_selectionHighlightColor = ParseColor("#FF79FF");

        /// <summary>
        /// Colors.White and the other named colors are fully opaque, so they save as "#FF" followed
        /// by the RGB digits.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        private Color m_selectionHighlightForegroundColor = Colors.White;

        [SettingAttribute]
        [Category("Colors")]
        [Description("Selection highlighting in thumb")]
        private Color m_selectionHighlightColorInThumb = ParseColor("#E600E6");

        /// <summary>
        /// Colors.Red is the default here. ResetColorSettings assigns its own parsed value through
        /// the ErrorColor property.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        private Color m_errorColor = Colors.Red;

        [SettingAttribute]
        [Category("Colors")]
        private Color m_splitterColor = ParseColor("#E4E4E4");

        [SettingAttribute]
        [Category("Colors")]
        private Color m_selectedEditBorderColor = Colors.Black;

        [SettingAttribute]
        [Category("Colors")]
        private Color m_windowBackgroundColor = ParseColor("#E4E4E4");

        /// <summary>
        /// Read from the system colors at construction, like the selection colors, so the saved
        /// comparison is against the system value at startup.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        private Color m_windowTextColor = SystemColors.ControlTextColor;

        [SettingAttribute]
        [Category("Colors")]
        private Color m_hoveredTabColor = ParseColor("#CEE4EB");

        [SettingAttribute]
        [Category("Colors")]
        [Description("Thumbnail current view indicator")]
        private Color m_thumbViewIndicatorColor = ParseColor("#2233FF");

        [SettingAttribute]
        [Category("Colors")]
        private Color m_invalidPathBackgroundColor = ParseColor("#FF9D9D");

        /// <summary>
        /// A float scalar in the Colors group. ResetColorSettings sets it back to 1.2.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        private float m_thumbColorStrength = 1.2f;

        /// <summary>
        /// A float persisted like the others, with no range check in its setter.
        /// </summary>
        [SettingAttribute]
        [Category("Colors")]
        [Description("Max time to allow for auto-rediff on save")]
        private float m_autoRediffMinTime = 1.2f;

        /// <summary>
        /// True only while InternalLoad runs. The finally block clears it even when opening or
        /// reading the file fails.
        /// </summary>
        public bool LoadInProgress;

        /// <summary>
        /// Raised by the property setters, the text setters and the Trigger methods. CopyFrom,
        /// SetDefaults and LoadSetting write fields directly and raise nothing, so listeners must
        /// refresh by other means after those calls.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised first thing in Save, before the path is taken from Location, so a handler can
        /// still change values, including Location, and have them written.
        /// </summary>
        public event EventHandler PreSave;

        /// <summary>
        /// Any exception, whether from a PreSave handler, directory creation or opening the file,
        /// is caught and dropped, so the caller can't tell whether the save happened.
        /// </summary>
        public void Save()
        {
            try
            {
                if (PreSave != null)
                    PreSave(this, EventArgs.Empty);

                // The target follows the current Location, which Load set to where the file was
                // found.
                var filename = GetSettingsFilePath(Location);
                InternalSave(filename);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes the scalars that differ from s_defaults, then every list entry, as "Name: value"
        /// lines, and sends the text to the stream through a StreamWriter. Disposing the writer
        /// closes the given stream.
        /// </summary>
        private void PerformSave(Stream stream)
        {
            // Switching CurrentCulture to invariant for the whole write keeps number text in the
            // form LoadSetting parses with the invariant format. The finally block restores the
            // caller's culture even when the write fails.
            CultureInfo previousCulture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

                // 16K characters is the builder's starting capacity.
                ValueStringBuilder sb = new ValueStringBuilder(1024 * 16);
                // Every scalar follows this pattern: a value equal to the default writes nothing,
                // and loading then leaves the initializer value in place. For example, TabSize 8
                // writes "TabSize: 8", while TabSize 4 writes no line. A consequence is that
                // changing an initializer also changes the value for every user who never touched
                // that setting.
                if (m_useTabs != s_defaults.m_useTabs)
                {
                    sb.Append("UseTabs: ");
                    sb.AppendLine(m_useTabs.ToString());
                }
                // The stored Location is later overridden by Load, as noted at the field.
                if (m_location != s_defaults.m_location)
                {
                    sb.Append("Location: ");
                    sb.AppendLine(m_location.ToString());
                }
                if (m_defaultEncoding != s_defaults.m_defaultEncoding)
                {
                    sb.Append("DefaultEncoding: ");
                    // Integers go straight into the builder without ToString, like the float
                    // settings below.
                    sb.AppendLine(m_defaultEncoding);
                }
                if (m_useThreading != s_defaults.m_useThreading)
                {
                    sb.Append("UseThreading: ");
                    sb.AppendLine(m_useThreading.ToString());
                }
                if (m_alwaysOnTop != s_defaults.m_alwaysOnTop)
                {
                    sb.Append("AlwaysOnTop: ");
                    sb.AppendLine(m_alwaysOnTop.ToString());
                }
                // String settings are compared by value and written without escaping. A string
                // that contains a line break would split into two lines on reload.
                if (m_leftPathFromAppArgument != s_defaults.m_leftPathFromAppArgument)
                {
                    sb.Append("LeftPathFromAppArgument: ");
                    sb.AppendLine(m_leftPathFromAppArgument);
                }
                if (m_rightPathFromAppArgument != s_defaults.m_rightPathFromAppArgument)
                {
                    sb.Append("RightPathFromAppArgument: ");
                    sb.AppendLine(m_rightPathFromAppArgument);
                }
                if (m_windowIsMaximized != s_defaults.m_windowIsMaximized)
                {
                    sb.Append("WindowIsMaximized: ");
                    sb.AppendLine(m_windowIsMaximized.ToString());
                }
                if (m_saveWindowSizeAndPosition != s_defaults.m_saveWindowSizeAndPosition)
                {
                    sb.Append("SaveWindowSizeAndPosition: ");
                    sb.AppendLine(m_saveWindowSizeAndPosition.ToString());
                }
                // Floats are compared with exact equality, so any change at all, even 50.0 to
                // 50.0001, writes the line.
                if (m_windowPosLeft != s_defaults.m_windowPosLeft)
                {
                    sb.Append("WindowPosLeft: ");
                    sb.AppendLine(m_windowPosLeft);
                }
                if (m_windowPosTop != s_defaults.m_windowPosTop)
                {
                    sb.Append("WindowPosTop: ");
                    sb.AppendLine(m_windowPosTop);
                }
                if (m_windowWidth != s_defaults.m_windowWidth)
                {
                    sb.Append("WindowWidth: ");
                    sb.AppendLine(m_windowWidth);
                }
                if (m_windowHeight != s_defaults.m_windowHeight)
                {
                    sb.Append("WindowHeight: ");
                    sb.AppendLine(m_windowHeight);
                }
                if (m_splitterWidth != s_defaults.m_splitterWidth)
                {
                    sb.Append("SplitterWidth: ");
                    sb.AppendLine(m_splitterWidth);
                }
                if (m_splitterPosition != s_defaults.m_splitterPosition)
                {
                    sb.Append("SplitterPosition: ");
                    sb.AppendLine(m_splitterPosition);
                }
                if (m_showToolbar != s_defaults.m_showToolbar)
                {
                    sb.Append("ShowToolbar: ");
                    sb.AppendLine(m_showToolbar.ToString());
                }
                if (m_showStatusbar != s_defaults.m_showStatusbar)
                {
                    sb.Append("ShowStatusbar: ");
                    sb.AppendLine(m_showStatusbar.ToString());
                }
                if (m_showViewPane != s_defaults.m_showViewPane)
                {
                    sb.Append("ShowViewPane: ");
                    sb.AppendLine(m_showViewPane.ToString());
                }
                if (m_toolbarOnMenuBar != s_defaults.m_toolbarOnMenuBar)
                {
                    sb.Append("ToolbarOnMenuBar: ");
                    sb.AppendLine(m_toolbarOnMenuBar.ToString());
                }
                if (m_showWhitespaceCharacters != s_defaults.m_showWhitespaceCharacters)
                {
                    sb.Append("ShowWhitespaceCharacters: ");
                    sb.AppendLine(m_showWhitespaceCharacters.ToString());
                }
                if (m_showWhitespaceCharactersInDiffPane != s_defaults.m_showWhitespaceCharactersInDiffPane)
                {
                    sb.Append("ShowWhitespaceCharactersInDiffPane: ");
                    sb.AppendLine(m_showWhitespaceCharactersInDiffPane.ToString());
                }
                if (m_insertSpacesInsteadOfTabs != s_defaults.m_insertSpacesInsteadOfTabs)
                {
                    sb.Append("InsertSpacesInsteadOfTabs: ");
                    sb.AppendLine(m_insertSpacesInsteadOfTabs.ToString());
                }
                if (m_fontIsBold != s_defaults.m_fontIsBold)
                {
                    sb.Append("FontIsBold: ");
                    sb.AppendLine(m_fontIsBold.ToString());
                }
                if (m_linesSlidingDistanceHint != s_defaults.m_linesSlidingDistanceHint)
                {
                    sb.Append("LinesSlidingDistanceHint: ");
                    sb.AppendLine(m_linesSlidingDistanceHint.ToString());
                }
                if (m_toolbarTextLabels != s_defaults.m_toolbarTextLabels)
                {
                    sb.Append("ToolbarTextLabels: ");
                    sb.AppendLine(m_toolbarTextLabels.ToString());
                }
                if (m_showFilesIdenticalDialog != s_defaults.m_showFilesIdenticalDialog)
                {
                    sb.Append("ShowFilesIdenticalDialog: ");
                    sb.AppendLine(m_showFilesIdenticalDialog.ToString());
                }
                if (m_ignoreWhitespaceLengthChanges != s_defaults.m_ignoreWhitespaceLengthChanges)
                {
                    sb.Append("IgnoreWhitespaceLengthChanges: ");
                    sb.AppendLine(m_ignoreWhitespaceLengthChanges.ToString());
                }
                if (m_caseSensitive != s_defaults.m_caseSensitive)
                {
                    sb.Append("CaseSensitive: ");
                    sb.AppendLine(m_caseSensitive.ToString());
                }
                if (m_ignoreAddedBlankLines != s_defaults.m_ignoreAddedBlankLines)
                {
                    sb.Append("IgnoreAddedBlankLines: ");
                    sb.AppendLine(m_ignoreAddedBlankLines.ToString());
                }
                if (m_useNodeSliding != s_defaults.m_useNodeSliding)
                {
                    sb.Append("UseNodeSliding: ");
                    sb.AppendLine(m_useNodeSliding.ToString());
                }
                // An integer written as is, to be read back with int.Parse.
                if (m_maxLineByLineChangeComparisons != s_defaults.m_maxLineByLineChangeComparisons)
                {
                    sb.Append("MaxLineByLineChangeComparisons: ");
                    sb.AppendLine(m_maxLineByLineChangeComparisons);
                }
                if (m_stringCharacterSliding != s_defaults.m_stringCharacterSliding)
                {
                    sb.Append("StringCharacterSliding: ");
                    sb.AppendLine(m_stringCharacterSliding.ToString());
                }
                if (m_fixLineSplitters != s_defaults.m_fixLineSplitters)
                {
                    sb.Append("FixLineSplitters: ");
                    sb.AppendLine(m_fixLineSplitters.ToString());
                }
                if (m_createChangedEdits != s_defaults.m_createChangedEdits)
                {
                    sb.Append("CreateChangedEdits: ");
                    sb.AppendLine(m_createChangedEdits.ToString());
                }
                if (m_postCreateChangedEdits != s_defaults.m_postCreateChangedEdits)
                {
                    sb.Append("PostCreateChangedEdits: ");
                    sb.AppendLine(m_postCreateChangedEdits.ToString());
                }
                // The delimiter set is written verbatim, and its inner ':' survives because
                // loading splits at the first colon only.
                if (m_delimiters != s_defaults.m_delimiters)
                {
                    sb.Append("Delimiters: ");
                    sb.AppendLine(m_delimiters);
                }
                if (m_useSyntaxColors != s_defaults.m_useSyntaxColors)
                {
                    sb.Append("UseSyntaxColors: ");
                    sb.AppendLine(m_useSyntaxColors.ToString());
                }
                if (m_notificationAnimation != s_defaults.m_notificationAnimation)
                {
                    sb.Append("NotificationAnimation: ");
                    sb.AppendLine(m_notificationAnimation.ToString());
                }
                if (m_lockScrolling != s_defaults.m_lockScrolling)
                {
                    sb.Append("LockScrolling: ");
                    sb.AppendLine(m_lockScrolling.ToString());
                }
                if (m_syntaxHighlightChangedEdits != s_defaults.m_syntaxHighlightChangedEdits)
                {
                    sb.Append("SyntaxHighlightChangedEdits: ");
                    sb.AppendLine(m_syntaxHighlightChangedEdits.ToString());
                }
                if (m_syntaxHighlightOnlyInXEdits != s_defaults.m_syntaxHighlightOnlyInXEdits)
                {
                    sb.Append("SyntaxHighlightOnlyInXEdits: ");
                    sb.AppendLine(m_syntaxHighlightOnlyInXEdits.ToString());
                }
                if (m_defaultSyntaxHighlighter != s_defaults.m_defaultSyntaxHighlighter)
                {
                    sb.Append("DefaultSyntaxHighlighter: ");
                    sb.AppendLine(m_defaultSyntaxHighlighter);
                }
                if (m_thumbScrollLeft != s_defaults.m_thumbScrollLeft)
                {
                    sb.Append("ThumbScrollLeft: ");
                    sb.AppendLine(m_thumbScrollLeft.ToString());
                }
                if (m_thumbScrollWidth != s_defaults.m_thumbScrollWidth)
                {
                    sb.Append("ThumbScrollWidth: ");
                    sb.AppendLine(m_thumbScrollWidth);
                }
                if (m_thumbnailBackgroundFade != s_defaults.m_thumbnailBackgroundFade)
                {
                    sb.Append("ThumbnailBackgroundFade: ");
                    sb.AppendLine(m_thumbnailBackgroundFade);
                }
                if (m_overrideDefaultWindowColor != s_defaults.m_overrideDefaultWindowColor)
                {
                    sb.Append("OverrideDefaultWindowColor: ");
                    sb.AppendLine(m_overrideDefaultWindowColor.ToString());
                }
                if (m_groupAdjacentEdits != s_defaults.m_groupAdjacentEdits)
                {
                    sb.Append("GroupAdjacentEdits: ");
                    sb.AppendLine(m_groupAdjacentEdits.ToString());
                }
                if (m_showLeftLineNumbers != s_defaults.m_showLeftLineNumbers)
                {
                    sb.Append("ShowLeftLineNumbers: ");
                    sb.AppendLine(m_showLeftLineNumbers.ToString());
                }
                if (m_showRightLineNumbers != s_defaults.m_showRightLineNumbers)
                {
                    sb.Append("ShowRightLineNumbers: ");
                    sb.AppendLine(m_showRightLineNumbers.ToString());
                }
                if (m_showRightLineNumbersToTheRight != s_defaults.m_showRightLineNumbersToTheRight)
                {
                    sb.Append("ShowRightLineNumbersToTheRight: ");
                    sb.AppendLine(m_showRightLineNumbersToTheRight.ToString());
                }
                if (m_alignFontWithPixels != s_defaults.m_alignFontWithPixels)
                {
                    sb.Append("AlignFontWithPixels: ");
                    sb.AppendLine(m_alignFontWithPixels.ToString());
                }
                if (m_recentFilesCount != s_defaults.m_recentFilesCount)
                {
                    sb.Append("RecentFilesCount: ");
                    sb.AppendLine(m_recentFilesCount);
                }
                if (m_suppressProgressDialog != s_defaults.m_suppressProgressDialog)
                {
                    sb.Append("SuppressProgressDialog: ");
                    sb.AppendLine(m_suppressProgressDialog.ToString());
                }
                if (m_tabSize != s_defaults.m_tabSize)
                {
                    sb.Append("TabSize: ");
                    sb.AppendLine(m_tabSize);
                }
                if (m_font != s_defaults.m_font)
                {
                    sb.Append("Font: ");
                    sb.AppendLine(m_font);
                }
                if (m_fontSize != s_defaults.m_fontSize)
                {
                    sb.Append("FontSize: ");
                    sb.AppendLine(m_fontSize);
                }
                if (m_highlightLineWithCaret != s_defaults.m_highlightLineWithCaret)
                {
                    sb.Append("HighlightLineWithCaret: ");
                    sb.AppendLine(m_highlightLineWithCaret.ToString());
                }
                if (m_selectionHighlightingInThumbnail != s_defaults.m_selectionHighlightingInThumbnail)
                {
                    sb.Append("SelectionHighlightingInThumbnail: ");
                    sb.AppendLine(m_selectionHighlightingInThumbnail.ToString());
                }
                if (m_selectionHighlightingInText != s_defaults.m_selectionHighlightingInText)
                {
                    sb.Append("SelectionHighlightingInText: ");
                    sb.AppendLine(m_selectionHighlightingInText.ToString());
                }
                if (m_selectionHighlightingSeparation != s_defaults.m_selectionHighlightingSeparation)
                {
                    sb.Append("SelectionHighlightingSeparation: ");
                    sb.AppendLine(m_selectionHighlightingSeparation.ToString());
                }
                if (m_selectionHighlightingIgnoreCase != s_defaults.m_selectionHighlightingIgnoreCase)
                {
                    sb.Append("SelectionHighlightingIgnoreCase: ");
                    sb.AppendLine(m_selectionHighlightingIgnoreCase.ToString());
                }
                if (m_selectionHighlightingWholeWord != s_defaults.m_selectionHighlightingWholeWord)
                {
                    sb.Append("SelectionHighlightingWholeWord: ");
                    sb.AppendLine(m_selectionHighlightingWholeWord.ToString());
                }
                if (m_selectionHighlightingOnSelectionChanged != s_defaults.m_selectionHighlightingOnSelectionChanged)
                {
                    sb.Append("SelectionHighlightingOnSelectionChanged: ");
                    sb.AppendLine(m_selectionHighlightingOnSelectionChanged.ToString());
                }
                // Enums are written with ToString(), which gives the member name, to be read back
                // with Enum.TryParse.
                if (m_fileChangedOnDiskSetting != s_defaults.m_fileChangedOnDiskSetting)
                {
                    sb.Append("FileChangedOnDiskSetting: ");
                    sb.AppendLine(m_fileChangedOnDiskSetting.ToString());
                }
                if (m_stringDiffMode != s_defaults.m_stringDiffMode)
                {
                    sb.Append("StringDiffMode: ");
                    sb.AppendLine(m_stringDiffMode.ToString());
                }
                if (m_lineDiffMode != s_defaults.m_lineDiffMode)
                {
                    sb.Append("LineDiffMode: ");
                    sb.AppendLine(m_lineDiffMode.ToString());
                }
                if (m_usePercentageDistancePenalty != s_defaults.m_usePercentageDistancePenalty)
                {
                    sb.Append("UsePercentageDistancePenalty: ");
                    sb.AppendLine(m_usePercentageDistancePenalty.ToString());
                }
                if (m_tmpDevFlipFeature != s_defaults.m_tmpDevFlipFeature)
                {
                    sb.Append("TmpDevFlipFeature: ");
                    sb.AppendLine(m_tmpDevFlipFeature.ToString());
                }
                if (m_debugDiffing != s_defaults.m_debugDiffing)
                {
                    sb.Append("DebugDiffing: ");
                    sb.AppendLine(m_debugDiffing.ToString());
                }
                if (m_goToFirstDiffOnLoad != s_defaults.m_goToFirstDiffOnLoad)
                {
                    sb.Append("GoToFirstDiffOnLoad: ");
                    sb.AppendLine(m_goToFirstDiffOnLoad.ToString());
                }
                if (m_closingLastTabCloseApp != s_defaults.m_closingLastTabCloseApp)
                {
                    sb.Append("ClosingLastTabCloseApp: ");
                    sb.AppendLine(m_closingLastTabCloseApp.ToString());
                }
                if (m_maxTabHeaderWidth != s_defaults.m_maxTabHeaderWidth)
                {
                    sb.Append("MaxTabHeaderWidth: ");
                    sb.AppendLine(m_maxTabHeaderWidth);
                }
                if (m_showDiffCountOnTabHeader != s_defaults.m_showDiffCountOnTabHeader)
                {
                    sb.Append("ShowDiffCountOnTabHeader: ");
                    sb.AppendLine(m_showDiffCountOnTabHeader.ToString());
                }
                if (m_tabHeaderStyle != s_defaults.m_tabHeaderStyle)
                {
                    sb.Append("TabHeaderStyle: ");
                    sb.AppendLine(m_tabHeaderStyle.ToString());
                }
                if (m_folderDiffUseIgnoreFiles != s_defaults.m_folderDiffUseIgnoreFiles)
                {
                    sb.Append("FolderDiffUseIgnoreFiles: ");
                    sb.AppendLine(m_folderDiffUseIgnoreFiles.ToString());
                }
                if (m_folderDiffShowOverwritePrompt != s_defaults.m_folderDiffShowOverwritePrompt)
                {
                    sb.Append("FolderDiffShowOverwritePrompt: ");
                    sb.AppendLine(m_folderDiffShowOverwritePrompt.ToString());
                }
                if (m_folderDiffShowDeletePrompt != s_defaults.m_folderDiffShowDeletePrompt)
                {
                    sb.Append("FolderDiffShowDeletePrompt: ");
                    sb.AppendLine(m_folderDiffShowDeletePrompt.ToString());
                }
                if (m_folderDiffMethod != s_defaults.m_folderDiffMethod)
                {
                    sb.Append("FolderDiffMethod: ");
                    sb.AppendLine(m_folderDiffMethod.ToString());
                }
                // Lists skip the default comparison: every entry is written, and an empty list
                // writes nothing.
                foreach (var elem in m_excludedFolderDiffPaths)
                {
                    sb.Append("ExcludedFolderDiffPaths: ");
                    sb.AppendLine(elem);
                }
                foreach (var elem in m_temporaryExcludedFolderDiffPaths)
                {
                    sb.Append("TemporaryExcludedFolderDiffPaths: ");
                    sb.AppendLine(elem);
                }
                if (m_sortLinesAlphabetically != s_defaults.m_sortLinesAlphabetically)
                {
                    sb.Append("SortLinesAlphabetically: ");
                    sb.AppendLine(m_sortLinesAlphabetically.ToString());
                }
                if (m_sortLinesIgnoreCharacterCasing != s_defaults.m_sortLinesIgnoreCharacterCasing)
                {
                    sb.Append("SortLinesIgnoreCharacterCasing: ");
                    sb.AppendLine(m_sortLinesIgnoreCharacterCasing.ToString());
                }
                if (m_sortLinesIgnoreWhitespace != s_defaults.m_sortLinesIgnoreWhitespace)
                {
                    sb.Append("SortLinesIgnoreWhitespace: ");
                    sb.AppendLine(m_sortLinesIgnoreWhitespace.ToString());
                }
                if (m_sortLinesReverseSorting != s_defaults.m_sortLinesReverseSorting)
                {
                    sb.Append("SortLinesReverseSorting: ");
                    sb.AppendLine(m_sortLinesReverseSorting.ToString());
                }
                if (m_sortLinesRemoveEmptyLines != s_defaults.m_sortLinesRemoveEmptyLines)
                {
                    sb.Append("SortLinesRemoveEmptyLines: ");
                    sb.AppendLine(m_sortLinesRemoveEmptyLines.ToString());
                }
                if (m_sortLinesRemoveDuplicateLines != s_defaults.m_sortLinesRemoveDuplicateLines)
                {
                    sb.Append("SortLinesRemoveDuplicateLines: ");
                    sb.AppendLine(m_sortLinesRemoveDuplicateLines.ToString());
                }
                if (m_escapeClosesDiffTab != s_defaults.m_escapeClosesDiffTab)
                {
                    sb.Append("EscapeClosesDiffTab: ");
                    sb.AppendLine(m_escapeClosesDiffTab.ToString());
                }
                if (m_escapeClosesFolderDiff != s_defaults.m_escapeClosesFolderDiff)
                {
                    sb.Append("EscapeClosesFolderDiff: ");
                    sb.AppendLine(m_escapeClosesFolderDiff.ToString());
                }
                if (m_customCommandsLocation != s_defaults.m_customCommandsLocation)
                {
                    sb.Append("CustomCommandsLocation: ");
                    sb.AppendLine(m_customCommandsLocation.ToString());
                }
                // The remaining lists follow the same one-line-per-entry format, and each key
                // repeats as often as the list has elements.
                foreach (var elem in m_highlightingCache)
                {
                    sb.Append("HighlightingCache: ");
                    sb.AppendLine(elem);
                }
                foreach (var elem in m_recentLeftPaths)
                {
                    sb.Append("RecentLeftPaths: ");
                    sb.AppendLine(elem);
                }
                foreach (var elem in m_recentRightPaths)
                {
                    sb.Append("RecentRightPaths: ");
                    sb.AppendLine(elem);
                }
                foreach (var elem in m_recentLeftFolderPaths)
                {
                    sb.Append("RecentLeftFolderPaths: ");
                    sb.AppendLine(elem);
                }
                foreach (var elem in m_recentRightFolderPaths)
                {
                    sb.Append("RecentRightFolderPaths: ");
                    sb.AppendLine(elem);
                }
                // Each line carries one "left|right" pair string as it is.
                foreach (var elem in m_recentDiffPathsInternal)
                {
                    sb.Append("RecentDiffPathsInternal: ");
                    sb.AppendLine(elem);
                }
                foreach (var elem in m_customSyntaxHighlightingBindings)
                {
                    sb.Append("CustomSyntaxHighlightingBindings: ");
                    sb.AppendLine(elem);
                }
                foreach (var elem in m_customCommands)
                {
                    sb.Append("CustomCommands: ");
                    sb.AppendLine(elem);
                }
                // Colors are compared as Color values and written as "#AARRGGBB" strings.
                // ParseColor reads all eight digits back, including the alpha byte.
                if (m_backgroundColor != s_defaults.m_backgroundColor)
                {
                    sb.Append("BackgroundColor: ");
                    sb.AppendLine(m_backgroundColor.ToString());
                }
                if (m_textColor != s_defaults.m_textColor)
                {
                    sb.Append("TextColor: ");
                    sb.AppendLine(m_textColor.ToString());
                }
                if (m_whitespaceCharacterColor != s_defaults.m_whitespaceCharacterColor)
                {
                    sb.Append("WhitespaceCharacterColor: ");
                    sb.AppendLine(m_whitespaceCharacterColor.ToString());
                }
                if (m_addLineColor != s_defaults.m_addLineColor)
                {
                    sb.Append("AddLineColor: ");
                    sb.AppendLine(m_addLineColor.ToString());
                }
                if (m_removeLineColor != s_defaults.m_removeLineColor)
                {
                    sb.Append("RemoveLineColor: ");
                    sb.AppendLine(m_removeLineColor.ToString());
                }
                if (m_changeLineColor != s_defaults.m_changeLineColor)
                {
                    sb.Append("ChangeLineColor: ");
                    sb.AppendLine(m_changeLineColor.ToString());
                }
                if (m_editedLineColor != s_defaults.m_editedLineColor)
                {
                    sb.Append("EditedLineColor: ");
                    sb.AppendLine(m_editedLineColor.ToString());
                }
                if (m_forcedLineColor != s_defaults.m_forcedLineColor)
                {
                    sb.Append("ForcedLineColor: ");
                    sb.AppendLine(m_forcedLineColor.ToString());
                }
                if (m_changeCharacterColor != s_defaults.m_changeCharacterColor)
                {
                    sb.Append("ChangeCharacterColor: ");
                    sb.AppendLine(m_changeCharacterColor.ToString());
                }
                // The two selection colors are compared against the system-derived defaults
                // s_defaults captured at startup.
                if (m_selectionColor != s_defaults.m_selectionColor)
                {
                    sb.Append("SelectionColor: ");
                    sb.AppendLine(m_selectionColor.ToString());
                }
                if (m_selectionForegroundColor != s_defaults.m_selectionForegroundColor)
                {
                    sb.Append("SelectionForegroundColor: ");
                    sb.AppendLine(m_selectionForegroundColor.ToString());
                }
                if (m_selectionHighlightColor != s_defaults.m_selectionHighlightColor)
                {
                    sb.Append("SelectionHighlightColor: ");
                    sb.AppendLine(m_selectionHighlightColor.ToString());
                }
                if (m_selectionHighlightForegroundColor != s_defaults.m_selectionHighlightForegroundColor)
                {
                    sb.Append("SelectionHighlightForegroundColor: ");
                    sb.AppendLine(m_selectionHighlightForegroundColor.ToString());
                }
                if (m_selectionHighlightColorInThumb != s_defaults.m_selectionHighlightColorInThumb)
                {
                    sb.Append("SelectionHighlightColorInThumb: ");
                    sb.AppendLine(m_selectionHighlightColorInThumb.ToString());
                }
                if (m_errorColor != s_defaults.m_errorColor)
                {
                    sb.Append("ErrorColor: ");
                    sb.AppendLine(m_errorColor.ToString());
                }
                if (m_splitterColor != s_defaults.m_splitterColor)
                {
                    sb.Append("SplitterColor: ");
                    sb.AppendLine(m_splitterColor.ToString());
                }
                if (m_selectedEditBorderColor != s_defaults.m_selectedEditBorderColor)
                {
                    sb.Append("SelectedEditBorderColor: ");
                    sb.AppendLine(m_selectedEditBorderColor.ToString());
                }
                if (m_windowBackgroundColor != s_defaults.m_windowBackgroundColor)
                {
                    sb.Append("WindowBackgroundColor: ");
                    sb.AppendLine(m_windowBackgroundColor.ToString());
                }
                if (m_windowTextColor != s_defaults.m_windowTextColor)
                {
                    sb.Append("WindowTextColor: ");
                    sb.AppendLine(m_windowTextColor.ToString());
                }
                if (m_hoveredTabColor != s_defaults.m_hoveredTabColor)
                {
                    sb.Append("HoveredTabColor: ");
                    sb.AppendLine(m_hoveredTabColor.ToString());
                }
                if (m_thumbViewIndicatorColor != s_defaults.m_thumbViewIndicatorColor)
                {
                    sb.Append("ThumbViewIndicatorColor: ");
                    sb.AppendLine(m_thumbViewIndicatorColor.ToString());
                }
                if (m_invalidPathBackgroundColor != s_defaults.m_invalidPathBackgroundColor)
                {
                    sb.Append("InvalidPathBackgroundColor: ");
                    sb.AppendLine(m_invalidPathBackgroundColor.ToString());
                }
                // The last two floats follow the same invariant-culture path as the window
                // geometry.
                if (m_thumbColorStrength != s_defaults.m_thumbColorStrength)
                {
                    sb.Append("ThumbColorStrength: ");
                    sb.AppendLine(m_thumbColorStrength);
                }
                if (m_autoRediffMinTime != s_defaults.m_autoRediffMinTime)
                {
                    sb.Append("AutoRediffMinTime: ");
                    sb.AppendLine(m_autoRediffMinTime);
                }
                // The tag options enum goes out by member name like the other enums.
                if (m_tagChangesOptions != s_defaults.m_tagChangesOptions)
                {
                    sb.Append("TagChangesOptions: ");
                    sb.AppendLine(m_tagChangesOptions.ToString());
                }
                // The null defaults compare equal when unset. Once a tag is set, its text is
                // written verbatim.
                if (m_tagChangesLastStartTag != s_defaults.m_tagChangesLastStartTag)
                {
                    sb.Append("TagChangesLastStartTag: ");
                    sb.AppendLine(m_tagChangesLastStartTag);
                }
                if (m_tagChangesLastEndTag != s_defaults.m_tagChangesLastEndTag)
                {
                    sb.Append("TagChangesLastEndTag: ");
                    sb.AppendLine(m_tagChangesLastEndTag);
                }
                // The StreamWriter uses UTF-8 without a byte order mark, and disposing it also
                // closes the FileStream. The caller's own using block then disposes a stream that
                // is already closed, which is allowed.
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(sb.ToString());
                    writer.Flush();
                }
            }
            catch
            {
                // Not much to do
            }
            finally
            {
                CultureInfo.CurrentCulture = previousCulture;
            }
        }

        /// <summary>
        /// Creates the folder when it is missing, then writes a fresh file. FileMode.Create
        /// truncates an existing file before PerformSave runs, and FileShare.Read lets other
        /// processes read while the write is in progress.
        /// </summary>
        private void InternalSave(string filename)
        {
            var dir = Path.GetDirectoryName(filename);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The temporary exclusions are held aside and replaced by an empty list, so
            // PerformSave writes none of them. They are put back after the file is closed, or
            // when it cannot be opened.
            var oldExcludedPaths = m_temporaryExcludedFolderDiffPaths;
            m_temporaryExcludedFolderDiffPaths = new List<string>();// Never save this
            try
            {
                using (var file = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read))
                    PerformSave(file);
            }
            finally
            {
                // Restoring the original list instance keeps any references held to it valid.
                m_temporaryExcludedFolderDiffPaths = oldExcludedPaths;
            }
        }

        /// <summary>
        /// Returns an independent copy: CopyFrom fills the clone's own list instances, so later
        /// edits to either object's lists don't show in the other. Event subscribers and the
        /// wildcard cache aren't copied; the clone's cache starts null.
        /// </summary>
        public SettingsData Clone()
        {
            var clone = new SettingsData();
            clone.CopyFrom(this);
            return clone;
        }

        /// <summary>
        /// Only "1", "true" and "True" give true. "0", "TRUE", "yes" or an empty span give false.
        /// bool.ToString() writes "True" or "False", so values this class saved always read back
        /// correctly.
        /// </summary>
        public static bool ParseBool(ReadOnlySpan<char> value)
        {
            if (value.Length == 1)
            {
                return (value[0] == '1');
            }
            else if (value.Length == 4)
            {
                if(value.SequenceEqual("true") || value.SequenceEqual("True"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns hex text, optionally preceded by whitespace and '#', into an ARGB color.
        /// "#80112233" becomes alpha 0x80, red 0x11, green 0x22, blue 0x33. "#112233" has six
        /// digits and so gets alpha 255. Text that isn't hex makes int.Parse throw, and inside
        /// PerformLoad that ends the load.
        /// </summary>
        public static Color ParseColor(ReadOnlySpan<char> hex)
        {
            int pos = 0;
            // Leading characters are sliced off one at a time. pos never moves, so each test looks
            // at the new first character. " #112233" loses the space, then the '#'.
            while(pos < hex.Length && Char.IsWhiteSpace(hex[pos]) || hex[pos] == '#')
                hex = hex.Slice(1);
            // Eight hex digits with the top bit set parse to a negative int. For "FF112233", argb
            // >> 24 is -1, and the byte cast then gives alpha 255.
            int argb = int.Parse(hex, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat);
            byte alpha;
            // More than six digits means an alpha byte is present. Six or fewer means fully
            // opaque.
            if(hex.Length > 6)
                alpha = (byte)(argb >> 24);
            else
                alpha = 255;

            // Each channel is taken by shifting its byte into the lowest position and masking off
            // everything above it.
            byte r = (byte)((argb >> 16) & 0xff);
            byte g = (byte)((argb >> 8) & 0xff);
            byte b = (byte)((argb) & 0xff);
            return Color.FromArgb(alpha, r, g, b);
        }

        /// <summary>
        /// Resets the wildcard cache so the next GetExcludedWildcards call rebuilds it from the
        /// current lists. Call it after editing the exclusion lists in any way the text setters
        /// don't cover.
        /// </summary>
        public void ClearCaches()
        {
            m_wildcardsCache = null;
        }

        /// <summary>
        /// Copies every value from s_defaults and resets the wildcard cache. PropertyChanged isn't
        /// raised.
        /// </summary>
        public void SetDefaults()
        {
            CopyFrom(s_defaults);
            ClearCaches();
        }

        /// <summary>
        /// Null until AppPath first runs. The computed path is then kept for the rest of the
        /// process.
        /// </summary>
        static string s_appPath = null;
        /// <summary>
        /// The executable's folder as a full path that always ends in a backslash.
        /// "C:\Tools\Diffinity" becomes "C:\Tools\Diffinity\".
        /// </summary>
        public static string AppPath
        {
            get {
                if(s_appPath == null)
                {
                    s_appPath = Path.GetFullPath(System.AppContext.BaseDirectory);
                    if(!s_appPath.EndsWith("\\"))
                        s_appPath += "\\";
                }
                return s_appPath;
            }
        }

        /// <summary>
        /// Returns a loaded instance whatever happens. When a file beside the executable can be
        /// opened for writing, it is loaded and Location becomes Exe. Otherwise Location stays
        /// AppData, even when the read-only executable-side file was the one loaded, so the next
        /// Save writes to application data instead of the read-only copy.
        /// </summary>
        public static SettingsData Load()
        {
            SaveLocation location = SaveLocation.AppData;
            SettingsData settings;
            // Counts IOException retries, up to ten attempts 100 ms apart, so about one second of
            // waiting at most.
            var retryCount = 0;
            while (true)
            {
                try
                {
                    // A new instance on every attempt keeps a partly read file from leaving
                    // duplicate list entries when the attempt is repeated.
                    settings = new SettingsData();
                    string exePath = SettingsData.GetSettingsFilePath(SaveLocation.Exe);
                    string appDataPath = SettingsData.GetSettingsFilePath(SaveLocation.AppData);
                    if (File.Exists(exePath))
                    {
                        // Writability decides whether the executable-side file is the active one.
                        if (CanWriteToFile(exePath))
                        {
                            location = SaveLocation.Exe;
                            settings.InternalLoad(exePath);
                        }
                        else
                        {
                            // The executable-side file is read-only here. The application-data
                            // copy wins when it exists; otherwise the read-only file is still
                            // read, but later saves go to application data.
                            if (!File.Exists(appDataPath))
                            {
                                settings.InternalLoad(exePath);
                            }
                            else
                            {
                                settings.InternalLoad(appDataPath);
                            }
                        }
                    }
                    else if (File.Exists(appDataPath))
                    {
                        // No file beside the executable, so the application-data file is used if
                        // it exists.
                        settings.InternalLoad(appDataPath);
                    }
                    else
                    {
                        // No file anywhere: the fields already hold their initializer values, and
                        // SetDefaults also clears the caches.
                        settings.SetDefaults();
                    }
                }
                catch (Exception ex)
                {
                    // The check compares exact types, so only a plain IOException is retried.
                    // Derived exceptions such as FileNotFoundException, and any other exception
                    // type, go straight to the fallback below.
                    if(retryCount < 10 && ex.GetType() == typeof(IOException))
                    {
                        // Sometimes another instance of this program is trying to write to these files.
                        // Retry reading for a while until we get them
                        retryCount++;
                        Thread.Sleep(100);
                        continue;
                    }
                    // A failure that can't be retried falls back to a fresh instance with default
                    // values.
                    settings = new SettingsData();
                }
                break;
            }
            // Applied after loading, so it replaces any Location value read from the file.
            settings.Location = location;
            return settings;
        }

        /// <summary>
        /// Opens the file for writing and closes it at once. A path that doesn't exist yet is
        /// created as an empty file because of OpenOrCreate, so Load calls this only for a file it
        /// has already seen exist. Any exception gives false.
        /// </summary>
        public static bool CanWriteToFile(string fileName)
        {
            try
            {
                using (var file = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Loads one file into this instance. PerformLoad's error text is thrown away and
        /// exceptions are swallowed, so a failed read leaves the values applied before the failure,
        /// with the initializer values for the rest. A plain IOException, such as a file another
        /// instance holds open for writing, goes on to Load, which retries.
        /// </summary>
        private void InternalLoad(string filename)
        {
            LoadInProgress = true;
            try
            {
                // FileShare.Read lets other readers in while writers are kept out during the read.
                using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    PerformLoad(file, out string error);
                }
            }
            catch (Exception ex) when (ex.GetType() != typeof(IOException))
            {
            }
            finally
            {
                LoadInProgress = false;
            }
        }

        /// <summary>
        /// The name is hashed with HashUtil.FNV1aLower and matched against constant case labels. A
        /// key that matches no case is ignored, so unknown or removed settings in a file do no
        /// harm. A new setting needs a case whose constant equals that hash of its key exactly as
        /// PerformSave writes it.
        /// </summary>
        private void LoadSetting(ReadOnlySpan<char> name, ReadOnlySpan<char> value)
        {
            uint hash = HashUtil.FNV1aLower(name);
            switch(hash)
            {
                case 750682064:
                    // ParseBool turns any text other than "1", "true" or "True" into false.
                    m_useTabs = ParseBool(value);
                    break;
                case 200649126:
                    // A name TryParse can't read writes the enum's zero value into the field,
                    // instead of leaving the previous value.
                    Enum.TryParse<SaveLocation>(value.ToString(), out m_location);
                    break;
                case 1997828175:
                    // The span overload of int.Parse uses the current culture, which PerformLoad
                    // has set to invariant. Text such as "12a" throws and stops the load at this
                    // line.
                    m_defaultEncoding = int.Parse(value);
                    break;
                case 662559276:
                    m_useThreading = ParseBool(value);
                    break;
                case 40612356:
                    m_alwaysOnTop = ParseBool(value);
                    break;
                case 3836115817:
                    // The value arrives trimmed, and ToString copies it out of the line buffer,
                    // which the reader reuses.
                    m_leftPathFromAppArgument = value.ToString();
                    break;
                case 3294327394:
                    m_rightPathFromAppArgument = value.ToString();
                    break;
                case 1704151961:
                    m_windowIsMaximized = ParseBool(value);
                    break;
                case 2639604713:
                    m_saveWindowSizeAndPosition = ParseBool(value);
                    break;
                case 1078621388:
                    // Floats are parsed with the invariant number format, so "50.5" reads
                    // correctly and "50,5" throws.
                    m_windowPosLeft = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 1827252048:
                    m_windowPosTop = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 2125010343:
                    m_windowWidth = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 1204674346:
                    m_windowHeight = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 942904018:
                    // The file value goes straight into the field without passing the
                    // SplitterWidth clamp, so 0 or 5000 are kept as they are.
                    m_splitterWidth = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 697615601:
                    m_splitterPosition = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 3520189599:
                    m_showToolbar = ParseBool(value);
                    break;
                case 834272639:
                    m_showStatusbar = ParseBool(value);
                    break;
                case 3713089643:
                    m_showViewPane = ParseBool(value);
                    break;
                case 3683149839:
                    m_toolbarOnMenuBar = ParseBool(value);
                    break;
                case 2594703613:
                    m_showWhitespaceCharacters = ParseBool(value);
                    break;
                case 3153393723:
                    m_showWhitespaceCharactersInDiffPane = ParseBool(value);
                    break;
                case 3095375894:
                    m_insertSpacesInsteadOfTabs = ParseBool(value);
                    break;
                case 888166219:
                    m_fontIsBold = ParseBool(value);
                    break;
                case 2174258844:
                    m_linesSlidingDistanceHint = ParseBool(value);
                    break;
                case 2121976124:
                    m_toolbarTextLabels = ParseBool(value);
                    break;
                case 4066750090:
                    m_showFilesIdenticalDialog = ParseBool(value);
                    break;
                case 634009459:
                    m_ignoreWhitespaceLengthChanges = ParseBool(value);
                    break;
                case 3299045579:
                    m_caseSensitive = ParseBool(value);
                    break;
                case 1006096502:
                    m_ignoreAddedBlankLines = ParseBool(value);
                    break;
                case 3287657790:
                    m_useNodeSliding = ParseBool(value);
                    break;
                case 1664180418:
                    // An integer with no range check; whatever the file holds is used.
                    m_maxLineByLineChangeComparisons = int.Parse(value);
                    break;
                case 829960547:
                    m_stringCharacterSliding = ParseBool(value);
                    break;
                case 2472055378:
                    m_fixLineSplitters = ParseBool(value);
                    break;
                case 2596597220:
                    m_createChangedEdits = ParseBool(value);
                    break;
                case 2841798558:
                    m_postCreateChangedEdits = ParseBool(value);
                    break;
                case 2938947243:
                    // The value is everything after the first colon, trimmed, so the colon inside
                    // the delimiter set is kept.
                    m_delimiters = value.ToString();
                    break;
                case 3684790535:
                    m_useSyntaxColors = ParseBool(value);
                    break;
                case 2370012132:
                    m_notificationAnimation = ParseBool(value);
                    break;
                case 3553017501:
                    m_lockScrolling = ParseBool(value);
                    break;
                case 4176557599:
                    m_syntaxHighlightChangedEdits = ParseBool(value);
                    break;
                case 3156608958:
                    m_syntaxHighlightOnlyInXEdits = ParseBool(value);
                    break;
                case 2698895200:
                    m_defaultSyntaxHighlighter = value.ToString();
                    break;
                case 3706459223:
                    m_thumbScrollLeft = ParseBool(value);
                    break;
                case 4265254022:
                    m_thumbScrollWidth = int.Parse(value);
                    break;
                case 1898174901:
                    m_thumbnailBackgroundFade = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 30691133:
                    m_overrideDefaultWindowColor = ParseBool(value);
                    break;
                case 3747601611:
                    m_groupAdjacentEdits = ParseBool(value);
                    break;
                case 2727793367:
                    m_showLeftLineNumbers = ParseBool(value);
                    break;
                case 2547224842:
                    m_showRightLineNumbers = ParseBool(value);
                    break;
                case 1949197080:
                    m_showRightLineNumbersToTheRight = ParseBool(value);
                    break;
                case 750325434:
                    m_alignFontWithPixels = ParseBool(value);
                    break;
                case 1806557896:
                    m_recentFilesCount = int.Parse(value);
                    break;
                case 3290371085:
                    m_suppressProgressDialog = ParseBool(value);
                    break;
                case 3898618853:
                    m_tabSize = int.Parse(value);
                    break;
                case 659427984:
                    m_font = value.ToString();
                    break;
                case 684013793:
                    // FontSize's clamp is bypassed here too, so the stored size is taken as read.
                    m_fontSize = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 2780792788:
                    m_highlightLineWithCaret = ParseBool(value);
                    break;
                case 437697706:
                    m_selectionHighlightingInThumbnail = ParseBool(value);
                    break;
                case 2357832649:
                    m_selectionHighlightingInText = ParseBool(value);
                    break;
                case 3127134305:
                    m_selectionHighlightingSeparation = ParseBool(value);
                    break;
                case 1733849779:
                    m_selectionHighlightingIgnoreCase = ParseBool(value);
                    break;
                case 1822568616:
                    m_selectionHighlightingWholeWord = ParseBool(value);
                    break;
                case 1227145238:
                    m_selectionHighlightingOnSelectionChanged = ParseBool(value);
                    break;
                case 2164725343:
                    Enum.TryParse<FileChangedOnDiskBehaviour>(value.ToString(), out m_fileChangedOnDiskSetting);
                    break;
                case 3143028040:
                    Enum.TryParse<InLineDiffMode>(value.ToString(), out m_stringDiffMode);
                    break;
                case 3913636591:
                    Enum.TryParse<LineDiffMode>(value.ToString(), out m_lineDiffMode);
                    break;
                case 1733570568:
                    m_usePercentageDistancePenalty = ParseBool(value);
                    break;
                case 1244294088:
                    m_tmpDevFlipFeature = ParseBool(value);
                    break;
                case 3679987401:
                    m_debugDiffing = ParseBool(value);
                    break;
                case 3130745950:
                    m_goToFirstDiffOnLoad = ParseBool(value);
                    break;
                case 1116016120:
                    m_closingLastTabCloseApp = ParseBool(value);
                    break;
                case 2017299695:
                    m_maxTabHeaderWidth = int.Parse(value);
                    break;
                case 2241191155:
                    m_showDiffCountOnTabHeader = ParseBool(value);
                    break;
                case 502189514:
                    Enum.TryParse<HeaderStyle>(value.ToString(), out m_tabHeaderStyle);
                    break;
                case 709036730:
                    m_folderDiffUseIgnoreFiles = ParseBool(value);
                    break;
                case 1812473266:
                    m_folderDiffShowOverwritePrompt = ParseBool(value);
                    break;
                case 1741238994:
                    m_folderDiffShowDeletePrompt = ParseBool(value);
                    break;
                case 1860181215:
                    Enum.TryParse<FolderDiffMethod>(value.ToString(), out m_folderDiffMethod);
                    break;
                case 4269927356:
                    // List keys append rather than replace: three "ExcludedFolderDiffPaths" lines
                    // give three entries in file order. Loading into an instance whose lists
                    // already hold entries adds to them, which is why Load always starts from a
                    // new instance.
                    m_excludedFolderDiffPaths.Add(value.ToString());
                    break;
                case 946623231:
                    // Accepted on load even though InternalSave never writes this key.
                    m_temporaryExcludedFolderDiffPaths.Add(value.ToString());
                    break;
                case 580706537:
                    m_sortLinesAlphabetically = ParseBool(value);
                    break;
                case 2166200762:
                    m_sortLinesIgnoreCharacterCasing = ParseBool(value);
                    break;
                case 37464067:
                    m_sortLinesIgnoreWhitespace = ParseBool(value);
                    break;
                case 1035241426:
                    m_sortLinesReverseSorting = ParseBool(value);
                    break;
                case 3014097176:
                    m_sortLinesRemoveEmptyLines = ParseBool(value);
                    break;
                case 3889744008:
                    m_sortLinesRemoveDuplicateLines = ParseBool(value);
                    break;
                case 1861315551:
                    m_escapeClosesDiffTab = ParseBool(value);
                    break;
                case 789445420:
                    m_escapeClosesFolderDiff = ParseBool(value);
                    break;
                case 3342167219:
                    Enum.TryParse<CustomCommandsItemsLocation>(value.ToString(), out m_customCommandsLocation);
                    break;
                case 3327084225:
                    m_highlightingCache.Add(value.ToString());
                    break;
                case 3437683197:
                    // The four recent-path lists fill in file order, which is the order
                    // PerformSave wrote them.
                    m_recentLeftPaths.Add(value.ToString());
                    break;
                case 3153314640:
                    m_recentRightPaths.Add(value.ToString());
                    break;
                case 1279435745:
                    m_recentLeftFolderPaths.Add(value.ToString());
                    break;
                case 2342781756:
                    m_recentRightFolderPaths.Add(value.ToString());
                    break;
                case 548778814:
                    // The raw "left|right" strings are stored as they are; RecentDiffPaths splits
                    // them when read.
                    m_recentDiffPathsInternal.Add(value.ToString());
                    break;
                case 3582407107:
                    m_customSyntaxHighlightingBindings.Add(value.ToString());
                    break;
                case 3899412932:
                    m_customCommands.Add(value.ToString());
                    break;
                case 727013168:
                    // The color cases call ParseColor, where text that isn't hex throws and ends
                    // the load at this line.
                    m_backgroundColor = ParseColor(value);
                    break;
                case 1244254369:
                    m_textColor = ParseColor(value);
                    break;
                case 586652942:
                    m_whitespaceCharacterColor = ParseColor(value);
                    break;
                case 3393128521:
                    m_addLineColor = ParseColor(value);
                    break;
                case 574316158:
                    m_removeLineColor = ParseColor(value);
                    break;
                case 1906688062:
                    m_changeLineColor = ParseColor(value);
                    break;
                case 416977253:
                    m_editedLineColor = ParseColor(value);
                    break;
                case 3776855469:
                    m_forcedLineColor = ParseColor(value);
                    break;
                case 4089573567:
                    m_changeCharacterColor = ParseColor(value);
                    break;
                case 2467723880:
                    m_selectionColor = ParseColor(value);
                    break;
                case 2764361095:
                    m_selectionForegroundColor = ParseColor(value);
                    break;
                case 2131843526:
                    m_selectionHighlightColor = ParseColor(value);
                    break;
                case 1474383169:
                    m_selectionHighlightForegroundColor = ParseColor(value);
                    break;
                case 3695759639:
                    m_selectionHighlightColorInThumb = ParseColor(value);
                    break;
                case 1219027444:
                    m_errorColor = ParseColor(value);
                    break;
                case 1313862409:
                    m_splitterColor = ParseColor(value);
                    break;
                case 179767953:
                    m_selectedEditBorderColor = ParseColor(value);
                    break;
                case 3601441528:
                    m_windowBackgroundColor = ParseColor(value);
                    break;
                case 4267421353:
                    m_windowTextColor = ParseColor(value);
                    break;
                case 581692642:
                    m_hoveredTabColor = ParseColor(value);
                    break;
                case 3132423282:
                    m_thumbViewIndicatorColor = ParseColor(value);
                    break;
                case 4069440282:
                    m_invalidPathBackgroundColor = ParseColor(value);
                    break;
                case 2765779555:
                    // Float colors-group values use the same invariant parse as the window
                    // geometry.
                    m_thumbColorStrength = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 3295712469:
                    m_autoRediffMinTime = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case 1280117970:
                    // Parsed by member name like the other enums. An unknown name writes the zero
                    // value.
                    Enum.TryParse<TagChangesOptions>(value.ToString(), out m_tagChangesOptions);
                    break;
                case 2825392240:
                    // Tag strings are kept verbatim after trimming, so a tag that ends in a space
                    // loses it.
                    m_tagChangesLastStartTag = value.ToString();
                    break;
                case 1468732583:
                    m_tagChangesLastEndTag = value.ToString();
                    break;
            }
        }

        /// <summary>
        /// Applies each "Name: value" line to this instance and returns true when the stream was
        /// read to the end. Any exception ends the read and returns false with the exception text
        /// in error; lines already applied stay in effect.
        /// </summary>
        public bool PerformLoad(Stream stream, out string error)
        {
            CultureInfo previousCulture = CultureInfo.CurrentCulture;
            error = String.Empty;
            // One span is reused across ReadLine calls, so every value is copied to a string
            // before the next line is read.
            ReadOnlySpan<char> line = default;
            try
            {
                // The culture switch lets the integer parses, which depend on culture, read the
                // invariant text PerformSave wrote.
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                using (LinesReader reader = new LinesReader(stream))
                {
                    while (reader.ReadLine(ref line))
                    {
                        if (line.Length == 0)
                            continue;
                        // "  TabSize : 8  " trims to "TabSize : 8". The colon is at index 8, the
                        // name slice trims to "TabSize" and the value trims to "8".
                        line = line.Trim();
                        int colonPosition = line.IndexOf(':');
                        // A colon at index 0, as in ":x", means there is no name, and a line with
                        // no colon at all gives -1. Both are skipped, so free text lines are
                        // ignored.
                        if (colonPosition < 1)
                            continue;
                        // A colon in the last position, as in "Font:", leaves an empty value. The
                        // line is skipped and the field keeps its current value.
                        if (colonPosition >= line.Length - 1)
                            continue;
                        var name = line.Slice(0, colonPosition).Trim();
                        var value = line.Slice(colonPosition + 1).Trim();
                        LoadSetting(name, value);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return false;
            }
            finally
            {
                CultureInfo.CurrentCulture = previousCulture;
            }
        }

        /// <summary>
        /// The application-data path is the roaming ApplicationData folder plus
        /// "\Diffinity\diffinity.cfg". The executable path joins AppPath, which already ends in a
        /// backslash, with another backslash; GetFullPath folds the doubled separator into one.
        /// </summary>
        public static string GetSettingsFilePath(SaveLocation location)
        {
            if(location == SaveLocation.AppData)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Diffinity\\" + SettingsData.CFGNAME;
            }
            else
            {
                return Path.GetFullPath(SettingsData.AppPath + "\\" + SettingsData.CFGNAME);
            }
        }

        /// <summary>
        /// For Exe only the settings file is deleted. For AppData the whole Diffinity folder is
        /// removed recursively, with anything else stored in it. Failures are swallowed in both
        /// cases.
        /// </summary>
        public static void RemoveSettingsFile(SaveLocation location)
        {
            string filePath = GetSettingsFilePath(location);
            if(location == SaveLocation.Exe)
            {
                try
                {
                    File.Delete(filePath);
                }
                catch
                {

                }
            }
            else
            {
                try
                {
                    string dir = Path.GetDirectoryName(filePath);
                    Directory.Delete(dir, true);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Folds the settings that affect diff output into a 64-bit hash. The order of the Add
        /// calls is part of the result, so reordering them changes every hash. A new setting that
        /// changes diff results must be added here for NeedReDiff to notice it.
        /// </summary>
        public ulong GetNeedRediffHash()
        {
            Hasher hasher = default;
            hasher.Add(UseThreading);
            hasher.Add(SuppressProgressDialog);
            hasher.Add(IgnoreWhitespaceLengthChanges);
            hasher.Add(IgnoreAddedBlankLines);
            hasher.Add(CaseSensitive);
            hasher.Add(Delimiters);
            // Enums are reduced to one byte each before hashing.
            hasher.Add((byte)StringDiffMode);
            hasher.Add((byte)LineDiffMode);
            hasher.Add(UseNodeSliding);
            hasher.Add(StringCharacterSliding);
            hasher.Add(FixLineSplitters);
            hasher.Add(CreateChangedEdits);
            hasher.Add(TabSize);
            hasher.Add(UsePercentageDistancePenalty);
            hasher.Add(DebugDiffing);
            hasher.Add(TmpDevFlipFeature);
            hasher.Add(PostCreateChangedEdits);
            hasher.Add(LinesSlidingDistanceHint);
            hasher.Add(MaxLineByLineChangeComparisons);
            return hasher.Finalize64();
        }
        /// <summary>
        /// Compares the two instances' rediff hashes. Typical use is to clone the settings before
        /// editing and then compare the edited instance against the clone. Equal hashes mean
        /// nothing diff-relevant changed.
        /// </summary>
        public bool NeedReDiff(SettingsData other)
        {
            var valueHash = GetNeedRediffHash();
            var otherHash = other.GetNeedRediffHash();
            return valueHash != otherHash;
        }

        /// <summary>
        /// Copies the diff-relevant settings into an existing DiffRules. Each feature bit is
        /// explicitly set or cleared, so the result doesn't depend on the flags the object held
        /// before. For example, Features with NodeSliding set and UseNodeSliding false comes out
        /// with that bit cleared.
        /// </summary>
        public void UpdateDiffRules(DiffRules rules)
        {
            rules.IgnoreWhitespaceLengthChanges = IgnoreWhitespaceLengthChanges;
            rules.CaseSensitive = CaseSensitive;
            rules.IgnoreAddedBlankLines = IgnoreAddedBlankLines;
            rules.Delimiters = Delimiters;
            rules.StringDiffMode = StringDiffMode;
            rules.LineDiffMode = LineDiffMode;
            rules.UseThreading = UseThreading;
            rules.TmpDevFlipFeature = TmpDevFlipFeature;
            rules.DebugDiffing = DebugDiffing;
            rules.LinesLCSDistanceHint = LinesSlidingDistanceHint;
            rules.FolderDiffMethod = FolderDiffMethod;
            rules.MaxLineByLineChangeComparisons = MaxLineByLineChangeComparisons;
            // Setting with |= and clearing with &= ~ touches only the one bit, so Features bits
            // that aren't handled here are preserved.
            if (PostCreateChangedEdits)
                rules.Features |= DifferFeatures.PostCreateChangedEdits;
            else
                rules.Features &= ~DifferFeatures.PostCreateChangedEdits;
            if (UsePercentageDistancePenalty)
                rules.Features |= DifferFeatures.UsePercentageDistancePenalty;
            else
                rules.Features &= ~DifferFeatures.UsePercentageDistancePenalty;
            if (UseNodeSliding)
                rules.Features |= DifferFeatures.UseNodeSliding;
            else
                rules.Features &= ~DifferFeatures.UseNodeSliding;
            // String character sliding is a plain property, not one of the Features bits.
            rules.StringCharacterSliding = StringCharacterSliding;
            if (FixLineSplitters)
                rules.Features |= DifferFeatures.FixLineSplitters;
            else
                rules.Features &= ~DifferFeatures.FixLineSplitters;
            if (CreateChangedEdits)
                rules.Features |= DifferFeatures.CreateChanged;
            else
                rules.Features &= ~DifferFeatures.CreateChanged;
        }

        /// <summary>
        /// Assigns through the public setters, so PropertyChanged fires for each color that
        /// actually changes and no event fires for colors already at the value. It also turns
        /// OverrideDefaultWindowColor on and gives the splitter the same color as the window
        /// background.
        /// </summary>
        public void ResetColorSettings()
        {
            // General colors
            BackgroundColor = SettingsData.ParseColor("#FFFFFF");
            TextColor = SettingsData.ParseColor("#000000");
            WhitespaceCharacterColor = SettingsData.ParseColor("#A7A7A7");
            AddLineColor = SettingsData.ParseColor("#C6DBB7");
            RemoveLineColor = SettingsData.ParseColor("#F1BCB6");
            ChangeLineColor = SettingsData.ParseColor("#DCE1ED");
            EditedLineColor = SettingsData.ParseColor("#89BDE0");
            ChangeCharacterColor = SettingsData.ParseColor("#95C4E3");
            SelectionColor = SystemColors.HighlightColor;
            SelectionForegroundColor = SystemColors.HighlightTextColor;
            SelectionHighlightColor = SettingsData.ParseColor("#FF79FF");
            SelectionHighlightColorInThumb = SettingsData.ParseColor("#E600E6");
            SelectionHighlightForegroundColor = Colors.White;
            ErrorColor = SettingsData.ParseColor("#FFFF3D3D");
            SelectedEditBorderColor = Colors.Black;
            InvalidPathBackgroundColor = SettingsData.ParseColor("#FF9D9D");

            // UI colors
            OverrideDefaultWindowColor = true;
            // One parsed value feeds both the window background and the splitter color, so the two
            // start out equal.
            var bgColor = SettingsData.ParseColor("#E4E4E4");
            WindowBackgroundColor = bgColor;
            // Takes the current system text color, which may differ from the one captured when
            // s_defaults was built.
            WindowTextColor = System.Windows.SystemColors.ControlTextColor;
            HoveredTabColor = SettingsData.ParseColor("#CEE4EB");
            ThumbViewIndicatorColor = SettingsData.ParseColor("#2233FF");
            SplitterColor = bgColor;
            ThumbColorStrength = 1.2f;
        }

        public void Debug()
        {
        }

        /// <summary>
        /// Copies every field from source by direct assignment, so no PropertyChanged is raised and
        /// the clamps in SplitterWidth and FontSize don't apply. Lists are copied element by
        /// element into this instance's own list objects, never shared with source. The wildcard
        /// cache isn't reset here; SetDefaults does that itself after calling this method.
        /// </summary>
        public void CopyFrom(SettingsData source)
        {
            m_useTabs = source.m_useTabs;
            m_location = source.m_location;
            m_defaultEncoding = source.m_defaultEncoding;
            m_useThreading = source.m_useThreading;
            m_alwaysOnTop = source.m_alwaysOnTop;
            m_leftPathFromAppArgument = source.m_leftPathFromAppArgument;
            m_rightPathFromAppArgument = source.m_rightPathFromAppArgument;
            m_windowIsMaximized = source.m_windowIsMaximized;
            m_saveWindowSizeAndPosition = source.m_saveWindowSizeAndPosition;
            m_windowPosLeft = source.m_windowPosLeft;
            m_windowPosTop = source.m_windowPosTop;
            m_windowWidth = source.m_windowWidth;
            m_windowHeight = source.m_windowHeight;
            m_splitterWidth = source.m_splitterWidth;
            m_splitterPosition = source.m_splitterPosition;
            m_showToolbar = source.m_showToolbar;
            m_showStatusbar = source.m_showStatusbar;
            m_showViewPane = source.m_showViewPane;
            m_toolbarOnMenuBar = source.m_toolbarOnMenuBar;
            m_showWhitespaceCharacters = source.m_showWhitespaceCharacters;
            m_showWhitespaceCharactersInDiffPane = source.m_showWhitespaceCharactersInDiffPane;
            m_insertSpacesInsteadOfTabs = source.m_insertSpacesInsteadOfTabs;
            m_fontIsBold = source.m_fontIsBold;
            m_linesSlidingDistanceHint = source.m_linesSlidingDistanceHint;
            m_toolbarTextLabels = source.m_toolbarTextLabels;
            m_showFilesIdenticalDialog = source.m_showFilesIdenticalDialog;
            m_ignoreWhitespaceLengthChanges = source.m_ignoreWhitespaceLengthChanges;
            m_caseSensitive = source.m_caseSensitive;
            m_ignoreAddedBlankLines = source.m_ignoreAddedBlankLines;
            m_useNodeSliding = source.m_useNodeSliding;
            m_maxLineByLineChangeComparisons = source.m_maxLineByLineChangeComparisons;
            m_stringCharacterSliding = source.m_stringCharacterSliding;
            m_fixLineSplitters = source.m_fixLineSplitters;
            m_createChangedEdits = source.m_createChangedEdits;
            m_postCreateChangedEdits = source.m_postCreateChangedEdits;
            m_delimiters = source.m_delimiters;
            m_useSyntaxColors = source.m_useSyntaxColors;
            m_notificationAnimation = source.m_notificationAnimation;
            m_lockScrolling = source.m_lockScrolling;
            m_syntaxHighlightChangedEdits = source.m_syntaxHighlightChangedEdits;
            m_syntaxHighlightOnlyInXEdits = source.m_syntaxHighlightOnlyInXEdits;
            m_defaultSyntaxHighlighter = source.m_defaultSyntaxHighlighter;
            m_thumbScrollLeft = source.m_thumbScrollLeft;
            m_thumbScrollWidth = source.m_thumbScrollWidth;
            m_thumbnailBackgroundFade = source.m_thumbnailBackgroundFade;
            m_overrideDefaultWindowColor = source.m_overrideDefaultWindowColor;
            m_groupAdjacentEdits = source.m_groupAdjacentEdits;
            m_showLeftLineNumbers = source.m_showLeftLineNumbers;
            m_showRightLineNumbers = source.m_showRightLineNumbers;
            m_showRightLineNumbersToTheRight = source.m_showRightLineNumbersToTheRight;
            m_alignFontWithPixels = source.m_alignFontWithPixels;
            m_recentFilesCount = source.m_recentFilesCount;
            m_suppressProgressDialog = source.m_suppressProgressDialog;
            m_tabSize = source.m_tabSize;
            m_font = source.m_font;
            m_fontSize = source.m_fontSize;
            m_highlightLineWithCaret = source.m_highlightLineWithCaret;
            m_selectionHighlightingInThumbnail = source.m_selectionHighlightingInThumbnail;
            m_selectionHighlightingInText = source.m_selectionHighlightingInText;
            m_selectionHighlightingSeparation = source.m_selectionHighlightingSeparation;
            m_selectionHighlightingIgnoreCase = source.m_selectionHighlightingIgnoreCase;
            m_selectionHighlightingWholeWord = source.m_selectionHighlightingWholeWord;
            m_selectionHighlightingOnSelectionChanged = source.m_selectionHighlightingOnSelectionChanged;
            m_fileChangedOnDiskSetting = source.m_fileChangedOnDiskSetting;
            m_stringDiffMode = source.m_stringDiffMode;
            m_lineDiffMode = source.m_lineDiffMode;
            m_usePercentageDistancePenalty = source.m_usePercentageDistancePenalty;
            m_tmpDevFlipFeature = source.m_tmpDevFlipFeature;
            m_debugDiffing = source.m_debugDiffing;
            m_goToFirstDiffOnLoad = source.m_goToFirstDiffOnLoad;
            m_closingLastTabCloseApp = source.m_closingLastTabCloseApp;
            m_maxTabHeaderWidth = source.m_maxTabHeaderWidth;
            m_showDiffCountOnTabHeader = source.m_showDiffCountOnTabHeader;
            m_tabHeaderStyle = source.m_tabHeaderStyle;
            m_folderDiffUseIgnoreFiles = source.m_folderDiffUseIgnoreFiles;
            m_folderDiffShowOverwritePrompt = source.m_folderDiffShowOverwritePrompt;
            m_folderDiffShowDeletePrompt = source.m_folderDiffShowDeletePrompt;
            m_folderDiffMethod = source.m_folderDiffMethod;
            // Lists are cleared and refilled rather than reassigned, so code that keeps a
            // reference to this instance's list sees the copied contents. A null list is replaced
            // by a new one first.
            if (m_excludedFolderDiffPaths == null)
            {
                m_excludedFolderDiffPaths = new List<string>();
            }
            else
            {
                m_excludedFolderDiffPaths.Clear();
            }
            if (source != null)
            {
                m_excludedFolderDiffPaths.AddRange(source.m_excludedFolderDiffPaths);
            }

            if (m_temporaryExcludedFolderDiffPaths == null)
            {
                m_temporaryExcludedFolderDiffPaths = new List<string>();
            }
            else
            {
                m_temporaryExcludedFolderDiffPaths.Clear();
            }
            if (source != null)
            {
                m_temporaryExcludedFolderDiffPaths.AddRange(source.m_temporaryExcludedFolderDiffPaths);
            }
            // The scalar assignments continue after the list blocks, and a missing line here means
            // the clone keeps its own initializer value for that setting.
            m_sortLinesAlphabetically = source.m_sortLinesAlphabetically;
            m_sortLinesIgnoreCharacterCasing = source.m_sortLinesIgnoreCharacterCasing;
            m_sortLinesIgnoreWhitespace = source.m_sortLinesIgnoreWhitespace;
            m_sortLinesReverseSorting = source.m_sortLinesReverseSorting;
            m_sortLinesRemoveEmptyLines = source.m_sortLinesRemoveEmptyLines;
            m_sortLinesRemoveDuplicateLines = source.m_sortLinesRemoveDuplicateLines;
            m_escapeClosesDiffTab = source.m_escapeClosesDiffTab;
            m_escapeClosesFolderDiff = source.m_escapeClosesFolderDiff;
            m_customCommandsLocation = source.m_customCommandsLocation;
            // The same clear-and-refill pattern is repeated for each of the remaining lists.
            if (m_highlightingCache == null)
            {
                m_highlightingCache = new List<string>();
            }
            else
            {
                m_highlightingCache.Clear();
            }
            if (source != null)
            {
                m_highlightingCache.AddRange(source.m_highlightingCache);
            }

            if (m_recentLeftPaths == null)
            {
                m_recentLeftPaths = new List<string>();
            }
            else
            {
                m_recentLeftPaths.Clear();
            }
            if (source != null)
            {
                m_recentLeftPaths.AddRange(source.m_recentLeftPaths);
            }

            if (m_recentRightPaths == null)
            {
                m_recentRightPaths = new List<string>();
            }
            else
            {
                m_recentRightPaths.Clear();
            }
            if (source != null)
            {
                m_recentRightPaths.AddRange(source.m_recentRightPaths);
            }

            if (m_recentLeftFolderPaths == null)
            {
                m_recentLeftFolderPaths = new List<string>();
            }
            else
            {
                m_recentLeftFolderPaths.Clear();
            }
            if (source != null)
            {
                m_recentLeftFolderPaths.AddRange(source.m_recentLeftFolderPaths);
            }

            if (m_recentRightFolderPaths == null)
            {
                m_recentRightFolderPaths = new List<string>();
            }
            else
            {
                m_recentRightFolderPaths.Clear();
            }
            if (source != null)
            {
                m_recentRightFolderPaths.AddRange(source.m_recentRightFolderPaths);
            }

            if (m_recentDiffPathsInternal == null)
            {
                m_recentDiffPathsInternal = new List<string>();
            }
            else
            {
                m_recentDiffPathsInternal.Clear();
            }
            if (source != null)
            {
                m_recentDiffPathsInternal.AddRange(source.m_recentDiffPathsInternal);
            }

            if (m_customSyntaxHighlightingBindings == null)
            {
                m_customSyntaxHighlightingBindings = new List<string>();
            }
            else
            {
                m_customSyntaxHighlightingBindings.Clear();
            }
            if (source != null)
            {
                m_customSyntaxHighlightingBindings.AddRange(source.m_customSyntaxHighlightingBindings);
            }

            if (m_customCommands == null)
            {
                m_customCommands = new List<string>();
            }
            else
            {
                m_customCommands.Clear();
            }
            if (source != null)
            {
                m_customCommands.AddRange(source.m_customCommands);
            }
            // Colors are value types, so plain assignment gives an independent copy.
            m_backgroundColor = source.m_backgroundColor;
            m_textColor = source.m_textColor;
            m_whitespaceCharacterColor = source.m_whitespaceCharacterColor;
            m_addLineColor = source.m_addLineColor;
            m_removeLineColor = source.m_removeLineColor;
            m_changeLineColor = source.m_changeLineColor;
            m_editedLineColor = source.m_editedLineColor;
            m_forcedLineColor = source.m_forcedLineColor;
            m_changeCharacterColor = source.m_changeCharacterColor;
            m_selectionColor = source.m_selectionColor;
            m_selectionForegroundColor = source.m_selectionForegroundColor;
            m_selectionHighlightColor = source.m_selectionHighlightColor;
            m_selectionHighlightForegroundColor = source.m_selectionHighlightForegroundColor;
            m_selectionHighlightColorInThumb = source.m_selectionHighlightColorInThumb;
            m_errorColor = source.m_errorColor;
            m_splitterColor = source.m_splitterColor;
            m_selectedEditBorderColor = source.m_selectedEditBorderColor;
            m_windowBackgroundColor = source.m_windowBackgroundColor;
            m_windowTextColor = source.m_windowTextColor;
            m_hoveredTabColor = source.m_hoveredTabColor;
            m_thumbViewIndicatorColor = source.m_thumbViewIndicatorColor;
            m_invalidPathBackgroundColor = source.m_invalidPathBackgroundColor;
            m_thumbColorStrength = source.m_thumbColorStrength;
            m_autoRediffMinTime = source.m_autoRediffMinTime;
            m_tagChangesOptions = source.m_tagChangesOptions;
            m_tagChangesLastStartTag = source.m_tagChangesLastStartTag;
            m_tagChangesLastEndTag = source.m_tagChangesLastEndTag;
        }

        /// <summary>
        /// Writes the field and raises "UseTabs" only when the value actually changes, the same
        /// guard every setter below uses.
        /// </summary>
        [Category("Tabs")]
        [Description("NOTE: Don't read this setting directly, only read at startup (check TabControl == null instead)")]
        public bool UseTabs
        {
            get { return m_useTabs; }
            set
            {
                if (m_useTabs == value)
                    return;
                m_useTabs = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("UseTabs"));
            }
        }

        /// <summary>
        /// Save takes its file path from this value. Changing it sends the next save to the other
        /// location and leaves the old file where it is. Load assigns it after reading.
        /// </summary>
        [Browsable(false)]
        public SaveLocation Location
        {
            get { return m_location; }
            set
            {
                if (m_location == value)
                    return;
                m_location = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Location"));
            }
        }

        /// <summary>
        /// The setter stores any integer, with no range check.
        /// </summary>
        [Browsable(false)]
        public int DefaultEncoding
        {
            get { return m_defaultEncoding; }
            set
            {
                if (m_defaultEncoding == value)
                    return;
                m_defaultEncoding = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("DefaultEncoding"));
            }
        }

        /// <summary>
        /// Feeds the rediff hash and DiffRules.UseThreading, so a change here should be followed by
        /// a NeedReDiff check.
        /// </summary>
        [Category(" Diff engine")]
        public bool UseThreading
        {
            get { return m_useThreading; }
            set
            {
                if (m_useThreading == value)
                    return;
                m_useThreading = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("UseThreading"));
            }
        }

        [Category("General settings")]
        public bool AlwaysOnTop
        {
            get { return m_alwaysOnTop; }
            set
            {
                if (m_alwaysOnTop == value)
                    return;
                m_alwaysOnTop = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("AlwaysOnTop"));
            }
        }

        /// <summary>
        /// Holds the left path exactly as given; reading it back from the file trims it.
        /// </summary>
        [Category("General settings")]
        [Description("Used when starting diffinity from the explorer context menu")]
        public string LeftPathFromAppArgument
        {
            get { return m_leftPathFromAppArgument; }
            set
            {
                if (m_leftPathFromAppArgument == value)
                    return;
                m_leftPathFromAppArgument = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("LeftPathFromAppArgument"));
            }
        }

        [Category("General settings")]
        [Description("Used when starting diffinity from the explorer context menu")]
        public string RightPathFromAppArgument
        {
            get { return m_rightPathFromAppArgument; }
            set
            {
                if (m_rightPathFromAppArgument == value)
                    return;
                m_rightPathFromAppArgument = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("RightPathFromAppArgument"));
            }
        }

        /// <summary>
        /// PerformSave writes this only when it is true, since false is the default.
        /// </summary>
        [Category("General settings")]
        public bool WindowIsMaximized
        {
            get { return m_windowIsMaximized; }
            set
            {
                if (m_windowIsMaximized == value)
                    return;
                m_windowIsMaximized = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("WindowIsMaximized"));
            }
        }

        [Category("General settings")]
        public bool SaveWindowSizeAndPosition
        {
            get { return m_saveWindowSizeAndPosition; }
            set
            {
                if (m_saveWindowSizeAndPosition == value)
                    return;
                m_saveWindowSizeAndPosition = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SaveWindowSizeAndPosition"));
            }
        }

        /// <summary>
        /// No range check: negative or off-screen positions are stored and saved as given.
        /// </summary>
        [Category("General settings")]
        public float WindowPosLeft
        {
            get { return m_windowPosLeft; }
            set
            {
                if (m_windowPosLeft == value)
                    return;
                m_windowPosLeft = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("WindowPosLeft"));
            }
        }

        [Category("General settings")]
        public float WindowPosTop
        {
            get { return m_windowPosTop; }
            set
            {
                if (m_windowPosTop == value)
                    return;
                m_windowPosTop = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("WindowPosTop"));
            }
        }

        /// <summary>
        /// The width is stored unchecked; only SplitterWidth and FontSize clamp among the float
        /// settings.
        /// </summary>
        [Category("General settings")]
        public float WindowWidth
        {
            get { return m_windowWidth; }
            set
            {
                if (m_windowWidth == value)
                    return;
                m_windowWidth = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("WindowWidth"));
            }
        }

        [Category("General settings")]
        public float WindowHeight
        {
            get { return m_windowHeight; }
            set
            {
                if (m_windowHeight == value)
                    return;
                m_windowHeight = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("WindowHeight"));
            }
        }

        /// <summary>
        /// Unlike SplitterWidth, this setter applies no clamp.
        /// </summary>
        [Category("General settings")]
        public float SplitterPosition
        {
            get { return m_splitterPosition; }
            set
            {
                if (m_splitterPosition == value)
                    return;
                m_splitterPosition = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SplitterPosition"));
            }
        }

        [Category("General settings")]
        public bool ShowToolbar
        {
            get { return m_showToolbar; }
            set
            {
                if (m_showToolbar == value)
                    return;
                m_showToolbar = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowToolbar"));
            }
        }

        [Category("General settings")]
        public bool ShowStatusbar
        {
            get { return m_showStatusbar; }
            set
            {
                if (m_showStatusbar == value)
                    return;
                m_showStatusbar = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowStatusbar"));
            }
        }

        [Category("General settings")]
        public bool ShowViewPane
        {
            get { return m_showViewPane; }
            set
            {
                if (m_showViewPane == value)
                    return;
                m_showViewPane = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowViewPane"));
            }
        }

        [Category("General settings")]
        public bool ToolbarOnMenuBar
        {
            get { return m_toolbarOnMenuBar; }
            set
            {
                if (m_toolbarOnMenuBar == value)
                    return;
                m_toolbarOnMenuBar = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ToolbarOnMenuBar"));
            }
        }

        [Category("Text editor")]
        public bool ShowWhitespaceCharacters
        {
            get { return m_showWhitespaceCharacters; }
            set
            {
                if (m_showWhitespaceCharacters == value)
                    return;
                m_showWhitespaceCharacters = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowWhitespaceCharacters"));
            }
        }

        [Category("Text editor")]
        public bool ShowWhitespaceCharactersInDiffPane
        {
            get { return m_showWhitespaceCharactersInDiffPane; }
            set
            {
                if (m_showWhitespaceCharactersInDiffPane == value)
                    return;
                m_showWhitespaceCharactersInDiffPane = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowWhitespaceCharactersInDiffPane"));
            }
        }

        [Category("Text editor")]
        public bool InsertSpacesInsteadOfTabs
        {
            get { return m_insertSpacesInsteadOfTabs; }
            set
            {
                if (m_insertSpacesInsteadOfTabs == value)
                    return;
                m_insertSpacesInsteadOfTabs = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("InsertSpacesInsteadOfTabs"));
            }
        }

        [Category("Text editor")]
        public bool FontIsBold
        {
            get { return m_fontIsBold; }
            set
            {
                if (m_fontIsBold == value)
                    return;
                m_fontIsBold = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FontIsBold"));
            }
        }

        /// <summary>
        /// UpdateDiffRules copies this value into DiffRules.LinesLCSDistanceHint.
        /// </summary>
        [Category(" Diff engine")]
        public bool LinesSlidingDistanceHint
        {
            get { return m_linesSlidingDistanceHint; }
            set
            {
                if (m_linesSlidingDistanceHint == value)
                    return;
                m_linesSlidingDistanceHint = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("LinesSlidingDistanceHint"));
            }
        }

        [Category("General settings")]
        public bool ToolbarTextLabels
        {
            get { return m_toolbarTextLabels; }
            set
            {
                if (m_toolbarTextLabels == value)
                    return;
                m_toolbarTextLabels = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ToolbarTextLabels"));
            }
        }

        [Category("General settings")]
        public bool ShowFilesIdenticalDialog
        {
            get { return m_showFilesIdenticalDialog; }
            set
            {
                if (m_showFilesIdenticalDialog == value)
                    return;
                m_showFilesIdenticalDialog = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowFilesIdenticalDialog"));
            }
        }

        /// <summary>
        /// One of the values hashed by GetNeedRediffHash, so changing it marks earlier diffs as
        /// stale.
        /// </summary>
        [Category(" Diff engine")]
        [Description("If this is checked, whitespace length changes are ignored")]
        public bool IgnoreWhitespaceLengthChanges
        {
            get { return m_ignoreWhitespaceLengthChanges; }
            set
            {
                if (m_ignoreWhitespaceLengthChanges == value)
                    return;
                m_ignoreWhitespaceLengthChanges = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IgnoreWhitespaceLengthChanges"));
            }
        }

        /// <summary>
        /// Hashed for NeedReDiff and copied to DiffRules.CaseSensitive.
        /// </summary>
        [Category(" Diff engine")]
        [Description("If this is checked, comparison is case sensitive")]
        public bool CaseSensitive
        {
            get { return m_caseSensitive; }
            set
            {
                if (m_caseSensitive == value)
                    return;
                m_caseSensitive = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("CaseSensitive"));
            }
        }

        /// <summary>
        /// Hashed and copied to DiffRules.IgnoreAddedBlankLines.
        /// </summary>
        [Category(" Diff engine")]
        [Description("If this is checked, added empty lines, or lines consisting of only whitespace, are ignored")]
        public bool IgnoreAddedBlankLines
        {
            get { return m_ignoreAddedBlankLines; }
            set
            {
                if (m_ignoreAddedBlankLines == value)
                    return;
                m_ignoreAddedBlankLines = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IgnoreAddedBlankLines"));
            }
        }

        /// <summary>
        /// Controls the DifferFeatures.NodeSliding bit in UpdateDiffRules.
        /// </summary>
        [Category(" Diff engine")]
        [Description("If this is checked, tries to slide edits to better match xml- and other types of nodes")]
        public bool UseNodeSliding
        {
            get { return m_useNodeSliding; }
            set
            {
                if (m_useNodeSliding == value)
                    return;
                m_useNodeSliding = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("UseNodeSliding"));
            }
        }

        /// <summary>
        /// Stored unchecked, hashed as an int and copied to DiffRules.
        /// </summary>
        [Category(" Diff engine")]
        [Description("How many lines on one side maximum to do line-by-line change comparisons")]
        public int MaxLineByLineChangeComparisons
        {
            get { return m_maxLineByLineChangeComparisons; }
            set
            {
                if (m_maxLineByLineChangeComparisons == value)
                    return;
                m_maxLineByLineChangeComparisons = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("MaxLineByLineChangeComparisons"));
            }
        }

        [Category(" Diff engine")]
        [Description("If this is checked, tries to slide string edits to avoid cutting words")]
        public bool StringCharacterSliding
        {
            get { return m_stringCharacterSliding; }
            set
            {
                if (m_stringCharacterSliding == value)
                    return;
                m_stringCharacterSliding = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("StringCharacterSliding"));
            }
        }

        /// <summary>
        /// Controls the DifferFeatures.FixLineSplitters bit.
        /// </summary>
        [Category(" Diff engine")]
        [Description("If a OnlyInX has Y-index between two OnlyInY, slide it to bottom")]
        public bool FixLineSplitters
        {
            get { return m_fixLineSplitters; }
            set
            {
                if (m_fixLineSplitters == value)
                    return;
                m_fixLineSplitters = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FixLineSplitters"));
            }
        }

        /// <summary>
        /// Controls the DifferFeatures.CreateChangedEdits bit; the POST variant has its own bit.
        /// </summary>
        [Category(" Diff engine")]
        [Description("If this is checked, combines differences into change edits")]
        public bool CreateChangedEdits
        {
            get { return m_createChangedEdits; }
            set
            {
                if (m_createChangedEdits == value)
                    return;
                m_createChangedEdits = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("CreateChangedEdits"));
            }
        }

        [Category(" Diff engine")]
        [Description("If this is checked, combines differences into change edits POST sliding as well")]
        public bool PostCreateChangedEdits
        {
            get { return m_postCreateChangedEdits; }
            set
            {
                if (m_postCreateChangedEdits == value)
                    return;
                m_postCreateChangedEdits = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("PostCreateChangedEdits"));
            }
        }

        /// <summary>
        /// String equality in the guard is by value, so assigning an equal string raises nothing.
        /// The value is hashed and copied to DiffRules.Delimiters.
        /// </summary>
        [Category(" Diff engine")]
        [Description("When tokenizing a string to ignore whitespace changes, these characters are used to delimit the string")]
        public string Delimiters
        {
            get { return m_delimiters; }
            set
            {
                if (m_delimiters == value)
                    return;
                m_delimiters = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Delimiters"));
            }
        }

        [Category("General settings")]
        public bool UseSyntaxColors
        {
            get { return m_useSyntaxColors; }
            set
            {
                if (m_useSyntaxColors == value)
                    return;
                m_useSyntaxColors = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("UseSyntaxColors"));
            }
        }

        [Category("General settings")]
        public bool NotificationAnimation
        {
            get { return m_notificationAnimation; }
            set
            {
                if (m_notificationAnimation == value)
                    return;
                m_notificationAnimation = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("NotificationAnimation"));
            }
        }

        [Category("General settings")]
        [Description("Scroll both files with scroll wheel")]
        public bool LockScrolling
        {
            get { return m_lockScrolling; }
            set
            {
                if (m_lockScrolling == value)
                    return;
                m_lockScrolling = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("LockScrolling"));
            }
        }

        [Category("General settings")]
        [Description("Syntax highlight inside changed edits")]
        public bool SyntaxHighlightChangedEdits
        {
            get { return m_syntaxHighlightChangedEdits; }
            set
            {
                if (m_syntaxHighlightChangedEdits == value)
                    return;
                m_syntaxHighlightChangedEdits = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SyntaxHighlightChangedEdits"));
            }
        }

        [Category("General settings")]
        [Description("Syntax highlight inside onlyInLeft/Right edits")]
        public bool SyntaxHighlightOnlyInXEdits
        {
            get { return m_syntaxHighlightOnlyInXEdits; }
            set
            {
                if (m_syntaxHighlightOnlyInXEdits == value)
                    return;
                m_syntaxHighlightOnlyInXEdits = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SyntaxHighlightOnlyInXEdits"));
            }
        }

        [Category("General settings")]
        [Description("Default syntax highlighter")]
        public string DefaultSyntaxHighlighter
        {
            get { return m_defaultSyntaxHighlighter; }
            set
            {
                if (m_defaultSyntaxHighlighter == value)
                    return;
                m_defaultSyntaxHighlighter = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("DefaultSyntaxHighlighter"));
            }
        }

        [Category("General settings")]
        [Description("Thumbnail scroll on left")]
        public bool ThumbScrollLeft
        {
            get { return m_thumbScrollLeft; }
            set
            {
                if (m_thumbScrollLeft == value)
                    return;
                m_thumbScrollLeft = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ThumbScrollLeft"));
            }
        }

        /// <summary>
        /// An integer with no range check, saved only when it isn't 100.
        /// </summary>
        [Category("General settings")]
        [Description("Thumbnail scroll width")]
        public int ThumbScrollWidth
        {
            get { return m_thumbScrollWidth; }
            set
            {
                if (m_thumbScrollWidth == value)
                    return;
                m_thumbScrollWidth = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ThumbScrollWidth"));
            }
        }

        [Category("Colors")]
        [Description("Thumbnail text bg fade amount")]
        public float ThumbnailBackgroundFade
        {
            get { return m_thumbnailBackgroundFade; }
            set
            {
                if (m_thumbnailBackgroundFade == value)
                    return;
                m_thumbnailBackgroundFade = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ThumbnailBackgroundFade"));
            }
        }

        [Category("Colors")]
        [Description("Override default window color")]
        public bool OverrideDefaultWindowColor
        {
            get { return m_overrideDefaultWindowColor; }
            set
            {
                if (m_overrideDefaultWindowColor == value)
                    return;
                m_overrideDefaultWindowColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("OverrideDefaultWindowColor"));
            }
        }

        [Category("General settings")]
        [Description("Group Adjacent Edits")]
        public bool GroupAdjacentEdits
        {
            get { return m_groupAdjacentEdits; }
            set
            {
                if (m_groupAdjacentEdits == value)
                    return;
                m_groupAdjacentEdits = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("GroupAdjacentEdits"));
            }
        }

        [Category("Text editor")]
        [Description("Show left side line numbers")]
        public bool ShowLeftLineNumbers
        {
            get { return m_showLeftLineNumbers; }
            set
            {
                if (m_showLeftLineNumbers == value)
                    return;
                m_showLeftLineNumbers = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowLeftLineNumbers"));
            }
        }

        [Category("Text editor")]
        [Description("Show right side line numbers")]
        public bool ShowRightLineNumbers
        {
            get { return m_showRightLineNumbers; }
            set
            {
                if (m_showRightLineNumbers == value)
                    return;
                m_showRightLineNumbers = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowRightLineNumbers"));
            }
        }

        [Category("Text editor")]
        [Description("Show right side line numbers to the right")]
        public bool ShowRightLineNumbersToTheRight
        {
            get { return m_showRightLineNumbersToTheRight; }
            set
            {
                if (m_showRightLineNumbersToTheRight == value)
                    return;
                m_showRightLineNumbersToTheRight = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowRightLineNumbersToTheRight"));
            }
        }

        [Category("Text editor")]
        [Description("Align font with pixels")]
        public bool AlignFontWithPixels
        {
            get { return m_alignFontWithPixels; }
            set
            {
                if (m_alignFontWithPixels == value)
                    return;
                m_alignFontWithPixels = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("AlignFontWithPixels"));
            }
        }

        /// <summary>
        /// Stored and saved as given; nothing here trims the recent lists to this count.
        /// </summary>
        [Category("General settings")]
        [Description("Max recent files")]
        public int RecentFilesCount
        {
            get { return m_recentFilesCount; }
            set
            {
                if (m_recentFilesCount == value)
                    return;
                m_recentFilesCount = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("RecentFilesCount"));
            }
        }

        /// <summary>
        /// Included in GetNeedRediffHash, so toggling it makes NeedReDiff return true.
        /// </summary>
        [Category(" Diff engine")]
        [Description("No progress dialog")]
        public bool SuppressProgressDialog
        {
            get { return m_suppressProgressDialog; }
            set
            {
                if (m_suppressProgressDialog == value)
                    return;
                m_suppressProgressDialog = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SuppressProgressDialog"));
            }
        }

        /// <summary>
        /// Hashed for NeedReDiff. A value of 0 or below is stored as given.
        /// </summary>
        [Category("Text editor")]
        public int TabSize
        {
            get { return m_tabSize; }
            set
            {
                if (m_tabSize == value)
                    return;
                m_tabSize = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TabSize"));
            }
        }

        /// <summary>
        /// The family name is stored as given, with no check that the font exists.
        /// </summary>
        [Category("Text editor")]
        public string Font
        {
            get { return m_font; }
            set
            {
                if (m_font == value)
                    return;
                m_font = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Font"));
            }
        }

        [Category("Text editor")]
        [Description("Highlight the line number for the line with the caret")]
        public bool HighlightLineWithCaret
        {
            get { return m_highlightLineWithCaret; }
            set
            {
                if (m_highlightLineWithCaret == value)
                    return;
                m_highlightLineWithCaret = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("HighlightLineWithCaret"));
            }
        }

        [Category("Selection highlighting")]
        [Description("Show in thumbnail")]
        public bool SelectionHighlightingInThumbnail
        {
            get { return m_selectionHighlightingInThumbnail; }
            set
            {
                if (m_selectionHighlightingInThumbnail == value)
                    return;
                m_selectionHighlightingInThumbnail = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightingInThumbnail"));
            }
        }

        [Category("Selection highlighting")]
        [Description("Show in text")]
        public bool SelectionHighlightingInText
        {
            get { return m_selectionHighlightingInText; }
            set
            {
                if (m_selectionHighlightingInText == value)
                    return;
                m_selectionHighlightingInText = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightingInText"));
            }
        }

        [Category("Selection highlighting")]
        [Description("Separate left/right")]
        public bool SelectionHighlightingSeparation
        {
            get { return m_selectionHighlightingSeparation; }
            set
            {
                if (m_selectionHighlightingSeparation == value)
                    return;
                m_selectionHighlightingSeparation = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightingSeparation"));
            }
        }

        [Category("Selection highlighting")]
        [Description("Ignore case")]
        public bool SelectionHighlightingIgnoreCase
        {
            get { return m_selectionHighlightingIgnoreCase; }
            set
            {
                if (m_selectionHighlightingIgnoreCase == value)
                    return;
                m_selectionHighlightingIgnoreCase = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightingIgnoreCase"));
            }
        }

        [Category("Selection highlighting")]
        [Description("Whole word")]
        public bool SelectionHighlightingWholeWord
        {
            get { return m_selectionHighlightingWholeWord; }
            set
            {
                if (m_selectionHighlightingWholeWord == value)
                    return;
                m_selectionHighlightingWholeWord = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightingWholeWord"));
            }
        }

        [Category("Selection highlighting")]
        [Description("Highlight on selection changed")]
        public bool SelectionHighlightingOnSelectionChanged
        {
            get { return m_selectionHighlightingOnSelectionChanged; }
            set
            {
                if (m_selectionHighlightingOnSelectionChanged == value)
                    return;
                m_selectionHighlightingOnSelectionChanged = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightingOnSelectionChanged"));
            }
        }

        [Category("General settings")]
        [Description("File changed on disk behaviour")]
        public FileChangedOnDiskBehaviour FileChangedOnDiskSetting
        {
            get { return m_fileChangedOnDiskSetting; }
            set
            {
                if (m_fileChangedOnDiskSetting == value)
                    return;
                m_fileChangedOnDiskSetting = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FileChangedOnDiskSetting"));
            }
        }

        /// <summary>
        /// Hashed as a byte and copied to DiffRules.StringDiffMode.
        /// </summary>
        [Category(" Diff engine")]
        [Description("How to delimit entries when doing in-line diff markers")]
        public InLineDiffMode StringDiffMode
        {
            get { return m_stringDiffMode; }
            set
            {
                if (m_stringDiffMode == value)
                    return;
                m_stringDiffMode = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("StringDiffMode"));
            }
        }

        /// <summary>
        /// The property has the same name as its enum type, so inside this class LineDiffMode
        /// refers to this property when used as a value, as in UpdateDiffRules and the hash.
        /// </summary>
        [Category(" Diff engine")]
        [Description("How to make match edits per line")]
        public LineDiffMode LineDiffMode
        {
            get { return m_lineDiffMode; }
            set
            {
                if (m_lineDiffMode == value)
                    return;
                m_lineDiffMode = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("LineDiffMode"));
            }
        }

        /// <summary>
        /// Controls the DifferFeatures.UsePercentageDistancePenalty bit.
        /// </summary>
        [Category(" Diff engine")]
        public bool UsePercentageDistancePenalty
        {
            get { return m_usePercentageDistancePenalty; }
            set
            {
                if (m_usePercentageDistancePenalty == value)
                    return;
                m_usePercentageDistancePenalty = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("UsePercentageDistancePenalty"));
            }
        }

        /// <summary>
        /// Hashed and copied to DiffRules, so toggling it marks earlier diffs as stale.
        /// </summary>
        [Category(" Diff engine")]
        public bool TmpDevFlipFeature
        {
            get { return m_tmpDevFlipFeature; }
            set
            {
                if (m_tmpDevFlipFeature == value)
                    return;
                m_tmpDevFlipFeature = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TmpDevFlipFeature"));
            }
        }

        /// <summary>
        /// Hashed and copied to DiffRules.DebugDiffing.
        /// </summary>
        [Category(" Diff engine")]
        public bool DebugDiffing
        {
            get { return m_debugDiffing; }
            set
            {
                if (m_debugDiffing == value)
                    return;
                m_debugDiffing = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("DebugDiffing"));
            }
        }

        [Category("General settings")]
        [Description("Go to first diff on load")]
        public bool GoToFirstDiffOnLoad
        {
            get { return m_goToFirstDiffOnLoad; }
            set
            {
                if (m_goToFirstDiffOnLoad == value)
                    return;
                m_goToFirstDiffOnLoad = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("GoToFirstDiffOnLoad"));
            }
        }

        [Category("Tabs")]
        [Description("Closing the last tab closes the app")]
        public bool ClosingLastTabCloseApp
        {
            get { return m_closingLastTabCloseApp; }
            set
            {
                if (m_closingLastTabCloseApp == value)
                    return;
                m_closingLastTabCloseApp = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ClosingLastTabCloseApp"));
            }
        }

        [Category("Tabs")]
        [Description("Max tab header width (characters)")]
        public int MaxTabHeaderWidth
        {
            get { return m_maxTabHeaderWidth; }
            set
            {
                if (m_maxTabHeaderWidth == value)
                    return;
                m_maxTabHeaderWidth = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("MaxTabHeaderWidth"));
            }
        }

        [Category("Tabs")]
        [Description("Closing the last tab closes the app")]
        public bool ShowDiffCountOnTabHeader
        {
            get { return m_showDiffCountOnTabHeader; }
            set
            {
                if (m_showDiffCountOnTabHeader == value)
                    return;
                m_showDiffCountOnTabHeader = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ShowDiffCountOnTabHeader"));
            }
        }

        [Category("Tabs")]
        public HeaderStyle TabHeaderStyle
        {
            get { return m_tabHeaderStyle; }
            set
            {
                if (m_tabHeaderStyle == value)
                    return;
                m_tabHeaderStyle = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TabHeaderStyle"));
            }
        }

        [Category("Folder diff")]
        [Description("FolderDiff - use ignore files")]
        public bool FolderDiffUseIgnoreFiles
        {
            get { return m_folderDiffUseIgnoreFiles; }
            set
            {
                if (m_folderDiffUseIgnoreFiles == value)
                    return;
                m_folderDiffUseIgnoreFiles = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FolderDiffUseIgnoreFiles"));
            }
        }

        [Category("Folder diff")]
        [Description("FolderDiff - show overwrite prompt on copy")]
        public bool FolderDiffShowOverwritePrompt
        {
            get { return m_folderDiffShowOverwritePrompt; }
            set
            {
                if (m_folderDiffShowOverwritePrompt == value)
                    return;
                m_folderDiffShowOverwritePrompt = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FolderDiffShowOverwritePrompt"));
            }
        }

        [Category("Folder diff")]
        [Description("FolderDiff - show prompt om delete")]
        public bool FolderDiffShowDeletePrompt
        {
            get { return m_folderDiffShowDeletePrompt; }
            set
            {
                if (m_folderDiffShowDeletePrompt == value)
                    return;
                m_folderDiffShowDeletePrompt = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FolderDiffShowDeletePrompt"));
            }
        }

        /// <summary>
        /// Copied into DiffRules.FolderDiffMethod by UpdateDiffRules.
        /// </summary>
        [Category("Folder diff")]
        public FolderDiffMethod FolderDiffMethod
        {
            get { return m_folderDiffMethod; }
            set
            {
                if (m_folderDiffMethod == value)
                    return;
                m_folderDiffMethod = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FolderDiffMethod"));
            }
        }

        [Category("Sort/filter lines")]
        public bool SortLinesAlphabetically
        {
            get { return m_sortLinesAlphabetically; }
            set
            {
                if (m_sortLinesAlphabetically == value)
                    return;
                m_sortLinesAlphabetically = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SortLinesAlphabetically"));
            }
        }

        [Category("Sort/filter lines")]
        public bool SortLinesIgnoreCharacterCasing
        {
            get { return m_sortLinesIgnoreCharacterCasing; }
            set
            {
                if (m_sortLinesIgnoreCharacterCasing == value)
                    return;
                m_sortLinesIgnoreCharacterCasing = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SortLinesIgnoreCharacterCasing"));
            }
        }

        [Category("Sort/filter lines")]
        public bool SortLinesIgnoreWhitespace
        {
            get { return m_sortLinesIgnoreWhitespace; }
            set
            {
                if (m_sortLinesIgnoreWhitespace == value)
                    return;
                m_sortLinesIgnoreWhitespace = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SortLinesIgnoreWhitespace"));
            }
        }

        [Category("Sort/filter lines")]
        public bool SortLinesReverseSorting
        {
            get { return m_sortLinesReverseSorting; }
            set
            {
                if (m_sortLinesReverseSorting == value)
                    return;
                m_sortLinesReverseSorting = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SortLinesReverseSorting"));
            }
        }

        [Category("Sort/filter lines")]
        public bool SortLinesRemoveEmptyLines
        {
            get { return m_sortLinesRemoveEmptyLines; }
            set
            {
                if (m_sortLinesRemoveEmptyLines == value)
                    return;
                m_sortLinesRemoveEmptyLines = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SortLinesRemoveEmptyLines"));
            }
        }

        [Category("Sort/filter lines")]
        public bool SortLinesRemoveDuplicateLines
        {
            get { return m_sortLinesRemoveDuplicateLines; }
            set
            {
                if (m_sortLinesRemoveDuplicateLines == value)
                    return;
                m_sortLinesRemoveDuplicateLines = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SortLinesRemoveDuplicateLines"));
            }
        }

        [Category("General settings")]
        [Description("Pressing escape will close active tab, if document diff")]
        public bool EscapeClosesDiffTab
        {
            get { return m_escapeClosesDiffTab; }
            set
            {
                if (m_escapeClosesDiffTab == value)
                    return;
                m_escapeClosesDiffTab = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("EscapeClosesDiffTab"));
            }
        }

        [Category("General settings")]
        [Description("Pressing escape will close active tab, if folder diff")]
        public bool EscapeClosesFolderDiff
        {
            get { return m_escapeClosesFolderDiff; }
            set
            {
                if (m_escapeClosesFolderDiff == value)
                    return;
                m_escapeClosesFolderDiff = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("EscapeClosesFolderDiff"));
            }
        }

        [Category("General settings")]
        [Description("Custom commands location in the context menu")]
        public CustomCommandsItemsLocation CustomCommandsLocation
        {
            get { return m_customCommandsLocation; }
            set
            {
                if (m_customCommandsLocation == value)
                    return;
                m_customCommandsLocation = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("CustomCommandsLocation"));
            }
        }

        /// <summary>
        /// Replacing the list raises an event. Editing it in place raises none.
        /// </summary>
        public List<string> HighlightingCache
        {
            get { return m_highlightingCache; }
            set
            {
                if (m_highlightingCache == value)
                    return;
                m_highlightingCache = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("HighlightingCache"));
            }
        }

        /// <summary>
        /// The reference guard means assigning the same list after editing it raises nothing, while
        /// assigning a new list does.
        /// </summary>
        [Browsable(false)]
        public List<string> RecentLeftPaths
        {
            get { return m_recentLeftPaths; }
            set
            {
                if (m_recentLeftPaths == value)
                    return;
                m_recentLeftPaths = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("RecentLeftPaths"));
            }
        }

        [Browsable(false)]
        public List<string> RecentRightPaths
        {
            get { return m_recentRightPaths; }
            set
            {
                if (m_recentRightPaths == value)
                    return;
                m_recentRightPaths = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("RecentRightPaths"));
            }
        }

        [Browsable(false)]
        public List<string> RecentLeftFolderPaths
        {
            get { return m_recentLeftFolderPaths; }
            set
            {
                if (m_recentLeftFolderPaths == value)
                    return;
                m_recentLeftFolderPaths = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("RecentLeftFolderPaths"));
            }
        }

        [Browsable(false)]
        public List<string> RecentRightFolderPaths
        {
            get { return m_recentRightFolderPaths; }
            set
            {
                if (m_recentRightFolderPaths == value)
                    return;
                m_recentRightFolderPaths = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("RecentRightFolderPaths"));
            }
        }

        /// <summary>
        /// The raw pair strings behind RecentDiffPaths. Each element should hold a '|' between the
        /// two paths, because the RecentDiffPaths getter leaves out entries without one.
        /// </summary>
        public List<string> RecentDiffPathsInternal
        {
            get { return m_recentDiffPathsInternal; }
            set
            {
                if (m_recentDiffPathsInternal == value)
                    return;
                m_recentDiffPathsInternal = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("RecentDiffPathsInternal"));
            }
        }

        /// <summary>
        /// Assigning a new list raises this event. For in-place edits use
        /// TriggerPropertyChangedForCustomSyntaxHighlightingBindings.
        /// </summary>
        public List<string> CustomSyntaxHighlightingBindings
        {
            get { return m_customSyntaxHighlightingBindings; }
            set
            {
                if (m_customSyntaxHighlightingBindings == value)
                    return;
                m_customSyntaxHighlightingBindings = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("CustomSyntaxHighlightingBindings"));
            }
        }

        /// <summary>
        /// Pair this with TriggerPropertyChangedForCustomCommands when the list is edited in place.
        /// </summary>
        public List<string> CustomCommands
        {
            get { return m_customCommands; }
            set
            {
                if (m_customCommands == value)
                    return;
                m_customCommands = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("CustomCommands"));
            }
        }

        /// <summary>
        /// ResetColorSettings assigns through this setter, so a reset raises the event only when
        /// the color actually changes.
        /// </summary>
        [Category("Colors")]
        public Color BackgroundColor
        {
            get { return m_backgroundColor; }
            set
            {
                if (m_backgroundColor == value)
                    return;
                m_backgroundColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("BackgroundColor"));
            }
        }

        [Category("Colors")]
        public Color TextColor
        {
            get { return m_textColor; }
            set
            {
                if (m_textColor == value)
                    return;
                m_textColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TextColor"));
            }
        }

        [Category("Colors")]
        public Color WhitespaceCharacterColor
        {
            get { return m_whitespaceCharacterColor; }
            set
            {
                if (m_whitespaceCharacterColor == value)
                    return;
                m_whitespaceCharacterColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("WhitespaceCharacterColor"));
            }
        }

        [Category("Colors")]
        [Description("What background line color to use for edits only present in the right side text")]
        public Color AddLineColor
        {
            get { return m_addLineColor; }
            set
            {
                if (m_addLineColor == value)
                    return;
                m_addLineColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("AddLineColor"));
            }
        }

        [Category("Colors")]
        [Description("What background line color to use for edits only present in the left side text")]
        public Color RemoveLineColor
        {
            get { return m_removeLineColor; }
            set
            {
                if (m_removeLineColor == value)
                    return;
                m_removeLineColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("RemoveLineColor"));
            }
        }

        [Category("Colors")]
        public Color ChangeLineColor
        {
            get { return m_changeLineColor; }
            set
            {
                if (m_changeLineColor == value)
                    return;
                m_changeLineColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ChangeLineColor"));
            }
        }

        [Category("Colors")]
        [Description("What background line color to use for edited, undiffed, text")]
        public Color EditedLineColor
        {
            get { return m_editedLineColor; }
            set
            {
                if (m_editedLineColor == value)
                    return;
                m_editedLineColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("EditedLineColor"));
            }
        }

        /// <summary>
        /// Not touched by ResetColorSettings, so its value survives a color reset.
        /// </summary>
        [Category("Colors")]
        [Description("What background line color to use for forced aligned blocks")]
        public Color ForcedLineColor
        {
            get { return m_forcedLineColor; }
            set
            {
                if (m_forcedLineColor == value)
                    return;
                m_forcedLineColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ForcedLineColor"));
            }
        }

        [Category("Colors")]
        public Color ChangeCharacterColor
        {
            get { return m_changeCharacterColor; }
            set
            {
                if (m_changeCharacterColor == value)
                    return;
                m_changeCharacterColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ChangeCharacterColor"));
            }
        }

        [Category("Colors")]
        public Color SelectionColor
        {
            get { return m_selectionColor; }
            set
            {
                if (m_selectionColor == value)
                    return;
                m_selectionColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionColor"));
            }
        }

        [Category("Colors")]
        public Color SelectionForegroundColor
        {
            get { return m_selectionForegroundColor; }
            set
            {
                if (m_selectionForegroundColor == value)
                    return;
                m_selectionForegroundColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionForegroundColor"));
            }
        }

        [Category("Colors")]
        public Color SelectionHighlightColor
        {
            get { return m_selectionHighlightColor; }
            set
            {
                if (m_selectionHighlightColor == value)
                    return;
                m_selectionHighlightColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightColor"));
            }
        }

        [Category("Colors")]
        public Color SelectionHighlightForegroundColor
        {
            get { return m_selectionHighlightForegroundColor; }
            set
            {
                if (m_selectionHighlightForegroundColor == value)
                    return;
                m_selectionHighlightForegroundColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightForegroundColor"));
            }
        }

        [Category("Colors")]
        [Description("Selection highlighting in thumb")]
        public Color SelectionHighlightColorInThumb
        {
            get { return m_selectionHighlightColorInThumb; }
            set
            {
                if (m_selectionHighlightColorInThumb == value)
                    return;
                m_selectionHighlightColorInThumb = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectionHighlightColorInThumb"));
            }
        }

        /// <summary>
        /// ResetColorSettings assigns a parsed value here, which is then compared against the
        /// Colors.Red default on the next save.
        /// </summary>
        [Category("Colors")]
        public Color ErrorColor
        {
            get { return m_errorColor; }
            set
            {
                if (m_errorColor == value)
                    return;
                m_errorColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ErrorColor"));
            }
        }

        /// <summary>
        /// ResetColorSettings gives this the same color as WindowBackgroundColor.
        /// </summary>
        [Category("Colors")]
        public Color SplitterColor
        {
            get { return m_splitterColor; }
            set
            {
                if (m_splitterColor == value)
                    return;
                m_splitterColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SplitterColor"));
            }
        }

        [Category("Colors")]
        public Color SelectedEditBorderColor
        {
            get { return m_selectedEditBorderColor; }
            set
            {
                if (m_selectedEditBorderColor == value)
                    return;
                m_selectedEditBorderColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectedEditBorderColor"));
            }
        }

        [Category("Colors")]
        public Color WindowBackgroundColor
        {
            get { return m_windowBackgroundColor; }
            set
            {
                if (m_windowBackgroundColor == value)
                    return;
                m_windowBackgroundColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("WindowBackgroundColor"));
            }
        }

        [Category("Colors")]
        public Color WindowTextColor
        {
            get { return m_windowTextColor; }
            set
            {
                if (m_windowTextColor == value)
                    return;
                m_windowTextColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("WindowTextColor"));
            }
        }

        [Category("Colors")]
        public Color HoveredTabColor
        {
            get { return m_hoveredTabColor; }
            set
            {
                if (m_hoveredTabColor == value)
                    return;
                m_hoveredTabColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("HoveredTabColor"));
            }
        }

        [Category("Colors")]
        [Description("Thumbnail current view indicator")]
        public Color ThumbViewIndicatorColor
        {
            get { return m_thumbViewIndicatorColor; }
            set
            {
                if (m_thumbViewIndicatorColor == value)
                    return;
                m_thumbViewIndicatorColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ThumbViewIndicatorColor"));
            }
        }

        [Category("Colors")]
        public Color InvalidPathBackgroundColor
        {
            get { return m_invalidPathBackgroundColor; }
            set
            {
                if (m_invalidPathBackgroundColor == value)
                    return;
                m_invalidPathBackgroundColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("InvalidPathBackgroundColor"));
            }
        }

        /// <summary>
        /// Reset to 1.2 by ResetColorSettings. Stored unchecked otherwise.
        /// </summary>
        [Category("Colors")]
        public float ThumbColorStrength
        {
            get { return m_thumbColorStrength; }
            set
            {
                if (m_thumbColorStrength == value)
                    return;
                m_thumbColorStrength = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ThumbColorStrength"));
            }
        }

        /// <summary>
        /// A float with no range check, saved under the invariant culture.
        /// </summary>
        [Category("Colors")]
        [Description("Max time to allow for auto-rediff on save")]
        public float AutoRediffMinTime
        {
            get { return m_autoRediffMinTime; }
            set
            {
                if (m_autoRediffMinTime == value)
                    return;
                m_autoRediffMinTime = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("AutoRediffMinTime"));
            }
        }

        /// <summary>
        /// Stored by member name. An unreadable name on load becomes the zero value.
        /// </summary>
        [Browsable(false)]
        public TagChangesOptions TagChangesOptions
        {
            get { return m_tagChangesOptions; }
            set
            {
                if (m_tagChangesOptions == value)
                    return;
                m_tagChangesOptions = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TagChangesOptions"));
            }
        }

        /// <summary>
        /// Null until first set. Once set, it is saved verbatim and trimmed on reload.
        /// </summary>
        [Browsable(false)]
        public string TagChangesLastStartTag
        {
            get { return m_tagChangesLastStartTag; }
            set
            {
                if (m_tagChangesLastStartTag == value)
                    return;
                m_tagChangesLastStartTag = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TagChangesLastStartTag"));
            }
        }

        [Browsable(false)]
        public string TagChangesLastEndTag
        {
            get { return m_tagChangesLastEndTag; }
            set
            {
                if (m_tagChangesLastEndTag == value)
                    return;
                m_tagChangesLastEndTag = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TagChangesLastEndTag"));
            }
        }

        /// <summary>
        /// Built once by the static initializer, which runs the same field initializers, ParseColor
        /// calls and system-color reads as any new instance. PerformSave compares against it and
        /// SetDefaults copies from it. It is declared last, and static initializers run in textual
        /// order, so the static members above it already hold their values when it is constructed.
        /// </summary>
        private static readonly SettingsData s_defaults = new SettingsData();
    }

    /// <summary>
    /// Marks a field as a persisted setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SettingAttribute : Attribute
    {
    }

    /// <summary>
    /// The two places GetSettingsFilePath knows: the roaming application-data folder and the
    /// executable's folder. Stored by member name.
    /// </summary>
    public enum SaveLocation
    {
        AppData,
        Exe
    }

    /// <summary>
    /// TagChanges.Perform options; stored by member name like the other enums.
    /// </summary>
    [Flags]
    public enum TagChangesOptions
    {
        ShrinkEmptyLines = 1 << 0,
        RemoveAdditionTags = 1 << 1,
        MatchIndentation = 1 << 2,
        ApplyToLeft = 1 << 3
    }

    /// <summary>
    /// LinesOperations.SortAndFilterLines options.
    /// </summary>
    [Flags]
    public enum SortLinesOptions
    {
        SortAlphabetically = 1 << 0,
        IgnoreCasing = 1 << 1,
        IgnoreStartingWhitespace = 1 << 2,
        Reverse = 1 << 3,
        RemoveEmptyLines = 1 << 4,
        RemoveDuplicates = 1 << 5
    }
}
