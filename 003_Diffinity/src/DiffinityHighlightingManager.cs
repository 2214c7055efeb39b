/*
 * Loads syntax-colouring definitions from the SyntaxHighlighting folder under the program path and
 * registers them with AvalonEdit by name and file extension. At startup, entries from a saved
 * cache can be registered as lazy definitions that read their file only on first use. A background
 * thread later parses every .xshd file eagerly and re-registers it. Each load compares the file's
 * extension list with the stored one, and on any change asks every open comparison to refresh its
 * highlighting on the UI thread. Two dictionaries, keyed by the file name relative to the folder,
 * hold the extensions and display name behind GetCacheValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DiffCore;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace Diffinity
{
    public sealed class DiffinityHighlightingManager : HighlightingManager
    {
        /// <summary>
        /// The first read creates the manager, which starts the background loader, and stores it in
        /// s_highlightingManager. Later reads return that same object. If s_highlightingManager
        /// holds some other HighlightingManager, it is replaced.
        /// </summary>
        public static DiffinityHighlightingManager Instance
        {
            get
            {
                var ret = s_highlightingManager as DiffinityHighlightingManager;
                if (ret == null)
                {
                    ret = new DiffinityHighlightingManager();
                    s_highlightingManager = ret;
                }
                return ret;
            }
        }

        public DiffinityHighlightingManager()
        {
            // The base path ends in a backslash. A file's relative name is formed by cutting
            // exactly this many characters off its full path.
            m_filesBasePath = MiscUtils.AppPath + "\\SyntaxHighlighting\\";

            // The constructor returns at once and all parsing happens on this thread. IsBackground
            // lets the process exit without waiting for the thread.
            var thread = new System.Threading.Thread(BackgroundLoadFiles);
            thread.IsBackground = true;
            thread.Start();
        }

        private void BackgroundLoadFiles()
        {
            // The loader polls every 20 ms until App.Settings exists, then every 10 ms until the
            // settings have finished loading. Only after that, and a further 200 ms and 2.5 s of
            // waiting, does it touch the disk.
            var app = System.Windows.Application.Current as App;
            while (app.Settings == null)
                System.Threading.Thread.Sleep(20);

            //Give the rest of Diffinity time to start up.
            System.Threading.Thread.Sleep(200);
            var settings = app.Settings;
            while (settings.LoadInProgress)
                System.Threading.Thread.Sleep(10);

            System.Threading.Thread.Sleep(2500);

            List<string> files = FolderUtils.GetAllFiles(m_filesBasePath);
            // Files in this list sort first, in list order, and all other files sort after them.
            // For example, HTML-Mode.xshd gets key 3 and Foo.xshd gets key 4 (the list count), so
            // the HTML file is loaded before Foo.
            var desiredSorting = new List<string>() { "XmlDoc.xshd", "CSharp-Mode.xshd", "JavaScript-Mode.xshd", "HTML-Mode.xshd" };
            files.Sort((a, b) =>
                {
                    int aSorting = desiredSorting.IndexOf(a.Substring(m_filesBasePath.Length));
                    if (aSorting == -1)
                        aSorting = desiredSorting.Count;
                    int bSorting = desiredSorting.IndexOf(b.Substring(m_filesBasePath.Length));
                    if (bSorting == -1)
                        bSorting = desiredSorting.Count;
                    return Comparer<int>.Default.Compare(aSorting, bSorting);
                });
            foreach(string filename in files)
            {
                // The test is case-sensitive, so a file ending in .XSHD is skipped.
                if (filename.EndsWith(".xshd"))
                {
                    string localFilename = filename.Substring(m_filesBasePath.Length);
                    try
                    {
                        using (FileStream s = File.OpenRead(filename))
                        {
                            using (XmlTextReader reader = new XmlTextReader(s))
                            {
                                // Setting XmlResolver to null stops the reader from fetching
                                // external DTDs or entities.
                                reader.XmlResolver = null;
                                IList<string> extensions;
                                string name;
                                // The eagerly parsed definition is registered under the file's own
                                // name and extensions. That replaces any lazy entry registered
                                // from the cache for the same name.
                                IHighlightingDefinition definition = HighlightingLoader.Load(reader, ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance, out name, out extensions);
                                RegisterHighlighting(name, extensions.ToArray(), definition);
                                // CheckForChanges must run before the dictionaries are updated.
                                // Otherwise it would compare the new list with itself and never
                                // report a change.
                                CheckForChanges(localFilename, extensions);
                                lock (m_fileToMappings)
                                {
                                    m_fileToMappings[localFilename] = extensions.ToList();
                                    m_fileToName[localFilename] = name;
                                }
                            }
                        }
                    }
                    catch(Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A file counts as changed when it has no stored mapping yet, or when its extension list
        /// differs from the stored one. A change causes one refresh of every comparison.
        /// </summary>
        private void CheckForChanges(string filename, IList<string> extensions)
        {
            bool changed = false;
            List<string> lazyHighlightMappings;
            bool found;
            lock (m_fileToMappings)
                found = m_fileToMappings.TryGetValue(filename, out lazyHighlightMappings);
            if (found)
            {
                if (lazyHighlightMappings.Count != extensions.Count)
                    changed = true;
                else
                {
                    // The comparison ignores case but not order. [".cs"] against [".CS"] is
                    // unchanged, while [".c",".h"] against [".h",".c"] is changed.
                    for (int x = 0; x < extensions.Count; x++)
                    {
                        if (!extensions[x].Equals(lazyHighlightMappings[x], StringComparison.OrdinalIgnoreCase))
                            changed = true;
                    }
                }
            }
            else
            {
                changed = true;
            }

            if (changed)
            {
                var app = System.Windows.Application.Current;
                // Dispatcher.Invoke blocks this worker thread until the UI thread has finished the
                // refresh. If there is no application, nothing is refreshed.
                app?.Dispatcher?.Invoke(() =>
                    {
                        try
                        {
                            var window = System.Windows.Application.Current.MainWindow as MainWindow;
                            if (window == null)
                                return;

                            foreach (var tabControlBase in window.GetAllTabControls())
                            {
                                ComparisonText comparisonText = (tabControlBase as DiffTabControl)?.Doc?.Left;
                                // Both sides of every DiffTabControl are refreshed. Other tab
                                // types produce null through the casts and are skipped.
                                comparisonText?.UpdateSyntaxHighlighting(null);
                                comparisonText = (tabControlBase as DiffTabControl)?.Doc?.Right;
                                comparisonText?.UpdateSyntaxHighlighting(null);
                            }
                        }
                        catch
                        {
                            ;
                        }
                });
            }
        }

        /// <summary>
        /// Each entry has the form "HighlightingCache: {name} {file} ext ext ". For example, a
        /// definition named C# loaded from CSharp-Mode.xshd with extension .cs becomes
        /// "HighlightingCache: C# CSharp-Mode.xshd .cs ".
        /// </summary>
        internal List<string> GetCacheValue()
        {
            var values = new List<string>(m_fileToMappings.Count);
            var sb = new StringBuilder(128);
            lock (m_fileToMappings)
            foreach (var kvp in m_fileToMappings)
            {
                var filename = kvp.Key;
                var name = m_fileToName[kvp.Key];
                sb.Clear();
                sb.Append($"HighlightingCache: {name} {filename} ");
                foreach (var extension in kvp.Value)
                {
                    sb.Append(extension);
                    sb.Append(' ');
                }
                values.Add(sb.ToString());
            }
            return values;
        }

        /// <summary>
        /// Parsing splits on single spaces after the optional prefix. In "C# CSharp-Mode.xshd .cs
        /// ", the name is "C#", the file is "CSharp-Mode.xshd" and the extensions are [".cs"]; the
        /// trailing empty token is dropped.
        /// </summary>
        internal void SetCacheValue(List<string> values)
        {
            if (values == null)
                return;
            foreach(var val in values)
            {
                var tryVal = val;
                if (tryVal.StartsWith("HighlightingCache: "))
                    tryVal = tryVal.Substring("HighlightingCache: ".Length);
                int start = tryVal.IndexOf(' ');
                if (start == -1)
                    continue;
                string name = tryVal.Substring(0, start);
                int nextStart = tryVal.IndexOf(' ', start + 1);
                if (nextStart == -1)
                    continue;
                string filename = tryVal.Substring(start + 1, nextStart - start - 1);

                start = nextStart + 1;
                List<string> extensions = new List<string>(5);
                while (true)
                {
                    int next = tryVal.IndexOf(' ', start);
                    if (next == -1)
                    {
                        // The final token is trimmed, so a trailing space or newline does not
                        // become an extension.
                        string last = tryVal.Substring(start).Trim();
                        if (string.IsNullOrWhiteSpace(last))
                            break;
                        extensions.Add(last);
                        break;
                    }
                    string extension = tryVal.Substring(start, next-start);
                    if (!string.IsNullOrWhiteSpace(extension))
                        extensions.Add(extension);
                    start = next+1;
                }
                // An entry is skipped if its name or file is blank, it has no extensions, or its
                // file no longer exists.
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                if (string.IsNullOrWhiteSpace(filename))
                    continue;
                if (extensions.Count < 1)
                    continue;
                if (!File.Exists(m_filesBasePath + "\\" + filename))
                    continue;

                // Only a lazy definition is registered here, so no file is read yet.
                RegisterHighlighting(name, extensions.ToArray(), filename);
            }//foreach
        }//SetCacheValue()

        /// <summary>
        /// This overload records the mappings without calling CheckForChanges, so restoring the
        /// cache never triggers a refresh. The later eager load then compares against these
        /// restored values.
        /// </summary>
        internal void RegisterHighlighting(string name, string[] extensions, string filename)
        {
            lock (m_fileToMappings)
            {
                m_fileToMappings[filename] = extensions.ToList();
                m_fileToName[filename] = name;
            }
            RegisterHighlighting(name, extensions, new LazyHighlightingDefinition(name, filename));
        }

        /// <summary>
        /// This is called by LazyHighlightingDefinition on first use. It parses the file, reports
        /// any change in extensions and stores the new mappings. File.OpenRead throws if the file
        /// is missing, and the exception passes to the caller.
        /// </summary>
        public IHighlightingDefinition LoadHighlighting(string resourceName)
        {
            using (FileStream s = File.OpenRead(m_filesBasePath + "\\" + resourceName))
            {
                using (XmlTextReader reader = new XmlTextReader(s))
                {
                    reader.XmlResolver = null;
                    string name;
                    IList<string> extensions;
                    var ret = HighlightingLoader.Load(reader, ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance, out name, out extensions);
                    CheckForChanges(resourceName, extensions);
                    lock (m_fileToMappings)
                    {
                        m_fileToMappings[resourceName] = extensions.ToList();
                        m_fileToName[resourceName] = name;
                    }
                    return ret;
                }
            }
        }

        string m_filesBasePath;
        /// <summary>
        /// Both dictionaries ignore case and are always written together under a lock on
        /// m_fileToMappings, since the background loader writes them while the UI thread reads.
        /// GetCacheValue relies on this when it looks up m_fileToName with every key from
        /// m_fileToMappings.
        /// </summary>
        Dictionary<string, List<string>> m_fileToMappings = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_fileToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }//class DiffinityHighlightingManager
}
