/*
 * Edits a working copy of the controller's connection settings and hands it to the controller only
 * when Done is pressed. The constructor copies the current values into a fresh object that becomes
 * the DataContext. It also maps background updates onto a three-state checkbox by checking whether
 * the periodic task is really scheduled and enabled. The HTTPS checkbox handlers are attached
 * after the first load; they swap the port between its defaults and show an informational dialog.
 * SaveChangesAsync reads the controls, reschedules the task when the checkbox is definite, saves
 * and installs the settings, then refreshes nodes and navigates back, while the selected pivot
 * index survives navigation through page State.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using SnapSwitch.Controls;


namespace SnapSwitch
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// Key for the selected pivot index in page State, written in OnNavigatedFrom and read back
        /// in pivot_Loaded.
        /// </summary>
        const string PivotIndexStateKey = "PivotIndex";

        /// <summary>
        /// Working copy bound to the page; the controller's object is left alone until
        /// SaveChangesAsync replaces it, so Cancel discards edits.
        /// </summary>
        IsyConnectionSettings connectionSettings;

        public SettingsPage()
        {
            InitializeComponent();

            // map settings into temporary settings object
            this.connectionSettings = new IsyConnectionSettings();
            IsyController controller = App.Current.Controller;
            IsyConnectionSettings settings = controller.ConnectionSettings;
            // With no controller settings, the copy keeps its constructed defaults and the
            // live-tiles checkbox keeps its XAML state.
            if (settings != null)
            {
                this.connectionSettings.Host = settings.Host;
                this.connectionSettings.Port = settings.Port;
                this.connectionSettings.UseHttps = settings.UseHttps;
                this.connectionSettings.Username = settings.Username;
                this.connectionSettings.Password = settings.Password;
                this.connectionSettings.IncludePrograms = settings.IncludePrograms;
                this.connectionSettings.AlwaysQueryThermostat = settings.AlwaysQueryThermostat;

                if (settings.EnableBackgroundUpdates)
                {
                    // see if it's really enabled
                    PeriodicTask task = ScheduledActionService.Find(App.PeriodicTaskName) as PeriodicTask;
                    // Null marks the case where the setting is on but the task is missing or
                    // disabled. True means it is running, and false means the setting is off.
                    // SaveChangesAsync reschedules only for the two definite states.
                    if (task == null || !task.IsEnabled)
                    {
                        // disabled
                        enableLiveTilesCheckbox.IsChecked = null;
                    }
                    else
                    {
                        // enabled
                        enableLiveTilesCheckbox.IsChecked = true;
                    }
                }
                else
                {
                    enableLiveTilesCheckbox.IsChecked = false;
                }
            }
            // Bindings on the page read from the working copy, not from the controller's settings.
            DataContext = this.connectionSettings;

            // add event help for loaded event
            this.Loaded += SettingsPage_Loaded;
            // The saved pivot index can only be applied once the pivot itself has loaded.
            pivot.Loaded += new RoutedEventHandler(pivot_Loaded);

            // The firmware text is filled only when the controller already knows a version;
            // otherwise the XAML default stays.
            if (controller.FirmwareVersion != null)
            {
                this.isyVersionText.Text = String.Format("ISY firmware version: {0}", controller.FirmwareVersion);
            }
        }

        /// <summary>
        /// Save away the state that we are currently at
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Save away the index of the currently selected pivot item
            State[PivotIndexStateKey] = pivot.SelectedIndex;
        }

        /// <summary>
        /// State holds an index only after OnNavigatedFrom has run for this page, so a fresh visit
        /// keeps the pivot's default item; a stored 1 selects the second item.
        /// </summary>
        void pivot_Loaded(object sender, RoutedEventArgs e)
        {
            // if last time we were at a given pivot, restore it again
            if (this.State.ContainsKey(PivotIndexStateKey))
            {
                pivot.SelectedIndex = (int)this.State[PivotIndexStateKey];
            }
        }

        /// <summary>
        /// Handlers are attached on Loaded rather than in the constructor, so the initial checkbox
        /// state coming from the binding does not fire the port switch or the HTTPS dialog. They
        /// are attached once, though Loaded fires again on each return to the page.
        /// </summary>
        void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= SettingsPage_Loaded;
            useHttpsCheckBox.Checked += new RoutedEventHandler(useHttpsCheckBox_Checked);
            useHttpsCheckBox.Unchecked += new RoutedEventHandler(useHttpsCheckBox_Unchecked);
        }

        public Version AppVersion
        {
            get
            {
                Version version = App.Current.Version;
                return new Version(version.Major, version.Minor); // just major/minor
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Each arrival on the page puts the app-wide progress indicator into the system tray.
            SystemTray.ProgressIndicator = App.Current.ProgressIndicator;
        }
        /// <summary>
        /// Only a port still equal to the plain default is switched, so a port the user typed by
        /// hand is kept when HTTPS is turned on.
        /// </summary>
        void useHttpsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // default port: switch
            string port = portTextBox.Text;
            if (port == IsyConnectionSettings.DefaultPort.ToString())
            {
                portTextBox.Text = IsyConnectionSettings.DefaultHttpsPort.ToString();
            }

            // first-time warning
            TaskDialog.ShowDialog("HttpsCertInfo", null, result =>
                {
                    // none = didn't show dialog (e.g. previously shown): continue
                    if (result != DialogResult.OK && result != DialogResult.None)
                    {
                        // cancel
                        useHttpsCheckBox.IsChecked = false;
                    }

                    // OK or None keeps HTTPS on; any other result, Yes included, unchecks the box,
                    // which runs the Unchecked handler and restores the plain default port. Yes
                    // also opens the certificate help page.
                    if (result == DialogResult.Yes)
                    {
                        // show self-sign cert message
                        new WebBrowserTask { Uri = new Uri("http://www.vendor.example/app/isy-https") }.Show();
                    }
                });
        }

        /// <summary>
        /// Mirrors the Checked handler: only an unchanged default HTTPS port is switched back, so a
        /// hand-typed port survives.
        /// </summary>
        void useHttpsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // default port: switch
            string port = portTextBox.Text;
            if (port == IsyConnectionSettings.DefaultHttpsPort.ToString())
            {
                portTextBox.Text = IsyConnectionSettings.DefaultPort.ToString();
            }
        }

        void doneButton_Click(object sender, EventArgs e)
        {
            SaveChangesAsync();
        }

        /// <summary>
        /// Reads every field straight from the controls into the working copy, then applies any
        /// schedule change, saves, hands the copy to the controller, waits for any scheduling
        /// dialog, starts a node refresh and goes back.
        /// </summary>
        async Task SaveChangesAsync()
        {
            ushort port;
            // Empty, non-numeric or out-of-range text such as 70000 fails UInt16 parsing and falls
            // back to the default port for the chosen protocol.
            if (!UInt16.TryParse(portTextBox.Text, out port))
            {
                // if invalid, default
                port = useHttpsCheckBox.IsChecked == true ? IsyConnectionSettings.DefaultHttpsPort : IsyConnectionSettings.DefaultPort;
            }

            // populate
            connectionSettings.Host = hostTextBox.Text;
            connectionSettings.Port = port;
            connectionSettings.UseHttps = useHttpsCheckBox.IsChecked == true;
            connectionSettings.Username = usernameTextBox.Text;
            connectionSettings.Password = passwordTextBox.Password;
            connectionSettings.IncludePrograms = showProgramsCheckbox.IsChecked == true;
            connectionSettings.AlwaysQueryThermostat = queryThermostatCheckbox.IsChecked == true;
            connectionSettings.EnableBackgroundUpdates = enableLiveTilesCheckbox.IsChecked != false;    // non-false: true or indeterminate (default)

            Task<DialogResult> dialog = null;
            // An indeterminate box leaves the schedule as found while the setting is still saved
            // as enabled.
            if (enableLiveTilesCheckbox.IsChecked != null)
            {
                // actually change schedule
                // HACK: don't let this prevent settings from saving
                try
                {
                    // A scheduler failure only chooses a dialog; that dialog is awaited after
                    // saving, so the settings persist whatever the user answers.
                    App.Current.EnablePeriodicTask(connectionSettings.EnableBackgroundUpdates);
                }
                catch (InvalidOperationException)
                {
                    // comes back if background agents are disabled
                    dialog = TaskDialog.ShowDialogAsync("BackgroundTaskDisabled", null);
                }
                catch (SchedulerServiceException)
                {
                    dialog = TaskDialog.ShowDialogAsync("BackgroundTasksLimited", null);
                }
            }

            // persist to storage
            IsyConnectionSettings.SaveAsync(this.connectionSettings);

            // copy to controller
            IsyController controller = App.Current.Controller;
            // From here the controller and this page share the same settings object.
            controller.ConnectionSettings = this.connectionSettings;

            if (dialog != null)
            {
                // Holds the refresh and the navigation back until the scheduling warning is
                // closed.
                await dialog;
            }

            // update nodes (in background)
            controller.UpdateAllNodesAsync();

            // dismiss
            NavigationService.GoBack();
        }

        /// <summary>
        /// Leaves without copying anything back; edits on the working copy are dropped with the
        /// page.
        /// </summary>
        void cancelButton_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        void webLink_Click(object sender, RoutedEventArgs e)
        {
            new WebBrowserTask { Uri = new Uri("http://www.vendor.example/app/") }.Show();
        }

        void supportLink_Click(object sender, RoutedEventArgs e)
        {
            new EmailComposeTask { To = "support@vendor.example" }.Show();
        }

        void reviewLink_Click(object sender, RoutedEventArgs e)
        {
            var marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        void isyLink_Click(object sender, RoutedEventArgs e)
        {
            new WebBrowserTask { Uri = new Uri("http://universal-devices.com/mwiki/") }.Show();
        }

        void queryThermostatLink_Click(object sender, RoutedEventArgs e)
        {
            new WebBrowserTask { Uri = new Uri("http://www.vendor.example/app/thermostat") }.Show();
        }
    }
}
