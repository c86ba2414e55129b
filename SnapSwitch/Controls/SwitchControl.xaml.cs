using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Ink;
using System.ComponentModel;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// Args passed to switch Command events.
    /// </summary>
    public class SwitchCommandEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SwitchCommandEventArgs class.
        /// </summary>
        public SwitchCommandEventArgs(bool on)
        {
            // true asks for the switch to be on and false for off.
            On = on;
        }

        /// <summary>
        /// Gets the On action.
        /// </summary>
        public bool On { get; private set; }
    }

    /// <summary>
    /// Enumerated list that indicates which auto-fit font reduction method to use.
    /// </summary>
    public enum AutoFitMethod
    {
        /// <summary>
        /// No auto-fit methods to be used.
        /// </summary>
        None,

        /// <summary>
        /// Use a font scaling method to reduce the font size as a whole.
        /// </summary>
        FontScale,

        /// <summary>
        /// Use character ellipsis to reduce string length.
        /// </summary>
        CharacterEllipsis,

        /// <summary>
        /// Use word ellipsis to reduce string length.
        /// </summary>
        WordEllipsis
    }

    /// <summary>
    /// Enumerated list that indicates what particular options a dialog (e.g. <see cref="SwitchControl"/>) can display when any part needs to know what button the user clicked on.;
    /// Yes and No are given fixed values 6 and 7 rather than following Cancel, so code relying
    /// on these numbers must keep them.
    /// </summary>
    public enum DialogResult
    {
        /// <summary>
        /// No results.
        /// </summary>
        None,

        /// <summary>
        /// User clicked on the OK button.
        /// </summary>
        OK,

        /// <summary>
        /// User clicked on the Cancel button.
        /// </summary>
        Cancel,

        /// <summary>
        /// User clicked on the Yes button.
        /// </summary>
        Yes = 6,

        /// <summary>
        /// User clicked on the No button.
        /// </summary>
        No = 7
    }

    /// <summary>
    /// Enumerated list indicating the command to be sent to the server.
    /// </summary>
    public enum DimmerCommand
    {
        None,
        OnOff,
        FastOnOff,
        BrightDim,
        OnLevel,
        StartFade,
        StopFade,
    }

    public partial class SwitchControl : UserControl, INotifyPropertyChanged
    {
        public SwitchControl()
        {
            // Creates the named XAML elements used by IsCompact and IsOn. Setting either property
            // before this has run would hit null elements.
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to the full layout. The compact buttons start out as the XAML defines them
        /// until IsCompact is first set.
        /// </summary>
        private bool isCompact = false;
        /// <summary>
        /// Gets or sets a value indicating if the status is to be displayed as text or color.
        /// </summary>
        public bool IsCompact
        {
            get { return isCompact; }
            set
            {
                // The field is stored before the buttons are swapped, and nothing here compares
                // old and new values, so every set reapplies the visibility of all four buttons.
                isCompact = value;
                // The full and compact button pairs are always opposite in visibility, so only one
                // layout is ever shown.
                onButton.Visibility =
                    value ? Visibility.Collapsed : Visibility.Visible;
                offButton.Visibility =
                    value ? Visibility.Collapsed : Visibility.Visible;

                onButtonCompact.Visibility =
                    value ? Visibility.Visible : Visibility.Collapsed;
                offButtonCompact.Visibility =
                    value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Starts off. The indicator circles keep their XAML visibility until IsOn is first set,
        /// since the constructor does not apply this default.
        /// </summary>
        private bool isOn = false;
        /// <summary>
        /// Gets or sets a value indicating the status of the <see cref="SwitchControl" />. <c>True</c> for on. <c>False</c> for off.
        /// </summary>
        public bool IsOn
        {
            get { return isOn; }
            set
            {
                // Guards the notification only, so bindings that write IsOn back do not cause
                // repeated PropertyChanged events for the same value.
                if (value != isOn)
                {
                    isOn = value;
                    RaisePropertyChanged("IsOn");
                }
                // Runs even when the value is unchanged, so setting IsOn to its current value
                // still brings the indicator into line with it. The change notification above
                // fires only on a real change. Note the inversion: when on, the "on" circle is
                // hidden and the "off" circle shown, so the visible circle offers the opposite
                // action.
                onCircleButton.Visibility =
                    value ? Visibility.Collapsed : Visibility.Visible;
                offCircleButton.Visibility =
                    value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Occurs when a new command is requested.
        /// </summary>
        public event EventHandler<SwitchCommandEventArgs> Command;

        /// <summary>
        /// Raises the <see cref="Command">Command</see> event.
        /// </summary>
        private void RaiseCommandEvent(Boolean on)
        {
            // Copies the delegate to a local first so a handler removed on another thread between
            // the null check and the call cannot cause a null reference.
            EventHandler<SwitchCommandEventArgs> handler = Command;
            if (null != handler)
            {
                handler(this, new SwitchCommandEventArgs(on));
            }
        }

        /// <summary>
        /// Called when the "on" button is clicked;
        /// </summary>
        /// <param name="sender">Object that sent the event.</param>
        /// <param name="e">Information about the thrown event.</param>
        private void onButton_Click(object sender, RoutedEventArgs e)
        {
            // Only raises a request. IsOn is not changed here, so the indicator changes only when
            // the owner sets IsOn after handling the command.
            RaiseCommandEvent(true);
        }

        /// <summary>
        /// Called when the "off" button is clicked;
        /// </summary>
        /// <param name="sender">Object that sent the event.</param>
        /// <param name="e">Information about the thrown event.</param>
        private void offButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseCommandEvent(false);
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged">PropertyChanged</see> event using the <see cref="RaisePropertyChanged(String)">overload</see> taking the name of the property.
        /// </summary>
        /// <param name="propertyName">The name of the affected property.</param>
        /// <remarks>
        /// Call this overload when this class is not sealed and the current property value changes.
        /// </remarks>
        protected virtual void RaisePropertyChanged(String propertyName)
        {
            // Same local copy as for Command, keeping the null check and the invocation on one
            // delegate instance.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (null != handler)
            {
                RaisePropertyChanged(handler, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged">PropertyChanged</see> event using the given event handler and property change info.
        /// </summary>
        /// <param name="handler">The property changed event handler.</param>
        /// <param name="e">Describes which property changed.</param>
        /// <remarks>
        /// Call this overload when this class is sealed and the current property value changes.
        /// </remarks>
        protected virtual void RaisePropertyChanged(PropertyChangedEventHandler handler, PropertyChangedEventArgs e)
        {
            handler(this, e);
        }
    }
}
