/*
 * Wraps a platform ApplicationBar in an ItemsControl so that its icon buttons and menu items can
 * be declared and bound in XAML. Every change to Items runs Invalidate, which copies the visible
 * button and menu wrappers into the wrapped bar. On Loaded the control finds its page in the
 * visual tree and installs the wrapped bar as the page's bar. Inside a pivot it does so only while
 * its own pivot item is selected. Bar properties either forward straight to the wrapped bar or
 * live in dependency properties whose change callbacks push each new value across.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace SnapSwitch.Controls
{
    [ContentProperty("Items")]
    public class BindableApplicationBar : ItemsControl, IApplicationBar
    {
        /// <summary>
        /// The bar the page actually shows. It is created once, so every forwarded setting stays on
        /// the same instance across repeated loads.
        /// </summary>
        readonly ApplicationBar applicationBar;
        /// <summary>
        /// Found on the first Loaded and kept afterwards, so later loads skip the tree walk.
        /// </summary>
        PhoneApplicationPage page;
        /// <summary>
        /// The last pivot that was given a SelectionChanged handler; it stays null until the
        /// control first loads inside a pivot.
        /// </summary>
        Pivot subscribedPivot;

        public BindableApplicationBar()
        {
            applicationBar = new ApplicationBar();
            Loaded += new RoutedEventHandler(HandleLoaded);
        }

        /// <summary>
        /// Both lists return the same Items collection; Invalidate sorts the entries into buttons
        /// and menu items by their wrapper type.
        /// </summary>
        public IList Buttons
        {
            get { return Items; }
        }

        public IList MenuItems
        {
            get { return Items; }
        }

        /// <summary>
        /// Starts at the direct visual parent and climbs until an element of type T is found,
        /// returning null at the root. It only finds ancestors once the control is in the live
        /// tree, which is true by the time Loaded runs.
        /// </summary>
        T GetParent<T>() where T : FrameworkElement
        {
            DependencyObject element = VisualTreeHelper.GetParent(this);
            T parent = element as T;
            while (parent == null && element != null)
            {
                element = VisualTreeHelper.GetParent(element);
                parent = element as T;
            }
            return parent;
        }

        void LoadDesignerTemplate()
        {
            // Builds a look-alike of the bar as XAML text for the design tool: a chrome-coloured
            // strip with one circle and label per icon button. It then parses the text with
            // XamlReader and uses it as this control's template. Menu items are not drawn.
            string template = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Background='{StaticResource PhoneChromeBrush}'><StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>";
            foreach (BindableApplicationBarIconButton button in Items.OfType<BindableApplicationBarIconButton>())
            {
                string buttonTemplate = "<StackPanel Orientation='Vertical'><Ellipse Stroke='{StaticResource PhoneForegroundBrush}' StrokeThickness='3' Width='48' Height='48' Margin='24 12 24 8' /><TextBlock Text='" + button.Text + "' FontSize='12' Margin='0 0 0 12' HorizontalAlignment='Center' /></StackPanel>";
                template += buttonTemplate;
            }
            template += "</StackPanel></StackPanel></ControlTemplate>";
            Template = (ControlTemplate)XamlReader.Load(template);
        }

        void HandleLoaded(object sender, RoutedEventArgs e)
        {
            // In the designer the handler stops after applying the mock template, so no page bar
            // is set.
            if (DesignerProperties.IsInDesignTool)
            {
                LoadDesignerTemplate();
                return;
            }

            if (page == null)
            {
                page = GetParent<PhoneApplicationPage>();
            }

            Pivot pivot = null;
            // A pivot item counts only when its direct parent is a Pivot; otherwise pivot stays
            // null and the bar is attached to the page unconditionally.
            PivotItem pivotItem = GetParent<PivotItem>();
            if (pivotItem != null)
            {
                pivot = pivotItem.Parent as Pivot;
            }

            if (pivot != null)
            {
                // Inside a pivot, the bar is attached only while its own pivot item is selected,
                // so each item can show a different bar. The handler is added once per pivot, not
                // on every Loaded.
                if (pivot != subscribedPivot)
                {
                    subscribedPivot = pivot;
                    // The lambda captures this load's pivot and pivotItem, and swaps the page bar
                    // to this control's bar whenever selection lands on that item.
                    pivot.SelectionChanged += (s, sce) =>
                    {
                        if (pivot.SelectedItem == pivotItem)
                        {
                            page.ApplicationBar = applicationBar;
                        }
                    };
                }

                // Covers an item that is already selected at load time, because SelectionChanged
                // is raised only for later changes.
                if (pivot.SelectedItem == pivotItem)
                {
                    page.ApplicationBar = applicationBar;
                }
            }
            else
            {
                page.ApplicationBar = applicationBar;
            }
        }

        /// <summary>
        /// Any add, remove or reset of Items rebuilds the wrapped bar's lists from scratch.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            Invalidate();
        }

        /// <summary>
        /// Empties both lists on the wrapped bar, then refills them in Items order with the
        /// platform objects held by visible wrappers. A wrapper whose Visibility changes does not
        /// change Items, so the change shows only when Invalidate runs again.
        /// </summary>
        public void Invalidate()
        {
            applicationBar.Buttons.Clear();
            applicationBar.MenuItems.Clear();

            foreach (BindableApplicationBarIconButton button in Items.OfType<BindableApplicationBarIconButton>().Where(b => b.Visibility == Visibility.Visible))
            {
                applicationBar.Buttons.Add(button.Button);
            }

            foreach (BindableApplicationBarMenuItem menuItem in Items.OfType<BindableApplicationBarMenuItem>().Where(m => m.Visibility == Visibility.Visible))
            {
                applicationBar.MenuItems.Add(menuItem.MenuItem);
            }
        }

        /// <summary>
        /// Defaults to true; the callback copies each new value onto the wrapped bar, so binding
        /// this shows or hides the page bar.
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(BindableApplicationBar),
                new PropertyMetadata(true, (o, e) => ((BindableApplicationBar)o).HandleIsVisibleChanged(e)));

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        void HandleIsVisibleChanged(DependencyPropertyChangedEventArgs e)
        {
            applicationBar.IsVisible = (bool)e.NewValue;
        }

        /// <summary>
        /// Defaults to ApplicationBarMode.Default; each new mode is forwarded to the wrapped bar by
        /// the callback.
        /// </summary>
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.RegisterAttached("Mode", typeof(ApplicationBarMode), typeof(BindableApplicationBar),
                new PropertyMetadata(ApplicationBarMode.Default, (o, e) => ((BindableApplicationBar)o).HandleModeChanged(e)));

        public ApplicationBarMode Mode
        {
            get { return (ApplicationBarMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        void HandleModeChanged(DependencyPropertyChangedEventArgs e)
        {
            applicationBar.Mode = (ApplicationBarMode)e.NewValue;
        }

        public double DefaultSize
        {
            get { return applicationBar.DefaultSize; }
        }

        public double MiniSize
        {
            get { return applicationBar.MiniSize; }
        }

        /// <summary>
        /// Hides the inherited Opacity and reads and writes the wrapped bar's opacity, so setting
        /// it through this type does not fade the control itself.
        /// </summary>
        public new double Opacity
        {
            get { return applicationBar.Opacity; }
            set { applicationBar.Opacity = value; }
        }

        public bool IsMenuEnabled
        {
            get { return applicationBar.IsMenuEnabled; }
            set { applicationBar.IsMenuEnabled = value; }
        }

        public Color BackgroundColor
        {
            get { return applicationBar.BackgroundColor; }
            set { applicationBar.BackgroundColor = value; }
        }

        public Color ForegroundColor
        {
            get { return applicationBar.ForegroundColor; }
            set { applicationBar.ForegroundColor = value; }
        }

        /// <summary>
        /// Handlers are added to and removed from the wrapped bar's event directly; this control
        /// keeps no list of them.
        /// </summary>
        public event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged
        {
            add { applicationBar.StateChanged += value; }
            remove { applicationBar.StateChanged -= value; }
        }
    }
}
