/*
 * Application entry object: it builds the root frame and progress indicator, creates one
 * IsyController and reacts to its status, error, load and property-change events. When the
 * controller reports its connection settings, the background periodic task is rescheduled once to
 * match the background-updates flag. Controller errors become dialogs that can lead to the
 * settings page, a help web page or an error report. When the controller finishes loading, the
 * pinned tiles are refreshed. A value converter for percentage text sits alongside.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using SnapSwitch.Controls;
using Microsoft.Phone.Tasks;

namespace SnapSwitch
{
    public partial class App : Application
    {
        /// <summary>
        /// Set by EnablePeriodicTask, so the automatic reschedule in Controller_PropertyChanged
        /// runs at most once per process, even if scheduling then fails.
        /// </summary>
        private bool periodicTaskRefreshed;

        /// <summary>
        /// The one key for Find, Remove and Add on the scheduler, so every lookup and replacement
        /// of the task uses the same name.
        /// </summary>
        public const string PeriodicTaskName = "SnapSwitchAgent";
        public const string PeriodicTaskDescription = "This task periodically updates Snap Switch pinned device and program tiles.";
		
        public static App Current
        {
            // Valid only because this class is the running Application; the cast would fail
            // otherwise.
            get { return (App)Application.Current; }
        }

		public static bool IsTrial
		{
			get;
			private set;
		}
		
        public App()
        {
			// Read once at construction; the value does not change while the process runs.
			IsTrial = (new Microsoft.Phone.Marketplace.LicenseInformation()).IsTrial();

            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
            }

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            RootFrame = new PhoneApplicationFrame();
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            RootVisual = RootFrame;

            // Created hidden and indeterminate; Controller_Status later toggles its visibility and
            // text.
            ProgressIndicator = new ProgressIndicator() { IsIndeterminate = true, IsVisible = false };

			// Handlers are attached here, before any page exists, so no controller event raised
			// after construction goes unhandled.
			Controller = new IsyController();
			Controller.Status += Controller_Status;
			Controller.Error += Controller_Error;
            Controller.Loaded += Controller_Loaded;
            Controller.PropertyChanged += Controller_PropertyChanged;
        }

        public IsyController Controller
        {
            get;
            private set;
        }

		public PhoneApplicationFrame RootFrame
		{
			get;
			private set;
		}

        public ProgressIndicator ProgressIndicator
        {
            get;
            private set;
        }

        public bool AreLiveTilesEnabled
        {
            get
            {
                // Null settings count as disabled, so this never dereferences missing settings.
                bool enabled = Controller.ConnectionSettings != null ? Controller.ConnectionSettings.EnableBackgroundUpdates : false;

                if (enabled)
                {
                    // The setting alone is not enough: the task must also be registered and
                    // enabled, which it may not be if the user turned off background work for the
                    // app.
                    PeriodicTask periodicTask = ScheduledActionService.Find(App.PeriodicTaskName) as PeriodicTask;
                    enabled = periodicTask != null && periodicTask.IsEnabled;
                }

                return enabled;
            }
        }

        private void Controller_Loaded(object sender, EventArgs e)
        {
            // The controller is passed only when live tiles are enabled; otherwise the agent
            // receives null with the current set of pinned tiles.
            SnapSwitchAgent.UpdateTilesAsync(ShellTile.ActiveTiles.ToArray(), AreLiveTilesEnabled ? Controller : null);
        }

        private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to a non-null ConnectionSettings change and only while no reschedule has
            // happened yet.
            if (e.PropertyName == "ConnectionSettings" && Controller.ConnectionSettings != null && !periodicTaskRefreshed)
            {
                try
                {
                    EnablePeriodicTask(Controller.ConnectionSettings.EnableBackgroundUpdates);
                }
                catch (InvalidOperationException)
                {
                }
                catch (SchedulerServiceException)
                {
                    // Periodic task schedule limit is reached. This is OK.
                }
            }
        }

        /// <summary>
        /// Always removes any existing task first and then adds a fresh one only when enabling,
        /// since the scheduler throws InvalidOperationException when adding a name that already
        /// exists. Passing false leaves no task registered.
        /// </summary>
        public void EnablePeriodicTask(bool enable)
        {
            // Set before any scheduler call, so a throwing Add still counts as the one refresh.
            periodicTaskRefreshed = true;

            PeriodicTask periodicTask = ScheduledActionService.Find(App.PeriodicTaskName) as PeriodicTask;

            if (periodicTask != null)
            {
                ScheduledActionService.Remove(periodicTask.Name);
            }

            if (enable)
            {                
                periodicTask = new PeriodicTask(App.PeriodicTaskName);
                periodicTask.Description = App.PeriodicTaskDescription;
                
                ScheduledActionService.Add(periodicTask);
            }
        }

        private void Controller_Status(object sender, IsyStatusEventArgs e)
        {
            // A null message clears the text, so a stale message is not left on screen.
            ProgressIndicator.IsVisible = e.IsActive;
            ProgressIndicator.Text = e.Message ?? String.Empty;
        }

        private void Controller_Error(object sender, IsyErrorEventArgs e)
        {
            // Each case shows a dialog keyed by a resource name; error kinds not listed here show
            // nothing.
            switch( e.Error )
            {
            case IsyError.NetworkNotAvailable:
                TaskDialog.ShowConfirmDialog("NetworkNotAvailable", null, null);
                break;

            case IsyError.ConnectionFailed:
                // OK leads to the settings page and Yes opens a help page in the browser; any
                // other result does nothing.
                TaskDialog.ShowDialog("IsyConnectionFailed", null, delegate(DialogResult result)
                {
                    if (result == DialogResult.OK)
                    {
                        GoToConnectionSettings();
                    }
                    else if (result == DialogResult.Yes)
                    {
                        WebBrowserTask browserTask = new WebBrowserTask();
                        browserTask.Uri = new Uri(@"http://vendor.example/snapswitch/snapswitch-connection");
                        browserTask.Show();
                    }
                });
                break;

            case IsyError.BadCredentials:
                // The confirm callback sends the user to settings so the credentials can be
                // corrected.
                TaskDialog.ShowConfirmDialog("IsyBadCredentials", null, delegate
                {
                    GoToConnectionSettings();
                });
                break;

            case IsyError.ErrorResponse:
                {
                    // ErrorResponse carries no exception, so the report holds only the request and
                    // the response text.
                    string details = "REQUEST:\n" + e.Request + "\n\nRESPONSE:\n" + e.Response;

                    // The report is submitted only if the user confirms; the same details string
                    // is both shown and sent.
                    TaskDialog.ShowConfirmDialog("IsyError", details, delegate
                    {
                        // Submit report
				        ErrorReporting.SubmitErrorReport("ISY Error", details);
                    });
                }
                break;

            case IsyError.ParseError:
                {
                    // ParseError and DataError both call e.Exception.ToString(), so
                    // these errors must always carry an exception or this line throws.
                    string details = e.Exception.ToString() + "\n\nREQUEST:\n" + e.Request + "\n\nRESPONSE:\n" + e.Response;

                    TaskDialog.ShowConfirmDialog("IsyParseError", details, delegate
                    {
                        // Submit report
                        ErrorReporting.SubmitErrorReport("ISY Parse Error", details);
                    });
                }
                break;

            case IsyError.DataError:
                {
                    // Built like the ParseError report, differing only in the dialog key and the
                    // report title.
                    string details = e.Exception.ToString() + "\n\nREQUEST:\n" + e.Request + "\n\nRESPONSE:\n" + e.Response;

                    TaskDialog.ShowConfirmDialog("IsyDataError", details, delegate
                    {
                        // Submit report
                        ErrorReporting.SubmitErrorReport("ISY Data Error", details);
                    });
                }
                break;
            }
        }

        private void GoToConnectionSettings()
        {
            // Navigates only when the frame currently holds a PhoneApplicationPage; otherwise the
            // request is silently dropped.
            PhoneApplicationPage page = RootFrame.Content as PhoneApplicationPage;

            if (page != null)
            {
                page.NavigationService.Navigate(new Uri(@"/SettingsPage.xaml", UriKind.Relative));
            }
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // Code to execute if a navigation fails
        void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Without a debugger, a failed navigation is ignored here.
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

		/// <summary>
		/// Handled is never set, so the exception still follows the default unhandled path after
		/// this runs.
		/// </summary>
		void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
		{
			Exception ex = e.ExceptionObject;

			if (Debugger.IsAttached)
			{
				// An unhandled exception has occurred; break into the debugger
				Debugger.Break();
			}
			else
			{
				if (ex != null)
				{
					// The report is only saved when no debugger is attached and the exception
					// object exists.
					ErrorReporting.SaveErrorReport(ex);
				}
			}
		}

        public Version Version
        {
            get
            {

                string assemblyName = typeof(App).Assembly.FullName;
                // Skips past the key to the first digit of the version within the assembly's full
                // name.
                int index = assemblyName.IndexOf("Version=") + "Version=".Length;
                int endIndex = assemblyName.IndexOf(',', index + 1);
                string versionName = assemblyName.Substring(index, endIndex - index);
                Version version = new Version(versionName);
                return new Version(version.Major, version.Minor, version.Build);
            }
        }
    }
	
	/// <summary>
	/// Formats a value as a whole percentage of the binding parameter, which is the full-scale
	/// value.
	/// </summary>
	public class ValueToPercentConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			double parameterValue = System.Convert.ToDouble(parameter);
			double convertedValue = System.Convert.ToDouble(value) / parameterValue;

			// For value 45 and parameter 60: 45 / 60 = 0.75, times 100 is 75, giving "75%".
			// Math.Round rounds midpoints to even by default.
			return string.Format("{0}%", (int)Math.Round(convertedValue * 100));
		}

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// One-way only: the text cannot be turned back into a value.
			throw new NotSupportedException();
		}
	}
}
