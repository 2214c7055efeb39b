/*
 * Runs a long task on a background worker and shows a modal progress dialog only if the task takes
 * longer than about a second. Run starts the worker, polls on the calling thread, and shows the
 * dialog if the work is still running. The task reports through SetProgress and is expected to
 * poll IsCancelled; RunWorkerCompleted closes the window, and Run rethrows an error the task
 * threw. Progress is mirrored to the main window's taskbar button and cleared when the dialog
 * closes.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Shell;

#nullable disable

namespace Diffinity
{
	public class QuitException : Exception
	{
	}

	/// <summary>
	/// Interaction logic for DiffProgress.xaml
	/// </summary>
	public sealed partial class DiffProgress : Window, DiffCore.IDiffProgress
	{
		public bool IsCancelled { get; set; }
		public bool IsDone { get; set; }

		/// <summary>
		/// Set once the window has loaded; until then SetProgress only stores the percentage.
		/// </summary>
		public bool m_showDialogTriggered;
        int m_progressPercent;

		public DiffProgress(Window owner, string text)
		{
			this.InitializeComponent();
			this.Owner = owner;
			TitleText.Text = text;
			Loaded += DiffProgress_Loaded;
		}

		private void DiffProgress_Loaded(object sender, RoutedEventArgs e)
		{
			m_showDialogTriggered = true;
			// Replays the last percentage reported before the window was on screen.
			SetProgress(m_progressPercent, TitleText.Text);
			Loaded -= DiffProgress_Loaded;
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			var app = (System.Windows.Application.Current as App);
			if (app.Win != null)
			{
                app.Win.TaskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
			}
		}

		public void SetProgress(int percent, string text)
		{
			m_progressPercent = percent;

			if (!m_showDialogTriggered)
				return;

			try
			{
                // Invoke blocks the worker until the UI thread applies the update. Any exception
                // is swallowed, so reporting never fails the task.
                this.Dispatcher.Invoke(() =>
                {
                    TitleText.Text = text;

                    if (TheProgress != null)
                    {
                        TheProgress.Value = m_progressPercent;
                    }

                    var app = (System.Windows.Application.Current as App);
                    if (app.Win != null)
                    {
                        app.Win.TaskBarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                        // Taskbar progress runs from 0 to 1, so 45 percent becomes 0.45.
                        app.Win.TaskBarItemInfo.ProgressValue = percent / 100.0;
                    }
                });
			}
			catch
			{
			}
		}

		public static bool Run(Action<DiffProgress> action, string text)
		{
			var app = (System.Windows.Application.Current as App);
			if (app.Win == null || app.Win.MainWindowIsClosed)
			{
				return false;
			}

			var p = new DiffProgress(app.Win, text);

			var bg = new BackgroundWorker();
			Exception error = null;
			bg.DoWork += (s, e) =>
			{
				action(p);
				p.IsDone = true;
			};
			bg.RunWorkerCompleted += (s, e) =>
			{
				error = e.Error;
				p.IsDone = true;
				p.Close();
			};
			bg.RunWorkerAsync();

            // Waits up to 40 polls of 25 ms, about one second, so short tasks finish without the
            // dialog appearing.
            for (int l = 0; l < 1000; l += 25)
            {
                if (p.IsCancelled || p.IsDone)
                    break;
                Thread.Sleep(25);
            }

            // ShowDialog blocks until RunWorkerCompleted closes the window; any cursor override is
            // cleared first.
            if (!p.IsCancelled && !p.IsDone)
			{
				System.Windows.Input.Mouse.OverrideCursor = null;
				p.ShowDialog();
			}

			// A task that threw never sets IsDone itself, so the dialog was shown and closed by
			// RunWorkerCompleted; its error goes on to the caller as a direct call's would.
			if (error != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();

			return !p.IsCancelled;
		}

		private void Quit_Click(object sender, RoutedEventArgs e)
		{
			var app = (System.Windows.Application.Current as App);
			TitleText.Text = "Cancelling...";
			IsCancelled = true;
			app.CatchAllExceptions = false;
			// Unlike Cancel, this turns off App.CatchAllExceptions and throws QuitException out of
			// the click handler on the UI thread.
			throw new QuitException();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			TitleText.Text = "Cancelling...";
			// Only sets the flag; the task must notice it, and the dialog stays open until the
			// worker completes and closes it.
			IsCancelled = true;
			CancelButton.IsEnabled = false;
		}
	}
}
