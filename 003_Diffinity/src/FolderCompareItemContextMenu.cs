/*
 * Builds the right-click menu for the entries selected in the owning folder comparison list and
 * passes each choice back to that owner. The menu is rebuilt every time it opens, so enabled
 * states always match the current selection and the two base paths. Scanning the selection sets
 * flags for which sides hold the entries, and those flags enable the items and their
 * Left/Right/Both submenus. Submenu items carry a FolderTabControl.FileSelection in Tag, which the
 * shared click handlers read to pick the side.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Diffinity
{
	public sealed class FolderCompareItemContextMenu : ContextMenuBase
	{
		private readonly FolderTabControl m_owner;

		public FolderCompareItemContextMenu(FolderTabControl owner)
			: base(owner)
		{
			m_owner = owner;

			Opened += FolderCompareItemContextMenu_Opened;
		}

		/// <summary>
		/// Everything is rebuilt from scratch here, so nothing built on an earlier opening survives
		/// into this one.
		/// </summary>
		private void FolderCompareItemContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			Items.Clear();

			bool hasLeftPaths = false;
			bool hasRightPaths = false;
			bool anyFile = false;
			// The cast assumes every selected entry is a FolderCompareItem, as the loop below also
			// does.
			bool singleDirectory = m_owner.PathsListView.SelectedItems.Count == 1 && ((FolderCompareItem)m_owner.PathsListView.SelectedItems[0]).IsDirectory;
			bool canRescan = !string.IsNullOrWhiteSpace(m_owner.FolderLeftTextBox.Path) && !string.IsNullOrWhiteSpace(m_owner.FolderRightTextBox.Path);

			// One pass over the selection sets each flag if any entry qualifies. For example, one
			// entry that is OnlyInLeft leaves hasRightPaths false and sets
			// hasLeftPaths, so Diff files and Copy right to left stay disabled while Copy
			// left to right is enabled.
			foreach (FolderCompareItem item in m_owner.PathsListView.SelectedItems)
			{
				if (!item.IsDirectory)
				{
					anyFile = true;
				}

				//Unchanged/New in Right
				if (item.Difference != DiffCore.FolderItemDifference.OnlyInLeft)
				{
					hasRightPaths = true;
				}

				//Unchanged/New in Left
				if (item.Difference != DiffCore.FolderItemDifference.OnlyInRight)
				{
					hasLeftPaths = true;
				}
			}

			// Diffing needs both flags plus at least one file, so a selection of folders only
			// leaves this item disabled.
			MenuItem diffFilesMenuItem = new MenuItem
			{
				Header = "_Diff files",
				IsEnabled = hasLeftPaths && hasRightPaths && anyFile,
				InputGestureText = "Enter, Ctrl + D"
			};
			diffFilesMenuItem.Click += DiffItemClicked;
			Items.Add(diffFilesMenuItem);

			MenuItem openInNewFolderMenuItem = new MenuItem
			{
				Header = "Open in _new folder diff",
				IsEnabled = singleDirectory	// We could open a file diff, but it's not useful because the same thing is available in the first row of the directory
			};
			openInNewFolderMenuItem.Click += OpenInNewFolderDiff;
			Items.Add(openInNewFolderMenuItem);

			MenuItem refreshMenuItem = new MenuItem
			{
				Header = "Re_fresh",
				InputGestureText = "F5",
				IsEnabled = canRescan,
				Icon = new AutoGrayImage { Source = IconManager.ReloadIcon, Margin = IconMargins }
			};
			refreshMenuItem.Click += ReloadFromDisk;
			Items.Add(refreshMenuItem);

			Items.Add(new Separator());

			// The parent Copy item is enabled when either direction is, and each child then checks
			// its own side.
			MenuItem copyItem = new MenuItem
			{
				Header = "_Copy",
				IsEnabled = hasLeftPaths || hasRightPaths
			};
			Items.Add(copyItem);

			MenuItem copyLeftToRightItem = new MenuItem
			{
				Header = "Copy _left to right",
				IsEnabled = hasLeftPaths,
				InputGestureText = "Alt+Right",
				Icon = new AutoGrayImage { Source = IconManager.CopyLeftToRight, Margin = IconMargins }
			};
			copyLeftToRightItem.Click += CopyLeftToRight_Click;
			copyItem.Items.Add(copyLeftToRightItem);

			MenuItem copyRightToLeftItem = new MenuItem
			{
				Header = "Copy _right to left",
				IsEnabled = hasRightPaths,
				InputGestureText = "Alt+Left",
				Icon = new AutoGrayImage { Source = IconManager.CopyRightToLeft, Margin = IconMargins }
			};
			copyRightToLeftItem.Click += CopyRightToLeft_Click;
			copyItem.Items.Add(copyRightToLeftItem);

			// Items[2] below is the Both entry, because the helper always adds Left, Right and
			// Both in that order.
			MenuItem deleteFileItem = CreateItemWithLeftRightBoth(
				"Dele_te", Delete_Click,
				hasLeftPaths,
				hasRightPaths,
				anyFile,
				addIcons: true);
			deleteFileItem.Icon = new AutoGrayImage { Source = IconManager.DeleteIcon, Margin = IconMargins };
			((MenuItem)deleteFileItem.Items[2]).InputGestureText = "Delete";
			Items.Add(deleteFileItem);

			Items.Add(new Separator());

			// A mixed selection counts as a file for the header, because anyFile is set by any
			// single file.
			MenuItem excludeFileItem = new MenuItem
			{
				Header = anyFile ? "E_xclude file" : "E_xclude folder",
				Icon = new AutoGrayImage { Source = IconManager.InvisibleIcon, Margin = IconMargins }
			};
			excludeFileItem.Click += Exclude_Click;
			Items.Add(excludeFileItem);

			Items.Add(new Separator());

			Items.Add(CreateItemWithLeftRightBoth(
				"Show in _Explorer", ShowInExplorer_Click,
				hasLeftPaths,
				hasRightPaths,
				anyFile,
				addIcons: true));

			// Opening needs files, so each side is also gated by anyFile, while Show in Explorer
			// also works for folders.
			Items.Add(CreateItemWithLeftRightBoth(
				"_Open with associated application", OpenFilesWithAssociatedApp_Click,
				hasLeftPaths && anyFile,
				hasRightPaths && anyFile,
				anyFile,
				addIcons: true));

			// Both sides take the same flag, so any selection enables Left, Right and Both for
			// copying paths.
			MenuItem copyPathsItem = CreateItemWithLeftRightBoth(
				"Copy _paths", CopyPathsToClipboard_Click,
				hasLeftPaths || hasRightPaths,
				hasLeftPaths || hasRightPaths,
				anyFile,
				addIcons: true);
			copyPathsItem.InputGestureText = "Ctrl + C";
			Items.Add(copyPathsItem);

			AddCustomCommands(CustomCommand.ExecuteCommandTarget.Both, false, false);
		}

		private void ReloadFromDisk(object sender, RoutedEventArgs e)
		{
			m_owner.ReloadTab();
		}

		private void DiffItemClicked(object sender, RoutedEventArgs e)
		{
			m_owner.DiffSelectedFiles();
		}

		/// <summary>
		/// Only the first selected entry is used, because the loop always breaks after one pass.
		/// The menu item is only enabled when that single entry is a directory. A missing
		/// TabControl on the main window skips the action.
		/// </summary>
		private void OpenInNewFolderDiff(object sender, RoutedEventArgs e)
		{
			foreach (FolderCompareItem folderCompareItem in m_owner.PathsListView.SelectedItems)
			{
				MainWindow win = ((App)Application.Current).Win;

				if (win.TabControl == null)
				{
					break;
				}

				string leftPath = m_owner.CurrentComparison.LeftBasePath + "\\" + folderCompareItem.RelativePath;
				string rightPath = m_owner.CurrentComparison.RightBasePath + "\\" + folderCompareItem.RelativePath;

				win.OpenNewFolderDiff(DiffCore.DummyTiming.Instance, leftPath, rightPath);

				break;
			}
		}

		/// <summary>
		/// The FileSelection in Tag picks the side, and missing paths are included here, unlike
		/// GetPathsFromSender below.
		/// </summary>
		private void CopyPathsToClipboard_Click(object sender, RoutedEventArgs e)
		{
			FolderTabControl.CopyPathsToClipboard(m_owner.GetSelectedFilesPaths((FolderTabControl.FileSelection)((MenuItem)sender).Tag, FolderTabControl.IncludeMissingFilePath.Yes));
		}

		private void CopyLeftToRight_Click(object sender, RoutedEventArgs e)
		{
			m_owner.CopySelectedEdits(leftToRight: true, stepAfterCopy: false);
		}

		private void CopyRightToLeft_Click(object sender, RoutedEventArgs e)
		{
			m_owner.CopySelectedEdits(leftToRight: false, stepAfterCopy: false);
		}

		/// <summary>
		/// Both maps to true for each side, so one call deletes from left and right together.
		/// </summary>
		private void Delete_Click(object sender, RoutedEventArgs e)
		{
			FolderTabControl.FileSelection fileSelection = (FolderTabControl.FileSelection)((MenuItem)sender).Tag;

			bool deleteLeft = (fileSelection == FolderTabControl.FileSelection.Left) || (fileSelection == FolderTabControl.FileSelection.Both);
			bool deleteRight = (fileSelection == FolderTabControl.FileSelection.Right) || (fileSelection == FolderTabControl.FileSelection.Both);

			m_owner.DeleteSelectedFiles(leftCompare: deleteLeft, rightCompare: deleteRight);
		}

		/// <summary>
		/// Only the first selected entry is offered for exclusion. A folder's pattern gets a
		/// trailing \* so that everything under it matches. The absolute path of a side is filled
		/// in only when the entry exists on that side, and otherwise stays empty.
		/// </summary>
		private void Exclude_Click(object sender, RoutedEventArgs e)
		{
			if (m_owner.PathsListView.SelectedItems.Count < 1)
			{
				return;
			}

			FolderCompareItem item = m_owner.PathsListView.SelectedItems[0] as FolderCompareItem;
			string excludePath = "";
			string excludeAbsolutePathLeft = "";
			string excludeAbsolutePathRight = "";

			//This item is a folder
			if (item.IsDirectory)
			{
				excludePath = @"(DIFFROOT)\" + item.RelativePath + @"\*";

				if (item.Difference != DiffCore.FolderItemDifference.OnlyInRight)
				{
					excludeAbsolutePathLeft = System.IO.Path.GetFullPath(m_owner.CurrentComparison.LeftBasePath + item.RelativePath) + @"\*";
				}

				if (item.Difference != DiffCore.FolderItemDifference.OnlyInLeft)
				{
					excludeAbsolutePathRight = System.IO.Path.GetFullPath(m_owner.CurrentComparison.RightBasePath + item.RelativePath) + @"\*";
				}
			}
			//This item is a file
			else
			{
				excludePath = @"(DIFFROOT)\" + item.RelativePath;

				if (item.Difference != DiffCore.FolderItemDifference.OnlyInRight)
				{
					excludeAbsolutePathLeft = System.IO.Path.GetFullPath(m_owner.CurrentComparison.LeftBasePath + item.RelativePath);
				}

				if (item.Difference != DiffCore.FolderItemDifference.OnlyInLeft)
				{
					excludeAbsolutePathRight = System.IO.Path.GetFullPath(m_owner.CurrentComparison.RightBasePath + item.RelativePath);
				}
			}

			// The extension lets the dialog offer a pattern for the whole type. For example,
			// "src\a.cs" gives "(DIFFROOT)\*.cs", and a name with no extension gives "".
			string extensionPath = System.IO.Path.GetExtension(item.RelativePath);

			AddFolderDiffExclusionDialog frmAdd = new AddFolderDiffExclusionDialog(excludePath, excludeAbsolutePathLeft, excludeAbsolutePathRight, string.IsNullOrWhiteSpace(extensionPath) ? "" : @"(DIFFROOT)\*" + extensionPath);
			bool? frmResult = frmAdd.ShowDialog();

			// A null result returns, and false falls through doing nothing. Only an accepted
			// dialog changes settings.
			if (!frmResult.HasValue)
			{
				return;
			}

			if (frmResult.Value)
			{
				string toExcludePath = frmAdd.GetSelectedExcludePath();

				// A blank choice adds nothing, but the list still reloads below. An indeterminate
				// save checkbox counts as false.
				if (!string.IsNullOrWhiteSpace(toExcludePath))
				{
					//Add to the exclusion list in the settings
					((App)Application.Current).Settings.AddExcludedFolderDiffPath(toExcludePath, frmAdd.SaveExclusionCheckbox.IsChecked.GetValueOrDefault());
				}

				//Reload the list
				m_owner.ReloadList();
			}
		}

		/// <summary>
		/// Builds a parent item with Left, Right and Both children that share one handler and tell
		/// themselves apart by the FileSelection in Tag. Both needs both sides to be available. The
		/// parent is enabled if any child is. The icons show a document or a folder, depending on
		/// fileSelected.
		/// </summary>
		private static MenuItem CreateItemWithLeftRightBoth(string name, RoutedEventHandler func, bool leftAvailable, bool rightAvailable, bool fileSelected, bool addIcons)
		{
			MenuItem itemLeft = new MenuItem
			{
				Header = "_Left",
				Tag = FolderTabControl.FileSelection.Left,
				IsEnabled = leftAvailable,
			};

			MenuItem itemRight = new MenuItem
			{
				Header = "_Right",
				Tag = FolderTabControl.FileSelection.Right,
				IsEnabled = rightAvailable,
			};

			MenuItem itemBoth = new MenuItem
			{
				Header = "_Both",
				Tag = FolderTabControl.FileSelection.Both,
				IsEnabled = leftAvailable & rightAvailable,
			};

			if (addIcons)
			{
				itemLeft.Icon = new AutoGrayImage { Source = fileSelected ? IconManager.DocumentOnlyInLeft16x16Icon : IconManager.FolderOnlyInLeft16x16Icon };
				itemRight.Icon = new AutoGrayImage { Source = fileSelected ? IconManager.DocumentOnlyInRight16x16Icon : IconManager.FolderOnlyInRight16x16Icon };
				itemBoth.Icon = new AutoGrayImage { Source = fileSelected ? IconManager.Document16x16Icon : IconManager.Folder16x16Icon };
			}

			MenuItem returnItem = new MenuItem
			{
				Header = name,
				IsEnabled = itemLeft.IsEnabled || itemRight.IsEnabled || itemBoth.IsEnabled
			};

			itemLeft.Click += func;
			itemRight.Click += func;
			itemBoth.Click += func;

			returnItem.Items.Add(itemLeft);
			returnItem.Items.Add(itemRight);
			returnItem.Items.Add(itemBoth);

			return returnItem;
		}

		/// <summary>
		/// The side comes from the clicked item's Tag, and paths missing on that side are left out.
		/// </summary>
		protected override IList<string> GetPathsFromSender(object sender)
		{
			return m_owner.GetSelectedFilesPaths((FolderTabControl.FileSelection)((MenuItem)sender).Tag, FolderTabControl.IncludeMissingFilePath.No);
		}
	}
}
