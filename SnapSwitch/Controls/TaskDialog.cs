/*
 * Shows modal dialogs on a phone page. Named TaskDialog instances are loaded once from
 * Dialogs.xaml into a static cache, and the same instance is reused for every call with that name.
 * Show puts the dialog into the page's root Grid, hides the application bar, captures Back, flags
 * the page and enters the Active state. A clicked item or Back sets Result and enters Inactive; on
 * that state change the dialog removes itself, undoes the page changes and raises Closed, which
 * ShowDialog forwards to the caller's handler. A page with an open dialog answers further requests
 * with None.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// Represents a modal task dialog.
    /// </summary>
    [TemplatePart(Name = TaskDialog.DialogPanelPart, Type = typeof(Panel))]
    [TemplatePart(Name = TaskDialog.DetailsBoxPart, Type = typeof(FrameworkElement))]
    [TemplateVisualState(GroupName = TaskDialog.ActiveStateGroup, Name = TaskDialog.ActiveState)]
    [TemplateVisualState(GroupName = TaskDialog.ActiveStateGroup, Name = TaskDialog.InactiveState)]
    public class TaskDialog : ItemsControl
    {
        /// <summary>
        /// Names the template part and the visual states the template must supply; the Active and
        /// Inactive states drive opening and closing.
        /// </summary>
        public const string DialogPanelPart = "DialogPanel";
        public const string DetailsBoxPart = "DetailsBox";
        public const string ActiveState = "Active";
        public const string InactiveState = "Inactive";
        public const string ActiveStateGroup = "ActiveStates";

        #region Title (DependencyProperty)

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(
                "Title", typeof(string), typeof(TaskDialog),
                new PropertyMetadata(string.Empty));

        public string Title
        {
            get { return (string)GetValue(TaskDialog.TitleProperty); }
            set { SetValue(TaskDialog.TitleProperty, value); }
        }

        #endregion

        #region Text (DependencyProperty)

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                "Text", typeof(string), typeof(TaskDialog),
                new PropertyMetadata(string.Empty));

        public string Text
        {
            get { return (string)GetValue(TaskDialog.TextProperty); }
            set { SetValue(TaskDialog.TextProperty, value); }
        }

        #endregion

        #region Details (DependencyProperty)

        public static readonly DependencyProperty DetailsProperty =
            DependencyProperty.Register(
                "Details", typeof(string), typeof(TaskDialog),
                new PropertyMetadata(string.Empty));

        public string Details
        {
            get { return (string)GetValue(TaskDialog.DetailsProperty); }
            set { SetValue(TaskDialog.DetailsProperty, value); }
        }

        #endregion

        #region Result (DependencyProperty)

        /// <summary>
        /// Show resets this to None. It is then set from the clicked item, or to Cancel for Back,
        /// before the closing transition starts.
        /// </summary>
        public static readonly DependencyProperty ResultProperty =
            DependencyProperty.Register(
                "Result", typeof(DialogResult), typeof(TaskDialog),
                new PropertyMetadata(DialogResult.None));

        public DialogResult Result
        {
            get { return (DialogResult)GetValue(TaskDialog.ResultProperty); }
            set { SetValue(TaskDialog.ResultProperty, value); }
        }

        #endregion

        /// <summary>
        /// Reduces the result to a single confirm callback: OK runs confirmHandler, Cancel and None
        /// do nothing, and any other result throws when the handler runs. With a null
        /// confirmHandler, the dialog is shown with no result handler.
        /// </summary>
        public static void ShowConfirmDialog(
            string dialogName,
            object dataContext,
            Action confirmHandler)
        {
            Action<DialogResult> resultHandler = null;
            if (confirmHandler != null)
            {
                resultHandler = (DialogResult result) =>
                {
                    switch (result)
                    {
                        case DialogResult.OK:
                            if (confirmHandler != null)
                            {
                                confirmHandler();
                            }
                            break;

                        case DialogResult.Cancel:
                        case DialogResult.None:
                            break;

                        default:
                            throw new InvalidOperationException("Unexpected dialog result: " + result);
                    }
                };
            }

            TaskDialog.ShowDialog(dialogName, dataContext, resultHandler);
        }

        #region ShowDialog

        public static void ShowDialog(string dialogName, object dataContext, Action<DialogResult> resultHandler)
        {
            // Null and empty names are both rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(dialogName))
            {
                throw new ArgumentNullException("dialogName");
            }

            var frame = Application.Current.RootVisual as PhoneApplicationFrame;
            var page = frame.Content as PhoneApplicationPage;
            // The flag is an attached property on the current page, set by Show and cleared when a
            // dialog finishes closing; a null page throws here.
            if (TaskDialog.GetIsTaskDialogActive(page))
            {
                // a dialog is already being shown
                if (resultHandler != null)
                {
                    // Reported through the dispatcher, so the handler runs after this call
                    // returns, just as a real result does.
                    page.Dispatcher.BeginInvoke(resultHandler, DialogResult.None);
                }
                return;
            }

            // The cache is filled on the first call and not rebuilt afterwards, so every later
            // call with the same name reuses one instance.
            if (dialogs == null)
            {
                LoadDialogs();
            }

            TaskDialog dialogToShow;
            // Names are the string resource keys of the TaskDialog entries in Dialogs.xaml.
            if (!dialogs.TryGetValue(dialogName, out dialogToShow))
            {
                throw new ArgumentException("Dialog not found: " + dialogName);
            }

            // The handler unsubscribes itself on the first Closed, and is attached only once Show
            // has succeeded, so reusing the shared instance never reports to an earlier caller.
            EventHandler closedHandler = null;
            if (resultHandler != null)
            {
                closedHandler = (sender, e) =>
                {
                    dialogToShow.Closed -= closedHandler;
                    dialogToShow.Dispatcher.BeginInvoke(resultHandler, dialogToShow.Result);
                };
            }

            dialogToShow.DataContext = dataContext;
            dialogToShow.Show();
            dialogToShow.Closed += closedHandler;
        }

        /// <summary>
        /// Adapts the callback form to a task. The result handler runs through the dispatcher, so
        /// the wait is moved to a thread-pool task. Blocking the UI thread on WaitOne would keep
        /// the queued handler from ever running and setting the signal.
        /// </summary>
        public static async Task<DialogResult> ShowDialogAsync(string dialogName, object dataContext = null)
        {
            var completedSignal = new ManualResetEvent(false);
            var completedResult = DialogResult.None;
            TaskDialog.ShowDialog(dialogName, dataContext, result =>
            {
                completedResult = result;
                completedSignal.Set();
            });

            await TaskEx.Run(() => completedSignal.WaitOne());
            // Closed only after the wait returns, by which time the handler has set the signal and
            // does not touch it again.
            completedSignal.Close();
            return completedResult;
        }

        #endregion

        #region Loading dialog theme resources

        /// <summary>
        /// Maps resource key to dialog instance; null until LoadDialogs first completes.
        /// </summary>
        private static Dictionary<string, TaskDialog> dialogs;

        /// <summary>
        /// Parses Dialogs.xaml as a resource dictionary and takes the three shared templates from
        /// it. It then registers every entry whose key is a non-empty string and whose value is a
        /// TaskDialog; other entries, including the templates, are skipped.
        /// </summary>
        private static void LoadDialogs()
        {
            var stream = Application.GetResourceStream(new Uri("Dialogs.xaml", UriKind.Relative));
            if (stream == null)
            {
                throw new InvalidOperationException("Dialogs.xaml resource not found.");
            }

            string themeXaml;
            using (var reader = new StreamReader(stream.Stream))
            {
                themeXaml = reader.ReadToEnd();
            }

            var resources = (IDictionary<object, object>)XamlReader.Load(themeXaml);
            var taskDialogTemplate = (ControlTemplate)resources["TaskDialogTemplate"];
            var taskDialogItemTemplate = (ControlTemplate)resources["TaskDialogItemTemplate"];
            var taskDialogItemContentTemplate = (DataTemplate)resources["TaskDialogItemContentTemplate"];

            // All three templates are required. This check runs before the cache is created, so a
            // failure leaves dialogs null and the next ShowDialog tries loading again.
            if (taskDialogTemplate == null || taskDialogItemTemplate == null || taskDialogItemContentTemplate == null)
            {
                throw new InvalidOperationException(
                    "Missing dialog template. The following templates must be defined in the Dialogs.xaml:\n" +
                    "\t<ControlTemplate x:Key='TaskDialogTemplate'>\n" +
                    "\t<ControlTemplate x:Key='TaskDialogItemTemplate'>\n" +
                    "\t<DataTemplate x:Key='TaskDialogItemContentTemplate'>");
            }

            dialogs = new Dictionary<string, TaskDialog>();

            foreach (var kvp in resources)
            {
                var dialogName = kvp.Key as string;
                var dialog = kvp.Value as TaskDialog;

                if (!string.IsNullOrEmpty(dialogName) && dialog != null)
                {
                    dialogs.Add(dialogName, dialog);

                    // Every dialog shares the same control and item templates. The content
                    // template becomes ItemTemplate, which PrepareContainerForItemOverride copies
                    // onto each item.
                    dialog.Template = taskDialogTemplate;
                    dialog.ItemTemplate = taskDialogItemContentTemplate;
                    // Every item must be a TaskDialogItem; any other item fails the cast here.
                    foreach (TaskDialogItem item in dialog.Items)
                    {
                        item.Template = taskDialogItemTemplate;
                    }
                }
            }

            // Empties the parsed dictionary; the dialogs stay reachable through the static cache.
            resources.Clear();
        }

        #endregion

        public TaskDialog()
        {
            this.DefaultStyleKey = typeof(TaskDialog);
            this.Visibility = Visibility.Collapsed;
        }

        public TaskDialog(string title)
            : this()
        {
            this.Title = title;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Runs when the template is applied, so the details box reflects Details at that
            // moment: empty or null Details collapses it.
            var detailsBox = (FrameworkElement)this.GetTemplateChild(DetailsBoxPart);
            detailsBox.Visibility = string.IsNullOrEmpty(this.Details)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // The panel is taken as the control's first visual child, the root of the applied
            // template, and the ActiveStates group is looked up on it. The state changes of that
            // group are what complete a close.
            var dialogPanel = (Panel)GetVisualChildren(this).FirstOrDefault();
            var visualStateGroup = GetVisualStateGroup(dialogPanel, ActiveStateGroup);
            visualStateGroup.CurrentStateChanged += visualStateGroup_CurrentStateChanged;

            // initialize state
            VisualStateManager.GoToState(this, TaskDialog.InactiveState, false);
        }

        /// <summary>
        /// Searches the element's state groups by name and returns null when there are no groups or
        /// none matches.
        /// </summary>
        private static VisualStateGroup GetVisualStateGroup(FrameworkElement element, string groupName)
        {
            VisualStateGroup group = null;

            var groups = VisualStateManager.GetVisualStateGroups(element);
            if (groups != null)
            {
                foreach (VisualStateGroup g in groups)
                {
                    if (g.Name == groupName)
                    {
                        group = g;
                        break;
                    }
                }
            }

            return group;
        }

        public event EventHandler Closed;

        /// <summary>
        /// Each item serves as its own container, so items must be TaskDialogItem instances;
        /// anything else throws.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            if (!(item is TaskDialogItem))
            {
                throw new InvalidOperationException("Items must be of type TaskDialogItem.");
            }

            return true;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var dialogItem = (TaskDialogItem)item;
            dialogItem.ContentTemplate = this.ItemTemplate;
            // Paired with the unsubscribe in ClearContainerForItemOverride.
            dialogItem.Click += taskDialogItem_Click;
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            var dialogItem = (TaskDialogItem)item;
            dialogItem.Click -= taskDialogItem_Click;
        }

        /// <summary>
        /// Shows the task dialog.
        /// </summary>
        public void Show()
        {
            // Cleared first, so a result from an earlier showing of this shared instance is not
            // reported again.
            this.Result = DialogResult.None;

            var frame = Application.Current.RootVisual as PhoneApplicationFrame;
            var page = frame.Content as PhoneApplicationPage;
            var grid = page.Content as Grid;
            if (grid == null)
            {
                throw new InvalidOperationException("TaskDialog requires the current Page to have a Grid as its root layout element.");
            }

            // Spans every defined row and column so the dialog covers the whole grid. For example,
            // a grid with three rows and no column definitions gives RowSpan 3 and keeps the
            // default column span.
            if (grid.RowDefinitions.Count > 0)
            {
                this.SetValue(Grid.RowSpanProperty, grid.RowDefinitions.Count);
            }

            if (grid.ColumnDefinitions.Count > 0)
            {
                this.SetValue(Grid.ColumnSpanProperty, grid.ColumnDefinitions.Count);
            }

            // in some situations, phone tries to adjust layout to accomodate
            // a soft keyboard; this can cause the dialog to appear clipped
            // by the animation in some cases, so remove the margin
            this.Margin = GetInverseThickness(grid.Margin);

            // Added after the page content, so it draws above it.
            grid.Children.Add(this);

            // Remembers whether the bar was visible, so closing re-shows it only if this call hid
            // it.
            restoreAppBar = page.ApplicationBar != null && page.ApplicationBar.IsVisible;
            if (restoreAppBar)
            {
                // hide app bar
                page.ApplicationBar.IsVisible = false;
            }

            // intercept hardware Back button if it's pressed while the dialog is open
            page.BackKeyPress += hostPage_BackKeyPress;

            // flag that the page has an active modal dialog
            TaskDialog.SetIsTaskDialogActive(page, true);

            // show the dialog
            this.ApplyTemplate();
            // Made visible before the transition, so the Active state's animation plays on screen.
            this.Visibility = Visibility.Visible;
            VisualStateManager.GoToState(this, TaskDialog.ActiveState, true);
        }

        private bool restoreAppBar;

        /// <summary>
        /// Passes a null sender so taskDialogItem_Click records Cancel; setting e.Cancel keeps the
        /// page from navigating back.
        /// </summary>
        private void hostPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            // closing the dialog via the hardware Back button functions like Cancel
            e.Cancel = true;
            taskDialogItem_Click(null, null);
        }

        /// <summary>
        /// Only starts the closing transition. Removal, cleanup and Closed happen in
        /// visualStateGroup_CurrentStateChanged once the group reports the move to Inactive.
        /// </summary>
        private void taskDialogItem_Click(object sender, RoutedEventArgs e)
        {
            var dialogItem = (TaskDialogItem)sender;
            this.Result = (sender != null) ? dialogItem.Result : DialogResult.Cancel;
            VisualStateManager.GoToState(this, TaskDialog.InactiveState, true);
        }

        /// <summary>
        /// Acts only on a move from Active to Inactive, so the initial Inactive state set in
        /// OnApplyTemplate does nothing.
        /// </summary>
        private void visualStateGroup_CurrentStateChanged(object sender, VisualStateChangedEventArgs e)
        {
            if (e.OldState != null && e.OldState.Name == TaskDialog.ActiveState &&
                e.NewState != null && e.NewState.Name == TaskDialog.InactiveState)
            {
                // the dialog is closed
                this.Visibility = Visibility.Collapsed;

                // find grid that contains page content
                var grid = (Grid)GetVisualAncestors(this).FirstOrDefault(o => o is Grid);

                // remove dialog from grid
                grid.Children.Remove(this);

                // The page is found by walking up from the grid, since the dialog has just been
                // removed from the tree.
                var page = (PhoneApplicationPage)GetVisualAncestors(grid).FirstOrDefault(o => o is PhoneApplicationPage);

                if (restoreAppBar)
                {
                    // restore app bar
                    page.ApplicationBar.IsVisible = true;
                }

                // unregister hardware Back button handler
                page.BackKeyPress -= hostPage_BackKeyPress;

                // flag that the page no longer has an active modal dialog
                TaskDialog.SetIsTaskDialogActive(page, false);

                // Raised last, after the page flag is cleared, so a handler reacting to Closed can
                // open another dialog on the same page.
                if (this.Closed != null)
                {
                    this.Closed(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Negates each side, which cancels the grid's margin. For example, a grid margin of
        /// 12,0,12,0 gives -12,0,-12,0.
        /// </summary>
        private static Thickness GetInverseThickness(Thickness t)
        {
            return new Thickness(-t.Left, -t.Top, -t.Right, -t.Bottom);
        }

        #region IsTaskDialogActive (IsTaskDialogActiveProperty)

        /// <summary>
        /// Attached to the page rather than the dialog, so a page can hold only one open dialog at
        /// a time, whichever instance it is.
        /// </summary>
        public static readonly DependencyProperty IsTaskDialogActiveProperty =
            DependencyProperty.RegisterAttached(
                "IsTaskDialogActive", typeof(bool),
                typeof(TaskDialog), new PropertyMetadata(false));

        public static bool GetIsTaskDialogActive(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            return (bool)page.GetValue(TaskDialog.IsTaskDialogActiveProperty);
        }

        public static void SetIsTaskDialogActive(Page page, bool value)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            page.SetValue(TaskDialog.IsTaskDialogActiveProperty, value);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Lazily yields the parent chain from the nearest parent up to the root, excluding the
        /// element itself.
        /// </summary>
        private static IEnumerable<DependencyObject> GetVisualAncestors(DependencyObject element)
        {
            DependencyObject parent = element;
            while ((parent = VisualTreeHelper.GetParent(parent)) != null)
            {
                yield return parent;
            }
        }

        private static IEnumerable<DependencyObject> GetVisualChildren(DependencyObject element)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childCount; i++)
            {
                yield return VisualTreeHelper.GetChild(element, i);
            }
        }

        #endregion
    }
}
