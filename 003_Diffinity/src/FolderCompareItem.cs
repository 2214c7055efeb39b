/*
 * Models one row of a folder comparison. It holds a file or folder's relative path, both sides'
 * sizes and dates, its difference state and its tree links, and derives the status text, icon, row
 * colour, padding and display strings that the view binds to. Setting Difference or IsExpanded
 * only records in UIInvalid which visuals are stale. UpdateUI later copies the recomputed values
 * into dependency properties, switching to the UI thread through the dispatcher when called from
 * another thread. Init must run before any member that reads m_context, such as Name, Padding or
 * DisplayPaths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using DiffCore;

namespace Diffinity
{
   [DebuggerDisplay("{Difference} {m_relativePath}")]
   public sealed class FolderCompareItem : DependencyObject, IFolderCompareItem<FolderCompareItem>
   {
      /// <summary>
      /// Shared comparison owner. It supplies both base paths and the ShowDirs mode that chooses
      /// between the tree and flat layouts.
      /// </summary>
      private FolderCompare<FolderCompareItem> m_context;
      private string m_name;

      private string m_relativePath;
      private bool m_isDirectory;
      private bool m_isBinary;
      private bool m_isExcluded;
      private FolderCompareItem m_parent;

      private string m_comment;
      private string m_shortComment;

      private int m_indent;
      public bool IsFilterVisible;
      public bool IsContentFilterMatch;

      public int Indent { 
         get{return m_indent;} 
         set{m_indent=value;}
      }

      public long LeftSize { get;set;}
      public long RightSize {get;set;}
      /// <summary>
      /// Set by FolderCompare when the difference was decided without reading the files.
      /// </summary>
      public bool AutomaticLastDiff { get;set;}
      /// <summary>
      /// Each base path is joined directly to the relative path with no separator inserted; the
      /// left path is on the first line and the right path on the second.
      /// </summary>
      public string DisplayPaths  { get{ return m_context.LeftBasePath + m_relativePath + "\n" + m_context.RightBasePath + m_relativePath;} }

      public DateTime LeftModificationDate {get;private set;}
      public DateTime RightModificationDate {get;private set;}

      /// <summary>
      /// DateTime.MinValue means no date and shows as an empty string; any other value is converted
      /// to local time before formatting. The same rule applies to the other three date strings.
      /// </summary>
      public string LeftDate
      {
         get
         {
            if(LeftModificationDate != DateTime.MinValue)
            {
               return LeftModificationDate.ToLocalTime().ToString("yyyy-MM-dd");
            }
            return "";
         }
      }

      public string RightDate
      {
         get
         {
            if(RightModificationDate != DateTime.MinValue)
            {
               return RightModificationDate.ToLocalTime().ToString("yyyy-MM-dd");
            }
            return "";
         }
      }
      /// <summary>
      /// Time part that pairs with LeftDate: a change at 14:05 local time shows 14:05 here and the
      /// day in LeftDate.
      /// </summary>
      public string LeftDateTime
      {
         get
         {
            if(LeftModificationDate != DateTime.MinValue)
            {
               return LeftModificationDate.ToLocalTime().ToString("HH:mm");
            }
            return "";
         }
      }

      public string RightDateTime
      {
         get
         {
            if(RightModificationDate != DateTime.MinValue)
            {
               return RightModificationDate.ToLocalTime().ToString("HH:mm");
            }
            return "";
         }
      }
      public bool IsBinary { get { return m_isBinary;} }
      public bool IsExcluded { get { return m_isExcluded;} }
      public int UnfilteredFilesInFolderCount {get;internal set;}
      /// <summary>
      /// A negative count shows as blank, in the same way that negative sizes do below.
      /// </summary>
      public string UnfilteredFilesInFolderCountStr {get{return UnfilteredFilesInFolderCount<0?"":UnfilteredFilesInFolderCount.ToString();}}

      /// <summary>
      /// Computed once in Init and cleared by OnCopied, the only two places where the dates are
      /// set.
      /// </summary>
      bool m_dateDiffers, m_dateTimeDiffers;

      /// <summary>
      /// Unchanged values are drawn half-transparent, so only the date, time or size columns that
      /// differ stand out.
      /// </summary>
      public SolidColorBrush DateChangedbrush{get{return m_dateDiffers?ColorManager.TextBrush:ColorManager.HalfTransparentTextBrush;}}
      public SolidColorBrush DateTimeChangedbrush{get{return m_dateTimeDiffers?ColorManager.TextBrush:ColorManager.HalfTransparentTextBrush;}}
      public SolidColorBrush SizeChangedBrush{get{return LeftSize!=RightSize?ColorManager.TextBrush:ColorManager.HalfTransparentTextBrush;}}
      /// <summary>
      /// A negative size shows blank; otherwise digits are grouped with the current culture's
      /// separator, so 1234567 becomes 1,234,567 in an English culture.
      /// </summary>
      public string LeftSizeReadable { get { return LeftSize<0?"":LeftSize.ToString("#,0"); } }
      public string RightSizeReadable {get { return RightSize<0?"":RightSize.ToString("#,0"); } }

      /// <summary>
      /// After a copy both sides carry the same date, so the date columns lose their highlight.
      /// Sizes are left as they are.
      /// </summary>
      public void OnCopied(bool leftToRight)
      {
         if(leftToRight)
         {
            this.RightModificationDate = LeftModificationDate;
         }
         else
         {
            this.LeftModificationDate = RightModificationDate;
         }

         m_dateDiffers = false;
         m_dateTimeDiffers = false;
      }

      /// <summary>
      /// Indexed by the numeric value of FolderItemDifference, so the entries must follow that
      /// enum's order; a value outside 0 to 10 throws in DifferencePretty.
      /// </summary>
      private static string[] s_prettyDifference = new string[]
      {
         "Enqueued", 
         "Processing", 
         "Left only", 
         "Right only", 
         "Identical", 
         "Different (whitespace only)",
         "Different",
         "Different (binary)", 
         "Exception",
         "Mixed", 
         "Excluded"
      };

      public string DifferencePretty 
      { 
         get{return s_prettyDifference[(int)m_difference];} 
         set{if(System.Diagnostics.Debugger.IsAttached){System.Diagnostics.Debugger.Break();}} 
      }

      private FolderItemDifference m_difference;
      /// <summary>
      /// Assigning the current value does nothing. A change marks the icon, status text and row
      /// colour stale for the next UpdateUI and, when a tab control is set, asks it to refresh its
      /// view.
      /// </summary>
      public FolderItemDifference Difference 
      { 
         get{return m_difference;} 
         set
         {
            if(m_difference==value)
            {
               return;
            }
      
            m_difference = value;

            UIInvalid |= UIInvalidFlags.Icon | UIInvalidFlags.DiffPretty | UIInvalidFlags.RowColor;
            if(TabControl!=null)
            {
               TabControl.RefreshDefaultView(1.5, false);
            }
         }
      }

   // Various brushes we use to color the items in the view.
      static public LinearGradientBrush MixedBrush;
      /// <summary>
      /// Both gradient brushes start as null and are returned by RowColor as they are, so Mixed and
      /// whitespace-only rows get no brush until these are assigned.
      /// </summary>
      static public LinearGradientBrush WhitespaceDifferentBrush;
      public static SolidColorBrush ExcludedBrush = Brushes.Gray;
 
      /// <summary>
      /// Left-only, right-only, differing and pending rows use the DiffTypeBrushes entries of
      /// OnlyInLeft, OnlyInRight, Edited and Processing. Any other state, such as those shown as
      /// Identical or Exception, returns null.
      /// </summary>
      public Brush RowColor
      {
         get{
            switch(m_difference)
            {
               case FolderItemDifference.OnlyInLeft:
                  return ColorManager.DiffTypeBrushes[(int)SequenceEditType.OnlyInLeft];
               case FolderItemDifference.OnlyInRight:
                  return ColorManager.DiffTypeBrushes[(int)SequenceEditType.OnlyInRight];
               case FolderItemDifference.Different:
               case FolderItemDifference.BinaryDifferent:
                  return ColorManager.DiffTypeBrushes[(int)SequenceEditType.Edited];
               case FolderItemDifference.Enqueued:
               case FolderItemDifference.Processing:
                  return ColorManager.DiffTypeBrushes[(int)SequenceEditType.Processing];
               case FolderItemDifference.WhitespaceDifferent:
                  return WhitespaceDifferentBrush;
               case FolderItemDifference.Mixed:
                  return MixedBrush;
               case FolderItemDifference.Excluded:
                  return ExcludedBrush;
               default:
                  break;
            }

            return null;
         }
      }
    

   #region Dependency property setups
      // strike thru for excluded items
      public TextDecorationCollection RowDecoration
      {
         // Pushed together with RowColor in UpdateUI, so it is refreshed under the RowColor flag.
         get { return m_isExcluded?ColorManager.StrikeThruTextDecorationCollection:null; }
      }

      static Thickness s_flatListPadding = new Thickness(4,1,4,1);

      /// <summary>
      /// In tree mode each indent level adds 18 of left padding, so indent 3 gives 54. The flat
      /// list uses a fixed 4 for every row.
      /// </summary>
      public Thickness Padding
      {
         get
         {
            if(m_context.ShowDirs)
            {
               return new Thickness(this.m_indent*18,1,4,1);
            }

            return s_flatListPadding;
         }
      }

      // Various icons we use to decorate the items in the view.
      public static readonly DependencyProperty ExpanderProperty = DependencyProperty.Register("Expander", typeof (ImageSource), typeof (FolderCompareItem), new FrameworkPropertyMetadata(IconManager.Minus9x9Icon));
      /// <summary>
      /// These defaults apply only until the first UpdateUI. Init sets UIInvalid to All, so that
      /// first call overwrites each property with its computed value.
      /// </summary>
      public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof (ImageSource), typeof (FolderCompareItem), new FrameworkPropertyMetadata((ImageSource)null));
      public static readonly DependencyProperty DifferencePrettyProperty = DependencyProperty.Register("DifferencePretty", typeof (string), typeof (FolderCompareItem), new FrameworkPropertyMetadata("Enqueued"));
      public static readonly DependencyProperty RowColorProperty = DependencyProperty.Register("RowColor", typeof (Brush), typeof (FolderCompareItem), new FrameworkPropertyMetadata(ColorManager.DiffTypeBrushes[(int)SequenceEditType.Processing]));
      public static readonly DependencyProperty RowDecorationProperty = DependencyProperty.Register("RowDecoration", typeof (TextDecorationCollection), typeof (FolderCompareItem), new FrameworkPropertyMetadata((TextDecorationCollection)null));

      /// <summary>
      /// Folders get one of three icons: left-only, right-only or a plain folder. Files map
      /// pending, one-sided and differing states to their own icons, and any other state gets a
      /// binary or text document icon depending on m_isBinary.
      /// </summary>
      public ImageSource Icon
      {
         get
         {
            if(m_isDirectory)
            {
               if(m_difference == FolderItemDifference.OnlyInLeft){return IconManager.FolderOnlyInLeft16x16Icon;}
               if(m_difference == FolderItemDifference.OnlyInRight){return IconManager.FolderOnlyInRight16x16Icon;}

               return IconManager.Folder16x16Icon;
            }

            switch(m_difference)
            {
               case FolderItemDifference.Enqueued:
               case FolderItemDifference.Processing:
                  return IconManager.EnqueuedIcon;
               case FolderItemDifference.OnlyInLeft:
                  return IconManager.DocumentOnlyInLeft16x16Icon;
               case FolderItemDifference.OnlyInRight: 
                  return IconManager.DocumentOnlyInRight16x16Icon;
               case FolderItemDifference.WhitespaceDifferent:
                  return IconManager.DocumentWSDifferent16x16Icon;
               case FolderItemDifference.Different:
               case FolderItemDifference.BinaryDifferent:
                  return IconManager.DocumentDifferent16x16Icon;
               default:
                  if(m_isBinary){return IconManager.Document16x16Icon;}
                  return IconManager.TextDocument16x16Icon;
            }
         }
      }

      /// <summary>
      /// Folders show a minus or plus glyph depending on m_isExpanded; files show none.
      /// </summary>
      public ImageSource Expander
      {
         get
         {
            if(m_isDirectory)
            {
               return m_isExpanded?IconManager.Minus9x9Icon:IconManager.Plus9x9Icon;
            }
            
            return null;
         }
      } 
   #endregion

      public FolderCompare<FolderCompareItem> Context{ get {return m_context;}}
      /// <summary>
      /// Tree mode shows the item's own name; the flat list shows the relative path, so files from
      /// different folders can be told apart.
      /// </summary>
      public string Name{ get{ return m_context.ShowDirs ? m_name:m_relativePath; } }
      public string RelativePath{get{return m_relativePath;}}
      public FolderCompareItem Parent {get{return m_parent;}}
      public bool IsDirectory{ get{ return m_isDirectory; }}
      private bool m_isExpanded;
      /// <summary>
      /// The setter only flags the expander glyph as stale; it does not change Children.
      /// </summary>
      public bool IsExpanded
      {
         get{return m_isExpanded;}
         set
         {
            if(m_isExpanded==value)
            {
               return;
            }

            m_isExpanded = value;
            UIInvalid |= UIInvalidFlags.Expander;
         }
      }

      public FolderTabControl TabControl {get;set;}

      public string ShortComment {get{return m_shortComment;}}
      /// <summary>
      /// Also derives ShortComment. Up to 29 characters are kept unchanged, and anything longer is
      /// cut to 30 characters plus "...", so a 30- or 40-character comment becomes 33 characters.
      /// Null clears both values.
      /// </summary>
      public string Comment 
      { 
         get{ return m_comment;}
         set
         {
            m_comment = value;
            if(m_comment==null)
            {
               m_shortComment = null;
               return;
            }

            if(m_comment.Length<30)
            {
               m_shortComment = value;
               return;
            }

            m_shortComment = value.Substring(0,30)+"...";
         }
      }

      /// <summary>
      /// Keys ignore case using ordinal comparison, so Readme.txt and README.TXT map to the same
      /// child.
      /// </summary>
      private readonly Dictionary<string, FolderCompareItem> m_children = new Dictionary<string,FolderCompareItem>(StringComparer.OrdinalIgnoreCase);
      public Dictionary<string, FolderCompareItem> Children { get{return m_children;} }

      /// <summary>
      /// Sets every field and marks all visuals stale. The date flags compare the calendar parts of
      /// the raw values, not local time, and seconds are ignored: 10:00:05 and 10:00:50 on the same
      /// day count as equal in both date and time.
      /// </summary>
      public void Init(FolderCompare<FolderCompareItem> context, int indent, string name, string relativePath, bool isExcluded, bool isDirectory, bool isBinary, FolderItemDifference initialDifference, FolderCompareItem parent, DateTime leftDate, DateTime rightDate, long leftSize, long rightSize)
      {
         m_context = context;
         m_indent = indent;
         m_name = name;

         m_relativePath = relativePath;
         m_isExcluded = isExcluded;
         m_isDirectory = isDirectory;

         m_difference = initialDifference;
         m_isBinary = isBinary;

         m_parent = parent;

         this.LeftSize = leftSize;
         this.RightSize = rightSize;

         this.UIInvalid = UIInvalidFlags.All;

         this.LeftModificationDate = leftDate;
         this.RightModificationDate = rightDate;
         this.m_dateDiffers = leftDate.Year!=rightDate.Year || leftDate.Month!=rightDate.Month || leftDate.Day!=rightDate.Day;
         this.m_dateTimeDiffers = leftDate.Hour!=rightDate.Hour || leftDate.Minute!=rightDate.Minute;
      }

      /// <summary>
      /// Bit set of visual parts whose dependency properties are out of date. Setters add bits with
      /// OR, and UpdateUI reads the set and resets it.
      /// </summary>
      public UIInvalidFlags UIInvalid = UIInvalidFlags.All;

      /// <summary>
      /// The flags are read and cleared before any value is pushed, so flags set during the push
      /// survive for the next call. The off-thread branch uses the synchronous Invoke, so the
      /// caller waits until the UI thread has applied the four updates that the other branch
      /// applies directly.
      /// </summary>
      public void UpdateUI()
      {
         // See if anything is invalid, and if not, early-out.
         var flags = this.UIInvalid;
         if(flags==UIInvalidFlags.None)
         {
            return;
         }
         this.UIInvalid = UIInvalidFlags.None;

         // Get the dispatcher, (If null, we are at program shutdown, just early-out).
         System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
         // Without a current application the cleared flags are dropped and nothing is applied.
         if(dispatcher!=null)
         {
            // If we are in the wrong thread, invoke the function in the UI thread.
            if(!dispatcher.CheckAccess())
            {
               dispatcher.Invoke(
                  () => 
                  {
                     if((flags & UIInvalidFlags.Icon)!=UIInvalidFlags.None){this.SetValue(IconProperty, this.Icon);}
                     if((flags & UIInvalidFlags.DiffPretty)!=UIInvalidFlags.None){this.SetValue(DifferencePrettyProperty, this.DifferencePretty);}
                     if((flags & UIInvalidFlags.RowColor)!=UIInvalidFlags.None)
                     {
                        this.SetValue(RowColorProperty, this.RowColor);
                        this.SetValue(RowDecorationProperty, this.RowDecoration);
                     }
                     if((flags & UIInvalidFlags.Expander)!=UIInvalidFlags.None){this.SetValue(ExpanderProperty, this.Expander);}
                  });
            }
            else
            {
               if((flags & UIInvalidFlags.Icon)!=UIInvalidFlags.None){this.SetValue(IconProperty, this.Icon);}
               if((flags & UIInvalidFlags.DiffPretty)!=UIInvalidFlags.None){this.SetValue(DifferencePrettyProperty, this.DifferencePretty);}
               if((flags & UIInvalidFlags.RowColor)!=UIInvalidFlags.None)
               {
                  this.SetValue(RowColorProperty, this.RowColor);
                  this.SetValue(RowDecorationProperty, this.RowDecoration);
               }
               if((flags & UIInvalidFlags.Expander)!=UIInvalidFlags.None){this.SetValue(ExpanderProperty, this.Expander);}
            }
         }
      }
   }
}
