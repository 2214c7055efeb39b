/*
 * Wraps a text box, a browse button and a history drop-down so that a path can be typed, dropped,
 * browsed or picked from history, and reports each committed path through PathUpdated. All four
 * routes end in SetNewPath, which writes the text box only when the value changed and then always
 * raises the event. IsDirectoryPath switches both the drop handler and the browse button between
 * file mode and folder mode. The owner supplies the history list through SetHistory, and the popup
 * is refilled from it each time it opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace Diffinity
{
   /// <summary>
   /// Interaction logic for FilePathTextBox.xaml
   /// </summary>
   public sealed partial class FilePathTextBox:UserControl
   {
      /// <summary>
      /// When true, drops and browsing produce folder paths: a dropped file is reduced to its
      /// containing folder, and the browse button uses the folder-selection dialog.
      /// </summary>
      public bool IsDirectoryPath {get;set;}

      /// <summary>
      /// SetHistory stores a reference to the caller's list, not a copy, so later changes the owner
      /// makes to that list show up the next time the popup opens.
      /// </summary>
      private List<String> m_history = new List<string>();

      /// <summary>
      /// Hides the inherited IsFocused and reports the inner text box instead, because that is the
      /// element that actually holds keyboard focus.
      /// </summary>
      public bool IsFocused => PathTextBox.IsFocused;


      /// <summary>
      /// Raised for Return, drops, browse results and history picks; plain typing does not raise
      /// it.
      /// </summary>
      public event EventHandler<PathEventArgs> PathUpdated;

      /// <summary>
      /// Returns the current text, including typing that has not yet been committed with Return.
      /// </summary>
      public string Path => this.PathTextBox.Text;

      /// <summary>
      /// Setter only. It attaches the same menu to the control and to the inner text box, so
      /// right-clicking inside the text box shows this menu too.
      /// </summary>
      public ContextMenu ContextMenu
      {
         set{base.ContextMenu = value; PathTextBox.ContextMenu = value;}
      }

      /// <summary>
      /// The text is assigned only when it differs, so committing the text already shown keeps the
      /// caret and scroll position. The event fires in every case, so listeners can reload an
      /// unchanged path.
      /// </summary>
      private void SetNewPath(String newPath)
      {
         if(newPath!=this.PathTextBox.Text)
         {
            this.PathTextBox.Text = newPath;
         }

         if(PathUpdated!=null){ PathUpdated(this, new PathEventArgs{Path = newPath});}
      }

      public FilePathTextBox()
      {
         InitializeComponent();
         this.SizeChanged += new SizeChangedEventHandler(FilePathTextBox_SizeChanged);
      }

      /// <summary>
      /// A null argument clears m_history in place. If an earlier call stored the owner's list,
      /// that list is emptied as well.
      /// </summary>
      public void SetHistory(List<String> history)
      {
         if(history!=null)
         {
            m_history = history;
            return;
         }

         m_history.Clear();
      }

      /// <summary>
      /// Assigns the text without raising PathUpdated, so loading a stored value is not reported as
      /// a user commit.
      /// </summary>
      public void InitializePath(String value)
      {
         PathTextBox.ScrollToHorizontalOffset(100000.0);
         PathTextBox.Text = value;
      }

      /// <summary>
      /// A triple click anywhere on the control selects the whole path. Single and double clicks
      /// are left unhandled and reach the text box as usual.
      /// </summary>
      protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
      {
         base.OnPreviewMouseDown(e);
         if(e.ClickCount==3)
         {
            PathTextBox.SelectAll();
         }
      }

      private void FilePathTextBox_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
      {
      }
      /// <summary>
      /// Only file drops are accepted here. Setting Handled keeps the Copy effect from being
      /// replaced by the TextBox's own drag-over logic, while text drags still fall through to the
      /// TextBox.
      /// </summary>
      private void PathPreviewDragOver(object sender, System.Windows.DragEventArgs e)
      {
         if(e.Data.GetDataPresent(DataFormats.FileDrop))
         {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
         }
      }

      private void PathKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
      {
         if(e.Key==System.Windows.Input.Key.Return)
         {
            SetNewPath(this.PathTextBox.Text);
         }
      }

      /// <summary>
      /// Handled in the preview phase so that the TextBox does not insert the dropped data itself.
      /// Among several dropped files, the first that exists as the right kind wins; if none
      /// matches, path keeps the last entry. Example: dropping a.txt and folder B on a directory
      /// box skips a.txt and commits B.
      /// </summary>
      private void HandleDropped(object sender, System.Windows.DragEventArgs e)
      {
         String path = null;
         if(e.Data.GetDataPresent(DataFormats.FileDrop))
         {
            // Note that you can have more than one file.
            string[] files = (string[]) e.Data.GetData(DataFormats.FileDrop);
            foreach(string file in files)
            {
               path = file; 
               try
               {
                  if( (!IsDirectoryPath && File.Exists(path)) || 
                      (IsDirectoryPath  && Directory.Exists(path)))
                  {
                     break;
                  }
               }
               catch
               {
               }
            }
         }
         else if(e.Data.GetDataPresent(DataFormats.UnicodeText))
         {
            path = e.Data.GetData(DataFormats.UnicodeText).ToString();
         }
         else if(e.Data.GetDataPresent(DataFormats.Text))
         {
            path = e.Data.GetData(DataFormats.Text).ToString();
         }

         // Blank or missing data leaves the event unhandled and commits nothing.
         if(!String.IsNullOrWhiteSpace(path))
         {
            if(IsDirectoryPath)
            {
               // This is a directory-only text box.
               // So if the dragged item is a file, just extract the directory from it.
               try
               {
                  if(File.Exists(path))
                  {
                     // Example: dropping C:\src\a.cs on a directory box commits C:\src.
                     path = System.IO.Path.GetDirectoryName(path);
                  }
               }
               catch
               {
                  // ignore exceptions, just leave the path as is
               }
            }
            SetNewPath(path);
            e.Handled = true;
         }
      }

      /// <summary>
      /// With no history entries the button does nothing. StaysOpen set to false lets an outside
      /// click close the popup.
      /// </summary>
      private void OpenHistoryClick(object sender, System.Windows.RoutedEventArgs e)
      {
         if(m_history!=null && m_history.Count>0)
         {
            // populate the items in the history
            HistoryList.Items.Clear();
            foreach(String item in m_history)
            {
               this.HistoryList.Items.Add(item);
            }

            // Show the ListBox filled with the history
            this.HistoryPopup.StaysOpen = false;
            this.HistoryPopup.IsOpen = true;

            // Place the popup below the button, right justified with the button
            HistoryPopup.Placement = PlacementMode.Bottom;
            HistoryPopup.PlacementTarget = this.HistoryButton;

            //Calculate offset to right edge of window. If it is past the left edge of the window then set it to the window's edge instead.
            App app = System.Windows.Application.Current as App;
            MainWindow mainWin = app.Win;
            System.Windows.Point winOrigin = HistoryButton.TranslatePoint(new Point(0,0),mainWin.MainDockPanel);
            // Aligns the popup's right edge with the button's right edge; a 20-wide button and a
            // 200-wide list give -180. winOrigin.X is the button's distance from the left of the
            // main dock panel, so the clamp keeps the popup from extending past that edge.
            double popupOffset = (HistoryButton.ActualWidth-HistoryList.ActualWidth);
            if(popupOffset < -winOrigin.X){popupOffset = -winOrigin.X;}
      
            HistoryPopup.HorizontalOffset = popupOffset;
         }
      }

      /// <summary>
      /// A null selection, such as the one produced when the list is cleared before refilling, is
      /// ignored. Otherwise the popup closes before the path is committed.
      /// </summary>
      private void HistoryList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
      {
         var selectedItem = (sender as ListBox).SelectedItem;
         if(selectedItem==null)
         {
            return;
         }

         HistoryPopup.IsOpen = false;
         SetNewPath(selectedItem.ToString());
      }

      /// <summary>
      /// The current text seeds the dialog's starting folder and file name. In directory mode a
      /// file dialog is used, and only the folder part of its result is kept.
      /// </summary>
      private void OpenPathClick(object sender, System.Windows.RoutedEventArgs e)
      {
         String path = this.PathTextBox.Text;

         if(!IsDirectoryPath)
         {
            OpenFileDialog dlg = CreateOpenDialog(path);

            if(dlg.ShowDialog()==true)
            {
               SetNewPath(dlg.FileName);
            }
         }
         else
         {
            OpenFileDialog dlg = CreateOpenDirectoryDialog(path);
            if(dlg.ShowDialog()==true)
            {
               // Example: a result of C:\work\Folder Selection gives C:\work.
               SetNewPath(System.IO.Path.GetDirectoryName(dlg.FileName));
            }
         }
      }

      /// <summary>
      /// The highlighted style is a 2-pixel border with no padding, and the plain style is a
      /// 1-pixel border with 1 of padding. Either way the inset is 2, so the text does not shift
      /// when highlighting toggles.
      /// </summary>
      public void UpdateColorsAndBorders(bool highlight, bool markAsInvalid)
      {
         if(highlight)
         {
            this.BorderThickness = new Thickness(2);
            this.Padding = new Thickness(0);
            this.BorderBrush = ColorManager.ActiveTextEditorBorderBrush;
         }
         else
         {
            this.BorderThickness = new Thickness(1);
            this.Padding = new Thickness(1);
            this.BorderBrush = ColorManager.InactiveTextEditorBorderBrush;
         }
         this.PathTextBox.Foreground = ColorManager.TextBrush;
         this.PathTextBox.Foreground = ColorManager.TextBrush;

         if(markAsInvalid)
         {
            this.PathTextBox.Background = ColorManager.InvalidPathBackgroundBrush;
            this.Background = ColorManager.InvalidPathBackgroundBrush;
         }
         else
         {
            this.PathTextBox.Background = ColorManager.BackgroundBrush;
            this.Background = ColorManager.BackgroundBrush;
         }
      }

      /// <summary>
      /// Returns a configured dialog without showing it. Existence checks are off, so a file that
      /// does not exist yet can still be chosen. A full path of 260 or more characters, or a name
      /// of 255 or more, is not used to preselect, and the dialog opens at its default location.
      /// </summary>
      public static OpenFileDialog CreateOpenDialog(String initialPath)
      {
         if(initialPath==null){initialPath="";}
         var dlg = new Microsoft.Win32.OpenFileDialog();

         dlg.Multiselect = false;
         dlg.Filter = "All files (*.*)|*.*|Text files (*.txt)|*.txt";
         dlg.CheckFileExists = false;
         dlg.CheckPathExists = false;

         try
         {
            initialPath = System.IO.Path.GetFullPath(initialPath);
            String fileName = System.IO.Path.GetFileName(initialPath);
            if(initialPath.Length<260 && fileName.Length<255)
            {
               dlg.FileName = fileName;
               dlg.InitialDirectory = System.IO.Path.GetDirectoryName(initialPath);
            }
         }
         catch(Exception)
         {
            // Empty text ends up here, because GetFullPath throws on an empty string, and leaves
            // both values empty.
            dlg.FileName = "";
            dlg.InitialDirectory = "";
         }

         return dlg;
      }

      /// <summary>
      /// Uses a file dialog to pick a folder. Names are not validated, the only filter is *.folder,
      /// and a placeholder file name lets the user confirm from inside the wanted folder; the
      /// caller keeps only the folder part.
      /// </summary>
      public static OpenFileDialog CreateOpenDirectoryDialog(String initialPath)
      {
         if(initialPath==null){initialPath="";}
         var dlg = new Microsoft.Win32.OpenFileDialog();
         dlg.ValidateNames = false;
         dlg.CheckFileExists = false;
         dlg.CheckPathExists = true;
         dlg.Filter = "Folder|*.folder";
         dlg.FileName = "Folder Selection.";
      

         if(String.IsNullOrWhiteSpace(initialPath))
         {
            dlg.InitialDirectory = "";
         }
         else
         {
            try
            {
               initialPath = System.IO.Path.GetFullPath(initialPath);
               // GetDirectoryName takes the parent of the full path, so text such as C:\a\b opens
               // the dialog in C:\a.
               if(initialPath.Length<260)
               {
                  dlg.InitialDirectory = System.IO.Path.GetDirectoryName(initialPath);
               }
            }
            catch
            {
               dlg.InitialDirectory = "";
            }
         }

         return dlg;
      }
   }
}
