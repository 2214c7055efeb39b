/*
 * Builds the right-click menu for a folder path box, holding Show in Explorer, the standard edit
 * commands and the custom commands for one side. The menu is rebuilt each time it opens, so Show
 * in Explorer is enabled only while the box holds a non-blank path. The isLeft flag given at
 * construction decides which side the custom commands target.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Diffinity
{
	public sealed class FolderComparePathContextMenu : ContextMenuBase
	{
		private readonly FilePathTextBox m_owner;
		private bool m_isLeft;

		public FolderComparePathContextMenu(FilePathTextBox owner, bool isLeft)
			: base(owner)
		{
			m_owner = owner;
			m_isLeft = isLeft;

			Opened += FolderComparePathContextMenu_Opened;
		}

		private void FolderComparePathContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			Items.Clear();

			bool pathNotEmpty = !string.IsNullOrWhiteSpace(m_owner.Path);
			MenuItem item;

			MenuItem showInExplorerMenuItem = new MenuItem
			{
				Header = "Show in _Explorer",
				IsEnabled = pathNotEmpty
			};
			showInExplorerMenuItem.Click += ShowInExplorer_Click;
			Items.Add(showInExplorerMenuItem);

			Items.Add(new Separator());

			// These items set no IsEnabled of their own, because WPF routed ApplicationCommands
			// enable themselves through the target's CanExecute.
			item = new MenuItem
			{
				Header = "Cu_t",
				InputGestureText = "Ctrl+X",
				Command = ApplicationCommands.Cut,
				Icon = new AutoGrayImage { Source = IconManager.CutIcon, Margin = IconMargins }
			};
			Items.Add(item);

			item = new MenuItem
			{
				Header = "_Copy",
				InputGestureText = "Ctrl+C",
				Command = ApplicationCommands.Copy,
				Icon = new AutoGrayImage { Source = IconManager.CopyIcon, Margin = IconMargins }
			};
			Items.Add(item);

			item = new MenuItem
			{
				Header = "_Paste",
				InputGestureText = "Ctrl+V",
				Command = ApplicationCommands.Paste,
				Icon = new AutoGrayImage { Source = IconManager.PasteIcon, Margin = IconMargins }
			};
			Items.Add(item);

			item = new MenuItem
			{
				Header = "_Delete",
				InputGestureText = "Del",
				Command = ApplicationCommands.Delete,
				Icon = new AutoGrayImage { Source = IconManager.DeleteIcon, Margin = IconMargins }
			};
			Items.Add(item);

			Items.Add(new Separator());

			item = new MenuItem
			{
				Header = "Select _all",
				InputGestureText = "Ctrl+A",
				Command = ApplicationCommands.SelectAll
			};
			Items.Add(item);

			// The target side and the two flags all come from m_isLeft, so a box serves exactly
			// one side.
			AddCustomCommands(m_isLeft ? CustomCommand.ExecuteCommandTarget.Left : CustomCommand.ExecuteCommandTarget.Right, m_isLeft, !m_isLeft);
		}

		/// <summary>
		/// The box's current text is returned as the single path, blank or not.
		/// </summary>
		protected override IList<string> GetPathsFromSender(object sender)
		{
			return new List<string> { m_owner.Path };
		}
	}
}
