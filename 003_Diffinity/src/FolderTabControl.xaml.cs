/*
 * Compares two folders in a tab. It builds a FolderCompare from the two path boxes and flattens
 * its tree into a list, which the ListView shows through a filter predicate. Each item's
 * visibility is recomputed from the toggle flags, the folder expansion state and the text filter.
 * ReloadList rebuilds everything and starts the comparison, whose progress callbacks are
 * marshalled onto the UI thread. Content filtering runs on a background thread that marks matching
 * items and asks for delayed refreshes; RefreshDefaultView merges those requests into one deadline
 * that a half-second timer checks. Copy, open and path actions work on the selected items, mapping
 * each to a left and right path by joining a base path and the item's relative path.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace Diffinity
{
	using DiffCore;
	using Lidgren.Core;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Threading;
	using System.Windows.Shell;
	using System.Diagnostics;
	using System.Windows.Documents;
	using System.Collections;
	using System.Data;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Controls.Primitives;
	using System.Windows.Data;
	using System.Windows.Media.Animation;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;

	/// <summary>
	/// Interaction logic for FolderTabControl.xaml
	/// </summary>
	public partial class FolderTabControl : UserControl, ITabControl
	{
		/// <summary>
		/// Gets the current main window owner asserting that it will be a MainWindow object and not null
		/// </summary>
		public MainWindow MainWindowOwner
		{
			// Reads the window from the current App instance on every access, so it assumes the
			// application object is an App.
			get { return (Application.Current as App).Win; }
		}

		/// <summary>
		/// Null until a ReloadList call with two existing folders has built a comparison; replaced
		/// on every later successful reload.
		/// </summary>
		public FolderCompare<FolderCompareItem> CurrentComparison
		{ 
			get { return m_comparison; }
		}

		/// <summary>
		/// OnClose sets the cancel flag on whichever comparison is current when the tab closes.
		/// </summary>
		private FolderCompare<FolderCompareItem>		m_comparison;

		/// <summary>
		/// Every item from MakeFlatList. It is also the ListView's ItemsSource and the list the
		/// content filter thread copies when it starts; UpdateAllFilterVisibilties assumes it is
		/// non-null.
		/// </summary>
		private List<FolderCompareItem>					m_flatList;
		/// <summary>
		/// Both this flag and m_showDirs are passed to MakeFlatList, so changing either needs a
		/// full ReloadList, which the toggle handlers perform.
		/// </summary>
		private bool									m_sortDirOnTop				= true;
		private bool									m_showDirs					= true;
		/// <summary>
		/// Makes only the first Loaded event run ReloadList; later Loaded events only reapply
		/// pending settings and refresh the headers and step buttons.
		/// </summary>
		private bool									m_hasBeenLoadedOnce;

		/// <summary>
		/// Handed to every new FolderCompare, so its entries outlive a reload; AnyPathUpdated
		/// clears it before reloading.
		/// </summary>
		private readonly Dictionary<ulong, FCachedDiff> m_diffCache = new Dictionary<ulong, FCachedDiff>();

		/// <summary>
		/// Derived from FilterType and FilterText each time UpdateAllFilterVisibilties runs;
		/// IsFilteredAway reads them per item.
		/// </summary>
		private bool									m_filterByFileName;
		private bool									m_filterByContent;
		private bool									m_filterByContentInverse;
		private string									m_filterString;
		/// <summary>
		/// Starts true so that the first Loaded event applies the settings; InvalidateSettings sets
		/// it again to defer a settings change until the tab is next loaded.
		/// </summary>
		private bool									m_settingsInvalidated		= true;
		/// <summary>
		/// Indexed by button number 0 to 5, in the same order as s_showButNames.
		/// </summary>
		private readonly TextBlock[]					m_showButsTextBlocks;
		private DispatcherTimer							m_refreshViewTimer;

		public bool										IgnoreFileEnabled			= false;
		/// <summary>
		/// Bit n set means items whose Difference has value n may be shown; IsFilteredAway tests 1
		/// &lt;&lt; (int)Difference against it, and the toggle handlers OR in or mask out their
		/// flag groups.
		/// </summary>
		private FolderItemDifferenceFlags				EnabledDifferences			= (FolderItemDifferenceFlags) 0x3FF;
		/// <summary>
		/// Both counters are indexed by (int)Difference, with slot 10 used as the excluded-items
		/// count. Totals are rebuilt from m_flatList and shown counts during TopDownFiltering, both
		/// inside UpdateAllFilterVisibilties.
		/// </summary>
		private readonly int[]							m_totalPerDiffType			= new int[Enum.GetNames(typeof(FolderItemDifference)).Length];
		private readonly int[]							m_shownPerDiffType			= new int[Enum.GetNames(typeof(FolderItemDifference)).Length];

		/// <summary>
		/// Last value UpdateButton saw for each button, packed as shown ^ (total &lt;&lt; 16);
		/// ReloadList resets every slot to -1 so the labels are rewritten after a reload.
		/// </summary>
		private readonly int[]							m_wasNumPerButton			= new int[32];
		private readonly int[]							m_numPerType				= new int[32];

		/// <summary>
		/// Refilled from the settings on every ReloadList and passed into the new comparison.
		/// </summary>
		private DiffRules								m_currentDiffRules			= new DiffRules();

		/// <summary>
		/// The worker thread keeps its own reference to the context it was started with, so setting
		/// Shutdown on the old context still stops that thread after this field points to a new
		/// one.
		/// </summary>
		private ContentFilterContext					m_contentFilterContext;
		private Thread									m_contentFilterThread;

		/// <summary>
		/// Written by ProgressFeedback and read by SetFolderDiffProgress on the UI thread. The
		/// percentage starts at 1, which GetFilterButtonChangeDelay treats as "not scanning".
		/// </summary>
		private volatile int							m_progressCount;
		private volatile float							m_progressPercentage		= 1.0f;
		/// <summary>
		/// ProgressFeedback skips dispatching a UI update while an earlier one is still in
		/// Dispatcher.Invoke; the newest values are stored anyway and shown by the next update.
		/// </summary>
		private object									m_progressLock				= new object();
		private bool									m_progressUpdateInProgress	= false;

		/// <summary>
		/// Wall-clock time at which the timer must perform a pending refresh; double.MaxValue means
		/// none pending. It starts at 0, so the first timer tick always refreshes once.
		/// </summary>
		private double									m_triggerRefreshTime;

		/// <summary>
		/// Label prefixes for the six filter buttons; UpdateButton appends the counts and the
		/// closing bracket.
		/// </summary>
		private static readonly string[]				s_showButNames				= new string[]
														{
															"Different (",
															"Whitespace diff (",
															"Identical (",
															"Left only (",
															"Right only (",
															"Excluded (",
														};

		/// <summary>
		/// Invoked at Render priority in AnyPathUpdated so that queued work at that priority or
		/// above, such as drawing the new header, runs before the reload blocks the UI thread.
		/// </summary>
		private static readonly Action EmptyDelegate = delegate() { };

		/// <summary>
		/// Shared between the UI thread and one search thread. Text identifies the search, Shutdown
		/// is the cancel signal the worker polls, and the base paths are copied at start so the
		/// worker never reads m_comparison.
		/// </summary>
		public class ContentFilterContext
		{
			public string	Text;
			public bool		Complete;
			public bool		Shutdown;
			public string	LeftBasePath;
			public string	RightBasePath;
		}


		public FolderTabControl(string leftFolder = "", string rightFolder="")
		{
			// InitializeComponent must run first: the named path boxes, list and text blocks used
			// below are created by it.
			this.InitializeComponent();
			this.DataContext = this;

			FolderLeftTextBox.InitializePath(leftFolder);
			FolderRightTextBox.InitializePath(rightFolder);
			FolderLeftTextBox.ContextMenu = new FolderComparePathContextMenu(FolderLeftTextBox, true);
			FolderRightTextBox.ContextMenu = new FolderComparePathContextMenu(FolderRightTextBox, false);

			var set = (Application.Current as App).Settings;
			FolderLeftTextBox.SetHistory(set.RecentLeftFolderPaths);
			FolderRightTextBox.SetHistory(set.RecentRightFolderPaths);

			this.PathsListView.SelectionChanged += PathsListView_SelectionChanged;
			PathsListView.ContextMenu = new FolderCompareItemContextMenu(this);
			// Ticks every 0.5 s on this control's dispatcher and starts at once, before the
			// control is loaded; RefreshTimerCallback decides whether a tick does any work.
			// Unloading (the tab closed or hidden) stops it and Loaded starts it again.
			m_refreshViewTimer = new DispatcherTimer(TimeSpan.FromSeconds(0.5), DispatcherPriority.Normal, RefreshTimerCallback, Dispatcher);
			m_refreshViewTimer.Start();
			Unloaded += (sender, e) => m_refreshViewTimer.Stop();

			// Built after InitializeComponent because the text blocks exist only from then on; the
			// order must match s_showButNames.
			m_showButsTextBlocks = new[]
			{
				DifferentButtonText, WSDifferentButtonText, IdenticalButtonText, OnlyInLeftButtonText, OnlyInRightButtonText, ExcludedButtonText,
			};
		}

		public UIButtons GetEnabledButtons()
		{
			// Reload is the only main-window button this tab reports as enabled.
			return UIButtons.Reload;
		}

		private void PathsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Whether next and previous targets exist depends on the selected index, so both
			// buttons are re-evaluated on every selection change.
			UpdateNextPreviousButtons();
		}

		/// <summary>
		/// Loaded can fire more than once, for example when the tab is shown again, so the work
		/// here is split into once-only and every-time parts.
		/// </summary>
		private void FolderTabControl_Loaded(object sender, RoutedEventArgs e)
		{
			var app = Application.Current as App;

			// update UI state from settings in case they were changed while not shown on screen:
			if (m_settingsInvalidated)
				ApplySettings(app.Settings);

			if (!m_hasBeenLoadedOnce)
			{
				m_hasBeenLoadedOnce = true;
				// The first reload waits for Loaded, so that paths passed to the constructor are
				// compared only once the control is in the visual tree.
				ReloadList();
			}

			m_refreshViewTimer.Start();
			UpdateHeaderText();
			UpdateNextPreviousButtons();
			app.Win.UpdateNotificationArea();
		}

		/// <summary>
		/// Unregister any resources (e.g. timers) that are going to be left dangling
		/// when this object is removed from a tab control
		/// </summary>
		public bool OnClose()
		{
			// Signals the running comparison and content search to stop; returning true lets the
			// tab close without further checks. A later refresh starts the search again if the
			// tab stays open.
			if (m_comparison != null)
			{
				m_comparison.CancelRequested = true;
			}
			StartContentFiltering(string.Empty, false);

			return true;
		}

		/// <summary>
		/// Recomputes everything the list shows. It first derives the filter mode, then recounts
		/// totals from the flat list, then walks the tree to set each item's IsFilterVisible and
		/// the shown counts. It then starts a content search if needed and finally relabels the
		/// buttons and recolors the visible items.
		/// </summary>
		private void UpdateAllFilterVisibilties()
		{
			// The filter text is trimmed, so text made only of spaces turns all text filtering
			// off.
			m_filterString = FilterText.Text == null ? "" : FilterText.Text.ToString().Trim();
			if (string.IsNullOrWhiteSpace(m_filterString))
			{
				m_filterByFileName = false;
				m_filterByContent = false;
			}
			else
			{
				m_filterByFileName = false;
				m_filterByContent = false;
				// Indexes follow the ComboBox items: 0 is file name, 1 is content contains, 2 is
				// content does not contain.
				switch (FilterType.SelectedIndex)
				{
					case 0:
						m_filterByFileName = true;
						break;

					case 1:
						m_filterByContent = true;
						m_filterByContentInverse = false;
						break;

					case 2:
						m_filterByContent = true;
						m_filterByContentInverse = true;
						break;

					default:
						m_filterByFileName = false;
						m_filterByContent = false;
						m_filterByContentInverse = false;
						break;
				}
			}

			// Reset the shown counters, they are recounted during filtering
			for (int i = 0; i < m_shownPerDiffType.Length; ++i)
				m_shownPerDiffType[i] = 0;

			// same about totals
			for (int i = 0; i < m_shownPerDiffType.Length; ++i)
				m_totalPerDiffType[i] = 0;

			// Totals count files only; an excluded file's Difference is Excluded, slot 10.
			foreach (var item in m_flatList)
			{
				if (item.IsDirectory)
					continue;

				++m_totalPerDiffType[(int) item.Difference];
			}

			if (m_comparison != null)
			{
				// The roots are treated as having an expanded parent, so top-level items are
				// always candidates for display.
				TopDownFiltering(m_comparison.m_roots, true);
			}

			// Starting again with the same text does nothing in StartContentFiltering, so this
			// launches a search only when the filter text has changed.
			if (m_filterByContent)
			{
				StartContentFiltering(m_filterString, false);
			}

			// as we are showing different and "mixed" we can add these numbers together
			UpdateButton(0, m_shownPerDiffType[(int)FolderItemDifference.Mixed] + m_shownPerDiffType[(int)FolderItemDifference.Different], m_totalPerDiffType[(int)FolderItemDifference.Mixed] + m_totalPerDiffType[(int)FolderItemDifference.Different]);
			UpdateButton(1, m_shownPerDiffType[(int)FolderItemDifference.WhitespaceDifferent], m_totalPerDiffType[(int)FolderItemDifference.WhitespaceDifferent]);
			UpdateButton(2, m_shownPerDiffType[(int)FolderItemDifference.Identical], m_totalPerDiffType[(int)FolderItemDifference.Identical]);
			UpdateButton(3, m_shownPerDiffType[(int)FolderItemDifference.OnlyInLeft], m_totalPerDiffType[(int)FolderItemDifference.OnlyInLeft]);
			UpdateButton(4, m_shownPerDiffType[(int)FolderItemDifference.OnlyInRight], m_totalPerDiffType[(int)FolderItemDifference.OnlyInRight]);
			// Slot 10 is FolderItemDifference.Excluded, the excluded counts.
			UpdateButton(5, m_shownPerDiffType[(int)FolderItemDifference.Excluded], m_totalPerDiffType[(int)FolderItemDifference.Excluded]);

			// Redo the coloring for some items that display UI differently if everything else is invisible
			foreach (var item in m_flatList)
			{
				if (item.IsFilterVisible)
					item.UpdateUI();
			}
		}

		private void UpdateButton(int buttonIndex, int shown, int total)
		{
			// Packs both counts into one int so a single compare detects any change. For example,
			// shown 3 and total 5 give 3 ^ 327680 = 327683.
			int compare = shown ^ ((total) << 16);
			if (m_wasNumPerButton[buttonIndex] != compare)
			{
				// When every item is shown the label reads "Different (5)"; when some are hidden
				// it reads "Different (3/5)".
				if (shown >= total)
					m_showButsTextBlocks[buttonIndex].Text = s_showButNames[buttonIndex] + shown + ")";
				else
					m_showButsTextBlocks[buttonIndex].Text = s_showButNames[buttonIndex] + shown + "/" + total + ")";
			}
			m_wasNumPerButton[buttonIndex] = compare;
		}

		/// <summary>
		/// Returns true when an item must be hidden. The checks run in order: the difference
		/// toggle, then the excluded toggle, then either the name filter or the content filter,
		/// never both, because the name check returns early.
		/// </summary>
		private bool IsFilteredAway(FolderCompareItem item)
		{
			// An item with Difference value n tests bit n, so a Difference of 3 tests flag 8.
			var flag = (FolderItemDifferenceFlags) (1 << (int) item.Difference);
			if ((EnabledDifferences & flag) == 0)
				return true;

			// make sure that the item is not excluded in comparison but also not muted
			// because "muted" or ignored in gitIgnore file, in which case the user 
			// would expect that it would not be shown in the list.
			if (item.IsExcluded && (EnabledDifferences & FolderItemDifferenceFlags.Excluded) != FolderItemDifferenceFlags.Excluded)
				return true;

			if (m_filterByFileName)
				return item.Name.IndexOf(m_filterString, StringComparison.OrdinalIgnoreCase) == -1;

			if (m_filterByContent)
			{
				// For the same filter text this call starts nothing; it matters only when a search
				// has not yet been started.
				StartContentFiltering(m_filterString, false);
				// In "contains" mode a non-match is hidden; in "does not contain" mode a match is
				// hidden. While a search is running, items are non-matches until found, so they
				// start out hidden in the first mode and shown in the second.
				return item.IsContentFilterMatch == m_filterByContentInverse;
			}

			return false;
		}

		/// <summary>
		/// Decides whether to cancel the current search, start a new one, or both. With restart
		/// false, nothing happens when the text equals the running search's text. With restart
		/// true, an existing search with the same text is cancelled and started anew.
		/// Whitespace-only text cancels any running search and starts none.
		/// </summary>
		private void StartContentFiltering(string filterString, bool restart)
		{
			bool shutdown = false;
			if (string.IsNullOrWhiteSpace(filterString))
			{
				filterString = string.Empty;
				shutdown = true;
			}

			// If previous filter is unfinished or finished, cancel it
			bool needRestart = m_contentFilterContext != null && m_contentFilterContext.Text != filterString | restart;
			bool needStart = !shutdown && (m_contentFilterContext == null || m_contentFilterContext.Text != filterString);
			if (restart && (m_contentFilterContext.Text == filterString))
				needStart = true;

			if (needRestart)
			{
				// The old worker notices Shutdown at its next check and stops without touching the
				// UI again.
				m_contentFilterContext.Shutdown = true;
				m_contentFilterContext = null;
				// 0 counts as idle in SetFilterProgress, so this hides the bar until a new search
				// shows it.
				SetFilterProgress(0f);
			}

			if (needStart)
			{
				// 0.1 lies inside the 0 to 1 range SetFilterProgress draws, so a short bar appears
				// at once while the worker counts files.
				SetFilterProgress(0.1f);
				m_contentFilterContext = new ContentFilterContext();
				m_contentFilterContext.Shutdown = false;
				m_contentFilterContext.Complete = false;
				m_contentFilterContext.Text = filterString;
				// Requires a comparison to exist; the worker searches below the base paths current
				// at the moment it starts.
				m_contentFilterContext.LeftBasePath = m_comparison.LeftBasePath;
				m_contentFilterContext.RightBasePath = m_comparison.RightBasePath;

				// A background thread does not keep the process alive when the window closes.
				m_contentFilterThread = new Thread(PerformContentFilter);
				m_contentFilterThread.IsBackground = true;
				m_contentFilterThread.Start(m_contentFilterContext);
			}
		}

		/// <summary>
		/// Runs on the search thread. It clears all match flags, builds one needle or several
		/// alternatives, counts the text files to scan, then checks the left file and, if that did
		/// not match, the right file of each one. Matches mark the item and request a delayed
		/// refresh; progress is reported about every 5%.
		/// </summary>
		private void PerformContentFilter(object ob)
		{
			ContentFilterContext cfc = ob as ContentFilterContext;
			// Iterates a copy of the list as it was when the search began.
			FolderCompareItem[] items = m_flatList.ToArray();

			// Mark all items as non-matches
			foreach (var item in items)
			{
				// Every item starts as a non-match, so a restarted search never keeps results from
				// a previous text.
				item.IsContentFilterMatch = false;
			}

			byte[] scratch = new byte[8192];
			byte[] findBytes = Encoding.UTF8.GetBytes(cfc.Text);
			byte[][] findBytesVersions = null;

			// A '|' turns the text into alternatives, any of which counts as a match. "foo| |bar"
			// gives "foo" and "bar", because the blank part is dropped; "foo | bar" gives "foo "
			// and " bar", because parts are not trimmed. If every part is blank, no file can
			// match.
			if (cfc.Text.Contains("|"))
			{
				var findStrings = cfc.Text.Split('|');

				// ignore empty entries
				var tmpList = new List<string>();
				foreach (string t in findStrings)
				{
					if (!string.IsNullOrWhiteSpace(t))
						tmpList.Add(t);
				}

				findBytesVersions = new byte[tmpList.Count][];
				for (int i = 0; i < findBytesVersions.Length; ++i)
					findBytesVersions[i] = Encoding.UTF8.GetBytes(tmpList[i]);
			}

			// Calculate how many files we need to do
			int cnt = 0;
			// Uses the same skip rules as the scan loop below, so cnt is the exact number of files
			// the loop can visit.
			foreach (ref FolderCompareItem item in items.AsSpan())
			{
				if (item.IsDirectory)
					continue;
				if (item.IsBinary)
					continue;

				cnt++;
			}

			// Checked once before any UI work, so a search cancelled during counting does not
			// touch the progress bar.
			if (cfc.Shutdown)
				return;

			Dispatcher.Invoke(new Action(() => SetFilterProgress(0.1f)));

			// Handle both left and right file versions
			int done = 0;
			// cnt / 20 is integer division: 100 files give a step of 5 files, while 7 files give
			// 0, raised to 1, so every file reports.
			float granularity = (float)Math.Max(cnt / 20, 1);
			float nextSetSpot = granularity;
			foreach (ref FolderCompareItem item in items.AsSpan())
			{
				if (item.IsDirectory)
					continue;
				if (item.IsBinary)
					continue;

				if (cfc.Shutdown)
					break;

				// The left file is read unless Difference is OnlyInRight, and the right file
				// below unless it is OnlyInLeft.
				if (item.Difference != FolderItemDifference.OnlyInRight)
				{
					string path = cfc.LeftBasePath + "\\" + item.RelativePath;
					bool found = false;
					if (findBytesVersions == null)
					{
						found = FileContains(path, findBytes, scratch);
					}
					else
					{
						foreach (byte[] findInstance in findBytesVersions)
						{
							found = FileContains(path, findInstance, scratch);
							if (found)
								break;
						}
					}
					if (found)
					{
						item.IsContentFilterMatch = true;
						// From this thread a positive delay only lowers the deadline field, so
						// many matches in a row produce one refresh that the UI timer performs
						// within about a second.
						RefreshDefaultView(1d);
						// A match on the left side skips reading the right file.
						++done;
						continue;
					}
				}

				if (item.Difference != FolderItemDifference.OnlyInLeft)
				{
					string path = cfc.RightBasePath + "\\" + item.RelativePath;
					bool found = false;
					if (findBytesVersions == null)
					{
						found = FileContains(path, findBytes, scratch);
					}
					else
					{
						foreach (byte[] findInstance in findBytesVersions)
						{
							found = FileContains(path, findInstance, scratch);
							if (found)
								break;
						}
					}
					if (found)
					{
						item.IsContentFilterMatch = true;
						RefreshDefaultView(2d);
						++done;
						continue;
					}
				}

				if (++done > nextSetSpot)
				{
					// Invoke blocks the worker until the UI thread has drawn the bar, so the
					// captured done value is current when the lambda runs.
					Dispatcher.Invoke(new Action(() => {
						float percentage = (float)done / (float)cnt;
						SetFilterProgress(percentage);
					}));
					nextSetSpot += granularity;
				}
			}

			// Only a search that was not cancelled hides the bar, so a cancelled search cannot
			// clear the bar of the newer search that replaced it.
			if (!cfc.Shutdown)
			{
				Dispatcher.Invoke(new Action(() => {
					SetFilterProgress(0.0f);
					RefreshDefaultView(1d);
				}));
			}
		}

		/// <summary>
		/// Values at or below 0, or at or above 1, mean idle: the normal background returns and the
		/// bar has no width. Inside that range the bar covers that fraction of FolderProgressText's
		/// width less 4, so 0.25 of a 204-pixel box gives 50 pixels.
		/// </summary>
		private void SetFilterProgress(float percent)
		{
			if (percent >= 1f || percent <= 0f)
			{
				FilterTextBackground.Fill = ColorManager.BackgroundBrush;
				FilterProgressRect.Width = 0;
			}
			else
			{
				double width = percent * (FolderProgressText.ActualWidth - 4); // FilterText has a border which messes this up
				FilterTextBackground.Fill = ColorManager.ChangeCharacterBrush;
				FilterProgressRect.Width = width;
			}
		}

		/// <summary>
		/// Runs on the UI thread through ProgressFeedback. It reads each volatile field once so the
		/// text and the bar agree. A percentage at or above 1, or at or below 0, means no scan is
		/// running.
		/// </summary>
		private void SetFolderDiffProgress()
		{
			MainWindow win = (Application.Current as App).Win;

			int count = m_progressCount;
			float p = m_progressPercentage;
			if (p >= 1f || p <= 0f)
			{
				FolderProgressText.Text = count + " files";
				FolderProgressBackground.Fill = ColorManager.TransparentBrush;
				FolderProgressRect.Width = 0;
				// Clears the taskbar progress when the scan ends.
				win.TaskBarItemInfo.ProgressState = TaskbarItemProgressState.None;

				// Some of the text on top of icons have a shadow to make it more legible. Need to refresh those after
				// the scanning is done to get rid of the shadow (otherwise we can't see such items while scanning and filters are off)
				RefreshDefaultView(0);
			}
			else
			{
				FolderProgressText.Text = count + " files";
				FolderProgressBackground.Fill = ColorManager.ChangeCharacterBrush;
				// Width is the fraction of the box less 4 pixels, clamped at 0 before layout has
				// given the box a size; 0.5 of a 124-pixel box gives 60 pixels.
				FolderProgressRect.Width = p * MathUtils.Max(0, FolderProgressBackground.ActualWidth - 4); // FilterText has a border which messes this up
				win.TaskBarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
				win.TaskBarItemInfo.ProgressValue = p;
			}
		}

		// Super fast and safe low-garbage speed scan of a file to see if it contains a certain conguent set of bytes
		private static bool FileContains(string path, byte[] findBytes, byte[] scratch)
		{
			FileStream stream;
			try
			{
				path = Path.GetFullPath(path);
				stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				if (stream == null)
					return false;
			}
			catch
			{
				return false;
			}

			using (stream)
			{
				int numRead = 0;
				int findIndex = 0;
				byte findByte = findBytes[0];
				while ((numRead = stream.Read(scratch, 0, scratch.Length)) > 0)
				{
					for (int i = 0; i < numRead; ++i)
					{
						byte newByte = scratch[i];
						if (newByte == findByte)
						{
							++findIndex;
							if (findIndex == findBytes.Length)
								return true;

							findByte = findBytes[findIndex];
						}
						else
						{
							// Falls back to the longest start of findBytes that ends with this
							// byte, so "aab" is still found in "aaab".
							int k = findIndex;
							while (k > 0 && !(findBytes[k - 1] == newByte && findBytes.AsSpan(0, k - 1).SequenceEqual(findBytes.AsSpan(findIndex - k + 1, k - 1))))
								--k;
							findIndex = k;
							findByte = findBytes[findIndex];
						}
					}
				}
			}

			return false;
		}

		// Filter from bottom up. Children go first, then parents decide
		// Return number of visible total direct and indirect children of dict
		private int TopDownFiltering(Dictionary<string, FolderCompareItem> dict, bool isParentExpanded)
		{
			int visibleChildren = 0;
			foreach (var item in dict.Values)
			{
				if (item.IsDirectory)
				{
					// With folders hidden the expansion state is ignored, so every passing file
					// stays visible however its folders are set.
					bool ignoreCollapseStatus = item.IsExpanded || !m_showDirs;
					int numInside = TopDownFiltering(item.Children, ignoreCollapseStatus && isParentExpanded);
					visibleChildren += numInside;
					item.UnfilteredFilesInFolderCount = numInside;
					// A folder whose files are all filtered away, or which has no files, is
					// hidden.
					item.IsFilterVisible = numInside > 0 && isParentExpanded;
				}
				else
				{
					item.UnfilteredFilesInFolderCount = -1;
					bool bShown = true;
					if (IsFilteredAway(item))
					{
						bShown = false;
					}
					else
					{
						// Shown counts include files inside collapsed folders, because they
						// are counted before expansion is applied.
						++m_shownPerDiffType[(int)item.Difference];
					}

					item.IsFilterVisible = bShown && isParentExpanded;
					if (bShown)
						++visibleChildren;
				}
			}
			return visibleChildren;
		}

		private void PerformFolderCollapse(Dictionary<string, FolderCompareItem> dict)
		{
			foreach (var item in dict.Values)
			{
				if (item.IsDirectory && item.IsFilterVisible)
				{
					if (!item.IsExpanded)
					{
						// First hide all children
						if (item.Children != null)
							HideAllChildren(item.Children);
					}
					else
					{
						// Continue
						if (item.Children != null)
							PerformFolderCollapse(item.Children);
					}
				}
			}
		}

		private void HideAllChildren(Dictionary<string, FolderCompareItem> children)
		{
			foreach (var item in children.Values)
			{
				item.IsFilterVisible = false;
				if (item.IsDirectory && item.Children != null && item.Children.Count > 0)
					HideAllChildren(item.Children);
			}
		}

		/// <summary>
		/// CollectionView predicate installed by ReloadList; it only reads IsFilterVisible, so
		/// UpdateAllFilterVisibilties must run before every view Refresh.
		/// </summary>
		private bool VisibleItemsFilter(object ob)
		{
			var fci = (ob as FolderCompareItem);
			
			// Rows are only visible if they are important
			return fci.IsFilterVisible;
		}

		// Set new paths by force, regardless of history or loading states
		public void OpenFolders(string leftFolder, string rightFolder)
		{
			FolderLeftTextBox.InitializePath(leftFolder);
			FolderRightTextBox.InitializePath(rightFolder);
			if (IsLoaded)
				ReloadList();
		}

		public void SwapLeftRight()
		{
			// Swaps by reopening with the two current paths crossed, which reruns the whole
			// comparison.
			OpenFolders(FolderRightTextBox.Path, FolderLeftTextBox.Path);
		}

		public void ReloadTab()
		{
			ReloadList();
		}

		/// <summary>
		/// Recomputes visibility, refreshes the view at once, forces layout and redraw, then
		/// updates the window title and the stripe brushes.
		/// </summary>
		private void RefreshList()
		{
			UpdateAllFilterVisibilties();
			RefreshDefaultView(0);
			PathsListView.UpdateLayout();
			PathsListView.InvalidateVisual();
			UpdateHeaderText(updateWindowHeader: true);
			UpdateMixedBrush();
		}

		/// <summary>
		/// Builds two static striped brushes shared by every FolderCompareItem. Each group of four
		/// stops draws two hard-edged bands 0.1 wide, because the middle stops share an offset: the
		/// first group has stops at 0.00001, 0.1, 0.1 and 0.2, then percent moves to 0.2. Ten
		/// groups reach offset 2.0. The colors come from ColorManager, so ApplySettings rebuilds
		/// the brushes.
		/// </summary>
		private static void UpdateMixedBrush()
		{
			var stop = new GradientStop[40];
			double percent = 0;
			double stp = 0.1f;
			for (int i = 0; i < stop.Length; i += 4)
			{
				stop[i] = new GradientStop(ColorManager.DiffTypeBrushes[(int)FolderItemDifference.OnlyInLeft].Color, percent + 0.00001f);
				stop[i + 1] = new GradientStop(ColorManager.DiffTypeBrushes[(int)FolderItemDifference.OnlyInLeft].Color, percent + stp);
				stop[i + 2] = new GradientStop(ColorManager.DiffTypeBrushes[(int)FolderItemDifference.OnlyInRight].Color, percent + stp);
				stop[i + 3] = new GradientStop(ColorManager.DiffTypeBrushes[(int)FolderItemDifference.OnlyInRight].Color, percent + stp * 2);

				percent += stp * 2;
			}
			FolderCompareItem.MixedBrush = new LinearGradientBrush(new GradientStopCollection(stop)) {
				StartPoint = new Point(0, -1),
				EndPoint = new Point(1, 2)
			};

			percent = 0;
			stp = 0.1f;
			for (int i = 0; i < stop.Length; i += 4)
			{
				// Same stripe pattern, with every other band transparent so that the item's own
				// background shows through.
				stop[i] = new GradientStop(Colors.Transparent, percent + 0.00001f);
				stop[i + 1] = new GradientStop(Colors.Transparent, percent + stp);
				stop[i + 2] = new GradientStop(ColorManager.DiffTypeBrushes[(int)FolderItemDifference.WhitespaceDifferent].Color, percent + stp);
				stop[i + 3] = new GradientStop(ColorManager.DiffTypeBrushes[(int)FolderItemDifference.WhitespaceDifferent].Color, percent + stp * 2);

				percent += stp * 2;
			}
			FolderCompareItem.WhitespaceDifferentBrush = new LinearGradientBrush(new GradientStopCollection(stop)) {
				StartPoint = new Point(0, -1),
				EndPoint = new Point(1, 2)
			};
		}

		/// <summary>
		/// Empty or whitespace paths, paths that GetFullPath rejects and paths that are not
		/// existing folders all count as invalid.
		/// </summary>
		private static bool PathIsValid(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return false;
			try
			{
				if (!Directory.Exists(Path.GetFullPath(path)))
					return false;
			}
			catch
			{
				return false;
			}
			return true;
		}

		private void UpdateFilePathColors()
		{
			string leftPath = FolderLeftTextBox.Path;
			string rightPath = FolderRightTextBox.Path;
			// An empty path box is not marked as an error; only non-empty text that is not an
			// existing folder is.
			bool leftPathOk = string.IsNullOrEmpty(leftPath) || PathIsValid(leftPath);
			bool rightPathOk = string.IsNullOrEmpty(rightPath) || PathIsValid(rightPath);
			FolderLeftTextBox.UpdateColorsAndBorders(highlight: false, markAsInvalid: !leftPathOk);
			FolderRightTextBox.UpdateColorsAndBorders(highlight: false, markAsInvalid: !rightPathOk);
		}

		/// <summary>
		/// Rebuilds the whole comparison. The order matters: the diff rules are refreshed from the
		/// settings before the comparison is built, items get their TabControl back-reference and
		/// the view filter is installed before anything is refreshed, and Run is called last with
		/// ProgressFeedback as its callback. An invalid path returns early and leaves the previous
		/// list in place; the finally block always restores the cursor.
		/// </summary>
		public void ReloadList()
		{
			try
			{
				Mouse.OverrideCursor = Cursors.Wait;

				UpdateFilePathColors();

				// -1 cannot equal a packed count of small non-negative numbers, so every
				// UpdateButton call after a reload rewrites its label.
				for (int i = 0; i < m_numPerType.Length; ++i)
					m_wasNumPerButton[i] = -1;

				string leftFolder = FolderLeftTextBox.Path;
				string rightFolder = FolderRightTextBox.Path;

				if (!PathIsValid(leftFolder) || !PathIsValid(rightFolder))
					return;

				var set = (Application.Current as App).Settings;
				set.UpdateDiffRules(m_currentDiffRules);

				// add folder to recently opened files list
				MiscUtils.RecentInclude(set.RecentLeftFolderPaths, leftFolder, set.RecentFilesCount);
				MiscUtils.RecentInclude(set.RecentRightFolderPaths, rightFolder, set.RecentFilesCount);

				// Stay empty when the setting is off; otherwise they hold the ignore files of each
				// folder and of all its ancestors.
				List<GitIgnoreFile> gitLeft = new List<GitIgnoreFile>();
				List<GitIgnoreFile> gitRight = new List<GitIgnoreFile>();

				if (set.FolderDiffUseIgnoreFiles)
				{
					AddIgnoreFiles(leftFolder, gitLeft);
					AddIgnoreFiles(rightFolder, gitRight);
				}

				var excluded = set.GetExcludedWildcards();
				m_comparison = new FolderCompare<FolderCompareItem>(m_currentDiffRules, leftFolder, rightFolder, excluded, gitLeft, gitRight, m_diffCache);
				m_comparison.ShowDirs = m_showDirs;
				// Each item's TabControl is set right after the list is made, before the list is
				// bound.
				m_flatList = m_comparison.MakeFlatList(m_showDirs, m_sortDirOnTop);
				foreach (var item in m_flatList)
					item.TabControl = this;

				PathsListView.ItemsSource = m_flatList;

				var lcv = (CollectionView)CollectionViewSource.GetDefaultView((PathsListView.ItemsSource));
				lcv.Filter = VisibleItemsFilter;

				if (m_contentFilterContext != null) {
					// Restarts a search that already existed, with the same text, so its match
					// flags are set on the new flat list instead of the discarded one.
					StartContentFiltering(m_filterString, true);
				}
				RefreshList();
				m_comparison.Run(false, ProgressFeedback);
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}

		/// <summary>
		/// Ignores reports whose count is unchanged and whose percentage moved by less than 0.0001;
		/// for example, 0.5 then 0.50005 is dropped. Invoke is synchronous, so the comparison waits
		/// while the UI draws each accepted update.
		/// </summary>
		private void ProgressFeedback(int count, float p)
		{
			if (count != m_progressCount || Math.Abs(m_progressPercentage - p) >= 0.0001f)
			{
				m_progressCount = count;
				m_progressPercentage = p;

				if (!m_progressUpdateInProgress)
				{
					lock (m_progressLock)
					{
						m_progressUpdateInProgress = true;
						Dispatcher.Invoke(new Action(SetFolderDiffProgress));
						m_progressUpdateInProgress = false;
					}
				}
			}
		}

		/// <summary>
		/// Shortens both paths to their first differing folder names and uses them for the window
		/// title when asked, and for the tab header whenever the control sits in a TabItem.
		/// </summary>
		public void UpdateHeaderText(bool updateWindowHeader = true, bool forceHideDiffCount = false)
		{
			var app = (Application.Current as App);
			string leftFolder = FolderLeftTextBox.Path;
			string rightFolder = FolderRightTextBox.Path;
			GetDifferingLeftRightFolders(ref leftFolder, ref rightFolder);
			if (updateWindowHeader)
				app.Win.Title = MiscUtils.CreateWindowTitle(leftFolder, rightFolder, false, -1, false);

			TabItem tab = MiscUtils.GetUIElementOwnerOfType<TabItem>(this);
			if (tab != null)
				app.Win.SetTabHeader(tab, MiscUtils.CreateTabHeader(leftFolder, rightFolder, false, -1, false, "Folder diff"));
		}

		/// <summary>
		/// Compares path segments from the end and replaces both strings with the first pair that
		/// differs. For C:\a\src\proj and D:\b\src\proj, proj and src match, so the results are "a"
		/// and "b". When one path runs out of segments first, both strings keep their trimmed full
		/// form.
		/// </summary>
		private void GetDifferingLeftRightFolders(ref string leftFolder, ref string rightFolder)
		{
			if (string.IsNullOrWhiteSpace(leftFolder) && string.IsNullOrWhiteSpace(rightFolder))
				return;

			leftFolder = leftFolder.TrimEnd('\\');
			rightFolder = rightFolder.TrimEnd('\\');
			string[] leftSplit = leftFolder.Split('\\');
			string[] rightSplit = rightFolder.Split('\\');
			int last = 1;
			while (true)
			{
				int left = leftSplit.Length - last;
				if (left < 0) break;
				int right = rightSplit.Length - last;
				if (right < 0) break;

				string leftName = leftSplit[left];
				string rightName = rightSplit[right];
				if (leftName != rightName)
				{
					leftFolder = leftName;
					rightFolder = rightName;
					return;
				}
				++last;
			}
		}

		/// <summary>
		/// The refresh happens on the first tick at or after the deadline; RefreshDefaultView then
		/// resets the deadline to MaxValue, so each request causes one refresh.
		/// </summary>
		private void RefreshTimerCallback(object sender, EventArgs e)
		{
			if (TimeService.Wall >= m_triggerRefreshTime)
				RefreshDefaultView(allowDelaySeconds: 0, isTimerTriggered: true);
		}

		/// <summary>
		/// A positive delay only moves the deadline earlier, never later. At time 100 a 2 s request
		/// sets 102, and a 1 s request at 100.5 lowers it to 101.5, so a burst of requests is
		/// served by one refresh. A zero delay clears the deadline and refreshes now, going through
		/// the application dispatcher when called from another thread.
		/// </summary>
		public void RefreshDefaultView(double allowDelaySeconds, bool isTimerTriggered = false)
		{
			if (allowDelaySeconds > 0)
			{
				m_triggerRefreshTime = Math.Min(m_triggerRefreshTime, TimeService.Wall + allowDelaySeconds);
				return;
			}

			m_triggerRefreshTime = double.MaxValue;

			// During shutdown Application.Current may be null, and then the refresh runs on the
			// calling thread.
			Dispatcher dispatcher = Application.Current?.Dispatcher;
			if (dispatcher != null && !dispatcher.CheckAccess())
			{
				dispatcher.Invoke(() => { PerformRefreshDefaultView(); });
				return;
			}

			PerformRefreshDefaultView();
		}

		/// <summary>
		/// Does nothing until ReloadList has bound a list. Otherwise it recomputes the visibility
		/// flags, then has the view run VisibleItemsFilter again over every item.
		/// </summary>
		private void PerformRefreshDefaultView()
		{
			var lv = PathsListView;
			if (lv == null)
				return;

			var il = lv.ItemsSource;
			if (il == null)
				return;

			UpdateAllFilterVisibilties();
			var dv = CollectionViewSource.GetDefaultView(il);
			dv?.Refresh();
			UpdateNextPreviousButtons();
		}

		/// <summary>
		/// Loads .ignore, .p4ignore and .gitignore from the folder, then repeats for each parent,
		/// so the nearest folder's files come first. For C:\a\b it checks C:\a\b, C:\a and C:\, and
		/// stops when GetDirectoryName returns nothing for the root.
		/// </summary>
		private void AddIgnoreFiles(string folder, List<GitIgnoreFile> ignores)
		{
			var ignoreFile = TryLoadIgnoreFile(Path.GetFullPath(folder + "\\.ignore"));
			if (ignoreFile != null)
				ignores.Add(ignoreFile);

			ignoreFile = TryLoadIgnoreFile(Path.GetFullPath(folder + "\\.p4ignore"));
			if (ignoreFile != null)
				ignores.Add(ignoreFile);

			ignoreFile = TryLoadIgnoreFile(Path.GetFullPath(folder + "\\.gitignore"));
			if (ignoreFile != null)
				ignores.Add(ignoreFile);

			string parent = Path.GetDirectoryName(folder);
			if (string.IsNullOrWhiteSpace(parent))
				return;
			AddIgnoreFiles(parent, ignores);
		}

		/// <summary>
		/// A missing file or one that fails to load yields null, which the caller skips.
		/// </summary>
		private static GitIgnoreFile TryLoadIgnoreFile(string filename)
		{
			try
			{
				if (!File.Exists(filename))
					return null;

				return GitIgnoreFile.Create(filename);
			}
			catch
			{ }
			return null;
		}

		/// <summary>
		/// Double-clicking a folder toggles its expansion and refreshes at once; double-clicking a
		/// file opens its comparison.
		/// </summary>
		private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// enable to select a non-controlregion of a listview item and double-click to launch diffview
			if (sender is ListViewItem listViewItem)
			{
				if (listViewItem.DataContext is FolderCompareItem item)
				{
					if (item.IsDirectory)
					{
						item.IsExpanded = !item.IsExpanded;
						RefreshDefaultView(0);
					}
					else
					{
						OpenDiffFolderCompareItem(item);
					}
				}
			}
		}

		/// <summary>
		/// Handles the tab's keyboard shortcuts before the focused control sees them. Handled is
		/// set only where the key must not also reach the list or text boxes.
		/// </summary>
		public void PreviewKeyPress(KeyEventArgs e)
		{
			var lv = this.PathsListView;

			// focus PathsList on up or down arrow keypress, but only if focus is currently not focused on a ListViewItem
			if (e.Key == Key.Down || e.Key == Key.Up)
			{
				// Applies only when nothing is focused or the focused element's type cannot be
				// assigned from ListViewItem.
				var ctrl = FocusManager.GetFocusedElement((Application.Current as App).Win);
				if (ctrl == null || !ctrl.GetType().IsAssignableFrom(typeof(ListViewItem)))
				{
					if (lv.Items.Count > 0)
					{
						object focus = lv.SelectedItem;
						if (focus == null)
						{
							focus = lv.Items[0];
							// The key is consumed only when the first item had to be chosen; with
							// a selection already present the list also receives the key and moves
							// the selection.
							e.Handled = true;
						}
						lv.ScrollIntoView(focus);

						var fcic = (ListViewItem)lv.ItemContainerGenerator.ContainerFromItem(focus);
						if (fcic != null)
						{
							fcic.IsSelected = true;
							fcic.Focus();
						}
					}
				}
			}

			// The shortcuts below are skipped while typing in the filter or path boxes, so keys
			// such as Ctrl+C, the arrows and Delete keep their text-box meaning there.
			if (FilterText.IsFocused || FolderLeftTextBox.IsFocused || FolderRightTextBox.IsFocused)
				return;

			bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || (Keyboard.IsKeyDown(Key.RightCtrl));
			if (ctrlDown && e.Key == Key.C)
			{
				// Copies the full paths of both sides and leaves out the side where a file is
				// missing.
				CopyPathsToClipboard(GetSelectedFilesPaths(FileSelection.Both, IncludeMissingFilePath.No));
				e.Handled = true;
			}
			else if (ctrlDown && e.Key == Key.Enter)
			{
				OpenFilesWithAssociatedApp(GetSelectedFilesPaths(FileSelection.Both, IncludeMissingFilePath.No));
				e.Handled = true;
			}
			else if (e.Key == Key.Right)
			{
				if ((lv.SelectedItem is FolderCompareItem fci))
				{
					if (fci.IsDirectory && !fci.IsExpanded)
					{
						fci.IsExpanded = true;
						// The refresh is needed so the folder's children become visible in the
						// view.
						RefreshDefaultView(0);
					}
					else
					{
						// If opened already, move focus to next element
						if (fci.Children != null && fci.Children.Count > 0)
						{
							// Clamped so the selection never moves past the last row.
							lv.SelectedIndex = MathUtils.Min(lv.SelectedIndex + 1, lv.Items.Count - 1);
							lv.ScrollIntoView(lv.SelectedItem);
							var fcic = (ListViewItem)lv.ItemContainerGenerator.ContainerFromItem(lv.SelectedItem);
							if (fcic != null)
							{
								fcic.IsSelected = true;
								fcic.Focus();
							}
						}
					}
				}
				e.Handled = true;
			}
			else if (e.Key == Key.Left)
			{
				if ((lv.SelectedItem is FolderCompareItem fci))
				{
					if (fci.IsDirectory && fci.IsExpanded)
					{
						fci.IsExpanded = false;
						RefreshDefaultView(0);
					}
					else
					{
						// If closed then move to parent
						var parent = fci.Parent;
						if (parent != null)
						{
							// Searches the filtered view, so the result depends on the parent
							// being visible.
							int newIndex = lv.Items.IndexOf(parent);
							lv.SelectedIndex = newIndex;
							lv.ScrollIntoView(lv.SelectedItem);
							var fcic = (ListViewItem)lv.ItemContainerGenerator.ContainerFromItem(lv.SelectedItem);
							if (fcic != null)
							{
								fcic.IsSelected = true;
								fcic.Focus();
							}
						}
					}
				}
				e.Handled = true;
			}
			else if (e.Key == Key.Delete)
			{
				DeleteSelectedFiles(useConfirmationPopup: true, moveToRecycleBin: true);
			}
		}

		/// <summary>
		/// Does nothing for null or folder items. It opens the pair in a new tab of this window
		/// when the window has a tab control, otherwise in a new process; both routes suppress the
		/// error for a side whose file is missing.
		/// </summary>
		public void OpenDiffFolderCompareItem(FolderCompareItem item)
		{
			if (item == null)
				return;

			if (item.IsDirectory)
				return;

			var win = (Application.Current as App).Win;
			string leftPath = item.Context.LeftBasePath + item.RelativePath;
			string rightPath = item.Context.RightBasePath + item.RelativePath;
			if (win.TabControl != null)
				win.OpenNewDiff(DummyTiming.Instance, leftPath, rightPath).SuppressInitialOpenFileFailed = true;
			else
				MainWindow.OpenDiffInNewInstance(leftPath, rightPath, "-bringToFront -suppressFileLoadErrorMsg"); // Hack to prevent duplicated error popups
		}

		private void AnyPathUpdated(object sender, PathEventArgs e)
		{
			UpdateHeaderText(updateWindowHeader: true);
			// Lets the header update drawn above reach the screen before the reload occupies the
			// UI thread.
			Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
			// The new comparison starts with an empty cache.
			m_diffCache.Clear();
			ReloadList();
		}

		/// <summary>
		/// Bound to the icon in each row's template, so only a click on the icon toggles expansion;
		/// the clicked row's item comes from the image's DataContext.
		/// </summary>
		private void Expander_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var item = (sender as FrameworkElement).DataContext as FolderCompareItem;
			if (item != null)
			{
				item.IsExpanded = !item.IsExpanded;
				RefreshDefaultView(0);
			}
		}

		/// <summary>
		/// Collapses every folder, then scrolls the selection back into view, because rows above it
		/// may have disappeared.
		/// </summary>
		private void CollapseAll_Click(object sender, RoutedEventArgs e)
		{
			if (m_flatList == null)
				return;
			foreach (var item in m_flatList)
			{
				if (item.IsDirectory)
					item.IsExpanded = false;
			}
			RefreshDefaultView(0);
			if (PathsListView.SelectedItem != null)
				PathsListView.ScrollIntoView(PathsListView.SelectedItem);
		}

		/// <summary>
		/// Expands every folder whose Difference is not Identical and collapses the identical ones,
		/// so only folders containing changes stay open.
		/// </summary>
		private void ExpandDiff_Click(object sender, RoutedEventArgs e)
		{
			if (m_flatList == null)
				return;
			foreach (var item in m_flatList)
			{
				if (item.IsDirectory)
				{	
					if (item.Difference == FolderItemDifference.Identical)
						item.IsExpanded = false;
					else
						item.IsExpanded = true;
				}
			}
			RefreshDefaultView(0);
			if (PathsListView.SelectedItem != null)
				PathsListView.ScrollIntoView(PathsListView.SelectedItem);
		}

		private void ExpandAll_Click(object sender, RoutedEventArgs e)
		{
			if (m_flatList == null)
				return;
			foreach (var item in m_flatList)
			{
				if (item.IsDirectory)
					item.IsExpanded = true;
			}
			RefreshDefaultView(0);
			if (PathsListView.SelectedItem != null)
				PathsListView.ScrollIntoView(PathsListView.SelectedItem);
		}

		private float GetFilterButtonChangeDelay() {
			// While a scan is in progress (reported percentage below 1), toggling waits up to 0.5
			// s, so quick successive clicks cause one recount; once it is done, toggles apply at
			// once.
			return m_progressPercentage >= 1.0f ? 0.0f : 0.5f;
		}

		/// <summary>
		/// Each toggle pair sets or clears its flag group in EnabledDifferences and schedules a
		/// refresh; the counts and visibility are recomputed during that refresh.
		/// </summary>
		private void ShowDifferentEnabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences |= (FolderItemDifferenceFlags.Different | FolderItemDifferenceFlags.BinaryDifferent | FolderItemDifferenceFlags.Mixed);
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowDifferentDisabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences &= ~(FolderItemDifferenceFlags.Different | FolderItemDifferenceFlags.BinaryDifferent | FolderItemDifferenceFlags.Mixed);
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowWSDifferentEnabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences |= FolderItemDifferenceFlags.WhitespaceDifferent;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowWSDifferentDisabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences &= ~FolderItemDifferenceFlags.WhitespaceDifferent;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void EnableIgnoreFile(object sender, RoutedEventArgs e)
		{
			IgnoreFileEnabled = true;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void DisableIgnoreFile(object sender, RoutedEventArgs e)
		{
			IgnoreFileEnabled = false;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowIdenticalEnabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences |= FolderItemDifferenceFlags.Identical;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowIdenticalDisabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences &= ~FolderItemDifferenceFlags.Identical;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowOnlyInRightEnabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences |= FolderItemDifferenceFlags.OnlyInRight;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowOnlyInRightDisabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences &= ~FolderItemDifferenceFlags.OnlyInRight;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowOnlyInLeftEnabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences |= FolderItemDifferenceFlags.OnlyInLeft;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowOnlyInLeftDisabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences &= ~FolderItemDifferenceFlags.OnlyInLeft;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowExcludedEnabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences |= FolderItemDifferenceFlags.Excluded;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void ShowExcludedDisabled(object sender, RoutedEventArgs e)
		{
			EnabledDifferences &= ~FolderItemDifferenceFlags.Excluded;
			RefreshDefaultView(GetFilterButtonChangeDelay());
		}

		private void SortDirsFirstEnabled(object sender, RoutedEventArgs e)
		{
			// The guard skips the full reload when the state does not actually change.
			if (!m_sortDirOnTop)
			{
				m_sortDirOnTop = true;
				ReloadList();
			}
		}

		private void SortDirsFirstDisabled(object sender, RoutedEventArgs e)
		{
			if (m_sortDirOnTop)
			{
				m_sortDirOnTop = false;
				ReloadList();
			}
		}

		private void ShowDirsEnabled(object sender, RoutedEventArgs e)
		{
			if (!m_showDirs)
			{
				m_showDirs = true;
				ReloadList();
			}
		}

		private void ShowDirsDisabled(object sender, RoutedEventArgs e)
		{
			if (m_showDirs)
			{
				m_showDirs = false;
				ReloadList();
			}
		}

		private void FilterText_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Filtertext has changed, but a very long delay from last time
			RefreshDefaultView(allowDelaySeconds: 2.0f);
		}

		/// <summary>
		/// Returns false only after warning that a compared folder no longer exists. With no
		/// comparison or an empty path, undocking goes ahead.
		/// </summary>
		public bool TryUndock()
		{
			if (m_comparison == null)
				return true;

			// Dock will fail if the paths are not known good
			string leftTabPath = FolderLeftTextBox.Path;
			string rightTabPath = FolderRightTextBox.Path;
			if (string.IsNullOrWhiteSpace(leftTabPath) || string.IsNullOrWhiteSpace(rightTabPath))
				return true;

			if (!PathIsValid(leftTabPath) || !PathIsValid(rightTabPath))
			{
				MiscUtils.ShowMessageBox("Can not undock tab, compared directories not available on disk.", MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Only visible files whose Difference is Mixed or Different are step targets;
		/// whitespace-only, identical and one-sided files are passed over.
		/// </summary>
		private static bool IsStepTarget(FolderCompareItem item) {
			if (item.IsDirectory)
				return false;
			if (!item.IsFilterVisible)
				return false;
			if (item.Difference == FolderItemDifference.Mixed || item.Difference == FolderItemDifference.Different)
				return true;
			return false;
		}

		public int GetNextEditIndex() {
			try {
				// Indexes into the filtered view. With no selection SelectedIndex is -1, so the
				// scan starts at row 0, and any exception yields -1.
				for (int i = PathsListView.SelectedIndex + 1; i < PathsListView.Items.Count; ++i)
				{
					if ((PathsListView.Items[i] is FolderCompareItem item) && IsStepTarget(item))
					{
						return i;
					}
				}
			}
			catch { }
			return -1;
		}

		public int GetPreviousEditIndex() {
			try {
				// With no selection the start is -2, so the loop does not run and -1 is returned.
				for (int i = PathsListView.SelectedIndex - 1; i >= 0 ; --i)
				{
					if ((PathsListView.Items[i] is FolderCompareItem item) && IsStepTarget(item))
					{
						return i;
					}
				}
			}
			catch { }
			return -1;
		}

		public void UpdateNextPreviousButtons() {
			MainWindow win = (Application.Current as App).Win;
			// Both scans run on every selection change and refresh, so cost grows with the number
			// of visible rows.
			win.SetNextButtonEnabledStatus(GetNextEditIndex() != -1);
			win.SetPreviousButtonEnabledStatus(GetPreviousEditIndex() != -1);
		}

		public bool NextEditBlock() {
			int next = GetNextEditIndex();
			// Re-syncs the buttons when nothing is left to step to, so a stale enabled button
			// turns off.
			if (next == -1) {
				UpdateNextPreviousButtons();
				return false;
			}
			PathsListView.SelectedIndex = next;
			PathsListView.ScrollIntoView(PathsListView.SelectedItem);
			// The container is null when the row has not been generated yet, and then focus stays
			// where it was.
			var fcic = (ListViewItem)PathsListView.ItemContainerGenerator.ContainerFromItem(PathsListView.SelectedItem);
			if (fcic != null)
			{
				fcic.Focus();
			}
			return true;
		}

		public bool PreviousEditBlock() {
			int next = GetPreviousEditIndex();
			if (next == -1) {
				UpdateNextPreviousButtons();
				return false;
			}
			PathsListView.SelectedIndex = next;
			PathsListView.ScrollIntoView(PathsListView.SelectedItem);
			var fcic = (ListViewItem)PathsListView.ItemContainerGenerator.ContainerFromItem(PathsListView.SelectedItem);
			if (fcic != null)
			{
				fcic.Focus();
			}
			return true;
		}

		/// <summary>
		/// Only marks the settings; the next Loaded event applies them, so tabs that are not on
		/// screen pay nothing until shown.
		/// </summary>
		public void InvalidateSettings()
		{
			m_settingsInvalidated = true;
		}

		public void ApplySettings(SettingsData set)
		{
			// Recolors the path boxes and rebuilds the shared stripe brushes from the current
			// ColorManager colors.
			UpdateFilePathColors();
			UpdateMixedBrush();
			m_settingsInvalidated = false;
		}

		public void TabHeaderSettingsChanged()
		{
			UpdateHeaderText(updateWindowHeader: false);
		}

		private void UserControl_DragOver(object sender, System.Windows.DragEventArgs e)
		{
			// Marks every drag over the control as having no effect, so drops are refused here.
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		public void FocusOnFilterTextbox()
		{
			FilterText.Focus();
		}

		public void GetPaths(out string leftPath, out string rightPath)
		{
			leftPath = FolderLeftTextBox.Path;
			rightPath = FolderRightTextBox.Path;
		}

		/// <summary>
		/// Uses the same test CopySelectedEdits applies when copying right to left: at least one
		/// selected item that is not OnlyInLeft and not filtered away.
		/// </summary>
		public bool CanCopyLeft()
		{
			if (PathsListView == null)
				return false;
			foreach (var obj in PathsListView.SelectedItems)
			{
				if (obj is FolderCompareItem fci) {
					if (fci.Difference != FolderItemDifference.OnlyInLeft && !IsFilteredAway(fci))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Mirrors CanCopyLeft for copying left to right, where OnlyInRight items are skipped.
		/// </summary>
		public bool CanCopyRight()
		{
			if (PathsListView == null)
				return false;
			foreach (var obj in PathsListView.SelectedItems)
			{
				if (obj is FolderCompareItem fci) {
					if (fci.Difference != FolderItemDifference.OnlyInRight && !IsFilteredAway(fci))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Collects the target files, with selected folders expanded into their passing files, then
		/// asks for confirmation. It copies each file, collects the error messages, and refreshes
		/// the list and counts afterwards. Nothing is copied when no file qualifies or the user
		/// declines.
		/// </summary>
		public void CopySelectedEdits(bool leftToRight, bool stepAfterCopy)
		{
			if (m_comparison == null)
				return;

			// Make a list of unique items that we probably should cut/copy
			// The same files might appear twice due to four different masks are "aliases" for two files being clicked
			var uniqueItems = new HashSet<FolderCompareItem>();

			foreach (var obj in PathsListView.SelectedItems)
			{
				if (obj is FolderCompareItem fci)
				{
					// Skip items that have no file on the side being copied from
					if ((leftToRight && fci.Difference == FolderItemDifference.OnlyInRight) || (!leftToRight && fci.Difference == FolderItemDifference.OnlyInLeft))
						continue;

					// skip filtered away files
					if (IsFilteredAway(fci))
						continue;

					// If this is a directory, add all children instead
					if (fci.IsDirectory)
						AddToListRecursively(uniqueItems, fci, leftToRight, !leftToRight);
					else
						uniqueItems.Add(fci);
				}
			}

			if (uniqueItems.Count < 1)
				return;

			if (!ShowCopyConfirmationPopup(uniqueItems, leftToRight))
				return;

			// Null means no errors; += on a null string starts from the first message.
			string errors = null;
			foreach (var item in uniqueItems)
			{
				string error = TryCopyFile(item, leftToRight);
				if (error != null)
					errors += error + '\n';
			}

			// Copied items changed their Difference, so visibility and button counts are
			// recomputed before errors are shown.
			RefreshList();

			if (errors != null)
			{
				var popUp = new CustomizablePopupDialog("Errors copying file(s):\r\n" + errors, CustomDialogIcon.Error, true);
				popUp.AddOption("_Ok", CustomDialogResult.Yes, isDefault: true);
				popUp.ShowDialog();
			}
		}

		/// <summary>
		/// Never adds folders themselves; each file below fci must pass IsFilteredAway and must
		/// exist on the source side as judged by its Difference. Recurses through Children of any
		/// depth.
		/// </summary>
		private void AddToListRecursively(HashSet<FolderCompareItem> addTo, FolderCompareItem fci, bool mustExistInLeft, bool mustExistInRight)
		{
			if (!fci.IsDirectory) {
				if (!IsFilteredAway(fci)) {
					if (!mustExistInLeft || fci.Difference != FolderItemDifference.OnlyInRight) {
						if (!mustExistInRight || fci.Difference != FolderItemDifference.OnlyInLeft) {
							addTo.Add(fci);
						}
					}
				}
			}

			if (fci.Children != null)
			{
				foreach (var item in fci.Children.Values)
					AddToListRecursively(addTo, item, mustExistInLeft, mustExistInRight);
			}
		}

		/// <summary>
		/// Returns null when the copy succeeds or the source file no longer exists, and the
		/// exception message otherwise. Missing target folders are created, an existing target is
		/// overwritten, and on success the item becomes Identical with its folders updated.
		/// </summary>
		private string TryCopyFile(FolderCompareItem fci, bool leftToRight)
		{
			try
			{
				string pathLeft = Path.GetFullPath(m_comparison.LeftBasePath + fci.RelativePath);
				string pathRight = Path.GetFullPath(m_comparison.RightBasePath + fci.RelativePath);

				string source = leftToRight ? pathLeft : pathRight;
				string target = leftToRight ? pathRight : pathLeft;

				// Check that the source file is still there
				try
				{
					if (!File.Exists(source))
						return null;
				}
				catch
				{ }

				// Possibly create directories
				string targetFolder = Path.GetDirectoryName(target);
				if (!Directory.Exists(targetFolder))
					Directory.CreateDirectory(targetFolder);

				File.Copy(source, target, overwrite: true);
				ChangeItemDifferenceType(fci, FolderItemDifference.Identical);
				fci.OnCopied(leftToRight);
				return null;
			}
			catch (Exception e)
			{
				return e.Message;
			}
		}

		/// <summary>
		/// Lists only targets where both source and target exist, since only those are overwritten.
		/// Returns true when nothing would be overwritten or the prompt is turned off. Above 50
		/// files only the count is shown, so 51 files give "will overwrite 51 files".
		/// </summary>
		private bool ShowCopyConfirmationPopup(IEnumerable<FolderCompareItem> items, bool leftToRight)
		{
			var app = Application.Current as App;
			if (!app.Settings.FolderDiffShowOverwritePrompt)
				return true;

			// Check if the copy would overwrite files that need to be confirmed by user
			int numOverwritten = 0;
			string overwriteList = "";
			foreach (var item in items)
			{
				try
				{
					string pathLeft = Path.GetFullPath(m_comparison.LeftBasePath + item.RelativePath);
					string pathRight = Path.GetFullPath(m_comparison.RightBasePath + item.RelativePath);
					string source = leftToRight ? pathLeft : pathRight;
					string target = leftToRight ? pathRight : pathLeft;

					if (File.Exists(source) && File.Exists(target))
					{
						overwriteList += target + "\r\n";
						++numOverwritten;
					}
				}
				catch { }
			}

			if (!string.IsNullOrWhiteSpace(overwriteList))
			{
				string text;
				if (numOverwritten > 50)
					text = $"The operation will overwrite {numOverwritten} files.\r\nAre you sure you want to continue?";
				else
					text = "The operation will overwrite the following file(s):\r\n" + overwriteList + "\r\nAre you sure you want to continue?";

				var popUp = new CustomizablePopupDialog(text, CustomDialogIcon.Warning, wordWrap: false);
				popUp.AddOption("_Yes", CustomDialogResult.Yes, isDefault: false);
				popUp.AddOption("_No", CustomDialogResult.No, isDefault: true);
				popUp.SetCheckbox("Do not show this dialog again");
				popUp.ShowDialog();

				// close was pressed
				if (popUp.CustomResult == CustomDialogResult.Cancel)
					return false;

				// The "do not show again" choice is saved whether Yes or No was picked, but not
				// when the dialog was closed.
				bool dontShowNextTime = popUp.DialogCheckbox.IsChecked ?? false;
				if (dontShowNextTime) {
					app.Settings.FolderDiffShowOverwritePrompt = false;
					app.Settings.Save();
				}

				return popUp.CustomResult == CustomDialogResult.Yes;
			}
			return true;
		}

		/// <summary>
		/// Only a real change propagates, starting from the item's parent, so the folders above it
		/// update their own Difference.
		/// </summary>
		private static void ChangeItemDifferenceType(FolderCompareItem item, FolderItemDifference newType)
		{
			if (item.Difference != newType)
			{
				item.Difference = newType;
				FolderCompare<FolderCompareItem>.PropagateDiffChange(item.Parent, forceRefresh: true);
			}
		}

		/// <summary>
		/// Deletes the selected files on the chosen sides, selected folders expanded into their
		/// passing files, after ShowDeleteConfirmationPopup when asked. A pair gone from both sides
		/// leaves the list; one still present on the other side becomes one-sided.
		/// </summary>
		public void DeleteSelectedFiles(bool leftCompare = true, bool rightCompare = true, bool useConfirmationPopup = true, bool moveToRecycleBin = true)
		{
			if (m_comparison == null)
				return;

			var uniqueItems = new HashSet<FolderCompareItem>();
			foreach (var obj in PathsListView.SelectedItems)
			{
				if (obj is FolderCompareItem fci && !IsFilteredAway(fci))
				{
					if (fci.IsDirectory)
						AddToListRecursively(uniqueItems, fci, false, false);
					else
						uniqueItems.Add(fci);
				}
			}

			var paths = new List<string>();
			foreach (var item in uniqueItems)
			{
				if (leftCompare && item.Difference != FolderItemDifference.OnlyInRight)
					paths.Add(Path.GetFullPath(m_comparison.LeftBasePath + item.RelativePath));
				if (rightCompare && item.Difference != FolderItemDifference.OnlyInLeft)
					paths.Add(Path.GetFullPath(m_comparison.RightBasePath + item.RelativePath));
			}
			if (paths.Count == 0)
				return;

			if (useConfirmationPopup && !ShowDeleteConfirmationPopup(paths.ToArray()))
				return;

			string errors = null;
			foreach (var item in uniqueItems)
			{
				bool leftGone = item.Difference == FolderItemDifference.OnlyInRight;
				bool rightGone = item.Difference == FolderItemDifference.OnlyInLeft;
				try
				{
					if (leftCompare && !leftGone)
					{
						DeleteFile(Path.GetFullPath(m_comparison.LeftBasePath + item.RelativePath), moveToRecycleBin);
						leftGone = true;
					}
					if (rightCompare && !rightGone)
					{
						DeleteFile(Path.GetFullPath(m_comparison.RightBasePath + item.RelativePath), moveToRecycleBin);
						rightGone = true;
					}
				}
				catch (Exception e)
				{
					errors += e.Message + '\n';
				}

				if (leftGone && rightGone)
					RemoveItem(item);
				else if (leftGone)
					ChangeItemDifferenceType(item, FolderItemDifference.OnlyInRight);
				else if (rightGone)
					ChangeItemDifferenceType(item, FolderItemDifference.OnlyInLeft);
			}

			RefreshList();

			if (errors != null)
			{
				var popUp = new CustomizablePopupDialog("Errors deleting file(s):\r\n" + errors, CustomDialogIcon.Error, true);
				popUp.AddOption("_Ok", CustomDialogResult.Yes, isDefault: true);
				popUp.ShowDialog();
			}
		}

		private static void DeleteFile(string path, bool moveToRecycleBin)
		{
			if (moveToRecycleBin)
				Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
			else
				File.Delete(path);
		}

		/// <summary>
		/// Removes the item from its parent's dictionary (or the roots) by the key that holds it. A
		/// parent left empty is removed the same way, recursively, and the changed folders are
		/// updated before the item leaves the flat list.
		/// </summary>
		private void RemoveItem(FolderCompareItem item)
		{
			// Remove the item
			var parent = item.Parent;
			if (parent != null)
			{
				var kvp = parent.Children.First(kvp => kvp.Value == item);
				parent.Children.Remove(kvp.Key);

				if (parent.Children.Count == 0)
					RemoveItem(parent);

				FolderCompare<FolderCompareItem>.PropagateDiffChange(item.Parent, forceRefresh: true);
			}
			else
				m_comparison.m_roots.Remove(item.RelativePath);

			m_flatList.Remove(item);
		}

		/// <summary>
		/// Returns true if files can be deleted, otherwise false if the operation shall be aborted
		/// </summary>
		private static bool ShowDeleteConfirmationPopup(ReadOnlySpan<string> paths)
		{
			// If setting is disabled, no need to bother user with the confirmation popup
			var app = Application.Current as App;
			if (!app.Settings.FolderDiffShowDeletePrompt)
				return true;

			// Check if the delete needs to be confirmed by user
			int numDeleted = 0;
			string deleteList = "";
			foreach (string path in paths)
			{
				try
				{
					if (File.Exists(path))
					{
						deleteList += path + "\r\n";
						++numDeleted;
					}
				}
				catch { }
			}

			if (!string.IsNullOrWhiteSpace(deleteList))
			{
				string text;
				if (numDeleted > 50)
					text = $"Are you sure you want to move {numDeleted} files to the Recycle Bin?";
				else
					text = $"Are you sure you want to move the following file(s) to the Recycle Bin?\r\n\r\n" + deleteList;

				var popUp = new CustomizablePopupDialog(text, CustomDialogIcon.Warning, wordWrap: false);
				popUp.AddOption("_Yes", CustomDialogResult.Yes, isDefault: false);
				popUp.AddOption("_No", CustomDialogResult.No, isDefault: true);
				popUp.SetCheckbox("Do not show this dialog again");
				popUp.ShowDialog();

				// close was pressed
				if (popUp.CustomResult == CustomDialogResult.Cancel)
					return false;

				bool dontShowNextTime = popUp.DialogCheckbox.IsChecked ?? false;
				if (dontShowNextTime) {
					app.Settings.FolderDiffShowDeletePrompt = false;
					app.Settings.Save();
				}

				return popUp.CustomResult == CustomDialogResult.Yes;
			}

			return true;
		}

		private void FilterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Changing the filter mode recounts at once, without the typing delay.
			RefreshDefaultView(0);
		}

		internal bool DiffSelectedFiles()
		{
			// True as soon as any selected row is a FolderCompareItem, even a folder that
			// OpenDiffFolderCompareItem ignores.
			bool didOpenAnyFiles = false;
			foreach (var obj in PathsListView.SelectedItems)
			{
				if (obj is FolderCompareItem fci) {
					OpenDiffFolderCompareItem(fci);
					didOpenAnyFiles = true;
				}
			}
			return didOpenAnyFiles;
		}

		public enum FileSelection
		{
			Left,
			Right,
			Both,
		}

		/// <summary>
		/// Yes adds a side's path even where that file is missing, No leaves it out, and
		/// YesAsEmptyString adds "" so left and right entries stay paired.
		/// </summary>
		public enum IncludeMissingFilePath
		{
			Yes,
			No,
			YesAsEmptyString,
		}

		public IList<string> GetSelectedFilesPaths(FileSelection fileSelection, IncludeMissingFilePath includeMissing)
		{
			// For Both with YesAsEmptyString, a OnlyInRight item adds "" and then its right
			// path.
			bool left = fileSelection == FileSelection.Left || fileSelection == FileSelection.Both;
			bool right = fileSelection == FileSelection.Right || fileSelection == FileSelection.Both;

			List<string> paths = new List<string>();
			foreach (var obj in PathsListView.SelectedItems)
			{
				if (!(obj is FolderCompareItem fci))
					continue;

				if (left)
				{
					if (includeMissing == IncludeMissingFilePath.Yes || fci.Difference != FolderItemDifference.OnlyInRight)
					{
						try
						{
							// A path that GetFullPath rejects is left out without notice.
							string p = fci.Context.LeftBasePath + fci.RelativePath;
							paths.Add(Path.GetFullPath(p));
						}
						catch { }
					}
					else if (includeMissing == IncludeMissingFilePath.YesAsEmptyString)
					{
						paths.Add("");
					}
				}

				if (right)
				{
					if (includeMissing == IncludeMissingFilePath.Yes || fci.Difference != FolderItemDifference.OnlyInLeft)
					{
						try
						{
							string p = fci.Context.RightBasePath + fci.RelativePath;
							paths.Add(Path.GetFullPath(p));
						}
						catch { }
					}
					else if (includeMissing == IncludeMissingFilePath.YesAsEmptyString)
					{
						paths.Add("");
					}
				}
			}
			return paths;
		}

		/// <summary>
		/// Each path is followed by CRLF. An empty list, or one made only of empty strings,
		/// produces whitespace, so nothing is copied.
		/// </summary>
		public static void CopyPathsToClipboard(IList<string> paths)
		{
			string pathsToCopy = "";
			foreach (string path in paths)
				pathsToCopy += path + "\r\n";

			if (!string.IsNullOrWhiteSpace(pathsToCopy))
			{
				try
				{
					Clipboard.SetText(pathsToCopy);
				}
				catch (Exception exception)
				{
					MiscUtils.ShowMessageBox("Copying text to clipboard failed with message:\n\n" + exception.Message, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Opens each path through the shell. When no program is associated, the Windows "open
		/// with" prompt is shown instead; every other failure is ignored, so one bad path does not
		/// stop the rest.
		/// </summary>
		public static void OpenFilesWithAssociatedApp(IList<string> paths)
		{
			foreach (string path in paths)
			{
				try
				{
					Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
				}
				catch (System.ComponentModel.Win32Exception ex)
				{
					if (ex.ErrorCode == -2147467259)	// If "no program is associated..."
					{
						// Use the windows shorthand for a prompt to get users to select a program to open the file with
						// Using runDLL32.exe...
						//   https://support.microsoft.com/kb/837506
						//   https://superuser.com/questions/529676/how-to-trigger-open-with-dialog-box-using-rundll32-exe-in-windows-7
						try
						{
							Process.Start(new ProcessStartInfo(@"C:\WINDOWS\system32\rundll32.exe")
							{
								Arguments = $@" C:\WINDOWS\system32\shell32.dll, OpenAs_RunDLL {path}",
							});
						}
						catch { }
					}
				}
				catch { }
			}
		}
	}
}
