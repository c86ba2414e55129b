/*
 * Binds a program node to two checkboxes and a run button. Enable and disable go to the node as
 * commands. A per-program run-on-launch flag lives in isolated storage. When the node's state
 * first arrives on a page opened from a tile, the program runs once if that flag is set.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Tasks;

namespace SnapSwitch
{
	public partial class ProgramPage : NodePage
	{
		public ProgramPage()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The key contains the node address, so each program has its own flag. Only the key's
		/// presence is read; the stored value is ignored.
		/// </summary>
		private string RunOnLaunchSettingsKey
		{
			get { return "RunOnLaunch(" + Node.Address + ")"; }
		}

		private bool hasRunOnLaunch;

		protected override void HandleNodePropertyChanged(object sender,
			System.ComponentModel.PropertyChangedEventArgs e)
		{
			var program = (IsyProgram)Node;
			if (e.PropertyName == null || e.PropertyName == "IsEnabled")
			{
				// Update UI
				isEnabledCheckbox.IsChecked = program.IsEnabled;
				runOnLaunchCheckbox.IsEnabled = program.IsEnabled;
				if (program.IsEnabled) {
					var settings = IsolatedStorageSettings.ApplicationSettings;
					runOnLaunchCheckbox.IsChecked = settings.Contains(RunOnLaunchSettingsKey);
					// Runs only when the saved flag is set, this is a full refresh (null property
					// name), it has not already run on this page instance, and the page was opened
					// with a fromTile query parameter.
					if (runOnLaunchCheckbox.IsChecked == true &&
						e.PropertyName == null && !hasRunOnLaunch &&
						NavigationContext.QueryString.ContainsKey("fromTile"))
					{
						// Only run on value of first update
						hasRunOnLaunch = true;
						runButton_Click(this, new RoutedEventArgs());
					}
				}
			}
		}

		private void runButton_Click(object sender, RoutedEventArgs e)
		{
			var program = (IsyProgram)Node;
			if (program != null) {
				SendNodeCommand("run");
			}
		}

		private void isEnabledCheckbox_Checked(object sender, RoutedEventArgs e)
		{
			var program = (IsyProgram)Node;
			// Comparing with IsEnabled stops the IsChecked update made in
			// HandleNodePropertyChanged from sending an enable straight back to the node.
			if (program != null && !program.IsEnabled) {
				SendNodeCommand("enable");
				runOnLaunchCheckbox.IsEnabled = true;
			}
		}

		private void isEnabledCheckbox_Unchecked(object sender, RoutedEventArgs e)
		{
			var program = (IsyProgram)Node;
			if (program != null && program.IsEnabled) {
				SendNodeCommand("disable");
				// Unchecking here raises runOnLaunchCheckbox_Unchecked, which removes the saved
				// flag. As a result, disabling a program also clears run-on-launch.
				runOnLaunchCheckbox.IsChecked = false;
				runOnLaunchCheckbox.IsEnabled = false;
			}
		}

		private void runOnLaunchCheckbox_Checked(object sender, RoutedEventArgs e)
		{
			var settings = IsolatedStorageSettings.ApplicationSettings;
			settings[RunOnLaunchSettingsKey] = true;
			settings.Save();
		}

		private void runOnLaunchCheckbox_Unchecked(object sender, RoutedEventArgs e)
		{
			var settings = IsolatedStorageSettings.ApplicationSettings;
			settings.Remove(RunOnLaunchSettingsKey);
			settings.Save();
		}

	}
}
