/*
 * The main page lists the controller's favorites, scenes, devices and programs in pivot items, and
 * adds or removes the programs item according to the IncludePrograms setting. On leaving, it saves
 * the selected pivot index in page state, and it restores that index when the pivot loads. On the
 * first load it checks for a saved error report, updates the launch count and loads the connection
 * settings; it then either opens the settings page when no host is set or refreshes all nodes.
 * When the controller raises Loaded, the page moves off an empty favorites or scenes pivot.
 * Tapping a node opens the page for its type or toggles the node.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SnapSwitch
{
    public partial class MainPage : PhoneApplicationPage
    {
        private const string PivotIndexStateKey = "PivotIndex";

        public MainPage()
        {
            InitializeComponent();

            IsyController controller = App.Current.Controller;

            TiltEffect.SetIsTiltEnabled(this, true);

            // Set up some bindings
            this.rootGrid.Children.Remove(this.programsPivotItem);

            this.favoritesListBox.ItemsSource = controller.Favorites;
            this.favoritesListBox.SelectionChanged += HandleListBoxSelectionChanged;

            this.scenesListBox.ItemsSource = controller.Scenes;
            this.scenesListBox.SelectionChanged += HandleListBoxSelectionChanged;

            this.devicesListBox.ItemsSource = controller.Devices;
            this.devicesListBox.SelectionChanged += HandleListBoxSelectionChanged;

            this.programsListBox.ItemsSource = controller.Programs;
            this.programsListBox.SelectionChanged += HandleListBoxSelectionChanged;

            this.Loaded += HandleLoaded;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // The saved index is read back by pivot_Loaded; the handler is removed here and
            // re-added in OnNavigatedTo, so it runs only while the page is shown.
            this.State[PivotIndexStateKey] = this.pivot.SelectedIndex;
            pivot.Loaded -= pivot_Loaded;
        }

        void pivot_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.State.ContainsKey(PivotIndexStateKey))
            {
                int pivotIndex = (int)this.State[PivotIndexStateKey];
                // A saved index past the last item, such as 3 with only three items, means the
                // programs item may not be added yet; here null settings count as including
                // programs, and an index that still does not fit is ignored.
                if (pivotIndex >= pivot.Items.Count)
                {
                    // Pivot is probably trying to jump to the programs pivot before the settings are
                    // loaded; settings that leave programs out keep it away.
                    IsyConnectionSettings settings = App.Current.Controller.ConnectionSettings;
                    UpdatePivots(settings == null || settings.IncludePrograms);
                }
                if (pivotIndex < pivot.Items.Count)
                {
                    pivot.SelectedIndex = pivotIndex;
                }
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            pivot.Loaded += pivot_Loaded;

            IsyController controller = App.Current.Controller;
            SystemTray.ProgressIndicator = App.Current.ProgressIndicator;

            // Settings that are not loaded yet leave programs out here, unlike pivot_Loaded, which
            // treats null settings as including them.
            bool includePrograms = (controller.ConnectionSettings != null && controller.ConnectionSettings.IncludePrograms);
            UpdatePivots(includePrograms);
        }

        void HandleLoaded(object sender, RoutedEventArgs e)
        {
            // LoadAsync sets DataContext, so only the first Loaded starts a load; BeginInvoke runs
            // it after the current handler returns.
            if (this.DataContext == null)
            {
                this.Dispatcher.BeginInvoke(() => LoadAsync());
            }

            // Loaded fires on every return to the page, so the handler is removed before it is
            // added and the long-lived controller holds it once.
            IsyController controller = App.Current.Controller;
            controller.Loaded -= HandleControllerLoaded;
            controller.Loaded += HandleControllerLoaded;
        }

        void HandleControllerLoaded(object sender, EventArgs e)
        {
            this.SelectNonemptyPivot();
        }

        private void UpdatePivots(bool includePrograms)
        {
            // Visibility records whether the item is in the pivot: Collapsed means it has not been
            // added, and Visible means it has.
            if (includePrograms && this.programsPivotItem.Visibility == System.Windows.Visibility.Collapsed)
            {
                this.pivot.Items.Add(this.programsPivotItem);
                this.programsPivotItem.Visibility = System.Windows.Visibility.Visible;
            }
            else if (!includePrograms && this.programsPivotItem.Visibility == System.Windows.Visibility.Visible)
            {
                this.programsPivotItem.Visibility = System.Windows.Visibility.Collapsed;
                // Selection moves to the first item before removal, so the pivot is not left on
                // the item being removed.
                this.pivot.SelectedIndex = 0;
                this.pivot.Items.Remove(this.programsPivotItem);
            }
        }

        private void SelectNonemptyPivot()
        {
            IsyController controller = App.Current.Controller;
            // Nothing changes while there are no devices. An empty favorites item (index 0) moves
            // to scenes (1) if there are any, otherwise to devices (2). An empty scenes item moves
            // to favorites if there are any, otherwise to devices. The devices and programs items
            // are left as they are.
            if (controller.Devices.Count > 0)
            {
                if (this.pivot.SelectedIndex == 0 && controller.Favorites.Count == 0)
                {
                    if (controller.Scenes.Count > 0)
                    { 
                        this.pivot.SelectedIndex = 1;
                    }
                    else if (controller.Devices.Count > 0)
                    {
                        this.pivot.SelectedIndex = 2;
                    }
                }
                else if (this.pivot.SelectedIndex == 1 && controller.Scenes.Count == 0)
                {
                    if (controller.Favorites.Count > 0)
                    { 
                        this.pivot.SelectedIndex = 0;
                    }
                    else if (controller.Devices.Count > 0)
                    {
                        this.pivot.SelectedIndex = 2;
                    }
                }
            }
        }

        private async Task LoadAsync()
        {
            await ErrorReporting.CheckForSavedErrorReportAsync();
            Trial.UpdateLaunchCount();

            IsyController controller = App.Current.Controller;
            // A non-null DataContext marks the page as loaded for HandleLoaded, so later returns
            // to the page skip this method.
            this.DataContext = controller.Devices;

            if (controller.ConnectionSettings == null)
            {
                controller.ConnectionSettings = await IsyConnectionSettings.LoadAsync();
            }

            // Missing settings or an empty host send the user to the settings page instead of
            // querying the controller.
            if (controller.ConnectionSettings == null || controller.ConnectionSettings.Host == string.Empty)
            {
                this.NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
            }
            else
            {
                this.UpdatePivots(controller.ConnectionSettings.IncludePrograms);
                await controller.UpdateAllNodesAsync();
            }
        }

        /// <summary>
        /// Clearing the selection at once keeps the item from staying selected, so tapping the same
        /// item again raises SelectionChanged again.
        /// </summary>
        private void HandleListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((ListBox)sender).SelectedItem = null;
        }

        /// <summary>
        /// The type checks run in order and the first match wins; a node that matches none of them
        /// gets a null URI. The name is escaped and type-specific parameters are appended, so a
        /// dimmable scene adds "&amp;dimmable=True" after the address and name.
        /// </summary>
        public static Uri GetNodePageUri(IsyNode node)
        {
            Uri pageUri = null;
            string pageName = null;
            string specialParams = string.Empty;

            if (node is IsyScene)
            {
                pageName = "ScenePage";
                specialParams = "&dimmable=" + (((IsyScene)node).IsDimmable ? bool.TrueString : bool.FalseString);
            }
            else if (node is IsyDimmer)
            {
                pageName = "DimmerPage";
            }
            else if (node is IsyBasicSwitch)
            {  
                pageName = "SwitchPage";   
                specialParams = "&basic=1"; 
            }
            else if(node is IsySwitch)
            {
                pageName = "SwitchPage";
            }
            else if (node is IsyThermostat)
            {
                pageName = "ThermostatPage";
            }
            else if (node is IsyProgram)
            {
                pageName = "ProgramPage";
            }

            if (pageName != null)
            {
                // The name is escaped, so an '&', '#' or '=' in it stays part of the name.
                pageUri = new Uri("/" + pageName + ".xaml?address=" + node.Address + "&name=" + Uri.EscapeDataString(node.Name) + specialParams, UriKind.Relative);
            }

            return pageUri;
        }

        private void refreshButton_Click(object sender, EventArgs e)
        {
            var controller = App.Current.Controller;
            // The refresh task is started and the click handler returns without waiting for it.
            controller.UpdateAllNodesAsync();
        }

        private void settingsButton_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
        }

        private void nodeTitle_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // A null node matches no type check in GetNodePageUri, so it returns null and no
            // navigation happens.
            IsyNode node = (sender as FrameworkElement).DataContext as IsyNode;

            Uri pageUri = GetNodePageUri(node);
            if (pageUri != null)
            {
                this.NavigationService.Navigate(pageUri);
            }
        }

        private void nodeStatus_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            IsyNode node = (sender as FrameworkElement).DataContext as IsyNode;

            if (node != null)
            {
                // Only switches and scenes that are not sensor actuators are toggled: a node that
                // is on gets DOF, and one that is off gets DON.
                if (node is IsySwitch || node is IsyScene)
                {
                    if (!(node is IsySensorActuator))
                    {
                        var controller = App.Current.Controller;
                        string cmd = node.IsOn ? "DOF" : "DON";
                        controller.SendNodeCommandAsync(node, "cmd", cmd);

                        // Marking the tap as handled keeps it from routing on to parent elements.
                        e.Handled = true;
                    }
                }
            }
        }
    }
}
