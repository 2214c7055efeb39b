/*
 * Context menu for one text pane that is rebuilt each time it opens. The constructor flags decide
 * whether the file actions and the comparison actions appear. File items act on the left or right
 * ComparisonText, chosen only by m_isLeft. Editing and comparison items are bound to routed
 * commands, so WPF enables each one from that command's CanExecute when the menu opens. Custom
 * commands for this pane's side are appended last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Diffinity
{
	public sealed class TextContextMenu : ContextMenuBase
	{
		readonly DiffTabControl m_owner;
		/// <summary>
		/// Fixed at construction, these flags decide which groups of items each rebuild includes.
		/// </summary>
		bool m_showDiffItems;
		bool m_isLeft;
		bool m_showFileOperations;

		public TextContextMenu(DiffTabControl owner, bool showDiffItems, bool isLeft, bool showFileOperations)
			: base(owner)
		{
			m_owner = owner;
			m_showDiffItems = showDiffItems;
			m_isLeft = isLeft;
			m_showFileOperations = showFileOperations;
			this.Opened += TextContextMenu_Opened;
		}

		private void TextContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			// Clearing first keeps items from piling up across repeated openings.
			this.Items.Clear();
			var file = GetFileFromSender(sender);

			var locationInExplorerMenu = new MenuItem
			{
				Header = "Show in _Explorer",
			};
			locationInExplorerMenu.Click += ShowInExplorer_Click;
			// Disabled until a load of the file has been attempted.
			locationInExplorerMenu.IsEnabled = file.HasTriedToLoadFile;
			this.Items.Add(locationInExplorerMenu);

			if (m_showFileOperations)
			{
				var openWithAssoc = new MenuItem
				{
					Header = "_Open with associated application",
				};
				openWithAssoc.Click += OpenFilesWithAssociatedApp_Click;
				openWithAssoc.IsEnabled = file.HasTriedToLoadFile;
				this.Items.Add(openWithAssoc);

				var saveAs = new MenuItem
				{
					Header = "_Save as...",
					Icon = new AutoGrayImage() { Source = IconManager.DiskIcon, Margin = IconMargins }
				};
				// Save as is always enabled, unlike the other file items; it forces the save
				// dialog.
				saveAs.Click += SaveAs_Click;
				this.Items.Add(saveAs);

				var reload = new MenuItem
				{
					Header = "Reload from _file",
					Icon = new AutoGrayImage() { Source = IconManager.ReloadIcon, Margin = IconMargins }
				};
				reload.Click += ReloadFromFile_Click;
				reload.IsEnabled = file.HasTriedToLoadFile;
				this.Items.Add(reload);
			}

			if (m_showDiffItems)
			{
				this.Items.Add(new Separator());

				// Ctrl+M and similar entries are shown only as gesture text; the action itself
				// comes from the bound command.
				var align = new MenuItem
				{
					Header = "Ali_gn with...",
					InputGestureText = "Ctrl+M",
					ToolTip = "Manually align the current line with a line in the other text. Select a line in the other text by left clicking it.",
					Command = DiffinityCommands.AddManualAlignmentMarker,
					Icon = new AutoGrayImage() { Source = IconManager.AlignmentMarker, Margin = IconMargins }
				};
				this.Items.Add(align);

				var clearMarkers = new MenuItem
				{
					Header = "Clear _manual alignment markers",
					ToolTip = "Clear all manual added alignment markers.",
					Command = DiffinityCommands.ClearManualAlignmentMarkers,
					Icon = new AutoGrayImage() { Source = IconManager.AlignmentMarkerClear, Margin = IconMargins }
				};
				this.Items.Add(clearMarkers);

				this.Items.Add(new Separator());

				var copyL2R = new MenuItem
				{
					Header = "Copy _left to right",
					InputGestureText = "Alt+Right",
					Command = DiffinityCommands.CopyRight,
					Icon = new AutoGrayImage() { Source = IconManager.CopyLeftToRight, Margin = IconMargins }
				};
				this.Items.Add(copyL2R);

				var copyR2L = new MenuItem
				{
					Header = "Copy _right to left",
					InputGestureText = "Alt+Left",
					Command = DiffinityCommands.CopyLeft,
					Icon = new AutoGrayImage() { Source = IconManager.CopyRightToLeft, Margin = IconMargins }
				};
				this.Items.Add(copyR2L);
			}

			this.Items.Add(new Separator());

			var cutMenu = new MenuItem
			{
				Header = "Cu_t",
				InputGestureText = "Ctrl+X",
				Command = ApplicationCommands.Cut,
				Icon = new AutoGrayImage() { Source = IconManager.CutIcon, Margin = IconMargins }
			};
			this.Items.Add(cutMenu);

			var copyMenu = new MenuItem
			{
				Header = "_Copy",
				InputGestureText = "Ctrl+C",
				Command = ApplicationCommands.Copy,
				Icon = new AutoGrayImage() { Source = IconManager.CopyIcon, Margin = IconMargins }
			};
			this.Items.Add(copyMenu);

			if (m_showDiffItems)
			{
				var copyUnifiedDiffMenu = new MenuItem
				{
					Header = "Copy as _unified diff",
					InputGestureText = "Ctrl+Alt+C",
					Command = DiffinityCommands.CopyAsUnifiedDiff,
					Icon = new AutoGrayImage() { Source = IconManager.CopyIcon, Margin = IconMargins }
				};
				this.Items.Add(copyUnifiedDiffMenu);
			}

			var pasteMenu = new MenuItem
			{
				Header = "_Paste",
				InputGestureText = "Ctrl+V",
				Command = ApplicationCommands.Paste,
				Icon = new AutoGrayImage() { Source = IconManager.PasteIcon, Margin = IconMargins }
			};
			this.Items.Add(pasteMenu);

			var deleteMenu = new MenuItem
			{
				Header = "_Delete",
				InputGestureText = "Del",
				Command = ApplicationCommands.Delete,
				Icon = new AutoGrayImage() { Source = IconManager.DeleteIcon, Margin = IconMargins }
			};
			this.Items.Add(deleteMenu);

			if (m_showDiffItems)
			{
				var sortLinesMenu = new MenuItem
				{
					Header = "Sort/filter selected _lines",
					InputGestureText = "Alt+T",
					Command = DiffinityCommands.SortLines
				};
				this.Items.Add(sortLinesMenu);
			}

			this.Items.Add(new Separator());

			var selAllMenu = new MenuItem
			{
				Header = "Select _all",
				InputGestureText = "Ctrl+A",
				Command = ApplicationCommands.SelectAll
			};
			this.Items.Add(selAllMenu);

			// Custom commands are targeted at the pane this menu belongs to.
			this.AddCustomCommands(m_isLeft ? CustomCommand.ExecuteCommandTarget.Left : CustomCommand.ExecuteCommandTarget.Right, false, false);
		}

		/// <summary>
		/// The sender is not used; the pane is chosen only by m_isLeft.
		/// </summary>
		ComparisonText GetFileFromSender(object sender)
		{
			return m_isLeft ? m_owner.Doc.Left : m_owner.Doc.Right;
		}

		void SaveAs_Click(object sender, RoutedEventArgs e)
		{
			var file = GetFileFromSender(sender);
			if(file != null)
				file.Save(forceSaveAs: true, rediff: true);
		}

		void ReloadFromFile_Click(object sender, RoutedEventArgs e)
		{
			var file = GetFileFromSender(sender);
			if (file != null)
				m_owner.OpenFile(file.FilePath(true), file == m_owner.Doc.Left, forceMemoryStorage: true);
		}

		protected override IList<string> GetPathsFromSender(object sender)
		{
			// Hands this pane's single file path to the base menu's path-based actions.
			var path = GetFileFromSender(sender).FilePath(true);
			return new List<string>() { path };
		}
	}
}
