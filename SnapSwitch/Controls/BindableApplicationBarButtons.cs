/*
 * Wraps the phone's native application bar menu item and icon button so that their enabled state
 * and text follow the overrides below. Each native click becomes a call to the inherited Command
 * with CommandParameter, followed by the wrapper's own Click event. Each wrapper creates its
 * native object once in the constructor and exposes it read-only, so every later change goes to
 * that same instance.
 */
using System;
using System.Windows;
using Microsoft.Phone.Shell;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// A bindable version of ApplicationBarMenuItem.
    /// </summary>
    public class BindableApplicationBarMenuItem : BindableApplicationBarItem, IApplicationBarMenuItem
    {
        public BindableApplicationBarMenuItem()
        {
            // The native item is created and hooked up once here, so every click the phone raises
            // on it reaches HandleMenuItemClick.
            MenuItem = new ApplicationBarMenuItem();
            MenuItem.Click += HandleMenuItemClick;
        }

        public ApplicationBarMenuItem MenuItem { get; private set; }

        protected override void HandleIsEnabledChanged(DependencyPropertyChangedEventArgs e)
        {
            MenuItem.IsEnabled = (bool)e.NewValue;
        }

        protected override void HandleTextChanged(DependencyPropertyChangedEventArgs e)
        {
            // The native item refuses null text, so a null Text is shown as an empty one.
            MenuItem.Text = (string)e.NewValue ?? string.Empty;
        }

        public event EventHandler Click;

        private void HandleMenuItemClick(object sender, EventArgs e)
        {
            // Command runs before any Click subscriber. A null Command only skips this step, and
            // CanExecute is not checked first.
            if (Command != null)
            {
                Command.Execute(CommandParameter);
            }

            // Copying the delegate first keeps a subscriber that detaches between the null check
            // and the call from causing a null call. The sender passed on is this wrapper, not the
            // native item.
            var handler = Click;
            if (handler != null)
                handler(this, e);
        }
    }

    /// <summary>
    /// A bindable version of ApplicationBarIconButton.
    /// </summary>
    public class BindableApplicationBarIconButton : BindableApplicationBarItem, IApplicationBarIconButton
    {
        public BindableApplicationBarIconButton()
        {
            Button = new ApplicationBarIconButton();
            Button.Click += HandleButtonClick;
        }

        public ApplicationBarIconButton Button { get; private set; }

        protected override void HandleIsEnabledChanged(DependencyPropertyChangedEventArgs e)
        {
            Button.IsEnabled = (bool)e.NewValue;
        }

        protected override void HandleTextChanged(DependencyPropertyChangedEventArgs e)
        {
            // Same rule as the menu item: null text reaches the native button as an empty string.
            Button.Text = (string)e.NewValue ?? string.Empty;
        }

        public event EventHandler Click;

        private void HandleButtonClick(object sender, EventArgs e)
        {
            if (Command != null)
            {
                Command.Execute(CommandParameter);
            }

            var handler = Click;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// A plain property that reads and writes the native button directly, with no dependency
        /// property behind it.
        /// </summary>
        public Uri IconUri
        {
            get
            {
                return Button.IconUri;
            }
            set
            {
                Button.IconUri = value;
            }
        }
    }
}
