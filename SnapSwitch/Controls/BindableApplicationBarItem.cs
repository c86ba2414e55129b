/*
 * Gives application bar items bindable Command, CommandParameter, IsEnabled, Visibility and Text,
 * each held in a dependency property so markup bindings can drive them. Setting Command subscribes
 * to its CanExecuteChanged and recomputes IsEnabled from CanExecute with the current
 * CommandParameter. IsEnabled and Text changes go to abstract handlers that each subclass
 * implements, and a Visibility change asks the parent bar to rebuild.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// Base class for Bindable ApplicationBarMenuItem and ApplicationBarIconButton.
    /// </summary>
    public abstract class BindableApplicationBarItem : FrameworkElement
    {
        /// <summary>
        /// These are registered as attached properties owned by this type but are used through the
        /// instance wrappers below. Each change callback casts its target to this class, so setting
        /// one on another kind of element throws.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached(
                "Command", typeof(ICommand), typeof(BindableApplicationBarItem),
                new PropertyMetadata(
                    (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
                    {
                        ((BindableApplicationBarItem)d).HandleCommandChanged(e);
                    }));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// Moves the CanExecuteChanged subscription from the old command to the new one, so only
        /// the current command can change IsEnabled. Clearing the command only unsubscribes and
        /// leaves IsEnabled at its last value.
        /// </summary>
        private void HandleCommandChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                ((ICommand)e.OldValue).CanExecuteChanged -= HandleCanExecuteChanged;
            }

            if (e.NewValue != null)
            {
                ((ICommand)e.NewValue).CanExecuteChanged += HandleCanExecuteChanged;
                // This is evaluated once right away, so the item reflects the new command's state
                // without waiting for the command to raise CanExecuteChanged.
                HandleCanExecuteChanged(this, EventArgs.Empty);
            }
        }

        private void HandleCanExecuteChanged(object source, EventArgs e)
        {
            // Command is read from the property, which inside the change callback already holds
            // the new command. A later CommandParameter change is not evaluated until the command
            // next raises CanExecuteChanged.
            this.IsEnabled = Command.CanExecute(CommandParameter);
        }

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.RegisterAttached(
                "CommandParameter", typeof(object), typeof(BindableApplicationBarItem), null);

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so an item with no command starts enabled.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled", typeof(bool), typeof(BindableApplicationBarItem),
                new PropertyMetadata(true,
                    (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
                    {
                        ((BindableApplicationBarItem)d).HandleIsEnabledChanged(e);
                    }));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        /// <summary>
        /// Implemented by subclasses to apply the new enabled state.
        /// </summary>
        protected abstract void HandleIsEnabledChanged(DependencyPropertyChangedEventArgs e);

        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.RegisterAttached(
                "Visibility", typeof(Visibility), typeof(BindableApplicationBarItem),
                new PropertyMetadata(
                    (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
                    {
                        ((BindableApplicationBarItem)d).HandleVisibilityChanged(e);
                    }));

        /// <summary>
        /// Hides the inherited Visibility, so changes go through this property's callback rather
        /// than the element's own layout visibility.
        /// </summary>
        public new Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        private void HandleVisibilityChanged(DependencyPropertyChangedEventArgs e)
        {
            // Requires the item to sit directly inside a BindableApplicationBar, which rebuilds
            // its items on Invalidate; any other parent throws on the cast. An item set in markup
            // has no parent yet, and the bar reads its Visibility when the item is added.
            var appBar = (BindableApplicationBar)this.Parent;
            if (appBar != null)
                appBar.Invalidate();
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached(
                "Text", typeof(string), typeof(BindableApplicationBarItem),
                new PropertyMetadata(
                    (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
                    {
                        ((BindableApplicationBarItem)d).HandleTextChanged(e);
                    }));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        protected abstract void HandleTextChanged(DependencyPropertyChangedEventArgs e);
    }
}
