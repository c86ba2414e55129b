/*
 * Counts launches of the trial build in a file in isolated storage and shows a confirm dialog on
 * some launches. Confirming the dialog opens the Marketplace detail page. UpdateLaunchCount does
 * its work once per process, guarded by a static flag.
 */
using System.IO;
using System.IO.IsolatedStorage;
using SnapSwitch.Controls;

namespace SnapSwitch
{
	public static class Trial
	{
		private const uint ReminderInterval = 10;
		private const uint ReminderInterval2 = 5;
		private const uint ReminderIncreaseLaunchCount = 40;

		private const string LaunchCountFilename = "launch.count";

		public static uint LaunchCount { get; private set; }

		private static bool isThisLaunchCounted = false;

		public static void UpdateLaunchCount()
		{
			if (isThisLaunchCounted)
				return;

			if (App.IsTrial) {
				using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication()) {
					if (isf.FileExists(LaunchCountFilename)) {
						using (var file = isf.OpenFile(LaunchCountFilename, FileMode.Open, FileAccess.Read))
							LaunchCount = new BinaryReader(file).ReadUInt32();
					}
					LaunchCount++;
					// FileMode.Create truncates the file, so it always holds just the latest
					// count.
					using (var file = isf.OpenFile(LaunchCountFilename, FileMode.Create, FileAccess.ReadWrite))
						new BinaryWriter(file).Write(LaunchCount);
				}

				// Reminds every fifth launch below 40, then every tenth: launches 5, 10, …, 35,
				// then 40, 50, 60. Outside trial mode nothing is read or written, and LaunchCount
				// stays 0.
				var interval = (uint)(LaunchCount >= ReminderIncreaseLaunchCount ?
					ReminderInterval : ReminderInterval2);
				if (LaunchCount % interval == 0)
					ShowTrialDialog();
			}

			isThisLaunchCounted = true;
		}

		public static void ShowTrialDialog()
		{
			TaskDialog.ShowConfirmDialog("TrialReminder", (object)LaunchCount, () => {
				// Launch marketplace
				var marketplaceDetailTask = new Microsoft.Phone.Tasks.MarketplaceDetailTask();
				marketplaceDetailTask.Show();
			});
		}
	}
}
