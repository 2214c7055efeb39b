/*
 * Dialog that loads the tag-changes options and the last tags from the app settings into its
 * controls. It writes them back and saves them both on Apply and on close. Apply runs
 * TagChanges.Perform on the active comparison tab and leaves the dialog open, so it can be applied
 * again.
 */
using Lidgren.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Diffinity
{
	/// <summary>
	/// Interaction logic for TagChangesDialog.xaml
	/// </summary>
	public partial class TagChangesDialog : Window
	{
		public TagChangesDialog(Window owner)
		{
			InitializeComponent();

			App app = App.Current as App;
			var o = app.Settings.TagChangesOptions;
			ShrinkEmptyLines.IsChecked = (o & TagChangesOptions.ShrinkEmptyLines) != 0;
			TagRemovals.IsChecked = (o & TagChangesOptions.RemoveAdditionTags) != 0;
			MatchIndentation.IsChecked = (o & TagChangesOptions.MatchIndentation) != 0;
			StartTag.Text = app.Settings.TagChangesLastStartTag;
			EndTag.Text = app.Settings.TagChangesLastEndTag;
			// In the side combo box, index 0 is Left and index 1 is Right.
			var isLeft = (o & TagChangesOptions.ApplyToLeft) == TagChangesOptions.ApplyToLeft;
			ApplySide.SelectedIndex = isLeft ? 0 : 1;
			Owner = owner;
		}

		protected override void OnClosed(EventArgs e)
		{
			SaveSettingsFromDialog();
			base.OnClosed(e);
		}

		void SaveSettingsFromDialog()
		{
			// Options are rebuilt from the controls alone, starting from no flags set.
			TagChangesOptions options = (TagChangesOptions)0;
			if(ShrinkEmptyLines.IsChecked == true)
				options |= TagChangesOptions.ShrinkEmptyLines;
			if (TagRemovals.IsChecked == true)
				options |= TagChangesOptions.RemoveAdditionTags;
			if (MatchIndentation.IsChecked == true)
				options |= TagChangesOptions.MatchIndentation;
			if (ApplySide.SelectedIndex == 0)
				options |= TagChangesOptions.ApplyToLeft;
			App app = App.Current as App;
			app.Settings.TagChangesOptions = options;
			app.Settings.TagChangesLastStartTag = StartTag.Text;
			app.Settings.TagChangesLastEndTag = EndTag.Text;
			app.Settings.Save();
		}

		private void Apply(object sender, RoutedEventArgs e)
		{
			// Saving first lets Perform read the values just entered from the settings.
			SaveSettingsFromDialog();
			App app = App.Current as App;

			DiffTabControl tabControl = app.Win.GetActiveDiffTabControl();
			if (tabControl != null)
			{
				try
				{
					Mouse.OverrideCursor = Cursors.Wait;
					// A wait cursor is shown while Perform runs, and the finally block restores
					// the normal cursor even if Perform throws.
					TagChanges.Perform(tabControl.Doc, app.Settings.TagChangesLastStartTag, app.Settings.TagChangesLastEndTag, app.Settings.TagChangesOptions);
				}
				finally
				{
					Mouse.OverrideCursor = null;
				}
			}
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Escape closes the dialog, which also saves the settings through OnClosed.
			if (e.Key == Key.Escape)
				Close();
		}
	}
}
