/*
 * Compares two folder trees and classifies every file pair. GatherAllFiles lists the files of both
 * base folders on several threads, and CreateDirItems builds folder items under m_roots that are
 * keyed by a hash of the path prefix. Run starts worker threads that drain the shared
 * m_filesToProcess queue, so the queue, m_roots and CompareTimings must be set up before Run is
 * called. Each worker checks the cache, then compares the pair as binary or line by line as text,
 * and calls PropagateDiffChange so parent folders settle once all their children are done.
 * MakeFlatList then turns the tree into a list for display.
 */
#define DEVMODE

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using Lidgren.Core;

namespace DiffCore
{
	public sealed class FolderCompare<TItem>
		where TItem : class, IFolderCompareItem<TItem>, new()
	{
		private readonly int m_concCount;
		private Thread[] m_threads;
		private readonly DiffRules m_rules;
		private readonly List<GitIgnoreFile> m_leftIgnores;
		private readonly List<GitIgnoreFile> m_rightIgnores;

		private Dictionary<ulong, FCachedDiff>? m_cache;

		public bool CancelRequested;

		public string LeftBasePath { get; private set; }
		public string RightBasePath { get; private set; }
		public bool ShowDirs { get; set; }

		private static ExtendedFileInfo s_exfDummy;

		/// <summary>
		/// Lists both folders and builds the item tree, pairing files by relative path without
		/// regard to case. A file matched by an exclusion wildcard or an ignore file is Excluded, a
		/// file on one side only is OnlyInLeft or OnlyInRight, and every other pair is enqueued for
		/// Run. Base paths end with a separator, so relative paths start without one.
		/// </summary>
		public FolderCompare(DiffRules rules, string leftBasePath, string rightBasePath, List<CachedExclusionWildcard> excluded,
			List<GitIgnoreFile> leftIgnores, List<GitIgnoreFile> rightIgnores, Dictionary<ulong, FCachedDiff>? cache)
		{
			m_rules = rules;
			m_leftIgnores = leftIgnores;
			m_rightIgnores = rightIgnores;
			m_cache = cache;
			m_concCount = Math.Max(1, Environment.ProcessorCount - 1);
			LeftBasePath = Path.GetFullPath(leftBasePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			RightBasePath = Path.GetFullPath(rightBasePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			CompareTimings = new FastList<CompareTiming>(64);
			m_roots = new Dictionary<string, TItem>(StringComparer.OrdinalIgnoreCase);
			m_filesToProcess = new Queue<TItem>();

			var files = GatherAllFiles();
			var pairs = new Dictionary<string, (int Left, int Right)>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < files.Count; i++)
			{
				if (!pairs.TryGetValue(files[i].RelativePath, out var pair))
					pair = (-1, -1);
				if (files[i].IsLeft)
					pair.Left = i;
				else
					pair.Right = i;
				pairs[files[i].RelativePath] = pair;
			}

			// In path order, so the item dictionaries list their entries sorted.
			var dirsByHash = new Dictionary<ulong, TItem>();
			foreach (var (relativePath, pair) in pairs.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
			{
				bool hasLeft = pair.Left != -1;
				bool hasRight = pair.Right != -1;
				ref var left = ref (hasLeft ? ref files[pair.Left] : ref s_exfDummy);
				ref var right = ref (hasRight ? ref files[pair.Right] : ref s_exfDummy);

				TItem? parent = null;
				int lastSlash = relativePath.LastIndexOf('\\');
				if (lastSlash > 0)
				{
					var dirPath = relativePath.AsSpan(0, lastSlash);
					CreateDirItems(dirsByHash, dirPath);
					parent = dirsByHash[HashUtil.FNV1aLower(dirPath)];
				}

				bool isExcluded = left.IsIgnored || right.IsIgnored || IsExcluded(excluded, relativePath);
				var difference = isExcluded ? FolderItemDifference.Excluded :
					!hasRight ? FolderItemDifference.OnlyInLeft :
					!hasLeft ? FolderItemDifference.OnlyInRight :
					FolderItemDifference.Enqueued;

				string name = relativePath.Substring(lastSlash + 1);
				TItem item = new TItem();
				item.Init(this, relativePath.Count(c => c == '\\'), name, relativePath, isExcluded, false,
					KnownExtensions.Classify(name, out _) == ExtensionClassification.Binary, difference, parent,
					left.LastWriteTimeUtc, right.LastWriteTimeUtc, hasLeft ? left.FileSize : -1L, hasRight ? right.FileSize : -1L);
				(parent != null ? parent.Children : m_roots)[name] = item;

				if (hasLeft)
					IncreaseLeftFolderSize(parent, left.FileSize);
				if (hasRight)
					IncreaseRightFolderSize(parent, right.FileSize);

				if (difference == FolderItemDifference.Enqueued)
					m_filesToProcess.Enqueue(item);
				else
					m_preProcessedCount++;
			}
		}

		/// <summary>
		/// Relative wildcards are matched against the relative path, absolute ones against the
		/// file's full path on either side.
		/// </summary>
		private bool IsExcluded(List<CachedExclusionWildcard> excluded, string relativePath)
		{
			foreach (var wildcard in excluded)
			{
				if (wildcard.IsAbsolute
					? wildcard.Matcher.IsMatch(LeftBasePath + relativePath) || wildcard.Matcher.IsMatch(RightBasePath + relativePath)
					: wildcard.Matcher.IsMatch(relativePath))
					return true;
			}
			return false;
		}

		private void CreateDirItems(Dictionary<ulong, TItem> dirsByHash, ReadOnlySpan<char> dirPath)
		{
			// create entry for every dir supporting this folder
			Dictionary<string, TItem> curr = m_roots!;
			// Counts the path segments consumed so far, so a top-level folder gets depth 0.
			int relDepth = 0;
			TItem? parent = null;

			// Offset of the current segment inside dirPath, so totalSlice always covers every
			// segment up to and including the current one. For "a\b" the first slice "a" gives
			// "a", startPos becomes 2, and the slice "b" gives "a\b".
			int startPos = 0;
			var toker = new Tokenizer<char>(dirPath);
			while (toker.GetNext('\\', out ReadOnlySpan<char> slice))
			{
				var totalSlice = dirPath.Slice(0, startPos + slice.Length);
				// The prefix hash ignores case, so "A\b" and "a\B" resolve to the same folder
				// item. An existing item is descended into rather than created again.
				var hash = HashUtil.FNV1aLower(totalSlice);
				if (dirsByHash.TryGetValue(hash, out var existing))
				{
					curr = existing.Children!;
					parent = existing;
				}
				else
				{
					var relPart = slice.ToString();
					TItem item = new TItem();
					// New folder items start in the Enqueued state, with minimum dates and sizes
					// of -1, because no file data is known for a folder here.
					item.Init(
						this,
						relDepth,
						relPart,
						totalSlice.ToString(),
						isExcluded: false,
						isDirectory: true,
						isBinary: false,
						FolderItemDifference.Enqueued,
						parent,
						DateTime.MinValue,
						DateTime.MinValue,
						-1L,
						-1L);
					// The item is stored under its parent's Children, or under m_roots at depth 0.
					// It is also registered by hash so that later paths sharing this prefix reuse
					// it.
					curr[relPart] = item;

					curr = item.Children!;
					dirsByHash[hash] = item;
					parent = item;
				}

				startPos += slice.Length + 1;	// +1 for slash
				relDepth++;
			}
		}
		
		private Dictionary<string, int> ExtensionCount = new Dictionary<string, int>();
		public Dictionary<string, TItem> m_roots = null!;
		private struct CompareTiming
		{
			public long Duration;
			public bool BinaryDiff;
			public string FileName;
		}
		private long CompareStarted;
		private FastList<CompareTiming> CompareTimings;

		public static ReadOnlySpan<char> LastPathItem(ReadOnlySpan<char> str)
		{
			// Scans backwards for a forward slash only. With no slash the whole span is returned,
			// and a trailing slash gives an empty span; for example "a/b" gives "b" and "a/b/"
			// gives "".
			int i = str.Length - 1;
			for (; i >= 0 && str[i] != '/'; i--) ;
			return str.Slice(i + 1);
		}

		public static ReadOnlySpan<char> LastPathItemNoEndingSlash(ReadOnlySpan<char> str)
		{
			// Strips one trailing separator from the last item, so "x/y\" gives "y".
			var retval = FolderCompare<TItem>.LastPathItem(str);
			if (retval.EndsWith(@"\") || retval.EndsWith(@"/"))
				retval = retval.Slice(0, retval.Length - 1);

			return retval;
		}

		private void IncreaseLeftFolderSize(TItem? parent, long length)
		{
			// Adds the file length to this folder and then to every ancestor, and stops at the
			// root whose Parent is null.
			if (parent == null)
				return;
			parent.LeftSize += length;
			IncreaseLeftFolderSize(parent.Parent, length);
		}

		private void IncreaseRightFolderSize(TItem? parent, long length)
		{
			if (parent == null)
				return;
			parent.RightSize += length;
			IncreaseRightFolderSize(parent.Parent, length);
		}

		public List<TItem> MakeFlatList(bool includeDirs, bool dirsOnTop)
		{
			List<TItem> retval = new List<TItem>();
			// With folders included, the order is depth-first with each folder before its
			// contents. Without folders, only files are collected and then sorted by relative path
			// using culture-sensitive string.Compare.
			if (includeDirs)
				AddFlat(retval, m_roots!.Values, dirsOnTop);
			else
			{
				AddFiles(retval, m_roots!.Values);
				retval.Sort(delegate(TItem a, TItem b) { return string.Compare(a.RelativePath, b.RelativePath); });
			}
			return retval;
		}

		private void AddFiles(List<TItem> retval, IEnumerable<TItem> values)
		{
			foreach (var elem in values)
			{
				// Folders are never added themselves, but their children are searched recursively.
				if (elem.IsDirectory == false)
					retval.Add(elem);
				else if (elem.Children is { Count: > 0 })
					AddFiles(retval, elem.Children.Values);
			}
		}

		private void AddFlat(List<TItem> retval, IEnumerable<TItem> values, bool dirsOnTop)
		{
			if (dirsOnTop)
			{
				// Every call receives the siblings of one folder, or the roots, so the Parent
				// check puts folders ahead of files within each level; ties fall back to relative
				// path order.
				var tmp = new List<TItem>(values);
				tmp.Sort(
					delegate(TItem a, TItem b)
					{
						if (a.Parent == b.Parent)
						{
							if (a.IsDirectory && !b.IsDirectory)
								return -1;
							if (b.IsDirectory && !a.IsDirectory)
								return 1;
						}
						return string.Compare(a.RelativePath, b.RelativePath);
					}
				);
				values = tmp;
			}

			foreach (var elem in values)
			{
				// Refreshes the folder's rolled-up state before it is listed. This has an effect
				// only while the folder is still Enqueued or Processing.
				if (elem.IsDirectory)
					PropagateDiffChange(elem, false);

				retval.Add(elem);
				// Children follow directly after their folder, which keeps each subtree contiguous
				// in the list.
				if (elem.Children is { Count: > 0 })
					AddFlat(retval, elem.Children.Values, dirsOnTop);
			}
		}

		private Queue<TItem> m_filesToProcess = null!;
		private int m_preProcessedCount;
		private int m_totalProcessCount;
		private int m_threadsRunning;

		public void Run(bool waitForCompletion, Action<int, float> progress)
		{
			CompareStarted = Stopwatch.GetTimestamp();
			CompareTimings.Clear();
			ExtensionCount.Clear();
			
			// The queue size is captured once as the denominator for progress percentages.
			m_totalProcessCount = m_filesToProcess.Count;
			m_threads = new Thread[m_concCount];
			for (int i = 0; i < m_concCount; i++)
			{
				Thread thread = new Thread(Worker);
				thread.IsBackground = true;
				m_threads[i] = thread;
				thread.Start(progress);
				Interlocked.Increment(ref m_threadsRunning);
			}

			// When the caller does not wait, a background thread still waits for the workers so
			// that statistics get printed and CancelRequested is reset.
			if (waitForCompletion == false)
			{
				Thread waitT = new Thread(WaitForCompletion);
				waitT.IsBackground = true;
				waitT.Start();	// wait until all threads are done (in a separate thread)
				return;
			}

			WaitForCompletion();
		}

		private void WaitForCompletion()
		{
			// Polls every millisecond until every worker has decremented m_threadsRunning; a
			// cancel is left for the workers to see, which then empty the queue and exit.
			do
			{
				Thread.Sleep(1);
			} while (Volatile.Read(ref m_threadsRunning) != 0);
			PrintDebugStatistics();
			CancelRequested = false;
		}

		private void PerformProgressUpdate(Action<int, float>? progress)
		{
			// Locks on the queue so Count is read consistently with workers dequeuing. For
			// example, with 100 total and 40 remaining, 60 are done, perc is 0.6 and the reported
			// count is m_preProcessedCount + 60.
			lock (m_filesToProcess)
			{
				var remaining = m_filesToProcess.Count;
				var currCount = m_totalProcessCount - remaining;
				var perc = m_totalProcessCount == 0 ? 0f : (float)currCount / m_totalProcessCount;
				progress!(m_preProcessedCount + currCount, perc);
			}
		}

		private void Worker(object? progressAction)
		{
			var progress = progressAction as Action<int, float>;
			// Each worker owns two 1 MiB buffers, which are reused for every binary comparison it
			// performs.
			byte[] bufA = new byte[1024 * 1024];
			byte[] bufB = new byte[1024 * 1024];
			int i = 0;
			
			for(;;)
			{
				TItem item;
				lock (m_filesToProcess)
				{
					// A cancel empties the queue, so the other workers exit on their next pass
					// through the empty-queue branch.
					if (CancelRequested)
					{
						m_filesToProcess.Clear();
						CancelRequested = false;
						Interlocked.Decrement(ref m_threadsRunning);
						return;
					}
					// The last visit to an empty queue sends one final progress update before the
					// thread exits.
					if (m_filesToProcess.Count <= 0)
					{
						PerformProgressUpdate(progress);
						Interlocked.Decrement(ref m_threadsRunning);
						return;
					}

					item = m_filesToProcess.Dequeue();
				}
				if (item.Difference != FolderItemDifference.Enqueued)
					continue; // Skip this one, maybe it was already solved due to caching

				// Counts the items this worker handles; progress is reported on every third one to
				// limit callback traffic.
				i++;
				var started = Stopwatch.GetTimestamp();
				item.Difference = FolderItemDifference.Processing;
				// Full paths are built by plain concatenation with no separator added, so the
				// relative paths must begin where the base paths end.
				string leftFull = Path.GetFullPath(LeftBasePath + item.RelativePath);
				string rightFull = Path.GetFullPath(RightBasePath + item.RelativePath);
				var hashPathLeft = HashUtil.HashLower64(leftFull.AsSpan());
				var hashPathRight = HashUtil.HashLower64(rightFull.AsSpan());

				// When both sides resolve to the same file, the pair is marked Identical without
				// reading anything.
				if (leftFull.Equals(rightFull, StringComparison.OrdinalIgnoreCase))
				{
					// Oops, the user selected the same path.
					// Perhaps he have really similar paths (with extensions etc) and should be warned
					item.Difference = FolderItemDifference.Identical;
					PropagateDiffChange(item.Parent, false);
					if (i % 3 == 0)
						PerformProgressUpdate(progress);
					continue;
				}

				if (progressAction != null)
				{
					if (i % 3 == 0)
						PerformProgressUpdate(progress);
				}

				long leftSize = item.LeftSize;
				long rightSize = item.RightSize;
				var diff = FolderItemDifference.Identical;

				if (m_cache != null)	// Check the cache, to see if this diff is already solved
				{
					// The cache key combines the hashes of both full paths. A hit is used only if
					// the folded XOR of both modification dates also matches, so touching either
					// file forces a new comparison.
					var combiCacheHashA = hashPathLeft | hashPathRight;
					bool solvedByCache = false;
					lock (m_cache)
					{
						if (m_cache.TryGetValue(combiCacheHashA, out var info))
						{
							var combiHash64 = item.LeftModificationDate.ToBinary() ^ item.RightModificationDate.ToBinary();
							var combiHashFolded = HashUtil.XorFold64To32((ulong)combiHash64);

							if (info.LastWritesHash == combiHashFolded)
							{
								item.Difference = info.Difference;
								PropagateDiffChange(item.Parent, false);
								if (i % 3 == 0)
									PerformProgressUpdate(progress);
								solvedByCache = true;
							}
						}
					}
					if (solvedByCache)
						continue;
				}

				FolderDiffMethod method = m_rules.FolderDiffMethod;
				// The binary route is taken when the rules require it or when either file is
				// detected as binary.
				if (method == FolderDiffMethod.AsBinary || 
					BinaryDetection.IsBinary(leftFull, true) ||
					BinaryDetection.IsBinary(rightFull, true))
				{
					try
					{
						// Files of different sizes cannot be equal, so they are marked
						// BinaryDifferent without reading; only this case sets AutomaticLastDiff.
						if (leftSize != rightSize)
						{
							item.Difference = FolderItemDifference.BinaryDifferent;
							item.AutomaticLastDiff = true;
						}
						else
						{
							var sameContent = BinaryCompare.ExistingFilesEqual(leftFull, rightFull, bufA, bufB);
							item.Difference = sameContent ? FolderItemDifference.Identical : FolderItemDifference.BinaryDifferent;
						}

						if (m_cache != null)
						{
							var combiCacheHashA = hashPathLeft | hashPathRight;
							var combiHash64 = item.LeftModificationDate.ToBinary() ^ item.RightModificationDate.ToBinary();
							var combiHashFolded = HashUtil.XorFold64To32((ulong)combiHash64);
							lock (m_cache)
							{
								m_cache[combiCacheHashA] = new FCachedDiff
								{
									Difference = item.Difference,
									LastWritesHash = combiHashFolded
								};
							}
						}

						if (i % 3 == 0)
							PerformProgressUpdate(progress);
						continue;
					}
					catch (Exception e)
					{
						item.Difference = FolderItemDifference.Exception;
						item.Comment = e.ToString();
						continue;
					}
					finally
					{
						// The finally block also runs on continue, so timing is recorded and the
						// parent is re-evaluated for every outcome, including exceptions.
						PerformDebugStatistics(leftFull, true, started);
						PropagateDiffChange(item.Parent, false);
					}
				}

				try
				{
					// For text, lines are read in pairs from both files, which may stay open for
					// writing by others because of FileShare.ReadWrite.
					var hasher = Hasher.Create();
					using var fsLeft = new FileStream(leftFull, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					var srLeft = new StreamReader(fsLeft);
					using var fsRight = new FileStream(rightFull, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					var srRight = new StreamReader(fsRight);
					for (;;)
					{
						string? strLeft = srLeft.ReadLine();
						string? strRight = srRight.ReadLine();
						// If one file runs out of lines before the other, the pair is Different.
						// If both end together, the state found so far is kept.
						if (strLeft == null)
						{
							if (strRight != null)
								diff = FolderItemDifference.Different;
							break;
						}

						if (strRight == null)
						{
							diff = FolderItemDifference.Different;
							break;
						}

						ReadOnlySpan<char> spanLeft = strLeft.AsSpan();
						ReadOnlySpan<char> spanRight = strRight.AsSpan();

						// The exact-match hash is tried only while no whitespace difference has
						// been seen and the lengths match. After a whitespace difference, every
						// later line goes through the whitespace-insensitive hash.
						if (diff == FolderItemDifference.Identical && strLeft.Length == strRight.Length)
						{
							// Quick path: Test if the strings are completely identical. Holds only as long as no
							// whitespace difference has been seen yet, as they have the same length.
							const ulong seed = 14313749767032793493u;
							hasher.Reset(seed);
							hasher.Add(spanLeft);
							var hashLeft = hasher.Finalize32();

							hasher.Reset(seed);
							hasher.Add(spanRight);
							var hashRight = hasher.Finalize32();

							if (hashLeft == hashRight)
								continue; // Both are completely identical. No need to hash without whitespace
						}

						// Reaching this point means the lines are not exactly equal, or a
						// whitespace difference has already been seen. Equal hashes after ignoring
						// whitespace downgrade the pair to WhitespaceDifferent, and unequal hashes
						// end the loop as Different.
						var hashIgnoreWhitespaceLeft = HashHelper.HashIgnoreWhitespace(spanLeft, true, m_rules.Delimiters, false, out _);
						var hashIgnoreWhitespaceRight = HashHelper.HashIgnoreWhitespace(spanRight, true, m_rules.Delimiters, false, out _);
						if (hashIgnoreWhitespaceLeft != hashIgnoreWhitespaceRight)
						{
							diff = FolderItemDifference.Different;
							break;
						}

						diff = FolderItemDifference.WhitespaceDifferent;
					}
				}
				catch (Exception e)
				{
					// A read failure records the exception text in Comment and still updates the
					// parent. No cache entry is written on this path.
					item.Difference = FolderItemDifference.Exception;
					item.Comment = e.ToString();
					PropagateDiffChange(item.Parent, false);
					continue;
				}
				finally
				{
					PerformDebugStatistics(leftFull, false, started);
				}

				item.Difference = diff;
				// Identical lines in files of different sizes mean the files differ only outside
				// line contents. For example, three lines ending in CRLF against the same lines
				// ending in LF differ by 3 bytes, because ReadLine strips both kinds of line
				// ending.
				if (item.Difference == FolderItemDifference.Identical && leftSize != rightSize)
					item.Difference = FolderItemDifference.WhitespaceDifferent;
				PropagateDiffChange(item.Parent, false);

				if (m_cache != null)
				{
					var combiCacheHashA = hashPathLeft | hashPathRight;
					var combiHash64 = item.LeftModificationDate.ToBinary() ^ item.RightModificationDate.ToBinary();
					var combiHashFolded = HashUtil.XorFold64To32((ulong)combiHash64);
					lock (m_cache)
					{
						m_cache[combiCacheHashA] = new FCachedDiff
						{
							Difference = item.Difference,
							LastWritesHash = combiHashFolded
						};
					}
				}

				if (i % 3 == 0)
					PerformProgressUpdate(progress);
			}
		}

		private void PerformDebugStatistics(string filename, bool isBinary, long start)
		{
			// Durations are kept in raw Stopwatch ticks and converted only when printed.
			// Extensions are counted in lower case, so ".CS" and ".cs" share a single counter.
			var diff = Stopwatch.GetTimestamp() - start;
			lock (CompareTimings)
				CompareTimings.Add(new CompareTiming { Duration = diff, BinaryDiff = isBinary, FileName = filename });

			string ext = Path.GetExtension(filename).ToLower();
			lock (ExtensionCount)
			{
				if (ExtensionCount.TryGetValue(ext, out int value))
					value++;
				else
					value = 1;
				ExtensionCount[ext] = value;
			}
		}

		private void PrintDebugStatistics()
		{
			var now = Stopwatch.GetTimestamp();
			DevLog.WriteLine("---------------------------------------------------");
			DevLog.WriteLine("Folder compare took " + TimeService.CompactDuration(TimeService.TicksToSeconds(now - CompareStarted)));
			DevLog.WriteLine("");

			var arr = CompareTimings.ToArray();
			// Sorts in descending order of duration, so the 25 slowest comparisons are printed
			// first.
			Array.Sort(arr, delegate(CompareTiming x, CompareTiming y)
			{
				if (x.Duration < y.Duration)
					return 1;
				if (x.Duration > y.Duration)
					return -1;
				return 0;
			});
			
			DevLog.WriteLine("Slowest files:");
			for(int i=0;i< Math.Min(25, arr.Length);i++)
			{
				ref var time = ref arr[i];
				var val = (int) TimeService.TicksToMilliSeconds(time.Duration);
				DevLog.WriteLine($"{val,10} ms {time.FileName} {(time.BinaryDiff ? " (binary)" : " (text)")}");
			}

			DevLog.WriteLine("");
			DevLog.WriteLine("Extensions for diffed files:");
			foreach(var pair in ExtensionCount)
				DevLog.WriteLine($"{pair.Value,10}    {pair.Key}");
		}

		public static void PropagateDiffChange(TItem? folder, bool forceRefresh = false)
		{
			if (folder == null)
				return;
			// A folder that has already settled is left alone unless forceRefresh is set, which
			// also stops repeated propagation up the tree.
			if (!forceRefresh && folder.Difference != FolderItemDifference.Processing && folder.Difference != FolderItemDifference.Enqueued)
				return;
			// A folder with no children counts as Identical, and its parent is re-evaluated only
			// when the state actually changed.
			if (folder.Children == null || folder.Children.Count <= 0)
			{
				if (folder.Difference != FolderItemDifference.Identical)  
				{
					folder.Difference = FolderItemDifference.Identical;
					PropagateDiffChange(folder.Parent, forceRefresh);
				}
				return;
			}

			FolderItemDifferenceFlags mask = FolderItemDifferenceFlags.None;
			var vals = folder.Children.Values;
			FolderItemDifference diff = FolderItemDifference.Mixed;
			foreach (var child in vals)
			{
				diff = child.Difference;
				// If any child is still pending, the folder stays pending; the last child to
				// finish triggers the final rollup.
				if (diff == FolderItemDifference.Enqueued || diff == FolderItemDifference.Processing)
					return; // We're not set in stone yet
				// Sets one bit per distinct child state, so each state value must be below 32 to
				// fit in the uint mask.
				mask |= (FolderItemDifferenceFlags)(1 << (int)child.Difference);
			}

			var popCount = Popcnt.X64.PopCount((uint)mask);
			// For example, children Identical and Identical set one bit and the folder becomes
			// Identical, while Identical and Different set two bits and the folder becomes Mixed.
			// With one bit set, diff holds the last child's state, which equals every child's
			// state.
			if (popCount == 1) // If only one bit is set, all children have exactly this one value
			{
				folder.Difference = diff;
				PropagateDiffChange(folder.Parent, forceRefresh);
				return;
			}
			folder.Difference = FolderItemDifference.Mixed;
			PropagateDiffChange(folder.Parent, forceRefresh);
		}

		public FastList<ExtendedFileInfo> GatherAllFiles()
		{
			m_results = new FastList<ExtendedFileInfo>(1024);
			m_enqueuedDirectories = new FastList<DirectoryInfo>(256);

			// The caller thread works too, so with 8 processors jobsMax is 7 and 6 extra threads
			// are started.
			int jobsMax = Math.Max(1, Environment.ProcessorCount - 1);
			var dirInfo = new DirectoryInfo(this.LeftBasePath);
			if (dirInfo.Exists)
				m_enqueuedDirectories.Add(dirInfo);

			dirInfo = new DirectoryInfo(this.RightBasePath);
			if (dirInfo.Exists)
				m_enqueuedDirectories.Add(dirInfo);
			// These flags are shared with the Work threads and must be reset before any of them
			// starts.
			m_exitAllThreads = false;
			m_threadsSleeping = 0;

			int currThreadCount = jobsMax - 1;
			if (currThreadCount > 0)
			{
				var threads = new Thread[currThreadCount];
				for (int i = 0; i < threads.Length; i++)
				{
					Thread t = new Thread(Work);
					t.Start(null);
				}
			}
			// The caller thread works alongside the others and returns once it finds the queue
			// empty after already having been idle.
			Work(this);

			for (;;)
			{
				// The check is repeated after 25 ms, because a busy thread may enqueue new
				// subfolders and wake the idle threads.
				if (m_threadsSleeping > currThreadCount)
				{
					// wait to make sure it really has no work.
					Thread.Sleep(25);
					if (m_threadsSleeping > currThreadCount)
						break;
				}
				Thread.Sleep(5);
			}
			// Tells every Work loop to exit, then returns the collected files from both sides.
			m_exitAllThreads = true;
			return m_results;
		}
		private FastList<ExtendedFileInfo> m_results;
		private FastList<DirectoryInfo> m_enqueuedDirectories;
		private int m_threadsSleeping;
		private bool m_exitAllThreads;

		private void Work(object? isMainThread)
		{
			var enqueuedDirs = m_enqueuedDirectories;
			var results = m_results;
			FastList<DirectoryInfo> dirBuf = new FastList<DirectoryInfo>(128);
			FastList<ExtendedFileInfo> resultBuf = new FastList<ExtendedFileInfo>(512);

			// countedAsSleeping marks that this thread is currently counted as idle in
			// m_threadsSleeping, so each thread counts itself at most once.
			bool countedAsSleeping = false;
			while (m_exitAllThreads == false)
			{
				bool dequeueWorked;
				DirectoryInfo dinfo;
				lock (enqueuedDirs)
					dequeueWorked = enqueuedDirs.TryDequeue(out dinfo);

				if (dequeueWorked == false)
				{
					if (countedAsSleeping)
					{
						if (isMainThread != null)
							return;
						Thread.Sleep(5);
					}
					else
					{
						countedAsSleeping = true;
						Interlocked.Increment(ref m_threadsSleeping);
						Thread.Sleep(2);
					}
					continue;
				}
				else
				{
					// Finding work again removes this thread from the idle count before it
					// processes the folder.
					if (countedAsSleeping)
					{
						Interlocked.Decrement(ref m_threadsSleeping);
						countedAsSleeping = false;
					}
				}

				var isLeft = dinfo.FullName.StartsWith(this.LeftBasePath, StringComparison.OrdinalIgnoreCase);

				var dirs = dinfo.EnumerateDirectories();
				dirBuf.Clear();
				try
				{
					foreach (var item in dirs)
					{
						// ignore (symbolic) links pointing elsewhere
						if ((item.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
							dirBuf.Add(item);
					}
				}
				catch (UnauthorizedAccessException)
				{
					// A folder that cannot be read is skipped with its files and subfolders, as
					// in FolderUtils.GetFilesRecurse.
					continue;
				}

				// Subfolders are enqueued before files are listed, so other threads can start on
				// them while this one collects files.
				lock (enqueuedDirs)
					enqueuedDirs.AddRange(dirBuf.ReadOnlySpan);

				var files = dinfo.EnumerateFiles();
				resultBuf.Clear();
				foreach (var file in files)
				{
					ref ExtendedFileInfo ext = ref resultBuf.Add();
					CreateExtendedItem(file, ref ext);
				}
				// Files are gathered in a local buffer and appended under one lock per folder,
				// which keeps contention on the shared list low.
				lock (m_results)
					m_results.AddRange(resultBuf.ReadOnlySpan);
			}
		}

		private void CreateExtendedItem(FileInfo info, ref ExtendedFileInfo result)
		{
			// The side is chosen by a case-insensitive prefix match against the left base path;
			// every other file counts as right.
			result.IsLeft = info.FullName.StartsWith(this.LeftBasePath, StringComparison.OrdinalIgnoreCase);
			var ignores = result.IsLeft ? m_leftIgnores : m_rightIgnores;
			bool isIgnored = false;
			// The file is ignored if any ignore file of its own side matches the full path.
			// Ignored files are still returned, only flagged.
			foreach (var ignore in ignores)
			{
				if (ignore.IsMatch(info.FullName))
				{
					isIgnored = true;
					break;
				}
			}
			result.IsIgnored = isIgnored;
			result.FileSize = info.Length;
			result.LastWriteTimeUtc = info.LastWriteTimeUtc;
			result.IsDirectory = false;

			// The relative path is the full name with the side's base path removed, so the same
			// file on both sides gets the same key.
			result.RelativePath = info.FullName.Substring(result.IsLeft ? LeftBasePath.Length : RightBasePath.Length);
		}
	}

	public class CachedExclusionWildcard
	{
		public bool IsTemporary;
		public bool IsAbsolute;
		public WildcardMatcher Matcher;
	}

	public static class FolderUtils
	{
		/// <summary>
		/// Returns every file path below path, with each folder's files listed before its
		/// subfolders.
		/// </summary>
		public static List<string> GetAllFiles(string path)
		{
			List<string> retval = new List<string>();
			GetFilesRecurse(retval, path);
			return retval;
		}

		private static void GetFilesRecurse(List<string> retval, string path)
		{
			try
			{
				foreach (var elem in Directory.EnumerateFiles(path))
					retval.Add(elem);
			}
			catch
			{
				// If a folder's files cannot be listed, that folder and all its subfolders are
				// skipped.
				return; // Happen on symbolic links
			}

			try
			{
				// A failure while listing subfolders stops quietly, keeping the files already
				// gathered.
				foreach (var elem in Directory.EnumerateDirectories(path))
					GetFilesRecurse(retval, elem);
			}
			catch
			{
			}
		}
	}
}
